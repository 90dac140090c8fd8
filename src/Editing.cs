/*
 * Runs the in-game aquarium editor: it builds the toolbox lists, turns pointer input into placing,
 * dragging and dropping decorations on the active grid layer, and writes each change back into the
 * EditItem records that ToggleEdit uploads when edit mode ends. Update drives the drag cycle
 * through ActiveDecoration (the selected piece) and DragObject (the piece following the pointer),
 * and GetActiveEditItem links the selection to its saved record. SetLayerText picks the menu
 * buttons and list for the current GridLayer, populateUIList loads prefabs asynchronously, and
 * CheckLoadingStatus reports progress. ApplySavedItems rebuilds a saved layout, pairing
 * InitItemsToLoad with one DecreaseItemsToLoad per ApplyItem.
 */
using HighlightPlus;
using Michsky.UI.ModernUIPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IxvoVo.Aquarium
{
    public class Editing : MonoBehaviour
    {
        #region public properties

        /// <summary>
        /// Tiles collected through TryAddSelectedTile, kept free of duplicates, and emptied by
        /// ClearSelectedTiles whenever edit mode starts or ends.
        /// </summary>
        public List<GridTile> SelectedTiles = new List<GridTile>();

        public GameObject InfoPanel;
        public GameObject ToolboxPanel;

        /// <summary>
        /// Most recent EditItem made by CreateDecoration. For an outer dome it is the only
        /// reference kept here.
        /// </summary>
        public EditItem EditObject;
        /// <summary>
        /// Decoration that follows the pointer while the left button is held. It is cleared on
        /// release, and the drop result goes into the matching EditItem.
        /// </summary>
        public Decoration DragObject;
        /// <summary>
        /// Currently selected decoration. Nearly every toolbar action finds its EditItem through
        /// GetActiveEditItem. When this is null, Update destroys any shadow.
        /// </summary>
        public Decoration ActiveDecoration;

        public GameObject FishUIList;
        public GameObject NFTUIList;
        public GameObject DecorationsUIList;
        public GameObject BaseDecorationsUIList;
        public GameObject TilesUIList;

        /// <summary>
        /// Inactive template cloned by AddFishToUIList. InitEditTiles and the list rebuilds skip it
        /// when clearing.
        /// </summary>
        public ToolboxItem FishTemplateToolboxItem;
        public ToolboxItem NFTTemplateToolboxItem;

        /// <summary>
        /// Same list object as the current BiomeSettings.EditItems, set by SetEditItems, so adding
        /// or removing here changes the settings that get uploaded.
        /// </summary>
        public List<EditItem> EditItems = new List<EditItem>();
        public List<Decoration> Decorations = new List<Decoration>();
        public List<Fish> Fishes = new List<Fish>();
        
        /// <summary>
        /// Index into Biome.Grids. Layer 0 holds the single floor tile, and LayerUp and LayerDown
        /// keep it between 0 and Grids.Count - 1.
        /// </summary>
        public int GridLayer = 0;
        public TMPro.TMP_Text LayerText;

        public GameObject MenuButtons;
        public Button MusicButton;

        /// <summary>
        /// Flattened clone drawn under a dragged decoration on grids that have a ShadowLayer. Only
        /// one exists at a time.
        /// </summary>
        public GameObject ShadowItem;
        #endregion

        #region status properties
        public GameObject EditSection;
        public GameObject StatusSection;

        public TMPro.TMP_Text StatusLabel;

        public GameObject BaseDecorationsWindow;

        public TMPro.TMP_Text StatusText;

        /// <summary>
        /// Shared counters for populateUIList and CheckLoadingStatus. LoadingAssets counts loads
        /// still pending, and TotalAssets counts loads started since the last time the status
        /// finished.
        /// </summary>
        private int LoadingAssets = 0;
        private int TotalAssets = 0;

        /// <summary>
        /// When true, SetLayerText takes its music branch whatever GridLayer is.
        /// </summary>
        private bool IsMusicEdit = false;

        /// <summary>
        /// Step for MoveUp and MoveDown. The decoration moves by this, and the grid's visible layer
        /// moves by 100 times this.
        /// </summary>
        private Vector3 layerMovement = new Vector3(0,0.025f,0);
        #endregion

        void Start()
        {
        }

        void Update()
        {
            // A destroyed or unselected decoration compares equal to null under Unity's overloaded
            // ==, so the shadow is removed one frame after the selection goes away.
            if (ActiveDecoration == null && ShadowItem != null)
            {
                Destroy(ShadowItem);
            }

            if (Global.Instance.EditMode)
            {
                // Drop handling. The masks 4096 and 8192 are single-layer masks, so the grid
                // surface and the decorations are hit-tested apart. Every ray is shifted up by the
                // piece's DragOffset so it matches where the piece was drawn.
                if (Input.GetMouseButtonUp(0) && DragObject != null)
                {
                    Vector3 inputPosition = Input.mousePosition;
                    inputPosition = new Vector3(inputPosition.x, inputPosition.y + DragObject.DragOffset, inputPosition.z);
                    Ray ray = Camera.main.ScreenPointToRay(inputPosition);
                    RaycastHit hit;

                    if (Physics.Raycast(ray, out hit, 1000, 4096))
                    {
                        EditItem editItem = GetActiveEditItem();
                        if (editItem != null)
                        {
                            // A drop on the grid records the final transform in the EditItem,
                            // using layer 1 when the item has no layer.
                            editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
                            if (editItem.DecorationInstance.HasExternalNFT)
                            {
                                OpenNFTContents();
                            }
                        }
                    }
                    else
                    {
                        // A release off the grid puts the decoration back to its OriginalScale and
                        // OriginalPosition and clears the selection, but its EditItem is kept.
                        DeleteDecorationInternal();
                    }
                    DragObject = null;
                }

                // On press, first let any decoration under the pointer react, then decide whether
                // the current selection starts a drag or gets deselected.
                if (Input.GetMouseButtonDown(0))
                {
                    RaycastHit hit;
                    if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 10000, 8192))
                    {
                        Decoration decoration = hit.transform.gameObject.GetComponent<Decoration>();
                        if (decoration != null)
                        {
                            decoration.MouseDownProcess();
                        }
                    }

                    if (ActiveDecoration && ActiveDecoration.HighlightTrigger != null && ActiveDecoration.HighlightTrigger.CanInteract())
                    {
                        Vector3 inputPosition = Input.mousePosition;
                        inputPosition = new Vector3(inputPosition.x, inputPosition.y + ActiveDecoration.DragOffset, inputPosition.z);

                        // A press that misses every decoration clears both the selection and any
                        // drag.
                        if(!Physics.Raycast(Camera.main.ScreenPointToRay(inputPosition), out hit, 10000, 8192))
                        {
                            HighlightManager.DeselectAll();
                            ActiveDecoration = null;
                            DragObject = null;
                        }
                        else
                        {
                            // A press on some other decoration while a drag is set drops the
                            // selection. Otherwise the selected piece becomes the drag object.
                            // This includes the case where DragObject is null and any decoration
                            // was hit.
                            if (DragObject != null && hit.transform.gameObject != DragObject.gameObject)
                            {
                                HighlightManager.DeselectAll();
                                ActiveDecoration = null;
                            }
                            else
                            {
                                DragObject = ActiveDecoration;
                            }
                        }
                    }
                }

                if (DragObject)
                {
                    if (Input.GetMouseButton(0))
                    {
                        Vector3 inputPosition = Input.mousePosition;
                        inputPosition = new Vector3(inputPosition.x, inputPosition.y + DragObject.DragOffset, inputPosition.z);
                        Ray ray = Camera.main.ScreenPointToRay(inputPosition);
                        RaycastHit hit;
                        Transform grid = Global.Instance.Biome.Grids[Global.Instance.Editing.GridLayer].Bounds.transform;
                        // Example: grid bounds with localScale (2, 1, 1) give an aspect ratio of
                        // 2, so a fresh piece is sized (0.1, 0.2, 0.1) in the branch below.
                        float aspectratio = grid.localScale.x / grid.localScale.y;

                        if (Physics.Raycast(ray, out hit, 1000, 4096))
                        {
                            DragObject.transform.position = hit.point;
                            DragObject.SetHighlightWidth(30);
                            EditItem editItem = GetActiveEditItem();
                            if (editItem != null)
                            {
                                // The 0.003 threshold matches the miniature size used by
                                // CreateDecoration and the off-grid branch. A larger stored scale
                                // is a real placement and is reapplied. A piece still at miniature
                                // size gets the default grid size instead.
                                if (editItem.Scale.x > 0.003f)
                                {
                                    DragObject.transform.localScale = editItem.Scale;

                                    if (Global.Instance.Biome.Grids[editItem.Layer.GetValueOrDefault()].ShadowLayer != null)
                                    {
                                        // Casts straight down from the piece through the
                                        // grid-surface layer and uses the second hit, if there is
                                        // one, as the floor point for the shadow.
                                        var hits = Physics.RaycastAll(new Ray(DragObject.transform.position, Vector3.down), 1000, 4096);
                                        if (hits.Length > 1)
                                        {
                                            Vector3 newShadowPos = hits[1].point;
                                            if (ShadowItem == null)
                                            {
                                                // The shadow is a copy of the decoration squashed to
                                                // 1% height, with its highlight drawn even when
                                                // hidden behind geometry. It sits below the hit
                                                // point by its own world height plus 5.
                                                ShadowItem = Instantiate(editItem.DecorationInstance.gameObject, editItem.DecorationInstance.gameObject.transform.parent);
                                                ShadowItem.transform.localScale = Vector3.Scale(ShadowItem.transform.localScale, new Vector3(1, 0.01f, 1));
                                                ShadowItem.GetComponent<HighlightEffect>().seeThrough = HighlightPlus.SeeThroughMode.AlwaysWhenOccluded;
                                            }
                                            ShadowItem.transform.position = newShadowPos - new Vector3(0, ShadowItem.transform.lossyScale.y + 5, 0);
                                        }
                                    }
                                }
                                else
                                {
                                    DragObject.transform.localScale = new Vector3(0.1f, 0.1f * aspectratio, 0.1f);
                                    editItem.SetDecorationInstance(DragObject, editItem.Layer ?? 1);
                                }
                            }
                            else
                            {
                                Debug.LogException(new Exception("No edit item found"));
                            }
                        }
                        else
                        {
                            // Off the grid, the piece floats 4 units in front of the camera under
                            // the pointer as a 0.003-scale miniature with a thin highlight, and
                            // loses its shadow.
                            inputPosition.z = 4;
                            DragObject.transform.position = Camera.main.ScreenToWorldPoint(inputPosition);
                            DragObject.transform.localScale = new Vector3(0.003f, 0.003f * aspectratio, 0.003f);
                            DragObject.SetHighlightWidth(1);
                            if (ShadowItem != null)
                            {
                                Destroy(ShadowItem);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds EditItems to the current biome's list. If there is none, it makes an empty list
        /// and registers it in a new DeepSea BiomeSettings with the default audio tracks. Because
        /// both hold the same list, later edits reach the saved settings.
        /// </summary>
        public void SetEditItems()
        {
            EditItems = Global.Instance.CurrentBiomeSettings?.EditItems;
            if (EditItems == null)
            {
                EditItems = new List<EditItem>();
                Global.Instance.Settings.BiomeSettings.Add(new BiomeSettings { Biome = Biomes.DeepSea, EditItems = EditItems, ActiveAudioTracks = AudioManager.Instance.DefaultTracks() });
            }
        }

        /// <summary>
        /// Turning edit mode off hides the grids and uploads settings_v2.json, so every layout
        /// change of the session (floor tile, moves, scales, rotations, deletions) is kept.
        /// </summary>
        public void ToggleEdit()
        {
            Global.Instance.EditMode = !Global.Instance.EditMode;
            if (Global.Instance.EditMode)
            {
                Global.Instance.UIManager.ShowUIElement(ToolboxPanel);
                // Entering edit mode runs the wallet check and layer setup over several frames.
                // Leaving it happens at once below.
                StartCoroutine(InitEditTiles());
            }
            else
            {
                HighlightManager.DeselectAll();
                Global.Instance.UIManager.HideUIElement(ToolboxPanel);
                foreach (Grid item in Global.Instance.Biome.Grids)
                {
                    if (item.GridTiles != null)
                    {
                        // Only grids that have GridTiles get their Layer hidden here.
                        item.GridTiles.SetActive(false);
                        item.Layer.SetActive(false);
                    }
                }

                LayerText.gameObject.SetActive(false);

                Global.Instance.PlayFabManager.UploadConfig(Global.SETTINGSJSON, Global.Instance.Settings);
                ActiveDecoration = null;
                ClearSelectedTiles();
            }
        }

        /// <summary>
        /// Shows the status section while the wallets are re-scanned, then switches to the edit
        /// section on layer 1. The scan is skipped when UIManager is already checking a wallet.
        /// </summary>
        private IEnumerator InitEditTiles()
        {
            StatusSection.SetActive(true);
            EditSection.SetActive(false);
            if (!Global.Instance.UIManager.CheckingWallet)
            {
                int currentWallet = -1;
                Global.Instance.UIManager.ProcessedAssetsExisting = 0;
                Global.Instance.UIManager.ProcessedAssetsNew = 0;
                Global.Instance.UIManager.ProcessedAssetsDeleted = 0;
                Global.Instance.UIManager.AssetsConfirmed.text = "0 assets confirmed";
                Global.Instance.UIManager.AssetsAdded.text = "0 assets added";
                Global.Instance.UIManager.AssetsDeleted.text = "0 assets deleted";
                // Polls every 0.1 s. Each time UIManager.WalletsProcessed moves past
                // currentWallet, the next wallet is sent to UpdateWalletAssets in changes-only
                // mode. The loop ends once WalletsProcessed reaches the number of wallets, and is
                // skipped when there are none.
                while (Global.Instance.UIManager.WalletsProcessed < Global.Instance.Account.wallets.Count)
                {
                    if (currentWallet < Global.Instance.UIManager.WalletsProcessed)
                    {
                        currentWallet++;
                        Global.Instance.UIManager.ProcessChangesOnly = true;
                        Debug.Log("Processing wallet " + Global.Instance.Account.wallets[currentWallet].stake);
                        StatusLabel.text = string.Format("Checking wallet {0}...", currentWallet + 1);
                        Global.Instance.UIManager.UpdateWalletAssets(Global.Instance.Account.wallets[currentWallet], null);
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                Global.Instance.UIManager.ProcessChangesOnly = false;
                Global.Instance.UIManager.WalletsProcessed = 0;

                // After any added or deleted asset, all generated NFT and fish entries are
                // destroyed, leaving only the templates. SetLayerText rebuilds a list only when it
                // holds no active ToolboxItem, so the next visit lists the new holdings.
                if (Global.Instance.UIManager.ProcessedAssetsNew > 0 || Global.Instance.UIManager.ProcessedAssetsDeleted > 0)
                {
                    foreach (Transform item in NFTUIList.transform)
                    {
                        if (item.gameObject.GetComponent<ToolboxItem>() != NFTTemplateToolboxItem)
                        {
                            Destroy(item.gameObject);
                        }
                    }

                    foreach (Transform item in FishUIList.transform)
                    {
                        if (item.gameObject.GetComponent<ToolboxItem>() != FishTemplateToolboxItem)
                        {
                            Destroy(item.gameObject);
                        }
                    }
                }
            }

            StatusSection.SetActive(false);
            EditSection.SetActive(true);

            SetEditItems();
            ClearSelectedTiles();
            GridLayer = 1;
            SetLayerTiles();
            SetLayerText();

            // The array includes inactive buttons in hierarchy order, and SetLayerText relies on
            // that order for indexes 0 to 4. The second button is clicked, then the first one a
            // moment later, so the first one's panel is what stays open.
            Button[] buttons = MenuButtons.GetComponentsInChildren<Button>(true);
            buttons[1].onClick.Invoke();
            yield return new WaitForSeconds(0.01f);
            buttons[0].onClick.Invoke();
        }

        /// <summary>
        /// Shows or hides each toolbox entry by wallet ownership. Every child is expected to carry
        /// a ToolboxItem. Entries without a PolicyRequired are left alone, and in demo mode the
        /// RequiresMatch entries are also left as they are.
        /// </summary>
        public void CheckValidDecorations(GameObject list)
        {
            for (int i = 0; i < list.transform.childCount; i++)
            {
                ToolboxItem item = list.transform.GetChild(i).GetComponent<ToolboxItem>();

                if (!Global.Instance.IsDemoMode && item.RequiresMatch && !string.IsNullOrEmpty(item.PolicyRequired))
                {
                    bool found = false;
                    foreach (var wallet in Global.Instance.Account.wallets)
                    {
                        // An asset matches when its policy is right and its name, with " #"
                        // removed and trailing digits trimmed, equals DecorationName (or
                        // AudioTrack when DecorationName is empty). Example: "Coral Reef #012"
                        // becomes "Coral Reef012" and then "Coral Reef".
                        if (wallet.externalassets.Exists(ea => ea.policy_id == item.PolicyRequired && ea.name != null && ea.name.Replace(" #", "").TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }) == (!string.IsNullOrEmpty(item.DecorationName) ? item.DecorationName : item.AudioTrack)))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        item.gameObject.SetActive(false);
                        if (!string.IsNullOrEmpty(item.AudioTrack))
                        {
                            // A track whose NFT is no longer held is also removed from the active
                            // playlist.
                            AudioManager.Instance.ActiveAudioTracks.Remove(item.AudioTrack);
                        }
                    }
                    else
                    {
                        item.gameObject.SetActive(true);
                    }
                }
                else if (!item.RequiresMatch && !string.IsNullOrEmpty(item.PolicyRequired))
                {
                    bool found = false;
                    foreach (var wallet in Global.Instance.Account.wallets)
                    {
                        // Entries with RequiresMatch off need only some asset under the policy,
                        // whatever its name.
                        if (wallet.externalassets.Exists(ea => ea.policy_id == item.PolicyRequired))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        item.gameObject.SetActive(false);
                    }
                    else
                    {
                        item.gameObject.SetActive(true);
                    }
                }
            }
        }

        public void TryAddSelectedTile(GridTile gridTile)
        {
            if (!SelectedTiles.Exists(st => st == gridTile))
            {
                SelectedTiles.Add(gridTile);
            }
        }

        public void ClearSelectedTiles()
        {
            SelectedTiles.Clear();
        }

        /// <summary>
        /// Only active decorations on the selected tiles are destroyed. The index steps back after
        /// RemoveAt so the element moved into slot i is not skipped.
        /// </summary>
        public void DeleteSelectedTilesDecorations()
        {
            foreach (GridTile gridTile in SelectedTiles)
            {
                for (int i = 0; i < gridTile.Decorations.Count; i++)
                {
                    if (gridTile.Decorations[i].gameObject.activeSelf)
                    {
                        Destroy(gridTile.Decorations[i].gameObject);
                        gridTile.Decorations.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first EditItem whose DecorationInstance is the selected decoration. It
        /// returns null when nothing is selected or no record points at it, and every toolbar
        /// action then does nothing to the decoration.
        /// </summary>
        private EditItem GetActiveEditItem()
        {
            if (ActiveDecoration != null)
            {
                return EditItems.Where(ei => ei.DecorationInstance == ActiveDecoration).FirstOrDefault();
            }
            return null;
        }

        private void DeleteDecorationInternal()
        {
            ActiveDecoration.transform.localScale = ActiveDecoration.OriginalScale;
            ActiveDecoration.transform.localPosition = ActiveDecoration.OriginalPosition;
            ActiveDecoration.HighlightEffect.enabled = false;
            ActiveDecoration = null;
            DragObject = null;
        }

        /// <summary>
        /// Removes the saved record and destroys the object. ActiveDecoration is not set to null
        /// here, but it reads as null once Unity destroys the object at the end of the frame.
        /// </summary>
        public void DeleteDecoration()
        {
            EditItem editItem = GetActiveEditItem();
            if (editItem != null)
            {
                EditItems.Remove(editItem);
            }
            Destroy(ActiveDecoration.gameObject);
        }

        public void ScaleUp()
        {
            EditItem editItem = GetActiveEditItem();
            if (editItem != null)
            {
                // Multiplier and scale change together, so repeated steps compound. Example: two
                // ScaleUp calls give 1.21, and a ScaleDown after them gives 1.1. The shadow keeps
                // its squashed proportions.
                ActiveDecoration.Multiplier *= 1.1f;
                ActiveDecoration.transform.localScale *= 1.1f;

                if (ShadowItem != null)
                {
                    ShadowItem.transform.localScale *= 1.1f;
                }
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        public void ScaleDown()
        {
            EditItem editItem = GetActiveEditItem();
            if (editItem != null)
            {
                ActiveDecoration.Multiplier /= 1.1f;
                ActiveDecoration.transform.localScale /= 1.1f;

                if (ShadowItem != null)
                {
                    ShadowItem.transform.localScale /= 1.1f;
                }
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        public void MoveUp()
        {
            EditItem editItem = GetActiveEditItem();

            // The grid's visible layer moves by (0, 2.5, 0) even when nothing is selected. A
            // selected decoration moves by only 0.025 in its parent's local space.
            Global.Instance.Biome.Grids[GridLayer].Layer.transform.localPosition += (layerMovement * 100);

            if (editItem != null)
            {
                ActiveDecoration.transform.localPosition += layerMovement;
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        public void MoveDown()
        {
            EditItem editItem = GetActiveEditItem();

            Global.Instance.Biome.Grids[GridLayer].Layer.transform.localPosition -= (layerMovement * 100);

            if (editItem != null)
            {
                ActiveDecoration.transform.localPosition -= layerMovement;
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        /// <summary>
        /// Layer 0 takes a single floor tile. It replaces every layer-0 record and every child of
        /// the floor bounds, and the new tile is placed directly with no drag. On other layers,
        /// outer domes attach to the biome root and open the NFT panel. Every other piece starts as
        /// a selected miniature under the pointer, which the Update drag loop then moves.
        /// </summary>
        public void CreateDecoration(Decoration decoration)
        {
            if (GridLayer == 0)
            {
                foreach (var item in EditItems.Where(ei => ei.Layer == 0).ToList())
                {
                    // Destroying all children below also removes any untracked objects under the
                    // floor bounds.
                    Destroy(item.DecorationInstance.gameObject);
                    EditItems.Remove(item);
                }

                for (int i = 0; i < Global.Instance.Biome.Grids[GridLayer].Bounds.transform.childCount; i++)
                {
                    Destroy(Global.Instance.Biome.Grids[GridLayer].Bounds.transform.GetChild(i).gameObject);
                }

                DragObject = Instantiate(decoration, Global.Instance.Biome.Grids[GridLayer].Bounds.transform);
                DragObject.Layer = GridLayer;
                DragObject.transform.localPosition = new Vector3(0, -0.5f, 0);
                DragObject.transform.localScale = new Vector3(1, 1, 1);

                // The floor tile is recorded with a Multiplier of 8, and DragObject is cleared so
                // Update does not start dragging it.
                EditItem newEditable = new EditItem();
                newEditable.SetDecorationInstance(DragObject, GridLayer);
                newEditable.Multiplier = 8;
                DragObject.Multiplier = 8;
                DragObject = null;
                EditItems.Add(newEditable);
            }
            else
            {
                ExternalDecoration extDecoration = null;
                // An exact type test, so a subclass of ExternalDecoration is handled like a plain
                // decoration.
                if (decoration.GetType() == typeof(ExternalDecoration))
                {
                    extDecoration = (ExternalDecoration)decoration;
                }

                if (extDecoration != null && extDecoration.IsOuterDome)
                {
                    Decoration newOuterDome = Instantiate(decoration, Global.Instance.Biome.transform);
                    EditObject = new EditItem();
                    EditObject.SetDecorationInstance(newOuterDome, GridLayer);
                    ActiveDecoration = newOuterDome;

                    OpenNFTContents();
                }
                else
                {
                    // The regular path sets both DragObject and ActiveDecoration, so the held
                    // button in Update moves the piece at once, and its EditItem is already in
                    // EditItems.
                    DragObject = Instantiate(decoration, Global.Instance.Biome.Grids[GridLayer].Bounds.transform);
                    DragObject.Layer = GridLayer;
                    DragObject.Multiplier = 1;
                    Vector3 inputPosition = Input.mousePosition;
                    inputPosition.z = 4;
                    DragObject.transform.position = Camera.main.ScreenToWorldPoint(inputPosition);
                    DragObject.transform.localScale = new Vector3(0.003f, 0.003f, 0.003f);

                    EditObject = new EditItem();
                    EditObject.SetDecorationInstance(DragObject, GridLayer);
                    EditItems.Add(EditObject);
                    ActiveDecoration = DragObject;
                }
            }
        }

        private void OpenNFTContents()
        {
            ToolboxPanel.GetComponent<WindowManager>().OpenPanel("NFTContents");
            StatusText.text = "Click to apply an NFT to your decoration";
        }

        /// <summary>
        /// Rebuilds the saved layout. Prefabs already in Decorations are applied at once, and the
        /// rest load asynchronously. Each item ends in ApplyItem, which lowers the count that
        /// InitItemsToLoad set.
        /// </summary>
        public void ApplySavedItems()
        {
            SetEditItems();
            Global.Instance.CurrentBiomeSettings.InitItemsToLoad();
            
            foreach (EditItem item in EditItems)
            {
                Decoration source = Decorations.Where(d => d.PrefabName == item.Decoration).FirstOrDefault();
                if (source != null)
                {
                    ApplyItem (item, source);
                }
                else
                {
                    // The foreach variable is fresh for each loop pass, so every callback applies
                    // its own item.
                    StartCoroutine(Decoration.LoadAsset(item.Decoration, 0, (index, loadedObject) =>
                    {
                        source = loadedObject.GetComponent<Decoration>();
                        ApplyItem(item, source);
                    }));
                }
            }
        }

        /// <summary>
        /// Recreates one saved decoration under its grid's bounds, defaulting to layer 1, and
        /// stores the instance back in the record. The rotation is rebuilt from the four stored
        /// components as they are, and a Multiplier of 0 is read as 1.
        /// </summary>
        public void ApplyItem(EditItem item, Decoration source)
        {
            Decoration newdecoration = Instantiate(source, Global.Instance.Biome.Grids[item.Layer ?? 1].Bounds.transform);
            newdecoration.transform.localPosition = item.Position;
            newdecoration.transform.localScale = item.Scale;
            newdecoration.transform.rotation = new Quaternion(item.Rotation.x, item.Rotation.y, item.Rotation.z, item.Rotation.w);
            newdecoration.Layer = item.Layer ?? 1;
            newdecoration.Multiplier = item.Multiplier == 0 ? 1 : item.Multiplier;
            item.DecorationInstance = newdecoration;

            if (newdecoration.HasExternalNFT && !string.IsNullOrWhiteSpace(item.AssetInfo))
            {
                // JObject.Parse throws when AssetInfo is not a JSON object. A missing "asset"
                // token becomes an empty string through Convert.ToString and is skipped.
                var token = JObject.Parse(item.AssetInfo);
                string assetid = Convert.ToString(token.SelectToken("asset"));
                if (!string.IsNullOrWhiteSpace(assetid))
                {
                    // The saved NFT is reattached only when some wallet still holds an external
                    // asset with the same asset id.
                    bool found = false;
                    foreach (var wallet in Global.Instance.Account.wallets)
                    {
                        if (wallet.externalassets.Exists(ea => ea.asset == assetid))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        ((ExternalDecoration)newdecoration).AssignAsset(item.AssetInfo);
                    }
                }
            }

            Global.Instance.CurrentBiomeSettings.DecreaseItemsToLoad();
        }

        public void MusicToggle()
        {
            IsMusicEdit = !IsMusicEdit;
            SetLayerText();
        }

        /// <summary>
        /// Clamped at the top. Example: with 4 grids, LayerUp from 3 stays at 3. The text and tiles
        /// are refreshed either way.
        /// </summary>
        public void LayerUp()
        {
            GridLayer++;
            if (GridLayer >= Global.Instance.Biome.Grids.Count)
            {
                GridLayer = Global.Instance.Biome.Grids.Count - 1;
            }
            SetLayerText();
            SetLayerTiles();
        }

        public void LayerDown()
        {
            GridLayer--;
            if (GridLayer < 0)
            {
                GridLayer = 0;
            }
            SetLayerText();
            SetLayerTiles();
        }

        /// <summary>
        /// Sets the label to the grid's name, then picks the menu buttons and list for the layer.
        /// Music edit (-1) hides all five buttons. Layer 0 is floor tiles, 1 is decorations, 2 is
        /// NFTs and 3 is fish. Any higher layer changes only the label.
        /// </summary>
        public void SetLayerText()
        {
            LayerText.gameObject.SetActive(true);
            LayerText.text = Global.Instance.Biome.Grids[GridLayer].name;

            Button[] buttons = MenuButtons.GetComponentsInChildren<Button>(true);
            switch (IsMusicEdit ? -1 : GridLayer)
            {
                case -1:
                    buttons[0].gameObject.SetActive(false);
                    buttons[1].gameObject.SetActive(false);
                    buttons[2].gameObject.SetActive(false);
                    buttons[3].gameObject.SetActive(false);
                    buttons[4].gameObject.SetActive(false);
                    ToolboxPanel.GetComponent<WindowManager>().OpenPanel("Music");
                    StatusText.text = "Click to add or remove songs from playlist";
                    break;
                case 0:
                    buttons[0].gameObject.SetActive(false);
                    buttons[1].gameObject.SetActive(false);
                    buttons[2].gameObject.SetActive(true);
                    buttons[3].gameObject.SetActive(false);
                    buttons[4].gameObject.SetActive(false);
                    buttons[2].onClick.Invoke();
                    populateUIList(TilesUIList, "Click to select your floor tile");

                    break;
                case 1:
                    buttons[0].gameObject.SetActive(true);
                    buttons[1].gameObject.SetActive(true);
                    buttons[2].gameObject.SetActive(false);
                    buttons[3].gameObject.SetActive(false);
                    buttons[4].gameObject.SetActive(false);
                    buttons[0].onClick.Invoke();
                    populateUIList(BaseDecorationsUIList, "Drag and Drop to customise your aquarium");
                    populateUIList(DecorationsUIList, "Drag and Drop to customise your aquarium");

                    break;
                case 2:
                    buttons[0].gameObject.SetActive(false);
                    buttons[1].gameObject.SetActive(false);
                    buttons[2].gameObject.SetActive(false);
                    buttons[3].gameObject.SetActive(false);
                    buttons[4].gameObject.SetActive(true);
                    buttons[4].onClick.Invoke();

                    // The NFT list is built only when it has no active entries and the account has
                    // a username. Each wallet's named external assets are added sorted by name,
                    // and each entry carries its asset serialized as JSON.
                    if (NFTUIList.GetComponentInChildren<ToolboxItem>() == null && Global.Instance.Account != null && Global.Instance.Account.username != null)
                    {
                        foreach (var wallet in Global.Instance.Account.wallets)
                        {
                            foreach (var asset in wallet.externalassets.Where(ea => ea.name != null).OrderBy(ea => ea.name))
                            {
                                ToolboxItem newNFTItem = Instantiate(NFTTemplateToolboxItem, NFTUIList.transform);
                                newNFTItem.GetComponentInChildren<TMPro.TMP_Text>().text = asset.name;
                                newNFTItem.ExternalAsset = JsonConvert.SerializeObject(asset);
                                newNFTItem.gameObject.SetActive(true);
                            }
                        }
                    }
                    StatusText.text = "Drag and Drop to customise your aquarium";

                    break;
                case 3:
                    buttons[0].gameObject.SetActive(false);
                    buttons[1].gameObject.SetActive(false);
                    buttons[2].gameObject.SetActive(false);
                    buttons[3].gameObject.SetActive(true);
                    buttons[4].gameObject.SetActive(false);
                    buttons[3].onClick.Invoke();

                    if (FishUIList.GetComponentInChildren<ToolboxItem>() == null && Global.Instance.Account != null && Global.Instance.Account.username != null)
                    {
                        foreach (var wallet in Global.Instance.Account.wallets)
                        {
                            // Fish already in the Fishes cache are added at once. Others are
                            // loaded, cached by name when not present, and then added, so these
                            // entries can show up in any order.
                            foreach (var asset in wallet.fishassets.OrderBy(fa => fa.fishname))
                            {
                                Fish fish = Fishes.Where(f => f.name == asset.fishname).FirstOrDefault();
                                if (fish != null)
                                {
                                    AddFishToUIList(fish, asset);
                                }
                                else
                                {
                                    StartCoroutine(Fish.LoadAsset(asset.fishname, 0, (i, sourceFish) =>
                                    {
                                        Fish loadedFish = sourceFish.GetComponent<Fish>();
                                        if (!Fishes.Exists(f => f.name == sourceFish.name))
                                        {
                                            Fishes.Add(loadedFish);
                                        }
                                        AddFishToUIList(loadedFish, asset);
                                    }));
                                }
                            }
                        }

                        // When any wallet holds an asset under this policy, three more fish are
                        // loaded and added. Each one's details come from the on-chain lookup and
                        // are deserialized into fishassetcontents.
                        if (Global.Instance.Account.wallets.Exists(w => w.externalassets.Exists(ea => ea.policy_id == "c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce68")))
                        {
                            StartCoroutine(Fish.LoadAsset("Angelfish", 0, (i, sourceFish) =>
                            {
                                Fish fish = sourceFish.GetComponent<Fish>();
                                if (!Fishes.Exists(f => f.name == sourceFish.name))
                                {
                                    Fishes.Add(fish);
                                }
                                StartCoroutine(Global.Instance.CardanoManager.GetNFTInfoFromBlockchain("c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce6842697466696e7378426f6b6568416e67656c", false, contents =>
                                {
                                    fishassetcontents item = JsonConvert.DeserializeObject<fishassetcontents>(contents);
                                    AddFishToUIList(fish, item);
                                }, null));                                
                            }));

                            StartCoroutine(Fish.LoadAsset("BubbleEye", 0, (i, sourceFish) =>
                            {
                                Fish fish = sourceFish.GetComponent<Fish>();
                                if (!Fishes.Exists(f => f.name == sourceFish.name))
                                {
                                    Fishes.Add(fish);
                                }
                                StartCoroutine(Global.Instance.CardanoManager.GetNFTInfoFromBlockchain("c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce6842697466696e7378426f6b6568427562626c65457965", false, contents =>
                                {
                                    fishassetcontents item = JsonConvert.DeserializeObject<fishassetcontents>(contents);
                                    AddFishToUIList(fish, item);
                                }, null));
                            }));

                            StartCoroutine(Fish.LoadAsset("Shagtop", 0, (i, sourceFish) =>
                            {
                                Fish fish = sourceFish.GetComponent<Fish>();
                                if (!Fishes.Exists(f => f.name == sourceFish.name))
                                {
                                    Fishes.Add(fish);
                                }
                                StartCoroutine(Global.Instance.CardanoManager.GetNFTInfoFromBlockchain("c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce6842697466696e7378426f6b656853686167746f70", false, contents =>
                                {
                                    fishassetcontents item = JsonConvert.DeserializeObject<fishassetcontents>(contents);
                                    AddFishToUIList(fish, item);
                                }, null));
                            }));
                        }
                    }

                    StatusText.text = "Click to add or remove your fish";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hidden entries are filtered first so only owned items are loaded. The index i is passed
        /// into each load so the callback can find the same child later, which assumes the child
        /// order does not change while loads are pending.
        /// </summary>
        private void populateUIList(GameObject uilist, string successText)
        {
            CheckValidDecorations(uilist);
            for (int i = 0; i < uilist.transform.childCount; i++)
            {
                ToolboxItem item = uilist.transform.GetChild(i).GetComponent<ToolboxItem>();
                if (item != null && item.gameObject.activeSelf && item.Decoration == null && !string.IsNullOrEmpty(item.DecorationName))
                {
                    LoadingAssets++;
                    TotalAssets++;
                    StartCoroutine(Decoration.LoadAsset(item.DecorationName, i, (index, loadedObject) =>
                    {
                        LoadingAssets--;
                        uilist.transform.GetChild(index).GetComponent<ToolboxItem>().Decoration = loadedObject.GetComponent<Decoration>();
                    }));
                }
            }
            StartCoroutine(CheckLoadingStatus(successText));
        }

        /// <summary>
        /// Example: with 8 loads started and 2 pending, it shows "Loading Assets 75%...". When
        /// nothing is pending, the loop is skipped, so TotalAssets is never 0 inside the division.
        /// Two lists filled in a row share these counters.
        /// </summary>
        private IEnumerator CheckLoadingStatus(string successText)
        {
            while (LoadingAssets > 0)
            {
                StatusText.text = string.Format("Loading Assets {0}%...", Math.Round(((TotalAssets - LoadingAssets) / (float)TotalAssets) * 100, 0));
                yield return new WaitForSeconds(0.1f);
            }
            TotalAssets = 0;
            StatusText.text = successText;
        }

        /// <summary>
        /// Works on a copy of the prefab. The copy takes the on-chain name when an asset is given,
        /// and the new entry links that copy and its asset before CalculateIsActiveFish runs.
        /// </summary>
        private void AddFishToUIList(Fish fish, fishassetcontents asset)
        {
            Fish newFish = Instantiate(fish);
            if (asset != null)
            {
                newFish.name = asset.onchain_metadata.name;
            }
            ToolboxItem newToolboxItem = Instantiate(FishTemplateToolboxItem, FishUIList.transform);
            newToolboxItem.GetComponentInChildren<TMPro.TMP_Text>().text = newFish.name;
            newToolboxItem.ButtonImage.GetComponent<Image>().sprite = newFish.Image;
            newToolboxItem.Fish = newFish;
            newFish.Asset = asset;
            newToolboxItem.CalculateIsActiveFish();
            newToolboxItem.gameObject.SetActive(true);
        }

        public void ClearAllFish()
        {
            // The default overload finds only active ToolboxItems, so an inactive template is not
            // destroyed.
            ToolboxItem[] toolboxItems = FishUIList.GetComponentsInChildren<ToolboxItem>();
            foreach (ToolboxItem item in toolboxItems)
            {
                Destroy(item.gameObject);
            }
        }

        /// <summary>
        /// Hides every grid's visible layer, then shows the current one along with its ShadowLayer,
        /// if it has one.
        /// </summary>
        public void SetLayerTiles()
        {
            foreach (Grid item in Global.Instance.Biome.Grids)
            {
                if (item.Layer != null)
                {
                    item.Layer.SetActive(false);
                }
            }
            if (Global.Instance.Biome.Grids[GridLayer].Layer != null)
            {
                Global.Instance.Biome.Grids[GridLayer].Layer.SetActive(true);
                if (Global.Instance.Biome.Grids[GridLayer].ShadowLayer != null)
                {
                    Global.Instance.Biome.Grids[GridLayer].ShadowLayer.SetActive(true);
                }
            }
        }

        public void RotateDecorationLeft()
        {
            EditItem editItem = GetActiveEditItem();

            if (editItem != null)
            {
                // Rotates 15 degrees around the piece's own up axis, positive here and negative in
                // RotateDecorationRight. A shadow copies the new rotation.
                ActiveDecoration.transform.Rotate(Vector3.up, 15);
                if (ShadowItem != null)
                {
                    ShadowItem.transform.rotation = ActiveDecoration.transform.rotation;
                }
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }
        public void RotateDecorationRight()
        {
            EditItem editItem = GetActiveEditItem();

            if (editItem != null)
            {
                ActiveDecoration.transform.Rotate(Vector3.up, -15);
                if (ShadowItem != null)
                {
                    ShadowItem.transform.rotation = ActiveDecoration.transform.rotation;
                }
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        public void FlipDecoration()
        {
            EditItem editItem = GetActiveEditItem();

            if (editItem != null)
            {
                // Turns the piece 180 degrees around its own left axis, turning it upside down,
                // and records the result.
                ActiveDecoration.transform.Rotate(Vector3.left, 180);
                editItem.SetDecorationInstance(ActiveDecoration, editItem.Layer ?? 1);
            }
        }

        /// <summary>
        /// Only toggles edit mode, so the upload happens only when this is called while edit mode
        /// is on.
        /// </summary>
        public void Save()
        {
            ToggleEdit();
        }
    }
}
