// The game's scenes and Addressables catalogue, built in code as the Unity scenes would hold them.
// Art is blank placeholders: plain materials, empty sprites, silent clips.
using System.Collections.Generic;
using DigitalRubyShared;
using HighlightPlus;
using IxvoVo.Aquarium;
using LowPolyUnderwaterPack;
using Michsky.UI.ModernUIPack;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Grid = IxvoVo.Aquarium.Grid;

namespace Example
{
    /// <summary>
    /// Scenes is a static builder. Load registers asset factories and scene builders with Engine
    /// and then loads "Main", and the factories and builders run whenever those are requested. Grid
    /// reads _gridTile, which only the GridTile factory sets, so that factory must have run before
    /// the "Aquarium" scene is built.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// These policy strings are handed to ToolboxItem.PolicyRequired on the gated items below:
        /// CoralPolicy on Coral, ArtPolicy on Treasure, MusicPolicy on Deep Blue.
        /// </summary>
        public const string FishPolicy = "c16777d742784b7acd3940e0356596d313e141200fe8e48c8df16ba7";
        public const string MusicPolicy = "c0c34da81efaa0c284e73fd89c6a8cf785116addd49befe7d96a0c24";
        public const string ArtPolicy = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c";
        public const string CoralPolicy = "d0c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0a1c0";

        /// <summary>
        /// Each name gets its own asset key through Fish.GetFullFishName, and its own factory.
        /// </summary>
        public static readonly string[] FishNames =
        {
            "Jawbreaker - Common", "Hawkfin - Common", "Discus - Common", "Puffanha - Common", "Sawback - Common",
            "Angelfish", "BubbleEye", "Shagtop", "Jawbreaker - Rare"
        };

        /// <summary>
        /// The asset path appends the whole entry to the audio folder, while the clip name keeps
        /// only the text after the first slash. "Ixvovo/Ocean Drift" becomes
        /// "Assets/Ixvovo/Audio/Ixvovo/Ocean Drift.mp3" with clip name "Ocean Drift".
        /// </summary>
        public static readonly string[] Tracks = { "Ixvovo/Ocean Drift", "Ixvovo/Kelp Forest", "Ixvovo/Deep Blue" };

        /// <summary>
        /// One instance of each material, shared by every renderer it is assigned to, so a change
        /// to Plain reaches every box, fish and decoration that uses it.
        /// </summary>
        private static readonly Material Plain = new Material(Shader.Find("Standard")) { name = "Plain" };
        private static readonly Material Caustics = new Material(Shader.Find("Standard")) { name = "Caustics" };
        /// <summary>
        /// Its alpha of 0.1 makes it the translucent one among these four.
        /// </summary>
        private static readonly Material SunShafts = new Material(Shader.Find("Standard")) { name = "SunShafts", color = new Color(1, 1, 1, 0.1f) };
        private static readonly Material Sphere = new Material(Shader.Find("Standard")) { name = "Sphere" };
        /// <summary>
        /// Set by the GridTile factory each time it runs and read by Grid as the template for every
        /// grid.
        /// </summary>
        private static GameObject _gridTile;

