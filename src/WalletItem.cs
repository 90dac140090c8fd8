/*
 * Backs one row of the wallet list built by UIManager.AssignWallets. Refresh runs a new asset pass
 * for the row's wallet and reports into the row's own text, unless a pass is already running.
 * Delete takes the wallet's fish out of the scene and the active biome, drops the wallet, rebuilds
 * the list and saves the account.
 */
using Michsky.UI.ModernUIPack;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class WalletItem : MonoBehaviour
    {
        public TMP_Text WalletInfo;
        public wallet Wallet { get; set; }

        public void RefreshWallet()
        {
            if(!Global.Instance.UIManager.CheckingWallet)
            {
                Global.Instance.UIManager.UpdateWalletAssets(Wallet, WalletInfo);
            }
        }

        public void DeleteWallet()
        {
            Global.Instance.Editing.ClearAllFish();
            foreach (fishassetcontents fac in Wallet.fishassets)
            {
                // Active fish are matched to this wallet by asset id. Fish that are not active are
                // skipped, and the biome removes each matched fish by its on-chain name.
                fishassetcontents deleteFish = Global.Instance.CurrentBiomeSettings.ActiveFish.FirstOrDefault(af => af.asset == fac.asset);
                if(deleteFish != null)
                {
                    Global.Instance.CurrentBiomeSettings.ActiveFish.Remove(deleteFish);
                    Global.Instance.Biome.RemoveFish(deleteFish.onchain_metadata.name);
                }
            }
            Global.Instance.Account.wallets.Remove(Wallet);
            Global.Instance.UIManager.AssignWallets();
            Global.Instance.PlayFabManager.UploadConfig("account.json", Global.Instance.Account);
        }
    }
}
