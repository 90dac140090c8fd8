/*
 * Runs the app's front-end flow: the opening background fade, the welcome, account, settings and
 * track-info modals, and wallet linking. To link a wallet, the user sends a randomly chosen ADA
 * amount and enters the transaction hash. CheckTransaction looks for an output that carries that
 * exact amount in lovelace, resolves the stake key of the first input's address, and adds a new
 * wallet. UpdateWalletAssets then fetches the wallet's asset list. processWalletAssets asks for
 * each asset's metadata and waits until callbacks have raised processedAssets to the asset count,
 * and GetAssetFromChain and AssetFailed handle the results and retries. Finally the account is
 * uploaded and the wallet list is rebuilt. CheckingWallet blocks a second registration or refresh
 * while one is running.
 */
using IxvoVo;
using IxvoVo.Aquarium;
using Michsky.UI.ModernUIPack;
using Newtonsoft.Json;
using PlayFab.ClientModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Random = Unity.Mathematics.Random;

namespace IxvoVo.Aquarium
{
    public class UIManager : MonoBehaviour
    {
        public ModalWindowManager WelcomeModal;
        public ModalWindowManager AccountModal;
        public GameObject AccountPanel;
        public ModalWindowManager SettingsModal;
        public GameObject SettingsPanel;
        public ModalWindowManager TrackInfoModal;
        public TMP_Text TrackInfoArtist;
        public TMP_Text TrackInfoSong;
        public Image TrackInfoImage;
        public Image BackgroundOverlay;
        public AnimationCurve FadeBackgroundCurve;

        public TMP_InputField RegisterTransaction;
        public TMP_InputField RegisterAmount;
        public TMP_Text RegisterCheck;
        public TMP_Text RegisterStatus;
        public GameObject RegisterWallet;
        public GameObject RegisterDemoError;
        public double RequestedRegisterADA;

        public WalletItem WalletTemplateItem;
        public GameObject WalletUIList;

        /// <summary>
        /// processedAssets is the completion counter for the current pass. Immediate checks,
        /// success callbacks and final failures each add one to it.
        /// </summary>
        private int waitsecs = 0;
        private int processedAssets = 0;
        /// <summary>
        /// When true, existing assets are kept, only new ones are fetched, vanished ones are
        /// removed, and the Processed* counters and WalletsProcessed collect totals across wallets.
        /// </summary>
        public bool ProcessChangesOnly = false;
        public int WalletsProcessed = 0;
        public int ProcessedAssetsExisting = 0;
        public int ProcessedAssetsNew = 0;
        public int ProcessedAssetsDeleted = 0;
        public TMP_Text AssetsConfirmed;
        public TMP_Text AssetsAdded;
        public TMP_Text AssetsDeleted;
        public GameObject RemoveConfirmText;
        public GameObject RemoveConfirmButton;
        public GameObject RemoveConfirmedText;

        public TMP_Text StatusLabel;
        public GameObject WelcomeButtons;
        public GameObject AudioUIList;
        public bool CheckingWallet { get; set; }
        public DateTime LastEnterPressedTime { get; set; }

        // Use this for initialization
        void Start()
        {
        }

        /// <summary>
        /// Records the time whenever Enter is held, so that PasswordChanged and UserNameChanged can
        /// tell an Enter submit apart from other edits.
        /// </summary>
        private void Update()
        {
            if(Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Return))
            {
                LastEnterPressedTime = DateTime.UtcNow;
            }
        }

        public void StartDemo()
        {
            Global.Instance.IsDemoMode = true;
            Global.Instance.Editing.SetEditItems();
            Global.Instance.BeginGame();
        }

        public void StartApplication()
        {
            StartCoroutine(FadeBackgroundOut());

            // A URL containing "launchdemo" skips the welcome modal and starts the game at once.
            if(Application.absoluteURL.IndexOf("launchdemo") > -1)
            {
                LoginDone();
            }
            else
            {
                StartCoroutine(ShowWelcomeScreen());
            }
        }