        /// <summary>Registers the layer names, the Addressables catalogue and both scenes, and loads the main one.</summary>
        public static void Load()
        {
            // Layer 12 holds the grids' Layer and ShadowLayer boxes, and layer 13 holds every
            // decoration built by Prefab.
            Engine.SetLayerName(12, "EditLayer");
            Engine.SetLayerName(13, "Decorations");
            foreach (var name in new[] { "Rock", "Sand Castle", "Plant", "Coral", "Treasure" })
            {
                // C# creates a fresh `name` for each foreach pass, so each captured factory builds
                // its own decoration.
                Engine.RegisterAsset(IxvoVo.Aquarium.Decoration.GetFullAssetName(name), () => Prefab<Decoration>(name).gameObject);
            }
            foreach (var name in new[] { "Sand Tile", "Pebble Tile" })
            {
                // Tiles are registered the same way as the other decorations, so they are
                // Decoration prefabs on layer 13 as well.
                Engine.RegisterAsset(IxvoVo.Aquarium.Decoration.GetFullAssetName(name), () => Prefab<Decoration>(name).gameObject);
            }
            Engine.RegisterAsset(IxvoVo.Aquarium.Decoration.GetFullAssetName("NFT Frame"), NftFrame);
            // The dome differs from the NFT Frame by its flags and by TargetSize 1024 instead of
            // 16.
            Engine.RegisterAsset(IxvoVo.Aquarium.Decoration.GetFullAssetName("Outer Dome"), () =>
            {
                var dome = Prefab<ExternalDecoration>("Outer Dome");
                dome.HasExternalNFT = dome.IsOuterDome = dome.RequireSquare = true;
                dome.TargetSize = 1024;
                return dome.gameObject;
            });
            foreach (var name in FishNames)
            {
                // Each fish is an object with a Fish component, a 1×1 sprite built from a blank
                // texture, and a renderer using Plain.
                Engine.RegisterAsset(Fish.GetFullFishName(name), () =>
                {
                    var fish = Make(name).AddComponent<Fish>();
                    fish.Image = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                    fish.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Plain;
                    return fish.gameObject;
                });
            }
            foreach (var track in Tracks)
            {
                // 44100 samples of two channels at 44100 Hz make a one-second clip; the final
                // false means it is not streamed.
                Engine.RegisterAsset("Assets/Ixvovo/Audio/" + track + ".mp3", () => AudioClip.Create(track.Substring(track.IndexOf('/') + 1), 44100, 2, 44100, false));
            }
            Engine.RegisterAsset("Assets/Ixvovo/Prefabs/GridTile.prefab", () =>
            {
                _gridTile = Make("GridTile");
                // new Material(Plain) copies Plain, so the tile's 0.3 alpha does not change the
                // shared material.
                _gridTile.AddComponent<MeshRenderer>().sharedMaterial = new Material(Plain) { name = "Tile", color = new Color(1, 1, 1, 0.3f) };
                _gridTile.AddComponent<GridTile>();
                return _gridTile;
            });
            // Both scenes are registered before the load, so the name "Main" has a builder when it
            // is asked for.
            Engine.RegisterScene("Main", BuildMain);
            Engine.RegisterScene("Aquarium", BuildAquarium);
            SceneManager.LoadScene("Main");
        }

        /// <summary>
        /// SetParent with false keeps the local position, rotation and scale instead of preserving
        /// world ones. Passing active false lets windows and templates start hidden, and therefore
        /// absent from Show and Snapshot.
        /// </summary>
        private static GameObject Make(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            go.SetActive(active);
            return go;
        }

        /// <summary>
        /// A thin solid piece with a collider and a Plain renderer on the given layer; Grid uses it
        /// for the layer planes.
        /// </summary>
        private static GameObject Box(string name, Transform parent, Vector3 position, Vector3 scale, int layer)
        {
            var go = Make(name, parent);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            go.layer = layer;
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshRenderer>().sharedMaterial = Plain;
            return go;
        }

