/*
 * Tests plugin start-up and teardown: config file contents, Harmony patches, loading the embedded
 * model bundle through LindBundleCache, and registering the three Lind models. Helpers open the
 * embedded resource and run the cache's Load coroutine on the scene's round object for a few
 * frames. Tests built with Scene(false) edit the bundle or cache folder first, then call
 * Host.LoadPlugin themselves or drive the cache directly. The remaining tests cover suit switching
 * when a model is missing, cleanup when the plugin object is destroyed, and LindRuntimeMembers'
 * reflective reads and calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using IxbeNor.Example;
using ModelReplacement;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace IxbeNor.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// GetManifestResourceStream returns null when no resource has this name; the stream is
        /// passed straight on as the bundle source.
        /// </summary>
        static Stream Embedded() => typeof(Plugin).Assembly.GetManifestResourceStream("IxbeNor.ixbenors");

        static string CacheFolder(Scene scene) => Path.Combine(scene.Root, "cache", "GarneNex.IxbeNor");

        /// <summary>
        /// Runs the Load coroutine on the round object for five frames and returns the cache for
        /// inspection; the checks expect loading to finish within those frames.
        /// </summary>
        static LindBundleCache Load(Scene scene, Stream source, string folder)
        {
            LindBundleCache cache = new LindBundleCache();
            scene.Round.StartCoroutine(cache.Load(source, folder));
            Frames.Run(5);
            return cache;
        }

        [Fact]
        public void StartBindsConfigPatchesLoadsModelsAndRegistersSuits()
        {
            using (Scene scene = new Scene())
            {
                // Both fields are cleared here and must be non-null again by the end, so the wears
                // that follow have to fill them in.
                Plugin.FootData = null;
                Plugin.LollipopData = null;
                Assert.IsType<LindDefault>(scene.Wear(scene.Remote, 1));
                Assert.IsType<LindSecond>(scene.Wear(scene.Local, 2));
                string cfg = File.ReadAllText(Path.Combine(scene.Root, "config", "local.gfl2.lind.cfg"));
                foreach (string line in new[] { "[Face]", "AudioReactiveMouth = true", "[Attention]", "ItemsRange = 3", "[Outfit]", "SecondOutfitToggleKey = F7", "[Performance]", "FarDistance = 40" })
                    Assert.Contains(line, cfg);
                // The patched method names must include all six listed; other patches may exist.
                Assert.Superset(new HashSet<string> { "SwitchSuitToThis", "SetSuit", "Update", "UpdateModel", "ConvertModelToViewModel", "Awake" },
                    new Harmony("local.gfl2.lind").GetPatchedMethods().Select(m => m.Name).ToHashSet());
                string log = scene.Log;
                // The checksum warning must appear in the log, and before the ready message.
                int warning = log.IndexOf("[Warning: GFL2 Lind] Embedded model checksum differs; loading directly.");
                Assert.InRange(warning, 0, log.IndexOf("[Info: GFL2 Lind] Lind models, physics source data, and viewmodel cache ready"));
                // Exactly these three models, sorted so the comparison does not depend on
                // dictionary order.
                Assert.Equal(new[] { "Lind_Default", "Lind_S001", "Lind_S002" }, Plugin.Models.Keys.OrderBy(k => k));
                Assert.NotNull(Plugin.FootData);
                Assert.NotNull(Plugin.LollipopData);
            }
        }

        [Theory]
        [InlineData("LollipopMount", "Missing lollipop strap attachment data. Reinstall IxbeNor.dll.")]
        [InlineData("Lind_S002", "Missing Lind model Lind_S002")]
        public void MissingBundleContentLogsAnErrorAndOffersNoSuit(string removed, string error)
        {
            using (Scene scene = new Scene(false))
            {
                // Removes one named entry from the embedded bundle's JSON. JObject.Remove returns
                // false without throwing when the text is absent, and ?. skips the object removal
                // when no object has that name.
                JObject json = JObject.Parse(new StreamReader(Embedded()).ReadToEnd());
                ((JObject)json["texts"]).Remove(removed);
                json["objects"].FirstOrDefault(o => (string)o["name"] == removed)?.Remove();
                Directory.CreateDirectory(CacheFolder(scene));
                // The stand-in checks no CRC, so the warm cache serves the trimmed bundle.
                File.WriteAllText(Path.Combine(CacheFolder(scene), LindBundleCache.PackedSHA256 + ".bundle"), json.ToString());
                Host.LoadPlugin(scene.Root);
                scene.Local.currentSuitID = 1;
                scene.Remote.currentSuitID = 2;
                // Either missing piece must keep both suits from being worn, within 60 frames and
                // then 1 more, and log the matching error.
                Assert.False(Host.RunUntilWorn(scene.Local, 60));
                Assert.False(Host.RunUntilWorn(scene.Remote, 1));
                Assert.Contains("[Error: GFL2 Lind] " + error, scene.Log);
            }
        }

        [Fact]
        public void BundleCacheStagesChecksFallsBackCleansUpThenHitsWarmCache()
        {
            using (Scene scene = new Scene(false))
            {
                // First load into an empty folder: the checksum differs, so the bundle loads
                // straight from the stream with a warning, and the staged file is removed, leaving
                // the folder empty.
                LindBundleCache cache = Load(scene, Embedded(), CacheFolder(scene));
                Assert.True(cache.UsedFallback);
                Assert.Equal("Embedded model checksum differs; loading directly.", cache.Warning);
                Assert.NotNull(cache.Bundle.LoadAsset<GameObject>("Lind_S001"));
                Assert.Empty(Directory.GetFiles(CacheFolder(scene)));

                // With the embedded bytes copied to CachePath by hand, the next load is a cache
                // hit with no fallback.
                using (Stream file = File.Create(cache.CachePath)) Embedded().CopyTo(file);
                cache = Load(scene, Embedded(), CacheFolder(scene));
                Assert.True(cache.CacheHit);
                Assert.False(cache.UsedFallback);
                Assert.NotNull(cache.Bundle.LoadAsset<TextAsset>("FootSoles"));
            }
        }

        [Theory]
        [InlineData(false, "Missing embedded models.")]
        [InlineData(true, "Model cache unavailable: ")]
        public void BundleCacheWithoutSourceOrFolder(bool source, string warning)
        {
            using (Scene scene = new Scene(false))
            {
                Directory.CreateDirectory(scene.Root);
                // The cache folder path goes through an ordinary file, so it cannot be created as
                // a directory.
                string file = Path.Combine(scene.Root, "file");
                File.WriteAllText(file, "");
                // With no source there is no bundle at all; with a source the load falls back to
                // reading it directly, and the warning starts with the cache error.
                LindBundleCache cache = Load(scene, source ? Embedded() : null, Path.Combine(file, "cache"));
                Assert.StartsWith(warning, cache.Warning);
                Assert.Equal(source, cache.UsedFallback);
                Assert.Equal(source, cache.Bundle != null);
            }
        }

        [Fact]
        public void SuitSwitchRefusedWhileItsModelIsMissing()
        {
            using (Scene scene = new Scene())
            {
                UnlockableSuit suit = new GameObject().AddComponent<UnlockableSuit>();
                suit.suitID = 1;
                // Switching to suit 1 first leaves the local player in suit 0. Once the remote has
                // worn suit 2, the no-argument overload moves the local player to suit 1, worn
                // within two frames.
                suit.SwitchSuitToThis(scene.Local);
                Assert.Equal(0, scene.Local.currentSuitID);
                scene.Wear(scene.Remote, 2);
                suit.SwitchSuitToThis();
                Assert.Equal(1, scene.Local.currentSuitID);
                Assert.True(Host.RunUntilWorn(scene.Local, 2));
                scene.Local.currentSuitID = 0;
                // Removing Lind_Default from Plugin.Models makes the same switch refused again.
                Plugin.Models.Remove("Lind_Default");
                suit.SwitchSuitToThis(scene.Local);
                Assert.Equal(0, scene.Local.currentSuitID);
            }
        }

        [Fact]
        public void DestroyUnregistersHandlerAndClearsCaches()
        {
            using (Scene scene = new Scene())
            {
                scene.Wear(scene.Local, 2);
                // Wearing suit 2 fills the first-person mesh cache, so the zero count later shows
                // the destroy emptied it.
                Assert.NotEqual(0, LindFirstPersonMesh.CachedMeshes);
                // Object.Destroy takes effect after the current frame, so a frame runs before the
                // message is sent.
                Object.Destroy(scene.Plugin.gameObject);
                Frames.Run();
                NetworkManager client = new GameObject().AddComponent<NetworkManager>();
                client.StartClient();
                using (FastBufferWriter writer = new FastBufferWriter(10, Allocator.Temp))
                {
                    writer.WriteValueSafe(1UL);
                    writer.WriteValueSafe((byte)1);
                    writer.WriteValueSafe((byte)1);
                    // An outfit message sent after teardown must not reach any handler, so
                    // Alternate stays empty.
                    client.CustomMessagingManager.SendNamedMessage("local.gfl2.lind/outfit/v1", NetworkManager.ServerClientId, writer);
                }
                Assert.Empty(Plugin.Alternate);
                Assert.Empty(Plugin.Models);
                Assert.Equal(0, LindFirstPersonMesh.CachedMeshes);
            }
        }

        [Fact]
        public void RuntimeMembersGiveNullForMissingOrEmptyMembers()
        {
            UnlockableItem item = new UnlockableItem();
            List<string> list = new List<string>();
            Assert.Null(LindRuntimeMembers.Read(null, "unlockableName"));
            Assert.Null(LindRuntimeMembers.Read(item, "missing"));
            // A new UnlockableItem has unlockableName unset, so reading it gives null just as a
            // missing member does.
            Assert.Null(LindRuntimeMembers.Read(item, "unlockableName"));
            Assert.False(LindRuntimeMembers.TryRead(item, "missing", out float _));
            Assert.Null(LindRuntimeMembers.CallString(item, "missing", "x"));
            // List.Add exists but returns no string, so CallString returns null without calling
            // it, and the list stays empty.
            Assert.Null(LindRuntimeMembers.CallString(list, "Add", "x"));
            Assert.Empty(list);
        }

        /// <summary>
        /// FindPlayer is private, so the next test shows CallString reaches non-public instance
        /// methods and returns their string.
        /// </summary>
        class Comms { string FindPlayer(string name) => name; }

        [Fact]
        public void RuntimeMembersCallPrivateStringMethods()
        {
            Assert.Equal("x", LindRuntimeMembers.CallString(new Comms(), "FindPlayer", "x"));
        }
    }
}
