/*
 * End-to-end checks of the aquarium's jobs. Each test loads a page through the base fixture,
 * drives it with text commands such as click, type, key, mouse, wait and call, then asserts on
 * scene objects, component state, the stub chain file and the files saved in the PlayFab folder.
 * Helpers build on each other: RegisterWithWallet and Login each start a new page, while
 * TopViewEditMode and Drop act on a player already in the aquarium. Several tests change the chain
 * data or the saved files between steps and then log in again or refresh, so that the next load
 * sees the change.
 */
using System;
using System.Linq;
using System.Threading;
using HighlightPlus;
using IxvoVo.Aquarium;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of the design, through the host's scenes and commands.</summary>
    public class JobTests : AquariumTest
    {
        /// <summary>
        /// One biome with a single Rock on layer 1 at local position (0, -0.5, 0), scaled 0.1 by
        /// 0.5 by 0.1 with identity rotation, Kelp Forest as its only track and no fish. Tests
        /// write it over a player's saved settings before logging in again.
        /// </summary>
        private static readonly string RockSettings = "{'BiomeSettings':[{'Biome':0,'ActiveAudioTracks':['Ixvovo/Kelp Forest'],'ActiveFish':[],'EditItems':[{'Decoration':'Rock','Layer':1,"
            + "'Position':{'x':0,'y':-0.5,'z':0},'Scale':{'x':0.1,'y':0.5,'z':0.1},'Rotation':{'x':0,'y':0,'z':0,'w':1}}]}],'DayNightCycle':0}";

        /// <summary>
        /// The names are those of the spawner's direct children, sorted so that assertions do not
        /// depend on the order in which fish were spawned.
        /// </summary>
        private static string[] Fish()
        {
            return Global.Instance.Biome.Spawner.transform.Cast<Transform>().Select(t => t.name).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// Four CameraButton clicks from the front view reach the top view at (0, 12, 0), as the
        /// camera-cycle test traces; edit mode then opens with two seconds to load.
        /// </summary>
        private void TopViewEditMode()
        {
            Do("click CameraButton", "click CameraButton", "click CameraButton", "click CameraButton", "wait 0.1", "click EditButton", "wait 2");
        }

        /// <summary>
        /// If the first click leaves no object being dragged, the item is clicked once more. Two
        /// held moves at 960, 540 followed by a release drop it at that point, and then the extra
        /// commands run.
        /// </summary>
        private void Drop(string item, params string[] then)
        {
            Do("click \"" + item + "\"", "wait 0.5");
            if (Global.Instance.Editing.DragObject == null)
            {
                Do("click \"" + item + "\"");
            }
            Do("mouse 960 540 hold", "mouse 960 540 hold", "mouse 960 540 up");
            Do(then);
        }

        [Fact]
        public void StartShowsTheWelcomeScreenOrWithLaunchdemoTheAquarium()
        {
            // A plain page load stops at the welcome window with no biome and the front camera.
            // The launchdemo query skips that window and builds the demo aquarium with five fish,
            // music playing and the camera at (-20, 0, 0).
            Start();
            Do("wait 2");
            Assert.True(Find("WelcomeWindow").activeSelf);
            Assert.Null(GameObject.FindGameObjectWithTag("Biome"));
            Assert.Equal(CameraView.Front, Global.Instance.CameraView);

            Start("https://aquarium.example/?launchdemo");
            Do("wait 3");
            Assert.False(Find("WelcomeWindow").activeSelf);
            Assert.Equal("Loading Complete", Text("LoadingStatus"));
            Assert.Equal("Fade-in", Get<Animator>("Toolbar").state);
            Assert.Equal(5, Fish().Length);
            Assert.True(Get<AudioSource>("AudioManager").isPlaying);
            Assert.Equal(new Vector3(-20, 0, 0), Find("Main Camera").transform.position);
        }

        [Fact]
        public void DemoGivesAPlayerWithNoUsernameTheFiveGuestFish()
        {
            Start();
            Do("wait 0.5", "click DemoButton", "wait 3");
            Assert.True(Global.Instance.IsDemoMode);
            // Only the first word of each name is compared; Fish has already sorted the full
            // names.
            Assert.Equal(new[] { "Discus", "Hawkfin", "Jawbreaker", "Puffanha", "Sawback" }, Fish().Select(n => n.Split(' ')[0]));
            Assert.False(Find("WelcomeWindow").activeSelf);
        }

        [Fact]
        public void RegisterUploadsBothFilesAndShowsErrors()
        {
            Start();
            Register(password: "pw");
            // A two-character password breaks the six-character minimum, and the rule appears in
            // LoginStatus.
            Assert.Equal("Password must be between 6 and 100 characters.", Text("LoginStatus"));
            // Registering again in the same page with the default password succeeds and writes
            // both account.json and settings_v2.json.
            Register();
            Assert.Equal("fishfan", (string)Saved("account.json")["username"]);
            Assert.NotNull(Saved("settings_v2.json")["BiomeSettings"]);
            Assert.False(Find("WelcomeWindow").activeSelf);

            // On a fresh page the same name is refused, because the playfab folder still holds the
            // first account.
            Start();
            Register();
            Assert.Equal("User name already exists.", Text("LoginStatus"));
        }

        [Fact]
        public void LoginLoadsTheFilesAndRebuildsTheAquarium()
        {
            Start();
            Register();
            // The saved settings are replaced before the new page load, so logging in must rebuild
            // the aquarium from RockSettings.
            Save("settings_v2.json", JObject.Parse(RockSettings));
            Start();
            Do("wait 0.5", "type Username fishfan", "wait 0.1");
            // Typing the username alone does not move focus; Return does, and it leaves the status
            // empty.
            Assert.False(Get<TMP_InputField>("Password").isFocused);
            Do("key Return", "wait 1");
            Assert.True(Get<TMP_InputField>("Password").isFocused);
            Assert.Equal("", Text("LoginStatus"));
            Do("type Password wrong1", "key Return", "wait 1");
            Assert.Equal("Invalid username or password", Text("LoginStatus"));
            // Retyping the password alone keeps the old error; only Return submits again.
            Do("type Password secret123", "wait 1");
            Assert.Equal("Invalid username or password", Text("LoginStatus"));
            Do("key Return", "wait 4");
            Assert.Equal("Log in complete", Text("LoginStatus"));
            // The Rock saved at local (0, -0.5, 0) under Biome/Ground/Bounds ends up at world (0,
            // -7, 0), and the biome's only track is the clip in use.
            Assert.Equal(new Vector3(0, -7, 0), Find("Biome/Ground/Bounds/Rock(Clone)").transform.position);
            Assert.Equal("Kelp Forest", Get<AudioSource>("AudioManager").clip.name);
        }

        [Fact]
        public void AccountScreenShowsTheRequestedAmountAndTheWallets()
        {
            RegisterWithWallet();
            Do("click CloseAccountButton");
            Assert.False(Find("AccountWindow").activeSelf);
            Do("click AccountButton");
            Assert.InRange(double.Parse(Get<TMP_InputField>("Amount").text), 2.0, 2.2);
            // The stake address is cut to its first twelve characters, stake1uxexam, and followed
            // by the counts for the example wallet.
            Assert.Equal("stake1uxexam - 3 Assets from 7 NFTs", Text("WalletTemplate(Clone)/WalletInfo"));

            Start();
            // In demo mode, the account window shows RegisterDemoError in place of the
            // RegisterWallet form.
            Do("wait 0.5", "click DemoButton", "wait 2", "click AccountButton");
            Assert.True(Find("RegisterDemoError").activeSelf);
            Assert.False(Find("RegisterWallet").activeSelf);
        }

        [Fact]
        public void LinkingAWalletSortsItsAssetsAndRefusesBadTransactions()
        {
            Start();
            Register();
            Do("click AccountButton");
            // Setting the requested amount to 2.0001 ADA makes the exact transaction 2000100
            // lovelace; 'short' is 1999999 and fails the amount check.
            Global.Instance.UIManager.RequestedRegisterADA = 2.0001;
            AddTransaction("exact", 2000100);
            AddTransaction("short", 1999999);
            Do("type Transaction \"\"", "click LinkButton");
            Assert.Equal("!! Please enter a transaction above !!", Text("RegisterCheck"));
            Do("type Transaction unknown", "click LinkButton", "wait 1");
            Assert.Equal("!! Transaction not yet found, please try again in a minute !!", Text("RegisterCheck"));
            Do("type Transaction short", "click LinkButton", "wait 1");
            Assert.Equal("!! Transaction amount does not match !!", Text("RegisterCheck"));
            Do("type Transaction exact", "click LinkButton", "wait 3");
            Assert.Equal("3 assets linked. Add your fish via edit mode from the top toolbar!", Text("RegisterCheck"));
            // The linked wallet keeps its stake address and splits its assets into two fish
            // assets, Hawkfin #7 and Jawbreaker #42, and five external assets.
            var wallet = Saved("account.json")["wallets"].Single();
            Assert.Equal("stake1uxexamplestakeone", (string)wallet["stake"]);
            Assert.Equal(new[] { "Hawkfin #7", "Jawbreaker #42" }, wallet["fishassets"].Select(f => (string)f["onchain_metadata"]["name"]).OrderBy(n => n));
            Assert.Equal(5, wallet["externalassets"].Count());
            // A second matching transaction from the same sender is refused because that wallet is
            // already linked, and the saved wallet list stays at one entry.
            AddTransaction("again", 2000100);
            Do("type Transaction again", "click LinkButton", "wait 1");
            Assert.Equal("!! Wallet already linked !!", Text("RegisterCheck"));
            Assert.Single(Saved("account.json")["wallets"]);
        }

        [Fact]
        public void RefreshingAWalletDropsSoldAssetsAndDeletingRemovesIt()
        {
            RegisterWithWallet();
            var chain = Chain;
            // Deletes the example wallet's holding whose unit ends in this suffix, as if the asset
            // had left the wallet. After a refresh, the count goes from 3 assets from 7 NFTs to 2
            // from 6, and one fish asset is left.
            chain["addresses"]["addr1qxexamplewalletone"]["amount"].First(a => ((string)a["unit"]).EndsWith("4861776b66696e303037")).Remove();
            Chain = chain;
            Do("click WalletTemplate(Clone)/RefreshButton", "wait 3");
            Assert.Equal("stake1uxexam - 2 Assets from 6 NFTs", Text("WalletTemplate(Clone)/WalletInfo"));
            Assert.Single(Saved("account.json")["wallets"][0]["fishassets"]);
            Do("click WalletTemplate(Clone)/DeleteButton", "wait 1");
            Assert.Empty(Saved("account.json")["wallets"]);
            // Deleting empties the saved wallet list, and one child stays under Wallets.
            Assert.Equal(1, Children("Wallets"));
        }

        [Fact]
        public void SettingsScreenShowsUnlockedTracksAndRemovesAll()
        {
            RegisterWithWallet();
            // The settings are replaced after the wallet link and before Login, so Kelp Forest is
            // the saved track and Ocean Drift is not; their images differ in alpha, 0.4 against
            // 0.05.
            Save("settings_v2.json", JObject.Parse(RockSettings));
            Login();
            Do("click SettingsButton");
            Assert.True(Find("Deep Blue").activeSelf);
            Assert.Equal(0.4f, Get<UnityEngine.UI.Image>("Kelp Forest").color.a, 3);
            Assert.Equal(0.05f, Get<UnityEngine.UI.Image>("Ocean Drift").color.a, 3);
            // Removal needs a second, confirming click; after it, the saved biome has no edit
            // items.
            Do("click RemoveAllButton");
            Assert.True(Find("RemoveConfirmButton").activeSelf);
            Do("click RemoveConfirmButton", "wait 1");
            Assert.True(Find("RemoveConfirmedText").activeSelf);
            Assert.Empty(Saved("settings_v2.json")["BiomeSettings"][0]["EditItems"]);
            Do("click CloseSettingsButton", "wait 1");
            Assert.False(Find("SettingsWindow").activeSelf);
        }

        [Fact]
        public void EditModeRescansWalletsAndFillsEachLayersToolbox()
        {
            RegisterWithWallet();
            var chain = Chain;
            var sunset = chain["assets"].Children<JProperty>().First(p => (string)p.Value["onchain_metadata"]["name"] == "Sunset").Value.DeepClone();
            // Copies the Sunset asset under a new id, its old id with 32 appended, renames it
            // Sunrise and adds one unit of it to the wallet address, so entering edit mode finds
            // exactly one new asset.
            sunset["asset"] = sunset["asset"] + "32";
            sunset["onchain_metadata"]["name"] = "Sunrise";
            chain["assets"][(string)sunset["asset"]] = sunset;
            ((JArray)chain["addresses"]["addr1qxexamplewalletone"]["amount"]).Add(JObject.FromObject(new { unit = (string)sunset["asset"], quantity = "1" }));
            Chain = chain;

            Do("click EditButton");
            Assert.Equal("Checking wallet 1...", Text("StatusSection/StatusLabel"));
            Do("wait 2");
            Assert.Equal("1 assets added", Text("AssetsAdded"));
            // Edit mode opens on the Ground layer; one step up is NFT, and three steps down from
            // there reach Floor.
            Assert.Equal("Ground", Text("LayerText"));
            Assert.True(Find("Coral").activeSelf);
            Assert.True(Find("Treasure").activeSelf);
            Do("click LayerUpButton", "wait 0.5");
            Assert.Equal("NFT", Text("LayerText"));
            Assert.Equal(6, Children("NFTList"));
            Do("click LayerDownButton", "click LayerDownButton", "click LayerDownButton");
            Assert.Equal("Floor", Text("LayerText"));
            Do("click MusicButton");
            Assert.True(Find("Music").activeSelf);
            Assert.Equal("Click to add or remove songs from playlist", Text("StatusText"));
        }

        [Fact]
        public void AFloorTileReplacesTheFloor()
        {
            Start();
            Register();
            // From Ground, one LayerDown reaches Floor. Clicking a second tile replaces the first,
            // leaving only Pebble Tile under the floor bounds and a single layer-0 item with
            // multiplier 8.
            Do("click EditButton", "wait 1", "click LayerDownButton", "wait 1", "click \"Sand Tile\"", "click \"Pebble Tile\"", "wait 0.1");
            Assert.Equal(new[] { "Pebble Tile(Clone)" }, Find("Biome/Floor/Bounds").transform.Cast<Transform>().Select(t => t.name));
            var tile = Global.Instance.CurrentBiomeSettings.EditItems.Single(i => i.Layer == 0);
            Assert.Equal(("Pebble Tile", 8f), (tile.Decoration, tile.Multiplier));
            Do("click SaveButton", "wait 1");
            Assert.Equal("Pebble Tile", (string)Saved("settings_v2.json")["BiomeSettings"][0]["EditItems"].Single()["Decoration"]);
        }

        [Fact]
        public void DecorationsArePlacedChangedAndSaved()
        {
            Start();
            Register();
            TopViewEditMode();
            // The Rock is dropped and then selected with a press and release at the same point.
            Drop("Rock", "mouse 960 540 down", "mouse 960 540 up");
            var rock = Global.Instance.Editing.ActiveDecoration;
            Assert.Equal("Rock", rock.PrefabName);
            Assert.True(rock.HighlightEffect.enabled);
            Assert.Equal(-7.4f, rock.transform.position.y, 2);
            var placed = rock.transform.localPosition;
            // A press, hold and release near the left edge must not move the selected rock.
            Do("mouse 10 540 down", "mouse 10 540 hold", "mouse 10 540 up");
            Assert.Equal(placed, rock.transform.localPosition);
            // The rock is selected again, then one click each turns it 15 degrees about the up
            // axis, scales it to 0.11 on x and moves it up.
            Do("mouse 960 540 down", "mouse 960 540 up", "click RotateLeftButton", "click ScaleUpButton", "click MoveUpButton");
            Assert.Equal(0.11f, rock.transform.localScale.x, 3);
            Assert.Equal(Quaternion.AngleAxis(15, Vector3.up).y, Global.Instance.Editing.EditObject.Rotation.y, 3);

            // The Plant is dropped, selected and deleted, so only the Rock is left to save.
            Drop("Plant", "mouse 960 540 down", "mouse 960 540 up", "click DeleteButton", "wait 0.1");
            Assert.Null(Find("Biome/Ground/Bounds/Plant(Clone)"));
            // Pressing at the same point selects the Rock again before Flip, which adds a
            // 180-degree turn about the left axis after the 15-degree turn in the saved rotation.
            Do("mouse 960 540 down", "mouse 960 540 up", "click FlipButton", "click SaveButton", "wait 1");
            var saved = Saved("settings_v2.json")["BiomeSettings"][0]["EditItems"].Single();
            Assert.Equal(("Rock", 1, 0.11f), ((string)saved["Decoration"], (int)saved["Layer"], (float)Math.Round((float)saved["Scale"]["x"], 3)));
            Assert.Equal((Quaternion.AngleAxis(15, Vector3.up) * Quaternion.AngleAxis(180, Vector3.left)).z, (float)saved["Rotation"]["z"], 3);
        }

        [Fact]
        public void NftImagesGifsAndVideosGoOnAFrame()
        {
            RegisterWithWallet();
            TopViewEditMode();
            Do("click LayerUpButton", "wait 0.5");
            // From Ground, LayerUp reaches the NFT layer. The frame is dropped and given NFTList
            // entry 3, an 11 by 16 image, and RenderTexture.active is back to null afterwards.
            Drop("NFT Frame", "click NFTList/3", "wait 0.5");
            var frame = (ExternalDecoration)Global.Instance.Editing.ActiveDecoration;
            var texture = frame.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Assert.Equal((11, 16), (texture.width, texture.height));
            Assert.Null(RenderTexture.active);
            // Entry 4 is a GIF, and both of its frames are decoded; entry 2 is a video, played
            // from its IPFS gateway URL.
            Do("click NFTList/4", "wait 0.5");
            var gif = frame.GetComponentInChildren<ProGifPlayerRenderer>();
            Assert.Equal(2, gif.Frames.Count);
            Assert.Equal(new Color32(255, 0, 0, 255), gif.Frames[1].texture.pixels[0]);
            Do("click NFTList/2", "wait 0.5");
            Assert.Equal("https://infura-ipfs.io/ipfs/QmVideoReef", frame.GetComponent<VideoPlayer>().url);
            Assert.True(frame.GetComponent<VideoPlayer>().isPlaying);
            Assert.Contains("QmVideoReef", Global.Instance.Editing.EditObject.AssetInfo);

            // A square-only dome takes no NFT with a video; the frame, selected again, takes a new one.
            Do("click \"Outer Dome\"", "wait 0.5", "click \"Outer Dome\"", "click NFTList/2", "wait 0.5");
            var dome = (ExternalDecoration)Global.Instance.Editing.ActiveDecoration;
            Assert.Equal((true, null), (dome.gameObject.activeSelf, dome.assetname));
            // Selecting the frame again at the same point and picking entry 3 puts the Sunset
            // asset into the single saved edit item's asset info.
            Do("mouse 960 540 down", "mouse 960 540 up", "click NFTList/3", "wait 0.5", "click SaveButton", "wait 1");
            Assert.Contains("Sunset", (string)Saved("settings_v2.json")["BiomeSettings"][0]["EditItems"].Single()["AssetInfo"]);
        }

        [Fact]
        public void FishToggleInAndRespawnOnlyWhileAWalletHoldsThem()
        {
            RegisterWithWallet();
            // Two LayerUp clicks from Ground reach the fish layer, and its first entry toggles
            // Hawkfin #7 into the spawner.
            Do("click EditButton", "wait 2", "click LayerUpButton", "click LayerUpButton", "wait 1", "click Fish/0");
            Assert.Equal(new[] { "Hawkfin #7(Clone)" }, Fish());
            Do("click SaveButton", "wait 1");
            Login();
            Assert.Equal(new[] { "Hawkfin #7(Clone)" }, Fish());
            // With an account file that sets only the username, the next login drops the fish both
            // from the scene and from the active list.
            Save("account.json", new account { username = "fishfan" });
            Login();
            Assert.Empty(Fish());
            Assert.Empty(Global.Instance.CurrentBiomeSettings.ActiveFish);
        }

        [Fact]
        public void MusicPanelAddsAndRemovesTracks()
        {
            Start();
            Do("wait 0.5", "click DemoButton", "wait 3");
            // The demo's playlist starts with Ocean Drift, and that is the clip in use.
            Assert.Equal(new[] { "Ixvovo/Ocean Drift", "Ixvovo/Kelp Forest" }, AudioManager.Instance.ActiveAudioTracks);
            Assert.Equal("Ocean Drift", Get<AudioSource>("AudioManager").clip.name);
            // Adding Deep Blue plays it within 2.5 seconds and shows its artist and title;
            // clicking it again takes it off the playlist and stops the source.
            Do("click EditButton", "wait 1", "click MusicButton", "click \"Deep Blue\"", "wait 2.5");
            Assert.Equal("Deep Blue", Get<AudioSource>("AudioManager").clip.name);
            Assert.Equal(("Ixvovo", "Deep Blue"), (Text("TrackArtist"), Text("TrackSong")));
            Assert.True(Find("TrackInfoWindow").activeSelf);
            Do("click \"Deep Blue\"");
            Assert.DoesNotContain("Ixvovo/Deep Blue", AudioManager.Instance.ActiveAudioTracks);
            Assert.False(Get<AudioSource>("AudioManager").isPlaying);
        }

        [Fact]
        public void CameraCyclesRoundTheBoundsAndStaysInside()
        {
            Start("https://aquarium.example/?launchdemo");
            Do("wait 3");
            var camera = Find("Main Camera").transform;
            // Each click moves the camera to the next of five positions, 20 units out on each side
            // or 12 above. The last is the demo's start at (-20, 0, 0), where the camera looks
            // along +x.
            foreach (var expected in new[] { new Vector3(0, 0, -20), new Vector3(20, 0, 0), new Vector3(0, 0, 20), new Vector3(0, 12, 0), new Vector3(-20, 0, 0) })
            {
                Do("click CameraButton", "wait 0.1");
                Assert.Equal(expected, camera.position);
            }
            Assert.Equal(new Vector3(20, 0, 0), camera.rotation * Vector3.forward * 20);
            // A position outside the bounds is pulled back within one frame: x 100 drops to 20, y
            // -50 rises to -12, and z 3, already inside, stays.
            camera.position = new Vector3(100, -50, 3);
            Do("wait 0.1");
            Assert.Equal(new Vector3(20, -12, 3), camera.position);
        }

        [Fact]
        public void DayAndNightFadeLightFogSunShaftsCausticsAndContrast()
        {
            Start();
            Register();
            Save("settings_v2.json", JObject.Parse(RockSettings));
            Login();
            var biome = Global.Instance.Biome;
            // After 72 seconds the light is partway through a fade. Fog green, sun shaft alpha and
            // caustic alpha all scale with the intensity, and contrast falls from 60 as it rises;
            // at intensity 0.5, for example, caustic alpha would be 0.04 and contrast 30.
            Do("wait 72");
            Global.Instance.GlobalVolume.profile.TryGet(out UnityEngine.Rendering.Universal.ColorAdjustments colors);
            Assert.InRange(biome.Light.intensity, 0.05f, 0.95f);
            float change = biome.Light.intensity;
            Assert.Equal(0.8980392f * change, biome.SphereMaterial.GetColor("_HeightFogColor").g, 3);
            Assert.Equal(0.015686275f * change, biome.SunShaftsMaterial.color.a, 4);
            Assert.Equal(0.08f * change, biome.Caustics.Single().GetFloat("_AlphaValue"), 4);
            Assert.Equal(60f - 60f * change, colors.contrast.value, 2);
        }

        [Fact]
        public void GridTilesShadeOnHoverAndSelectionAndDeleteTheirDecorations()
        {
            Start("https://aquarium.example/?launchdemo");
            // This makes 16 tiles under Biome/Ground/GridTiles. Hovering tile 0 shades it to alpha
            // 0.7, while tile 1 stays at 0.3.
            Do("wait 3", "call Ground:Grid.GenerateGridTiles");
            Assert.Equal(16, Children("Biome/Ground/GridTiles"));
            Do("call Biome/Ground/GridTiles/0:GridTile.TileHovered", "wait 0.02");
            Func<int, float> alpha = i => Find("Biome/Ground/GridTiles/" + i).GetComponent<MeshRenderer>().sharedMaterial.color.a;
            Assert.Equal((0.7f, 0.3f), (alpha(0), alpha(1)));
            // A Decoration on Main Camera is registered with tile 1, so deleting that tile's
            // decorations destroys the Main Camera object, and Find then returns null.
            var decoration = Find("Main Camera").AddComponent<Decoration>();
            Find("Biome/Ground/GridTiles/1").GetComponent<GridTile>().Decorations.Add(decoration);
            Thread.Sleep(60);
            // Adding tile 1 twice still leaves one selected tile. It shades to 0.9, and tile 0 is
            // back at 0.3.
            Do("call Editing.TryAddSelectedTile Biome/Ground/GridTiles/1", "call Editing.TryAddSelectedTile Biome/Ground/GridTiles/1", "wait 0.02");
            Assert.Equal((0.3f, 0.9f), (alpha(0), alpha(1)));
            Assert.Single(Global.Instance.Editing.SelectedTiles);
            Do("call Editing.DeleteSelectedTilesDecorations", "call Editing.ClearSelectedTiles", "wait 0.02");
            Assert.Null(Find("Main Camera"));
            Assert.Equal(0.3f, alpha(1));
        }

        [Fact]
        public void BlobFilesArePutAndGot()
        {
            Start();
            // PutFile writes under the storage subfolder of Folder. Each GetFile reports through
            // the host's output as a callback: True with the text for note.txt, and False for the
            // missing file.
            Do("call StorageManager.PutFile note.txt \"hello fish\"", "wait 0.1", "call StorageManager.GetFile note.txt", "wait 0.1", "call StorageManager.GetFile missing.txt", "wait 0.1");
            Assert.Equal("hello fish", System.IO.File.ReadAllText(System.IO.Path.Combine(Folder, "storage", "note.txt")));
            Assert.Contains("callback(True, hello fish)", Output.ToString());
            Assert.Contains("callback(False, ", Output.ToString());
        }
    }
}