        /// <summary>
        /// Every decoration gets layer 13, the Plain and Caustics materials, a collider, the two
        /// highlight components and finally the requested Decoration type.
        /// </summary>
        private static T Prefab<T>(string name) where T : IxvoVo.Aquarium.Decoration
        {
            var go = Make(name);
            go.layer = 13;
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { Plain, Caustics };
            go.AddComponent<BoxCollider>();
            go.AddComponent<HighlightEffect>();
            go.AddComponent<HighlightTrigger>();
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The frame carries a VideoPlayer itself, plus a child "Gif" with its own renderer for GIF
        /// playback.
        /// </summary>
        private static GameObject NftFrame()
        {
            var frame = Prefab<ExternalDecoration>("NFT Frame");
            frame.HasExternalNFT = true;
            frame.TargetSize = 16;
            frame.gameObject.AddComponent<VideoPlayer>();
            var gif = Make("Gif", frame.transform);
            gif.AddComponent<MeshRenderer>().sharedMaterial = Plain;
            gif.AddComponent<ProGifPlayerRenderer>();
            return frame.gameObject;
        }

        /// <summary>
        /// The default empty text keeps the label out of Describe until something sets it.
        /// </summary>
        private static TMP_Text Label(string name, Transform parent, string text = "")
        {
            var label = Make(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        private static TMP_InputField Field(string name, Transform parent)
        {
            return Make(name, parent).AddComponent<TMP_InputField>();
        }

        /// <summary>
        /// Each button also gets an Image, and its single listener is the given action, which
        /// Host.Click invokes.
        /// </summary>
        private static Button Button(string name, Transform parent, UnityAction onClick)
        {
            var button = Make(name, parent).AddComponent<Button>();
            button.gameObject.AddComponent<Image>();
            button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Windows start inactive with an Animator, so they appear in a snapshot only once
        /// something activates them.
        /// </summary>
        private static T Window<T>(string name, Transform parent) where T : Component
        {
            var window = Make(name, parent, false);
            window.AddComponent<Animator>();
            return window.AddComponent<T>();
        }

        /// <summary>
        /// An item gets a faint background, a Button wired to its own Clicked, a "ButtonImage"
        /// child and a "Label" child showing its name. The optional fields choose a decoration, an
        /// audio track and a policy requirement, and `match` sets RequiresMatch.
        /// </summary>
        private static ToolboxItem Item(string name, Transform parent, string decoration = null, string track = null, string policy = null, bool match = false)
        {
            var item = Make(name, parent).AddComponent<ToolboxItem>();
            item.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.05f);
            item.gameObject.AddComponent<Button>().onClick.AddListener(item.Clicked);
            item.ButtonImage = Make("ButtonImage", item.transform);
            item.ButtonImage.AddComponent<Image>();
            Label("Label", item.transform, name);
            item.DecorationName = decoration;
            item.AudioTrack = track;
            item.PolicyRequired = policy;
            item.RequiresMatch = match;
            return item;
        }

        /// <summary>
        /// Builds the menu scene: camera, Global and its managers, and the canvas with the welcome,
        /// account, settings and track windows, the toolbar and the toolbox. Each UI object is
        /// stored in the manager field that reads it.
        /// </summary>
        private static void BuildMain()
        {
            var cameraBounds = Make("CameraBounds");
            // ClampCamera gets this transform as its bounds. Its 40 × 24 × 40 scale encloses the
            // 30-wide grids that BuildAquarium makes.
            cameraBounds.transform.localScale = new Vector3(40, 24, 40);
            var camera = Make("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.AddComponent<ClampCamera>().Bounds = cameraBounds.transform;
            // Both camera controllers start disabled, so Describe lists them as "off".
            camera.AddComponent<SimpleCameraController>().enabled = false;
            camera.AddComponent<FingersCameraMove3DComponentScript>().enabled = false;

            var global = Make("Global").AddComponent<Global>();
            global.Settings = new Settings();
            global.Account = new account();
            global.GlobalVolume = Make("GlobalVolume").AddComponent<Volume>();
            global.GlobalVolume.profile = new VolumeProfile();
            global.GlobalVolume.profile.Add<ColorAdjustments>();
            global.EventSystem = Make("EventSystem").AddComponent<EventSystem>();
            // The menu biome is built with full false, so it has no grids and needs no grid tile.
            global.Biome = BuildBiome("MenuBiome", false);

            var canvas = Make("Canvas").transform;
            global.GraphicRaycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
            var ui = Make("UIManager").AddComponent<UIManager>();
            var playFab = Make("PlayFabManager").AddComponent<PlayFabManager>();
            Make("ImageManager").AddComponent<ImageManager>();
            // The field is read from ImageManager.Instance instead of the AddComponent result, so
            // Instance must be set by the time AddComponent returns.
            global.ImageManager = ImageManager.Instance;
            global.CardanoManager = Make("CardanoManager").AddComponent<CardanoManager>();
            var audio = Make("AudioManager").AddComponent<AudioManager>();
            audio.AudioSource = audio.gameObject.AddComponent<AudioSource>();
            Make("StorageManager").AddComponent<StorageManager>();
            Make("Lighting").AddComponent<Lighting>();
            var editing = Make("Editing").AddComponent<Editing>();
            global.UIManager = ui;
            global.PlayFabManager = playFab;
            global.Editing = editing;

            ui.BackgroundOverlay = Make("BackgroundOverlay", canvas).AddComponent<Image>();
            // A linear curve: 0 at time 0, 1 at time 1.
            ui.FadeBackgroundCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));

            ui.WelcomeModal = Window<ModalWindowManager>("WelcomeWindow", canvas);
            var welcome = ui.WelcomeModal.transform;
            playFab.UsernameObject = Field("Username", welcome);
            playFab.PasswordObject = Field("Password", welcome);
            // Both listeners ignore the edited text and only notify the UIManager.
            playFab.UsernameObject.onEndEdit.AddListener(_ => ui.UserNameChanged());
            playFab.PasswordObject.onEndEdit.AddListener(_ => ui.PasswordChanged());
            playFab.StatusLabel = Label("LoginStatus", welcome);
            ui.StatusLabel = Label("LoadingStatus", welcome);
            ui.WelcomeButtons = Make("WelcomeButtons", welcome);
            Button("LoginButton", ui.WelcomeButtons.transform, playFab.Login);
            Button("RegisterButton", ui.WelcomeButtons.transform, playFab.Register);
            Button("DemoButton", ui.WelcomeButtons.transform, ui.StartDemo);

            ui.AccountModal = Window<ModalWindowManager>("AccountWindow", canvas);
            var account = ui.AccountModal.transform;
            ui.AccountPanel = Make("AccountPanel", account);
            ui.AccountPanel.AddComponent<Animator>();
            ui.RegisterWallet = Make("RegisterWallet", ui.AccountPanel.transform);
            ui.RegisterTransaction = Field("Transaction", ui.RegisterWallet.transform);
            ui.RegisterAmount = Field("Amount", ui.RegisterWallet.transform);
            ui.RegisterCheck = Label("RegisterCheck", ui.RegisterWallet.transform);
            ui.RegisterStatus = Label("RegisterStatus", ui.RegisterWallet.transform);
            Button("LinkButton", ui.RegisterWallet.transform, ui.StartWalletRegistration);
            // Starts inactive; it sits beside RegisterWallet under AccountPanel.
            ui.RegisterDemoError = Label("RegisterDemoError", ui.AccountPanel.transform, "Log in to link a wallet").gameObject;
            ui.RegisterDemoError.SetActive(false);
            ui.WalletUIList = Make("Wallets", ui.AccountPanel.transform);
            // The wallet template starts inactive inside the Wallets list, and its Refresh and
            // Delete buttons are bound to this template instance's methods.
            ui.WalletTemplateItem = Make("WalletTemplate", ui.WalletUIList.transform, false).AddComponent<WalletItem>();
            ui.WalletTemplateItem.WalletInfo = Label("WalletInfo", ui.WalletTemplateItem.transform);
            Button("RefreshButton", ui.WalletTemplateItem.transform, ui.WalletTemplateItem.RefreshWallet);
            Button("DeleteButton", ui.WalletTemplateItem.transform, ui.WalletTemplateItem.DeleteWallet);
            Button("CloseAccountButton", account, ui.CloseAccount);

            ui.SettingsModal = Window<ModalWindowManager>("SettingsWindow", canvas);
            var settings = ui.SettingsModal.transform;
            ui.SettingsPanel = Make("SettingsPanel", settings);
            ui.SettingsPanel.AddComponent<Animator>();
            Button("RemoveAllButton", settings, ui.StartRemoveAll);
            ui.RemoveConfirmText = Label("RemoveConfirmText", settings, "Remove every decoration?").gameObject;
            ui.RemoveConfirmButton = Button("RemoveConfirmButton", settings, ui.DoRemoveAll).gameObject;
            ui.RemoveConfirmedText = Label("RemoveConfirmedText", settings, "All decorations removed").gameObject;
            Button("CloseSettingsButton", settings, ui.CloseSettings);

            ui.TrackInfoModal = Window<ModalWindowManager>("TrackInfoWindow", canvas);
            ui.TrackInfoArtist = Label("TrackArtist", ui.TrackInfoModal.transform);
            ui.TrackInfoSong = Label("TrackSong", ui.TrackInfoModal.transform);
            ui.TrackInfoImage = Make("TrackImage", ui.TrackInfoModal.transform).AddComponent<Image>();

            global.Toolbar = Make("Toolbar", canvas);
            global.Toolbar.AddComponent<Animator>();
            Button("EditButton", global.Toolbar.transform, editing.ToggleEdit);
            Button("SettingsButton", global.Toolbar.transform, ui.ShowSettings);
            Button("AccountButton", global.Toolbar.transform, ui.ShowAccount);
            Button("CameraButton", global.Toolbar.transform, global.CycleCameraView);

            editing.ToolboxPanel = Make("Toolbox", canvas);
            editing.ToolboxPanel.AddComponent<Animator>();
            // The WindowManager on the toolbox is the one the menu buttons below ask to open
            // panels.
            var windows = editing.ToolboxPanel.AddComponent<WindowManager>();
            var toolbox = editing.ToolboxPanel.transform;
            editing.LayerText = Label("LayerText", toolbox);
            // LayerText, StatusSection and EditSection all start hidden.
            editing.LayerText.gameObject.SetActive(false);
            editing.StatusSection = Make("StatusSection", toolbox, false);
            editing.StatusLabel = Label("StatusLabel", editing.StatusSection.transform);
            ui.AssetsConfirmed = Label("AssetsConfirmed", editing.StatusSection.transform);
            ui.AssetsAdded = Label("AssetsAdded", editing.StatusSection.transform);
            ui.AssetsDeleted = Label("AssetsDeleted", editing.StatusSection.transform);
            editing.EditSection = Make("EditSection", toolbox, false);
            var edit = editing.EditSection.transform;
            editing.StatusText = Label("StatusText", edit);
            Button("LayerUpButton", edit, editing.LayerUp);
            Button("LayerDownButton", edit, editing.LayerDown);
            editing.MusicButton = Button("MusicButton", edit, editing.MusicToggle);
            Button("RotateLeftButton", edit, editing.RotateDecorationLeft);
            Button("RotateRightButton", edit, editing.RotateDecorationRight);
            Button("ScaleUpButton", edit, editing.ScaleUp);
            Button("ScaleDownButton", edit, editing.ScaleDown);
            Button("MoveUpButton", edit, editing.MoveUp);
            Button("MoveDownButton", edit, editing.MoveDown);
            Button("FlipButton", edit, editing.FlipDecoration);
            Button("DeleteButton", edit, editing.DeleteDecoration);
            Button("SaveButton", edit, editing.Save);

            // The five menu buttons open their panels in the order SetLayerText indexes them.
            editing.MenuButtons = Make("MenuButtons", toolbox);
            var panelNames = new[] { "Base", "Decorations", "Tiles", "Fish", "NFT" };
            foreach (var panel in panelNames)
            {
                // Each iteration captures its own `panel`, so BaseButton opens "Base" and
                // NFTButton opens "NFT", matching the names of the panel objects created below.
                Button(panel + "Button", editing.MenuButtons.transform, () => windows.OpenPanel(panel));
            }
            var panels = Make("Panels", toolbox).transform;
            editing.BaseDecorationsUIList = Make("Base", panels);
            Item("Rock", editing.BaseDecorationsUIList.transform, "Rock");
            Item("Sand Castle", editing.BaseDecorationsUIList.transform, "Sand Castle");
            editing.DecorationsUIList = Make("Decorations", panels);
            Item("Plant", editing.DecorationsUIList.transform, "Plant");
            // Coral needs CoralPolicy and sets RequiresMatch; Treasure needs ArtPolicy without it.
            Item("Coral", editing.DecorationsUIList.transform, "Coral", policy: CoralPolicy, match: true);
            Item("Treasure", editing.DecorationsUIList.transform, "Treasure", policy: ArtPolicy);
            editing.TilesUIList = Make("Tiles", panels);
            Item("Sand Tile", editing.TilesUIList.transform, "Sand Tile");
            Item("Pebble Tile", editing.TilesUIList.transform, "Pebble Tile");
            editing.FishUIList = Make("Fish", panels);
            // The NFT layer's panel holds NFTContents: the frames to place and the wallets' NFTs to
            // apply, so the NFT list is active when SetLayerText fills it.
            var contents = Make("NFTContents", Make("NFT", panels).transform).transform;
            var frames = Make("Frames", contents).transform;
            Item("NFT Frame", frames, "NFT Frame");
            Item("Outer Dome", frames, "Outer Dome");
            editing.NFTUIList = Make("NFTList", contents);
            ui.AudioUIList = Make("Music", panels);
            Item("Ocean Drift", ui.AudioUIList.transform, track: Tracks[0]);
            Item("Kelp Forest", ui.AudioUIList.transform, track: Tracks[1]);
            // Deep Blue is the only track that needs a policy and a match.
            Item("Deep Blue", ui.AudioUIList.transform, track: Tracks[2], policy: MusicPolicy, match: true);

            // Templates sit outside the lists, in an inactive holder, so the lists start empty.
            var templates = Make("Templates", toolbox, false).transform;
            editing.FishTemplateToolboxItem = Item("FishTemplate", templates);
            editing.NFTTemplateToolboxItem = Item("NFTTemplate", templates);
        }

        /// <summary>
        /// A biome always gets fog, materials, a spawner, a day light under LightingObject and a
        /// separate night light; grids come only with full.
        /// </summary>
        private static Biome BuildBiome(string name, bool full)
        {
            var biome = Make(name).AddComponent<Biome>();
            // A blue-green fog: RGB 0.2, 0.4, 0.6.
            biome.FogColor = new Color(0.2f, 0.4f, 0.6f);
            biome.SunShaftsMaterial = SunShafts;
            biome.SphereMaterial = Sphere;
            biome.Spawner = Make("Spawner", biome.transform);
            biome.Spawner.AddComponent<BoidSpawner>();
            biome.LightingObject = Make("LightingObject", biome.transform);
            biome.Light = Make("Light", biome.LightingObject.transform).AddComponent<Light>();
            biome.NightLight = Make("NightLight", biome.transform).AddComponent<Light>();
            biome.Grids = new List<Grid>();
            if (full)
            {
                // Floor, ground decorations, NFTs and fish, from the bottom up, inside the camera bounds.
                Grid(biome, "Floor", -9, 2, null);
                Grid(biome, "Ground", -4, 6, null);
                // The NFT grid spans y -1 to 3, with its layer plane at 1 - 4/2 = -1. Its shadow
                // plane at -7 sits on the Ground grid's layer plane, -4 - 6/2 = -7.
                Grid(biome, "NFT", 1, 4, -7);
                Grid(biome, "Fish", 6, 4, null);
            }
            return biome;
        }

        /// <summary>
        /// `y` is the centre of the grid and `height` its extent, both for the Bounds and for the
        /// GridTiles holder. The Layer plane sits at the bottom: Floor at -9 with height 2 puts it
        /// at -10.
        /// </summary>
        private static Grid Grid(Biome biome, string name, float y, float height, float? shadowY)
        {
            var grid = Make(name, biome.transform).AddComponent<Grid>();
            grid.Bounds = Make("Bounds", grid.transform);
            grid.Bounds.transform.localPosition = new Vector3(0, y, 0);
            grid.Bounds.transform.localScale = new Vector3(30, height, 30);
            grid.Layer = Box("Layer", grid.transform, new Vector3(0, y - height / 2, 0), new Vector3(30, 0.1f, 30), 12);
            // The layer and shadow planes start inactive.
            grid.Layer.SetActive(false);
            if (shadowY != null)
            {
                grid.ShadowLayer = Box("ShadowLayer", grid.transform, new Vector3(0, shadowY.Value, 0), new Vector3(30, 0.1f, 30), 12);
                grid.ShadowLayer.SetActive(false);
            }
            grid.GridTiles = Make("GridTiles", grid.transform);
            grid.GridTiles.transform.localPosition = new Vector3(0, y, 0);
            grid.GridTiles.transform.localScale = new Vector3(30, height, 30);
            // Throws if the GridTile factory has not run yet, because _gridTile would still be
            // null.
            grid.TemplateTile = _gridTile.GetComponent<GridTile>();
            // Each grid is four tiles by four across its 30 × 30 area.
            grid.TilesPerX = grid.TilesPerZ = 4;
            biome.Grids.Add(grid);
            return grid;
        }

        private static void BuildAquarium()
        {
            // Only the aquarium biome is built full and given the "Biome" tag; the menu biome has
            // neither.
            var biome = BuildBiome("Biome", true);
            biome.tag = "Biome";
        }
    }
}