        /// <summary>
        /// Waits 2 s, then steps t by 1/60 up to 4 s, about 240 steps, setting alpha to 1 minus the
        /// curve value at t/4. Each step waits at least one interval, so the fade takes 4 s or more
        /// before the overlay is switched off.
        /// </summary>
        public IEnumerator FadeBackgroundOut()
        {
            float t = 0;
            float interval = 1.0f / 60.0f;
            float totaltime = 4.0f;
            yield return new WaitForSeconds(2.0f);
            if(BackgroundOverlay != null)
            {
                while(t < totaltime)
                {
                    t += interval;
                    BackgroundOverlay.color = new Color(BackgroundOverlay.color.r, BackgroundOverlay.color.g, BackgroundOverlay.color.b, 1.0f - FadeBackgroundCurve.Evaluate(t / totaltime));
                    yield return new WaitForSeconds(interval);
                }
                BackgroundOverlay.enabled = false;
            }
        }

        public IEnumerator ShowWelcomeScreen()
        {
            yield return new WaitForSeconds(0.1f);
            WelcomeModal.OpenWindow();
        }

        public void RegisterDone()
        {
            Global.Instance.BeginGame();
        }

        public void LoginDone()
        {
            Global.Instance.BeginGame();
        }

        public void CloseWelcome()
        {
            WelcomeModal.CloseWindow();
        }

        public void CloseAccount()
        {
            AccountModal.CloseWindow();
        }

        public void CloseSettings()
        {
            // Settings are uploaded on every close, whether or not anything changed.
            Global.Instance.PlayFabManager.UploadConfig(Global.SETTINGSJSON, Global.Instance.Settings);
            SettingsModal.CloseWindow();
        }

        public void ShowAccount()
        {
            SettingsModal.CloseWindow();
            AccountModal.OpenWindow();
            // Only a logged-in account, one with a username, can register wallets. Otherwise the
            // demo error is shown and the registration controls are hidden.
            if(Global.Instance.Account != null && Global.Instance.Account.username != null)
            {
                Random random = new Random((uint)System.DateTime.Now.Ticks);
                // Picks an amount from 2.0 up to, but not including, 2.2 ADA, rounded to 4
                // decimals, for example 2.1234. CheckTransaction later compares it in lovelace
                // ("2123400").
                RequestedRegisterADA = Math.Round(2.0f + random.NextFloat(0.0f, 0.2f), 4);
                RegisterAmount.text = RequestedRegisterADA.ToString();

                Global.Instance.UIManager.ShowUIElement(AccountPanel);
                AssignWallets();
            }
            else
            {
                RegisterDemoError.SetActive(true);
                RegisterWallet.SetActive(false);
            }
        }

        public void ShowSettings()
        {
            RemoveConfirmText.SetActive(false);
            RemoveConfirmButton.SetActive(false);
            RemoveConfirmedText.SetActive(false);

            AccountModal.CloseWindow();
            SettingsModal.OpenWindow();


            // Checks the decorations first, then has each child of AudioUIList (every child must
            // carry a ToolboxItem) recompute whether it is the active track.
            Global.Instance.Editing.CheckValidDecorations(AudioUIList);

            foreach (Transform child in AudioUIList.transform) {
                child.GetComponent<ToolboxItem>().CalculateIsActiveTrack();
            }

            Global.Instance.UIManager.ShowUIElement(SettingsPanel);
        }

        /// <summary>
        /// Shows the track details after 2 s and closes the modal 4 s later. It is meant to be
        /// started as a coroutine.
        /// </summary>
        public IEnumerator ShowTrackInfo(string artist, string song, Sprite image)
        {
            yield return new WaitForSeconds(2.0f);
            TrackInfoArtist.text = artist;
            TrackInfoSong.text = song;
            TrackInfoImage.sprite = image;
            TrackInfoModal.OpenWindow();
            yield return new WaitForSeconds(4.0f);
            TrackInfoModal.CloseWindow();
        }

        public IEnumerator ShowGameUI()
        {
            WelcomeButtons.SetActive(false);
            yield return new WaitForSeconds(1.5f);
            ShowUIElement(Global.Instance.Toolbar);
        }

        /// <summary>
        /// The element must have an Animator with a "Fade-in" state (and a "Fade-out" state for
        /// HideUIElement). The 0.1 s cross-fade blends into that state.
        /// </summary>
        public void ShowUIElement(GameObject uiElement)
        {
            Animator animator = uiElement.GetComponent<Animator>();
            animator.CrossFade("Fade-in", 0.1f);
        }

