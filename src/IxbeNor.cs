/*
 * Fits a suit-based body replacement for two suits. It loads three model prefabs and their JSON
 * side data from an asset bundle embedded in the assembly, and installs Harmony patches and
 * per-model components. Awake binds configuration, installs the patches and starts the LoadModels
 * coroutine, which registers the suits only after every prefab has loaded. Update keeps a
 * named-message handler registered on the current NetworkManager and syncs a per-client outfit
 * flag: a key press flips the local flag, Apply stores it in the shared Alternate map and resets
 * affected replacements, and Send relays it, with the server rebroadcasting to clients. LindSecond
 * reads that map to choose its prefab, and LindFace and LindTrackingPatch drive the face, foot
 * grounding and head tracking each frame.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace IxbeNor
{
    [BepInPlugin("local.gfl2.lind", "GFL2 Lind", "1.1.0")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Prefabs keyed by asset name, filled by LoadModels and indexed directly by
        /// LindBody.LoadAssetsAndReturnModel. The suits are registered only after all three entries
        /// exist.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();
        internal static AssetBundle Bundle;
        /// <summary>
        /// Embedded bundle stream. It is null when the manifest resource is absent, and loading
        /// then stops with an error.
        /// </summary>
        internal static Stream BundleStream;
        internal static LindSoleData FootData;
        internal static LindLollipopData LollipopData;
        internal static ConfigEntry<bool> Eyes;
        internal static ConfigEntry<bool> Mouth;
        internal static ConfigEntry<bool> Blink;
        internal static ConfigEntry<bool> HeadTracking;
        internal static ConfigEntry<float> TalkingPlayersRange;
        internal static ConfigEntry<float> EnemiesRange;
        internal static ConfigEntry<float> ItemsRange;
        internal static ConfigEntry<float> SpeechPauseHold;
        internal static ConfigEntry<float> VoiceGain;
        internal static ConfigEntry<Key> OutfitToggleKey;
        /// <summary>
        /// Named-message channel shared by every client. Update registers it on each new
        /// NetworkManager, and it is unregistered when the session ends, when the manager changes
        /// or on destroy.
        /// </summary>
        private const string Message = "local.gfl2.lind/outfit/v1";
        private NetworkManager manager;
        private Harmony harmony;
        /// <summary>
        /// Unscaled time of the next periodic resend of the local flag. It is reset to 0 on a new
        /// session so that the first Update sends at once.
        /// </summary>
        private float nextBroadcast;
        /// <summary>
        /// Outfit flag per owner client id, written only by Apply and read by LindSecond.AssetName.
        /// A missing entry selects the first outfit.
        /// </summary>
        internal static readonly Dictionary<ulong, bool> Alternate = new Dictionary<ulong, bool>();
        /// <summary>
        /// The local player's own flag, reset to false whenever the network session ends or
        /// changes.
        /// </summary>
        private bool alternate;

        /// <summary>
        /// Config entries are bound before patches are installed and models are loaded, so the
        /// static entries exist before the coroutine or any component added later reads them.
        /// </summary>
        private void Awake()
        {
            GarneNexPerformance.Install(Config, Logger);
            Eyes = Config.Bind("Face", "EyeTracking", true, "Track the current head attention target with the eyes.");
            Mouth = Config.Bind("Face", "AudioReactiveMouth", true, "Animate the mouth from Dissonance voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true, "Blink at randomized intervals.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true, "Look toward nearby talking players, visible enemies or nearby items.");
            // The acceptable range makes BepInEx clamp out-of-range values, so a VoiceGain of 100
            // in the file is read as 60.
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f, new ConfigDescription("Voice amplitude multiplier.", new AcceptableValueRange<float>(1f, 60f)));
            TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f, new ConfigDescription("Speaker range in metres.", new AcceptableValueRange<float>(1f, 30f)));
            EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f, new ConfigDescription("Enemy range in metres.", new AcceptableValueRange<float>(1f, 30f)));
            ItemsRange = Config.Bind("Attention", "ItemsRange", 3f, new ConfigDescription("Item range in metres.", new AcceptableValueRange<float>(0.5f, 15f)));
            SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f, new ConfigDescription("Retain the speaker through short pauses.", new AcceptableValueRange<float>(0f, 5f)));
            // Key.None turns the toggle off, and Update checks for it before indexing
            // Keyboard.current.
            OutfitToggleKey = Config.Bind("Outfit", "SecondOutfitToggleKey", Key.F7, "Switch Lind - The Sun Never Rises between S001 and S002. Set None to disable.");
            harmony = new Harmony("local.gfl2.lind");
            MaskedAppearanceCompatibility.Install(harmony);
            LindAvailability.Install(harmony);
            LindLightingControl.Install(harmony);
            LindTrackingPatch.Install(harmony);
            LindFirstPersonPatch.Install(harmony);
            StartCoroutine(LoadModels());
        }

        /// <summary>
        /// Runs as a coroutine, so each asynchronous load yields instead of blocking Awake. Any
        /// missing required asset ends the coroutine before registration, which leaves both suits
        /// unregistered.
        /// </summary>
        private IEnumerator LoadModels()
        {
            BundleStream = typeof(Plugin).Assembly.GetManifestResourceStream("IxbeNor.ixbenors");
            if (BundleStream == null)
            {
                Logger.LogError("Missing embedded Lind model resource. Reinstall IxbeNor.dll.");
                yield break;
            }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            LindBundleCache modelsCache = new LindBundleCache();
            // Yields until the cache has either set Bundle or left it null. A fallback that comes
            // with a warning is logged but does not stop loading.
            yield return modelsCache.Load(BundleStream, Path.Combine(Paths.CachePath, "GarneNex.IxbeNor"));
            Bundle = modelsCache.Bundle;
            if (modelsCache.UsedFallback && !string.IsNullOrEmpty(modelsCache.Warning))
            {
                Logger.LogWarning(modelsCache.Warning);
            }

            if (Bundle == null)
            {
                Logger.LogError("Could not load Lind asset bundle.");
                yield break;
            }
            AssetBundleRequest soleRequest = Bundle.LoadAssetAsync<TextAsset>("FootSoles");
            yield return soleRequest;
            TextAsset solesAsset = soleRequest.asset as TextAsset;
            // Foot sole data is optional. Without it FootData stays null, and that null is still
            // passed to LindFootGrounding.Initialize.
            if (solesAsset != null)
            {
                FootData = JsonUtility.FromJson<LindSoleData>(solesAsset.text);
            }

            AssetBundleRequest mountRequest = Bundle.LoadAssetAsync<TextAsset>("LollipopMount");
            yield return mountRequest;
            TextAsset mountAsset = mountRequest.asset as TextAsset;
            // Unlike the soles, the lollipop data is required, because LindBody attaches it to
            // every default model.
            if (mountAsset == null)
            {
                Logger.LogError("Missing lollipop strap attachment data. Reinstall IxbeNor.dll.");
                yield break;
            }
            LollipopData = JsonUtility.FromJson<LindLollipopData>(mountAsset.text);

            // A missing prefab stops the loop and skips suit registration, so a partly filled
            // Models is never reached through a suit.
            foreach (string name in new[] { "Lind_Default", "Lind_S001", "Lind_S002" })
            {
                AssetBundleRequest request = Bundle.LoadAssetAsync<GameObject>(name);
                yield return request;
                GameObject prefab = request.asset as GameObject;
                if (prefab == null)
                {
                    Logger.LogError("Missing Lind model " + name);
                    yield break;
                }
                Models[name] = prefab;
                // Surface data is primed as soon as each prefab loads. One frame is then yielded
                // before the first-person mesh cache is built incrementally, which spreads the
                // work across frames.
                LindSecondaryMotion.PrimeSurfaceData(prefab);
                yield return null;
                yield return LindFirstPersonMesh.PrimeIncremental(prefab);
            }
            // Registered last: both suit names map to LindBody subclasses whose model lookup
            // indexes Models directly.
            ModelReplacementAPI.RegisterSuitModelReplacement("Lind", typeof(LindDefault));
            ModelReplacementAPI.RegisterSuitModelReplacement("Lind - The Sun Never Rises", typeof(LindSecond));
            Logger.LogInfo("Lind models, physics source data, and viewmodel cache ready; total asynchronous wall time " + watch.ElapsedMilliseconds + " ms.");
        }

        /// <summary>
        /// Unregisters the handler and empties every static map and cache, so none of this state
        /// outlives the plugin object.
        /// </summary>
        private void OnDestroy()
        {
            GarneNexPerformance.Shutdown();
            if (manager)
            {
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Message);
            }
            Alternate.Clear();
            Models.Clear();
            LindSecondaryMotion.ClearSurfaceCache();
            LindFirstPersonMesh.Clear();
            LindFace.ClearIndices();
            LindRuntimeMembers.Clear();
            LindVoiceActivity.Clear();
            LindAttention.ClearSceneCache();
        }

        /// <summary>
        /// Follows NetworkManager.Singleton every frame. When no manager is listening, it drops the
        /// handler and all per-client flags. When a different manager appears, it re-registers and
        /// clears the old session's state before any toggle or broadcast runs.
        /// </summary>
        private void Update()
        {
            NetworkManager currentManager = NetworkManager.Singleton;
            if (!currentManager || !currentManager.IsListening)
            {
                if (manager)
                {
                    manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Message);
                    LindVoiceActivity.Clear();
                    LindAttention.ClearSceneCache();
                }
                manager = null;
                Alternate.Clear();
                alternate = false;
                return;
            }
            // A new manager means a new session, and client ids from the previous one no longer
            // apply. Alternate and the caches are therefore emptied before the handler is
            // registered.
            if (currentManager != manager)
            {
                if (manager)
                {
                    manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Message);
                }
                manager = currentManager;
                Alternate.Clear();
                LindVoiceActivity.Clear();
                LindAttention.ClearSceneCache();
                alternate = false;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
                // Zero makes the broadcast check below send the local flag on this same frame.
                nextBroadcast = 0f;
            }

            PlayerControllerB local = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            // The key is ignored while the local player is dead, uncontrolled, in the terminal or
            // typing chat. It is also ignored when no keyboard is present or the key is set to
            // None.
            if (local && local.isPlayerControlled && !local.isPlayerDead && !local.inTerminalMenu &&
                !local.isTypingChat && Keyboard.current != null && OutfitToggleKey.Value != Key.None &&
                Keyboard.current[OutfitToggleKey.Value].wasPressedThisFrame)
            {
                BodyReplacementBase replacement;
                // Toggling works only while the second suit is worn. Otherwise the press changes
                // nothing.
                if (ModelReplacementAPI.GetPlayerModelReplacement(local, out replacement) && replacement is LindSecond)
                {
                    alternate = !alternate;
                    Apply(manager.LocalClientId, alternate);
                    Send(manager.LocalClientId, alternate);
                    // The flag was just sent, so the periodic resend is pushed to 3 seconds past
                    // the toggle.
                    nextBroadcast = Time.unscaledTime + 3f;
                }
            }
            // Resends the local flag every 3 unscaled seconds, so clients that join later or
            // missed a message still get the current value. For example, a toggle at t=10 sends at
            // once and again at t=13.
            if (Time.unscaledTime >= nextBroadcast)
            {
                nextBroadcast = Time.unscaledTime + 3f;
                Send(manager.LocalClientId, alternate);
            }
        }

        /// <summary>
        /// Stores the flag for an owner. Only when the value is new or changed does it reset that
        /// owner's live LindSecond replacements that loaded the other prefab. After the reset, the
        /// next LindSecond created for that player reads the updated entry in AssetName.
        /// </summary>
        private void Apply(ulong owner, bool value)
        {
            bool old;
            // A first entry counts as changed even when it is false. For example, receiving false
            // for a new owner still scans the players, but no reset follows because
            // LoadedAlternate is already false.
            bool changed = !Alternate.TryGetValue(owner, out old) || old != value;
            Alternate[owner] = value;
            if (changed && StartOfRound.Instance)
            {
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    BodyReplacementBase replacement;
                    if (player && player.OwnerClientId == owner && !player.isPlayerDead &&
                        ModelReplacementAPI.GetPlayerModelReplacement(player, out replacement) &&
                        replacement is LindSecond second && second.LoadedAlternate != value)
                    {
                        ModelReplacementAPI.ResetPlayerModelReplacement(player);
                    }
                }
            }
        }
        /// <summary>
        /// The message holds the owner id (8 bytes), the flag byte and a version byte of 1, 10
        /// bytes in all, which matches the 10-byte read check in Receive.
        /// </summary>
        private void Send(ulong owner, bool value)
        {
            if (!manager || !manager.IsListening)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(owner);
                writer.WriteValueSafe((byte)(value ? 1 : 0));
                writer.WriteValueSafe((byte)1);
                // The server sends to every connected client except itself. A client sends only to
                // the server, which validates the message and relays it.
                if (manager.IsServer)
                {
                    ulong[] targets = manager.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
                    // The send is skipped when no remote clients are connected.
                    if (targets.Length > 0)
                    {
                        manager.CustomMessagingManager.SendNamedMessage(Message, targets, writer);
                    }
                }
                else
                {
                    manager.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, writer);
                }
            }
        }
        /// <summary>
        /// Reads and validates one message. Anything shorter than 10 bytes, with a version other
        /// than 1 or with a flag byte above 1 is dropped.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (!manager || !reader.TryBeginRead(10))
            {
                return;
            }
            ulong owner;
            byte value;
            byte version;
            reader.ReadValueSafe(out owner);
            reader.ReadValueSafe(out value);
            reader.ReadValueSafe(out version);
            if (version != 1 || value > 1)
            {
                return;
            }
            if (manager.IsServer)
            {
                // The server accepts a flag only from a remote client about that client itself, so
                // no client can set another player's outfit. An accepted flag is applied locally
                // and relayed to all clients, the sender included.
                if (sender == NetworkManager.ServerClientId || owner != sender)
                {
                    return;
                }
                Apply(owner, value == 1);
                Send(owner, value == 1);
            }
            else if (sender == NetworkManager.ServerClientId)
            {
                Apply(owner, value == 1);
            }
        }
    }

    /// <summary>
    /// Shared base for both suits. It takes the prefab from Plugin.Models by AssetName and fits the
    /// replacement with the per-model components.
    /// </summary>
    public abstract class LindBody : BodyReplacementBase
    {
        protected abstract string AssetName { get; }
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Plugin.Models[AssetName];
        }
        /// <summary>
        /// LindHeadTracking is added before LindFace, whose Start looks it up with GetComponent.
        /// The lollipop mount is attached only to the default prefab.
        /// </summary>
        protected override void AddModelScripts()
        {
            GarneNexLod.Ensure(replacementModel, controller);
            NaturalEyeSockets.Ensure(replacementModel);
            replacementModel.GetComponentInChildren<Animator>().enabled = false;
            replacementModel.AddComponent<LindSecondaryMotion>();
            if (AssetName == "Lind_Default")
            {
                LindLollipopMount.Attach(replacementModel, Plugin.LollipopData);
            }
            replacementModel.AddComponent<LindToonFrame>();
            replacementModel.AddComponent<LindHeadTracking>().Player = controller;
            replacementModel.AddComponent<LindFace>().Player = controller;
            replacementModel.AddComponent<LindPelvisCorrective>();
            replacementModel.AddComponent<LindInkOutline>();
        }
    }

    public class LindDefault : LindBody
    {
        protected override string AssetName { get { return "Lind_Default"; } }
    }

    /// <summary>
    /// Chooses between the two second-suit prefabs from the owner's entry in Plugin.Alternate.
    /// </summary>
    public class LindSecond : LindBody
    {
        public bool LoadedAlternate { get; private set; }
        protected override string AssetName
        {
            get
            {
                bool alternate;
                // Records the chosen prefab in LoadedAlternate, which Apply compares against a new
                // flag to decide on a reset. A missing entry selects Lind_S001.
                LoadedAlternate = Plugin.Alternate.TryGetValue(controller.OwnerClientId, out alternate) && alternate;
                return LoadedAlternate ? "Lind_S002" : "Lind_S001";
            }
        }
    }

    /// <summary>
    /// Drives mouth, eye and blink blend shapes on the face meshes from voice amplitude, head
    /// tracking and a random timer. Order 250 runs its LateUpdate after components with a lower
    /// order.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public class LindFace : MonoBehaviour
    {
        private GarneNexFaceBudget faceBudget;
        private static readonly string[] ShapeNames = {
            "blink", "speech_open", "speech_round",
            "eyes_look_left", "eyes_look_right", "eyes_look_up", "eyes_look_down"
        };
        /// <summary>
        /// Blend-shape index cache per mesh and name, shared across instances. A -1 from
        /// GetBlendShapeIndex is cached too, so a missing name is looked up only once.
        /// </summary>
        private static readonly Dictionary<Mesh, Dictionary<string, int>> ShapeIndices =
            new Dictionary<Mesh, Dictionary<string, int>>();
        private sealed class FaceMesh
        {
            public SkinnedMeshRenderer Renderer;
            public int[] Indices;
            /// <summary>
            /// Last weight written per shape. The seed of -1 makes the first write of any clamped
            /// value (0 to 100) go through.
            /// </summary>
            public readonly float[] Previous = { -1f, -1f, -1f, -1f, -1f, -1f, -1f };
        }

        public PlayerControllerB Player;
        private FaceMesh[] faces;
        private LindHeadTracking tracking;
        private float openness;
        private float x;
        private float y;
        private float nextBlink;
        /// <summary>
        /// A value of -10 keeps the elapsed blink time far past 0.18 s until the first blink, so
        /// the eyes start open.
        /// </summary>
        private float blinkStart = -10f;
        private float nextVoiceSample;
        private float nextResolve;
        private float cachedVoiceLevel;
        /// <summary>
        /// The voice state and voice module found by reflection, re-resolved once per second while
        /// the mouth is animated.
        /// </summary>
        private object voice;
        private object comms;
        internal static object Read(object o, string name) { return LindRuntimeMembers.Read(o, name); }
        private static int ShapeIndex(Mesh mesh, string name)
        {
            Dictionary<string, int> names;
            if (!ShapeIndices.TryGetValue(mesh, out names))
            {
                names = new Dictionary<string, int>();
                ShapeIndices.Add(mesh, names);
            }
            int index;
            if (!names.TryGetValue(name, out index))
            {
                index = mesh.GetBlendShapeIndex(name);
                names.Add(name, index);
            }
            return index;
        }
        internal static void ClearIndices()
        {
            ShapeIndices.Clear();
        }
        private void Start()
        {
            // Only skinned meshes whose name contains _Face and that have blend shapes are driven.
            // Each index array follows ShapeNames, so shape 0 is blink, 1 and 2 are the speech
            // shapes and 3 to 6 the eye shapes.
            faces = GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(r => r.sharedMesh && r.name.Contains("_Face") && r.sharedMesh.blendShapeCount > 0)
                .Select(r => new FaceMesh { Renderer = r, Indices = ShapeNames.Select(n => ShapeIndex(r.sharedMesh, n)).ToArray() }).ToArray();
            tracking = GetComponent<LindHeadTracking>();
            // The first blink comes 2 to 5 seconds after start.
            nextBlink = Time.time + UnityEngine.Random.Range(2f, 5f);
        }
        /// <summary>
        /// Tries two player fields first, then asks the voice module to find the player by name. An
        /// exception from that call leaves voice null until the next resolve.
        /// </summary>
        private void ResolveVoice()
        {
            voice = Read(Player, "voicePlayerState") ?? Read(Read(Player, "currentVoiceChatIngameSettings"), "_playerState");
            if (voice != null)
            {
                return;
            }
            comms = Read(StartOfRound.Instance, "voiceChatModule");
            if (comms == null)
            {
                return;
            }
            string name = Player.IsOwner ? Read(comms, "LocalPlayerName") as string : Read(Player, "voicePlayerName") as string;
            if (!string.IsNullOrEmpty(name))
            {
                try { voice = LindRuntimeMembers.CallString(comms, "FindPlayer", name); }
                catch { voice = null; }
            }
        }
        /// <summary>
        /// Sets a named shape on any set of renderers without the change cache. It skips null
        /// renderers and shapes the mesh lacks, and clamps the weight to 0 to 100.
        /// </summary>
        public static void Weight(SkinnedMeshRenderer[] faces, string name, float weight)
        {
            if (faces == null)
            {
                return;
            }
            foreach (SkinnedMeshRenderer face in faces)
            {
                if (face)
                {
                    int index = ShapeIndex(face.sharedMesh, name);
                    if (index >= 0)
                    {
                        face.SetBlendShapeWeight(index, Mathf.Clamp(weight, 0f, 100f));
                    }
                }
            }
        }
        /// <summary>
        /// Writes only when the clamped value differs from the last value written, which avoids
        /// repeated SetBlendShapeWeight calls.
        /// </summary>
        private void Weight(int shape, float value)
        {
            value = Mathf.Clamp(value, 0f, 100f);
            if (faces == null)
            {
                return;
            }
            foreach (FaceMesh face in faces)
            {
                if (face.Renderer && face.Indices[shape] >= 0 && face.Previous[shape] != value)
                {
                    face.Renderer.SetBlendShapeWeight(face.Indices[shape], value);
                    face.Previous[shape] = value;
                }
            }
        }
        /// <summary>
        /// Zeroes every shape. Previous is updated as well, so later writes again go through only
        /// when a value differs.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < ShapeNames.Length; i++)
            {
                Weight(i, 0f);
            }
        }
        public void Step()
        {
            if (!Player || faces == null)
            {
                return;
            }
            float delta = Time.deltaTime;
            bool cleanup;
            // delta is passed by ref, so the steps below use whatever value Begin leaves. When
            // Begin declines the frame and asks for cleanup, all shapes are zeroed.
            if (!faceBudget.Begin(this, ref delta, out cleanup))
            {
                if (cleanup)
                {
                    OnDisable();
                }
                return;
            }
            float speaking = 0f;
            if (Plugin.Mouth.Value && !Player.isPlayerDead)
            {
                // Voice is sampled at 15 Hz and the voice object is re-resolved once per second.
                // Between samples the cached level is reused.
                if (Time.unscaledTime >= nextVoiceSample)
                {
                    nextVoiceSample = Time.unscaledTime + 1f / 15f;
                    if (Time.unscaledTime >= nextResolve)
                    {
                        nextResolve = Time.unscaledTime + 1f;
                        ResolveVoice();
                    }
                    bool state;
                    float amplitude;
                    if (LindRuntimeMembers.TryRead(voice, "IsSpeaking", out state) && state &&
                        LindRuntimeMembers.TryRead(voice, "Amplitude", out amplitude) &&
                        !float.IsNaN(amplitude) && !float.IsInfinity(amplitude))
                    {
                        // For example, an amplitude of 0.03 at the default gain of 18 gives 0.54,
                        // and anything above about 0.056 saturates to 1.
                        speaking = Mathf.Clamp01(amplitude * Plugin.VoiceGain.Value);
                    }
                    cachedVoiceLevel = speaking;
                }
                speaking = cachedVoiceLevel;
            }
            // Exponential smoothing that opens at rate 24 and closes at rate 12, with delta capped
            // at 0.1 s. At a delta of 1/60 an opening moves 1-exp(-0.4), about 33% of the way.
            openness = Mathf.Lerp(openness, speaking, 1f - Mathf.Exp(-Mathf.Min(delta, 0.1f) * (speaking > openness ? 24f : 12f)));
            // round falls from 1 to 0 as openness goes from 0.15 to 0.75, so small openings use
            // speech_round and wide ones speech_open. For example, openness 0.45 gives a round of
            // 0.5 and a weight of about 19.1 on each shape.
            float round = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.75f, openness));
            Weight(1, openness * (1f - round) * 85f);
            Weight(2, openness * round * 85f);
            float targetX = 0f;
            float targetY = 0f;
            if (Plugin.Eyes.Value && tracking && tracking.HasAttentionTarget && !Player.isPlayerDead)
            {
                Vector2 look = NaturalEyeMath.Target(tracking.AttentionDirection, tracking.LookForward, tracking.LookUp);
                targetX = look.x;
                targetY = look.y;
            }
            Vector2 eyes = NaturalEyeMath.Smooth(new Vector2(x, y), new Vector2(targetX, targetY), delta);
            x = eyes.x;
            y = eyes.y;
            // Eye shapes are split by sign. An x of -12 gives a look-left weight of 20. A y of -7
            // gives a look-up weight of 15, and a y of 9 gives a look-down weight of 15.
            Weight(3, Mathf.Max(0f, -x / 12f) * 20f);
            Weight(4, Mathf.Max(0f, x / 12f) * 20f);
            Weight(5, Mathf.Max(0f, -y / 7f) * 15f);
            Weight(6, Mathf.Max(0f, y / 9f) * 15f);
            // The gap between blinks is random, from 2.5 to 6 seconds.
            if (Time.time >= nextBlink)
            {
                blinkStart = Time.time;
                nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6f);
            }
            float blink = Time.time - blinkStart;
            // A blink is a half sine over 0.18 s, peaking at 100 at 0.09 s and back to 0 at the
            // end. The Blink setting or a dead player holds it at 0.
            Weight(0, Plugin.Blink.Value && !Player.isPlayerDead && blink >= 0f && blink < 0.18f ? Mathf.Sin(blink / 0.18f * Mathf.PI) * 100f : 0f);
        }
        private void LateUpdate()
        {
            Step();
        }
    }

    /// <summary>
    /// Wraps the avatar updater's UpdateModel in a prefix and postfix that act only on replacements
    /// whose object name starts with Lind_.
    /// </summary>
    public static class LindTrackingPatch
    {
        public static void Install(Harmony harmony)
        {
            // If the method is not found, nothing is patched, and grounding and head tracking are
            // not stepped from here.
            MethodInfo target = AccessTools.Method(typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater), "UpdateModel");
            if (target != null)
            {
                harmony.Patch(target,
                    new HarmonyMethod(typeof(LindTrackingPatch), "BeforeUpdate"),
                    new HarmonyMethod(typeof(LindTrackingPatch), "AfterUpdate"));
            }
        }
        /// <summary>
        /// Harmony fills the triple-underscore parameter from the updater's replacement field. This
        /// lets head tracking prepare before the updater applies the pose.
        /// </summary>
        private static void BeforeUpdate(GameObject ___replacement)
        {
            if (___replacement && ___replacement.name.StartsWith("Lind_", StringComparison.Ordinal))
            {
                ___replacement.GetComponent<LindHeadTracking>()?.PrepareForAvatarPose();
            }
        }
        /// <summary>
        /// Grounding is added the first time it is needed, from the updater's player model renderer
        /// and the plugin's foot data.
        /// </summary>
        private static void AfterUpdate(GameObject ___replacement, SkinnedMeshRenderer ___playerModelRenderer)
        {
            if (!___replacement || !___replacement.name.StartsWith("Lind_", StringComparison.Ordinal))
            {
                return;
            }
            LindHeadTracking tracking = ___replacement.GetComponent<LindHeadTracking>();
            if (!tracking)
            {
                return;
            }
            LindFootGrounding grounding = ___replacement.GetComponent<LindFootGrounding>();
            if (!grounding)
            {
                grounding = ___replacement.AddComponent<LindFootGrounding>();
                grounding.Initialize(___playerModelRenderer, Plugin.FootData);
            }
            // Grounding steps before head tracking within the same postfix.
            grounding.Step();
            tracking.Step();
        }
    }
}
