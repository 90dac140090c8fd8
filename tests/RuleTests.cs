/*
 * Tests the rules beneath the aquarium jobs: the two GIF texture builders, asset and fish naming,
 * toolbox unlocking, load progress, metadata parsing, wallet paging and failed uploads or lookups.
 * The GIF tests push frames one by one through a shared delegate, so V1 and V2 meet the same
 * inputs and differ only where a test picks a version-specific colour. The other tests use the
 * AquariumTest fixture's Start, Register, Do, Chain and Folder to drive the running app against a
 * local chain and storage folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxvoVo.Aquarium;
using Newtonsoft.Json.Linq;
using ProGifDecoder;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : AquariumTest
    {
        private static readonly Color32 Red = new Color32(255, 20, 10, 255), Green = new Color32(60, 255, 20, 255), Blue = new Color32(90, 60, 255, 255);
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0), Background = new Color32(9, 9, 9, 255);
        /// <summary>
        /// Entry i is (i*30, i*20, i*10) with one channel forced to 255, so entry 1 is (255, 20,
        /// 10) = Red, entry 2 is (60, 255, 20) = Green, entry 3 is (90, 60, 255) = Blue and entry 0
        /// is black.
        /// </summary>
        private static readonly List<byte[]> Table = Enumerable.Range(0, 8).Select(i => new[] { (byte)(i == 1 ? 255 : i * 30), (byte)(i == 2 ? 255 : i * 20), (byte)(i == 3 ? 255 : i * 10) }).ToList();

        /// <summary>
        /// Matches SetPixel with the frame index given once and the colour table and background
        /// colour fixed, so both builders share one call shape.
        /// </summary>
        private delegate Color32[] Builder(GifData gif, List<GifTexture> textures, int index, List<ushort> disposals, byte[] data, int transparent);

        /// <summary>
        /// Feeds each GIF theory once per builder version.
        /// </summary>
        public static IEnumerable<object[]> Builders()
        {
            yield return new object[] { "V1" };
            yield return new object[] { "V2" };
        }

        /// <summary>
        /// Both builders are created once per call, so every frame built through the returned
        /// delegate goes to the same builder instance; the frame index is passed to SetPixel twice.
        /// </summary>
        private static Builder Make(string version)
        {
            var v1 = new ProGifTextureBuilderV1(false);
            var v2 = new ProGifTextureBuilderV2(false);
            return (gif, textures, index, disposals, data, transparent) => version == "V1"
                ? v1.SetPixel(gif, textures, index, disposals, index, data, Table, Background, transparent)
                : v2.SetPixel(gif, textures, index, disposals, index, data, Table, Background, transparent);
        }

        /// <summary>Builds the frames (x, y, w, h, disposal, transparent index, indexes) on a 2x2 screen; returns the last.</summary>
        private static Color32[] Frames(string version, params (int x, int y, int w, int h, ushort disposal, int transparent, byte[] data)[] frames)
        {
            // Each frame appends its ImageBlock and disposal before the build, and textures.Count
            // is that frame's index, so the builder sees the earlier frames' pixels as the base.
            var builder = Make(version);
            var gif = new GifData { m_logicalScreenWidth = 2, m_logicalScreenHeight = 2 };
            var textures = new List<GifTexture>();
            var disposals = new List<ushort>();
            Color32[] pixels = null;
            foreach (var f in frames)
            {
                gif.m_imageBlockList.Add(new ImageBlock { m_imageLeftPosition = (ushort)f.x, m_imageTopPosition = (ushort)f.y, m_imageWidth = (ushort)f.w, m_imageHeight = (ushort)f.h });
                disposals.Add(f.disposal);
                pixels = builder(gif, textures, textures.Count, disposals, f.data, f.transparent);
                // Keeping each result as a texture lets the next frame start from it or restore
                // it.
                textures.Add(new GifTexture { m_Colors = pixels });
            }
            // Bottom-up rows: index 2 is the top-left pixel.
            return new[] { pixels[2], pixels[3], pixels[0], pixels[1] };
        }

        [Theory]
        [MemberData(nameof(Builders))]
        public void GifBuildersHandleDisposalTransparencyAndSmallFrames(string version)
        {
            // A full-screen frame of index 1 (Red) with disposal 1 and no transparent index, used
            // as the base frame.
            var red = (0, 0, 2, 2, (ushort)1, -1, new byte[] { 1, 1, 1, 1 });
            // Disposal 1 keeps the red base, so a 1x1 green frame only changes the top-left pixel.
            Assert.Equal(new[] { Green, Red, Red, Red }, Frames(version, red, (0, 0, 1, 1, 0, -1, new byte[] { 2 })));
            // Index 0 is transparent here, so the two 0 entries let the red base show through
            // while the 3 entries draw blue.
            Assert.Equal(new[] { Red, Blue, Blue, Red }, Frames(version, red, (0, 0, 2, 2, 0, 0, new byte[] { 0, 3, 3, 0 })));
            // Disposal 3 on the green frame restores the red base before the third frame, so green
            // is gone and only blue at (1,1) is new.
            Assert.Equal(new[] { Red, Red, Red, Blue }, Frames(version, red, (0, 0, 1, 1, 3, -1, new byte[] { 2 }), (1, 1, 1, 1, 0, -1, new byte[] { 3 })));
            var cleared = version == "V1" ? Clear : Background;
            // Disposal 2 clears the whole red frame before the next one: V1 clears to transparent,
            // V2 to the background colour.
            Assert.Equal(new[] { cleared, cleared, cleared, Blue }, Frames(version, (0, 0, 2, 2, 2, -1, new byte[] { 1, 1, 1, 1 }), (1, 1, 1, 1, 0, -1, new byte[] { 3 })));
            // With no earlier frame, the pixels a small first frame doesn't cover stay transparent
            // in both versions.
            Assert.Equal(new[] { Clear, Clear, Clear, Green }, Frames(version, (1, 1, 1, 1, 0, -1, new byte[] { 2 })));
        }

        [Theory]
        [MemberData(nameof(Builders))]
        public void GifBuildersReorderInterlacedRows(string version)
        {
            // Four rows arrive as 0, 2, 1, 3: the pass that starts at row 4 is empty.
            var gif = new GifData { m_logicalScreenWidth = 2, m_logicalScreenHeight = 4 };
            // The frame covers the whole 2x4 screen, so every row takes part in reordering.
            gif.m_imageBlockList.Add(new ImageBlock { m_imageWidth = 2, m_imageHeight = 4, m_interlaceFlag = true });
            // Two bytes per row, valued by the row they belong to once reordered.
            var data = new byte[] { 0, 0, 2, 2, 1, 1, 3, 3 };
            var pixels = Make(version)(gif, new List<GifTexture>(), 0, new List<ushort> { 0 }, data, -1);
            // Output rows run bottom-up, so pixels 0 and 1 are screen row 3: i / 2 = 0 gives
            // Table[3], and pixels 6 and 7 give Table[0].
            Assert.Equal(Enumerable.Range(0, 8).Select(i => Table[3 - i / 2]), pixels.Select(p => new[] { p.r, p.g, p.b }));
        }

        [Theory]
        [MemberData(nameof(Builders))]
        public void GifBuildersClipFramesThatOverflowTheScreen(string version)
        {
            // Past the right edge: each row's clipped pixel is still read from the data.
            Assert.Equal(new[] { Clear, Red, Clear, Blue }, Frames(version, (1, 0, 2, 2, 0, -1, new byte[] { 1, 2, 3, 1 })));
            // Past the bottom: the frame is drawn whole and is the next frame's base.
            var low = (0, 1, 2, 2, (ushort)1, -1, new byte[] { 1, 1, 2, 2 });
            // The low frame's rows land at y = 1 (index 1) and y = 2 (off screen); the 1x1 blue
            // frame then covers the top-left, and the top-right, never drawn, stays transparent.
            Assert.Equal(new[] { Blue, Clear, Red, Red }, Frames(version, low, (0, 0, 1, 1, 0, -1, new byte[] { 3 })));
            var cleared = version == "V1" ? Clear : Background;
            // low is a value tuple, so setting disposal 2 changes only this copy used by the next
            // call.
            low.Item5 = 2;
            // Clearing the low frame resets only the bottom row that lies on screen, leaving the
            // top row transparent apart from the new blue pixel.
            Assert.Equal(new[] { Clear, Blue, cleared, cleared }, Frames(version, low, (1, 0, 1, 1, 0, -1, new byte[] { 3 })));
        }

        [Fact]
        public void AssetNamesFishNamesAndAssetCountFollowThePolicies()
        {
            // A music-policy asset is named collection/track name, an art-policy asset by its
            // plain name.
            var music = new externalassetcontents { policy_id = Example.Scenes.MusicPolicy, onchain_metadata = JObject.Parse("{'name':'Deep Blue #1','collection':'Ixvovo','track name':'Deep Blue'}") };
            var art = new externalassetcontents { policy_id = Example.Scenes.ArtPolicy, onchain_metadata = JObject.Parse("{'image':'ipfs://x','name':'Sunset'}") };
            Assert.Equal(("Ixvovo/Deep Blue", "Sunset"), (music.name, art.name));
            Assert.Null(new externalassetcontents().name);
            var fish = new fishassetcontents { policy_id = Example.Scenes.FishPolicy, onchain_metadata = new fish_onchain_metadata { name = "Jawbreaker #42", Species = "Jawbreaker", Rarity = "Rare" } };
            // A second fish policy keeps the bare name, while the first joins species and rarity.
            var monster = new fishassetcontents { policy_id = "c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce68", onchain_metadata = new fish_onchain_metadata { name = "Angelfish" } };
            Assert.Equal(("Jawbreaker - Rare", "Angelfish"), (fish.fishname, monster.fishname));
            Assert.Null(new fishassetcontents { policy_id = "other" }.fishname);
            // Four assets are held but only three are counted.
            var wallet = new wallet { fishassets = { fish }, externalassets = { music, art, new externalassetcontents { policy_id = "00b61eb000ed0e297b9136267d72008183569d548e8a5ce0e5eeca00" } } };
            Assert.Equal(3, wallet.AssetCount);
        }

        [Fact]
        public void ToolboxItemsUnlockByMatchingNameOrByAnyAssetOfThePolicy()
        {
            // Start and Register bring up the app with a registered account, so the editing UI and
            // wallet list exist.
            Start();
            Register();
            var editing = Global.Instance.Editing;
            Global.Instance.Account.wallets.Add(new wallet { externalassets = { new externalassetcontents { policy_id = Example.Scenes.CoralPolicy, onchain_metadata = JObject.Parse("{'name':'Coral #12'}") } } });
            // A coral-policy asset named Coral #12 shows Plant and Coral but not Treasure.
            editing.CheckValidDecorations(editing.DecorationsUIList);
            Assert.Equal((true, true, false), (Find("Plant").activeSelf, Find("Coral").activeSelf, Find("Treasure").activeSelf));
            Global.Instance.Account.wallets[0].externalassets[0].onchain_metadata = JObject.Parse("{'name':'Kelp #3'}");
            // The same asset renamed and moved to the art policy hides Coral and shows Treasure.
            Global.Instance.Account.wallets[0].externalassets[0].policy_id = Example.Scenes.ArtPolicy;
            editing.CheckValidDecorations(editing.DecorationsUIList);
            Assert.Equal((true, false, true), (Find("Plant").activeSelf, Find("Coral").activeSelf, Find("Treasure").activeSelf));
            Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Add("Ixvovo/Deep Blue");
            // No wallet holds the music asset, so checking the audio list hides the track and also
            // drops it from the active tracks.
            editing.CheckValidDecorations(Global.Instance.UIManager.AudioUIList);
            Assert.False(Find("Deep Blue").activeSelf);
            Assert.DoesNotContain("Ixvovo/Deep Blue", Global.Instance.CurrentBiomeSettings.ActiveAudioTracks);
        }

        [Fact]
        public void BiomeSettingsCountLoadProgress()
        {
            var settings = new BiomeSettings { EditItems = { new EditItem(), new EditItem(), new EditItem() }, ActiveFish = { new fishassetcontents() } };
            settings.InitItemsToLoad();
            settings.DecreaseItemsToLoad();
            // Three edit items plus one fish give 4 to load; one decrease leaves 3, and (4 - 3) /
            // 4 is 25 percent.
            Assert.Equal((3, 4, 25), (settings.ItemsToLoad, settings.TotalItemsToLoad, settings.PercentageItemsDone));
            // The pending count must not be written into serialized settings.
            Assert.DoesNotContain("ItemsToLoad", Newtonsoft.Json.JsonConvert.SerializeObject(settings));
        }

        [Fact]
        public void ProcessDetailsFindsImageVideoAndSplitHtml()
        {
            Start();
            var found = new List<object>();
            // Collects image, name, html and video in that order, leaving out the metadata token.
            Action<string, string, JToken, string, string> collect = (image, name, metadata, html, video) => found.AddRange(new object[] { image, name, html, video });
            CardanoManager.Instance.ProcessDetails("{'onchain_metadata':{'name':'Wave','image':'ipfs://ipfs/QmA','files':[{'mediaType':'image/png','src':'ipfs://QmB'},"
                + "{'mediaType':'text/html','src':['data:text/html;base64,PGh0','bWw+']},{'mediaType':'video/mp4','src':'ipfs://QmV'},{'mediaType':'video/webm','src':'ipfs://QmW'}]}}", collect);
            Assert.Equal(new object[] { "QmA", "Wave", "PGh0bWw+", "QmV" }, found);
            found.Clear();
            // An image given as an array yields no image; the name still comes through.
            CardanoManager.Instance.ProcessDetails("{'onchain_metadata':{'name':'Art','image':['ipfs://Qm','X']}}", collect);
            Assert.Equal(new object[] { null, "Art", null, null }, found);
        }

        [Fact]
        public void WalletAssetsArePagedAndAFailedPageCallsNothingBack()
        {
            var chain = Chain;
            // 150 single-quantity units on one address, enough to need several pages.
            chain["addresses"]["addr1many"] = JObject.FromObject(new { stake_address = "stake1many", amount = Enumerable.Range(0, 150).Select(i => new { unit = $"unit{i:000}", quantity = "1" }) });
            Chain = chain;
            Start();
            List<assetinfo> assets = null;
            CardanoManager.Instance.GetAllWalletAssetListFromBlockchain("stake1many", "desc", list => assets = list);
            // An unknown stake address must fail without calling back; this callback would throw
            // if it were invoked.
            CardanoManager.Instance.GetAllWalletAssetListFromBlockchain("stake1unknown", "asc", list => throw new Exception("called back"));
            Do("wait 0.1");
            Assert.Equal(150, assets.Count);
            // desc order puts the last unit first.
            Assert.Equal(("unit149", "unit000"), (assets.First().id, assets.Last().id));
        }

        [Fact]
        public void FailedUploadsReleaseTheirCount()
        {
            Start();
            Do("wait 0.5", "type Username fishfan", "type Password secret123", "click RegisterButton");
            string pending = null;
            // Runs frames until the registration's account file appears, giving up after 100.
            for (int frame = 0; frame < 100 && pending == null; frame++)
            {
                Engine.RunFrame();
                pending = Directory.GetFiles(Path.Combine(Folder, "playfab"), "account.json", SearchOption.AllDirectories).FirstOrDefault();
            }
            // Deleting the pending file as soon as it appears is what the test expects to make
            // this save fail; login must still finish and the file lock count must return to zero.
            File.Delete(pending);
            Do("wait 4");
            Assert.Equal("Log in complete", Text("LoginStatus"));
            Assert.Equal(0, Global.Instance.PlayFabManager.GlobalFileLock);

            // An empty settings file is written next to the account file before settings are
            // opened and closed; the lock count must again end at zero.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(pending), "settings_v2.json"), "");
            Do("click SettingsButton", "click CloseSettingsButton", "wait 1");
            Assert.Equal(0, Global.Instance.PlayFabManager.GlobalFileLock);
        }

        [Fact]
        public void AFailedAssetLookupIsRetriedBeforeTheWalletIsSaved()
        {
            var chain = Chain;
            var sunset = chain["assets"].Children<JProperty>().First(p => (string)p.Value["onchain_metadata"]["name"] == "Sunset");
            // With Sunset missing from the chain, its lookup fails during registration.
            sunset.Remove();
            Chain = chain;
            RegisterWithWallet();
            Do("wait 4");
            // Restoring the asset under its old key lets a later retry succeed, and the saved
            // wallet must then include it.
            chain["assets"][sunset.Name] = sunset.Value;
            Chain = chain;
            Do("wait 5");
            Assert.Equal("3 assets linked. Add your fish via edit mode from the top toolbar!", Text("RegisterCheck"));
            Assert.Contains("Sunset", Saved("account.json")["wallets"][0]["externalassets"].Select(a => (string)a["onchain_metadata"]["name"]));
        }
    }
}