        public void HideUIElement(GameObject uiElement)
        {
            Animator animator = uiElement.GetComponent<Animator>();
            animator.CrossFade("Fade-out", 0.1f);
        }

        public void StartWalletRegistration()
        {
            if(String.IsNullOrWhiteSpace(RegisterTransaction.text))
            {
                RegisterCheck.text = "!! Please enter a transaction above !!";
                return;
            }
            if(!CheckingWallet)
            {
                // Removes every character that is not a letter or a digit before the lookup. For
                // example, " ab12-cd " becomes "ab12cd".
                CheckTransaction(new String(RegisterTransaction.text.Where(Char.IsLetterOrDigit).ToArray()));
            }
        }

        private void CheckTransaction(string transaction)
        {
            CheckingWallet = true;
            RegisterCheck.text = "...Querying blockchain for matching transaction...";
            StartCoroutine(CardanoManager.Instance.GetTransactionUTXOs(transaction, (transactionResult) => {
                bool validamount = false;

                // Converts ADA to lovelace as a whole-number string, so 2.1234 becomes "2123400".
                // Only the first amount entry of each output is compared.
                string matchAmount = Math.Round(RequestedRegisterADA * 1000000.0d).ToString();
                foreach(output rout in transactionResult.outputs)
                {
                    if(rout.amount[0].quantity == matchAmount)
                    {
                        validamount = true;
                        break;
                    }
                }

                if(validamount)
                {
                    RegisterCheck.text = "Transaction amount valid, looking up wallet details...";
                    // The wallet being linked is taken to be the owner of the first input's
                    // address. Its stake key identifies the wallet.
                    string fromaddress = transactionResult.inputs[0].address;
                    StartCoroutine(CardanoManager.Instance.GetWalletStakeFromAddress(fromaddress, (stake) => {
                        // A stake key that is already linked is rejected, which keeps
                        // account.wallets free of duplicates.
                        bool walletExists = Global.Instance.Account.wallets.Exists(w => w.stake == stake) ;
                        if(walletExists)
                        {
                            RegisterCheck.text = "!! Wallet already linked !!";
                            CheckingWallet = false;
                            return;
                        }
                        
                        wallet newwallet = new wallet();
                        newwallet.stake = stake;
                        // The wallet is added before its assets load. On this success path
                        // CheckingWallet stays true until processWalletAssets finishes.
                        Global.Instance.Account.wallets.Add(newwallet);
                        RegisterCheck.text = "Wallet linked successfully. Loading assets...";
                        UpdateWalletAssets(newwallet, RegisterCheck);
                    }, (error) => {
                        RegisterCheck.text = $"!! Transaction not valid {error} !!";
                        CheckingWallet = false;
                    }));
                }
                else
                {
                    RegisterCheck.text = "!! Transaction amount does not match !!";
                    CheckingWallet = false;
                }
            }, (error) => {
                RegisterCheck.text = "!! Transaction not yet found, please try again in a minute !!";
                CheckingWallet = false;
            }));

        }

        /// <summary>
        /// Sets CheckingWallet and fetches the full asset list for the stake key. The processing
        /// coroutine starts only once the list arrives.
        /// </summary>
        public void UpdateWalletAssets(wallet wallet, TMP_Text statusText)
        {
            CheckingWallet = true;
            CardanoManager.Instance.GetAllWalletAssetListFromBlockchain(wallet.stake, "asc", (assets) => {
                StartCoroutine(processWalletAssets(wallet, assets, statusText));
            });
        }

