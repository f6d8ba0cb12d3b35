// The host's part of the start, shared with the tests: a stand-in scene (StartOfRound, players with a small
// rig, a host session, voice chat) and the plug-in loaded as the mod loader would load it.
using System.Linq;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace IxbeNor.Example
{
    /// <summary>
    /// Builds a small one-process scene for the example and the tests, loads the model-replacement
    /// API and the plug-in into it, and runs frames until a body appears. BuildScene starts a host
    /// NetworkManager and creates a StartOfRound that holds the suit list and two players, each
    /// with a named bone rig. LoadPlugin then adds the API and the plug-in as components.
    /// ModelReplacementAPI.Update does nothing until StartOfRound.Instance and its player list
    /// exist. After that, each frame it maps every player's currentSuitID through the suit list to
    /// a registered body type. RunUntilWorn drives Frames.Run until GetPlayerModelReplacement
    /// reports a live body.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// A name's position is its suit ID: ModelReplacementAPI reads unlockables[currentSuitID],
        /// so currentSuitID 1 picks the body registered under "Lind", and the default 0 picks
        /// "Orange suit".
        /// </summary>
        public static readonly string[] Suits = { "Orange suit", "Lind", "Lind - The Sun Never Rises" };

        public static StartOfRound BuildScene()
        {
            // Started first so that NetworkManager.Singleton exists with LocalClientId 0 and
            // player 0, owned by client 0, reads IsOwner as true.
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            // AddComponent runs Awake at once on this active scene object, which sets
            // StartOfRound.Instance.
            StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.voiceChatModule = new GameObject("Voice").AddComponent<DissonanceComms>();
            round.unlockablesList = new UnlockablesList { unlockables = Suits.Select(n => new UnlockableItem { unlockableName = n }).ToList() };
            // The players stand 2 m apart on z. With the lowest allowed ReducedDetailDistance of 2
            // m, 2 >= 2 puts the other player at tier 1; with the default 15 m it stays at tier 0.
            round.allPlayerScripts = new[] { Player(0, Vector3.zero), Player(1, new Vector3(0f, 0f, 2f)) };
            round.localPlayerController = round.allPlayerScripts[0];
            return round;
        }

        public static PlayerControllerB Player(ulong owner, Vector3 position)
        {
            PlayerControllerB player = new GameObject("Player" + owner).AddComponent<PlayerControllerB>();
            player.transform.position = position;
            player.OwnerClientId = owner;
            player.isPlayerControlled = true;
            player.voicePlayerState = new VoicePlayerState();
            Transform rig = new GameObject("Rig").transform;
            rig.SetParent(player.transform, false);
            // Bones are named after HumanBodyBones members so AvatarUpdater can match them by
            // name. The offsets are local, which puts Hips at y 0.9, Spine at 1.1, Neck at 1.45
            // and Head at 1.55 in the player's space.
            Transform hips = Bone("Hips", rig, 0f, 0.9f), spine = Bone("Spine", hips, 0f, 0.2f), neck = Bone("Neck", spine, 0f, 0.35f);
            player.playerGlobalHead = Bone("Head", neck, 0f, 0.1f);
            Transform[] bones = { hips, spine, neck, player.playerGlobalHead,
                Bone("LeftUpperLeg", hips, -0.1f, -0.05f), Bone("RightUpperLeg", hips, 0.1f, -0.05f),
                Bone("LeftUpperArm", spine, -0.2f, 0.3f), Bone("RightUpperArm", spine, 0.2f, 0.3f) };
            bones = bones.Concat(new[] { Bone("LeftLowerLeg", bones[4], 0f, -0.4f), Bone("RightLowerLeg", bones[5], 0f, -0.4f),
                Bone("LeftHand", bones[6], 0f, -0.5f), Bone("RightHand", bones[7], 0f, -0.5f) }).ToArray();
            // After the first Concat, bones[8] and bones[9] are the lower legs, so each foot ends
            // at y 0.9 - 0.05 - 0.4 - 0.4 = 0.05. The hands hang straight from the upper arms,
            // with no lower-arm bone.
            bones = bones.Concat(new[] { Bone("LeftFoot", bones[8], 0f, -0.4f), Bone("RightFoot", bones[9], 0f, -0.4f) }).ToArray();
            GameObject model = new GameObject("PlayerModel");
            model.transform.SetParent(player.transform, false);
            player.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
            // The bones setter keeps its own copy, so the array has to be complete before this
            // assignment.
            player.thisPlayerModel.bones = bones;
            return player;
        }

        private static Transform Bone(string name, Transform parent, float x, float y)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = new Vector3(x, y, 0f);
            return bone;
        }

        /// <summary>Loads the model-replacement API, then the plug-in, each on its own object as the mod loader does.</summary>
        public static Plugin LoadPlugin(string root)
        {
            // Set before either component is created, because BaseUnityPlugin's constructor reads
            // Paths.ConfigPath to place each plug-in's .cfg file under root/config.
            Paths.BepInExRootPath = root;
            // Added first, so the API is already in the scene when the plug-in's Awake runs inside
            // AddComponent.
            new GameObject("ModelReplacementAPI").AddComponent<ModelReplacementAPI>();
            return new GameObject("IxbeNor").AddComponent<Plugin>();
        }

        /// <summary>Runs frames until the player wears a body, at most the given count; true when it does.</summary>
        public static bool RunUntilWorn(PlayerControllerB player, int frames = 600)
        {
            // Checks before each frame, so a body already worn returns true without running a
            // frame; with frames 0 the loop runs nothing.
            for (int i = 0; i < frames; i++)
            {
                if (ModelReplacementAPI.GetPlayerModelReplacement(player, out _)) return true;
                Frames.Run();
            }
            // This final check catches a body put on during the last frame.
            return ModelReplacementAPI.GetPlayerModelReplacement(player, out _);
        }
    }
}