        /// <summary>
        /// Issues one metadata request per asset, then polls until callbacks have counted every
        /// asset or 3 minutes have passed since the start. After that it reconciles deletions in
        /// change-only mode, uploads and refreshes the list on completion, and always clears
        /// CheckingWallet at the end.
        /// </summary>
        private IEnumerator processWalletAssets(wallet wallet, List<assetinfo> assets, TMP_Text statusText)
        {
            processedAssets = 0;
            // If we're only processing ones that changed, don't clear these at start
            DateTime registrationStarted = System.DateTime.Now;
            
            if(ProcessChangesOnly == false)
            {
                wallet.fishassets.Clear();
                wallet.externalassets.Clear();
            }
            
            bool pausenext = false;

            foreach (assetinfo asset in assets)
            {
                if(statusText != null)
                {
                    statusText.text = $"{processedAssets} assets processed out of {assets.Count}";
                }
                // In change-only mode, a pause happens only after the previous asset started a
                // fetch, so assets that are already known run through without delay.
                if(ProcessChangesOnly == false || pausenext == true)
                {
                    // Only wait for each asset if we're processing them all
                    yield return new WaitForSeconds(0.15f);
                }
                pausenext = processWalletAsset(wallet, assets, asset);
            }


            // The 3-minute limit is measured from registrationStarted, so time spent in the
            // request loop counts toward it.
            while (processedAssets < assets.Count && System.DateTime.Now < registrationStarted.AddMinutes(3.0))
            {
                if(statusText != null)
                {
                    statusText.text = $"{processedAssets} assets processed out of {assets.Count}";
                }

                if(processedAssets >= assets.Count)
                {
                    break;
                }

                yield return new WaitForSeconds(0.1f);
            }

            
            if(ProcessChangesOnly)
            {
                // Loop through the existing assets of the wallet and remove those the user no longer has in their wallet
                for(int i = 0; i < wallet.fishassets.Count;i++)
                {
                    if(!assets.Exists(a => a.id == wallet.fishassets[i].asset))
                    {
                        wallet.fishassets.RemoveAt(i);
                        i--;
                        ProcessedAssetsDeleted++;
                        AssetsDeleted.text = $"{ProcessedAssetsDeleted} assets deleted";
                    }
                }
                for(int i = 0; i < wallet.externalassets.Count;i++)
                {
                    if(!assets.Exists(a => a.id == wallet.externalassets[i].asset))
                    {
                        wallet.externalassets.RemoveAt(i);
                        i--;
                        ProcessedAssetsDeleted++;
                        AssetsDeleted.text = $"{ProcessedAssetsDeleted} assets deleted";
                    }
                }
                Debug.Log($"{ProcessedAssetsExisting} existing assets found. {ProcessedAssetsNew} new assets added. {ProcessedAssetsDeleted} assets deleted.");
                // Counts wallets that are done, so that the upload below waits until every wallet
                // of the account has been processed in this mode.
                WalletsProcessed += 1;
            }

            // A timeout leaves the account not uploaded and shows a retry message. Assets that did
            // arrive stay in memory.
            if(processedAssets < assets.Count)
            {
                if(statusText != null)
                {
                    statusText.text = $"Unable to process all assets. Please try again later.";
                }
            }
            else
            {
                // A full pass always saves. A change-only pass saves only after the last wallet,
                // when WalletsProcessed equals the wallet count.
                if(!ProcessChangesOnly || WalletsProcessed == Global.Instance.Account.wallets.Count)
                {
                    // Final Save
                    Global.Instance.PlayFabManager.UploadConfig("account.json", Global.Instance.Account);

                    if(statusText != null)
                    {
                        statusText.text = $"{wallet.AssetCount} assets linked. Add your fish via edit mode from the top toolbar!";
                    }
                    AssignWallets();
                }
                    
            }

            CheckingWallet = false;            
        }

        /// <summary>
        /// Returns true only when change-only mode started a new fetch. The caller uses that to
        /// pause before the next asset. Known assets are counted at once. Fetched assets are
        /// counted later, in GetAssetFromChain's callback.
        /// </summary>
        private bool processWalletAsset(wallet wallet, List<assetinfo> assets, assetinfo asset)
        {
            bool pause = false;
            if(ProcessChangesOnly)
            {
                // If we're only processing new ones
                if(wallet.fishassets.Exists(fa => fa.asset == asset.id) || wallet.externalassets.Exists(ea => ea.asset == asset.id) )
                {
                    processedAssets += 1;
                    ProcessedAssetsExisting++;
                    AssetsConfirmed.text = $"{ProcessedAssetsExisting} assets confirmed";
                }
                else
                {
                    ProcessedAssetsNew++;
                    AssetsAdded.text = $"{ProcessedAssetsNew} assets added";
                    GetAssetFromChain(wallet, assets, asset);
                    pause = true;
                }
            }
            else
            {
                GetAssetFromChain(wallet, assets, asset);
            }
            return pause;
        }

        private void GetAssetFromChain(wallet wallet, List<assetinfo> assets, assetinfo asset)
        {
            // The content check expects the compact form "policy_id":"…" with no spaces. A match
            // is stored as a fish asset, any other non-blank result as an external asset, and
            // blank content is counted but not stored.
            StartCoroutine(CardanoManager.Instance.GetNFTInfoFromBlockchain(asset.id, false, (contents) =>
            {
                if(!String.IsNullOrWhiteSpace(contents) && contents.Contains("\"policy_id\":\"c16777d742784b7acd3940e0356596d313e141200fe8e48c8df16ba7\""))
                {
                    fishassetcontents fishasset = JsonConvert.DeserializeObject<fishassetcontents>(contents);
                    wallet.fishassets.Add(fishasset);
                }
                else if(!String.IsNullOrWhiteSpace(contents))
                {
                    externalassetcontents externalasset = JsonConvert.DeserializeObject<externalassetcontents>(contents);
                    wallet.externalassets.Add(externalasset);
                }
                processedAssets += 1;
            },(failedAsset,error)=> {
                StartCoroutine(AssetFailed(failedAsset, error, wallet, assets));
            }));
        }

        /// <summary>
        /// Retries a failed asset up to five times, 5 s apart, and rereads the asset by id from the
        /// list. Once retries reach 5, or if the id cannot be found, it counts the asset as
        /// processed so that the wait loop can still finish. After the first failure retries is 1,
        /// and the log reports attempt 2.
        /// </summary>
        public IEnumerator AssetFailed(string asset, string error, wallet wallet, List<assetinfo> assets)
        {
            Debug.Log("Error linking asset " + asset + " " + error);
            assetinfo failasset = assets.FirstOrDefault(a => a.id == asset);
            if(failasset != null && failasset.retries < 5)
            {
                failasset.retries += 1;
                yield return new WaitForSeconds(5.0f);
                Debug.Log("Retrying, attempt..." + (failasset.retries + 1).ToString());
                GetAssetFromChain(wallet, assets, failasset);
            }
            else
            {
                Debug.Log("asset failed");
                processedAssets += 1;
            }
        }

        public void AssignWallets()
        {
            // Removes every row except the template. Unity's Destroy takes effect at the end of
            // the frame, so the child indices stay stable during this loop.
            for (int i = 0;i < WalletUIList.transform.childCount;i++)
            {
                if(WalletUIList.transform.GetChild(i) != WalletTemplateItem.transform)
                {
                    Destroy(WalletUIList.transform.GetChild(i).gameObject);
                }
            }

            foreach (wallet wallet in Global.Instance.Account.wallets)
            {
                WalletItem newWallet = Instantiate(WalletTemplateItem, WalletUIList.transform);
                newWallet.Wallet = wallet;
                // Shows the first 12 characters of the stake key, which must be at least that
                // long, then AssetCount, then the total count of stored assets.
                newWallet.WalletInfo.text = $"{wallet.stake.Substring(0,12)} - {wallet.AssetCount} Assets from {wallet.fishassets.Count + wallet.externalassets.Count} NFTs";
                newWallet.gameObject.SetActive(true);
            }
        }

        public void PasswordChanged()
        {
            // Logs in only if Enter was held within the last 10 ms, so the login is tied to the
            // Enter key rather than to other changes of the value.
            if(LastEnterPressedTime > DateTime.UtcNow.AddMilliseconds(-10))
            {
                Global.Instance.PlayFabManager.Login();
            }

        }

        public void UserNameChanged()
        {
            if(LastEnterPressedTime > DateTime.UtcNow.AddMilliseconds(-10))
            {
                // On Enter, moves focus to the password field, which PlayFabManager.PasswordObject
                // must hold as a TMP_InputField.
                Global.Instance.PlayFabManager.PasswordObject.GetComponent<TMP_InputField>().ActivateInputField();
            }
        }

        public void StartRemoveAll()
        {
            RemoveConfirmText.SetActive(true);
            RemoveConfirmButton.SetActive(true);
        }

        public void DoRemoveAll()
        {
            RemoveConfirmText.SetActive(false);
            RemoveConfirmButton.SetActive(false);
            RemoveConfirmedText.SetActive(true);
            // Clears the current biome's edit items and saves the settings. Nothing touches the
            // wallets or the account.
            Global.Instance.CurrentBiomeSettings.EditItems.Clear();
            Global.Instance.PlayFabManager.UploadConfig(Global.SETTINGSJSON, Global.Instance.Settings);
        }

    }
}
