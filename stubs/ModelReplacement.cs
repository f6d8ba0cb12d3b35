// Stands in for the model-replacement API mod: suit-to-body registration, the replacement body, its avatar update and view-model helper.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Scripts;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.0.0")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly Dictionary<string, Type> Suits = new Dictionary<string, Type>();
        static readonly Dictionary<PlayerControllerB, BodyReplacementBase> Bodies = new Dictionary<PlayerControllerB, BodyReplacementBase>();
        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type) => Suits[suitNameToReplace] = type;
        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement) => Bodies.TryGetValue(player, out modelReplacement) && modelReplacement;
        // Destroys the player's body and builds it again at once.
        public static void ResetPlayerModelReplacement(PlayerControllerB player) => Refresh(player, true);

        // Puts on the body registered for the player's suit name; removes a body of another type.
        static void Refresh(PlayerControllerB player, bool rebuild)
        {
            List<UnlockableItem> suits = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList?.unlockables : null;
            int id = player.currentSuitID;
            Type wanted = null;
            if (suits != null && id >= 0 && id < suits.Count) Suits.TryGetValue(suits[id].unlockableName ?? "", out wanted);
            Bodies.TryGetValue(player, out BodyReplacementBase body);
            if (!rebuild && body && body.GetType() == wanted) return;
            if (body) Destroy(body);
            Bodies.Remove(player);
            if (wanted != null) Bodies[player] = (BodyReplacementBase)player.gameObject.AddComponent(wanted);
        }

        void Update()
        {
            if (!StartOfRound.Instance || StartOfRound.Instance.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player) Refresh(player, false);
            }
        }

        void OnDestroy() { Suits.Clear(); Bodies.Clear(); }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        protected PlayerControllerB controller;
        protected GameObject replacementModel, replacementModelShadow, replacementViewModel;
        AvatarUpdater avatar;
        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            AddModelScripts();
            replacementModelShadow = Instantiate(replacementModel);
            foreach (Renderer renderer in replacementModelShadow.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            replacementViewModel = MeshHelper.ConvertModelToViewModel(Instantiate(replacementModel));
            avatar = new AvatarUpdater(controller, replacementModel);
        }

        void LateUpdate() => avatar?.UpdateModel();

        void OnDestroy()
        {
            foreach (GameObject model in new[] { replacementModel, replacementModelShadow, replacementViewModel })
            {
                if (model) Destroy(model);
            }
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        readonly Transform player;
        readonly GameObject replacement;
        readonly SkinnedMeshRenderer playerModelRenderer;

        public AvatarUpdater(PlayerControllerB player, GameObject replacement)
        {
            this.player = player.transform;
            this.replacement = replacement;
            playerModelRenderer = player.thisPlayerModel;
        }

        // Puts the model at the player's pose: humanoid bone world rotations, and the Hips position.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateModel()
        {
            if (!replacement || !playerModelRenderer) return;
            replacement.transform.SetPositionAndRotation(player.position, player.rotation);
            Animator animator = replacement.GetComponentInChildren<Animator>();
            Dictionary<Transform, Transform> sources = new Dictionary<Transform, Transform>();
            foreach (Transform source in playerModelRenderer.bones)
            {
                if (animator && source && Enum.TryParse(source.name, out HumanBodyBones bone) && animator.GetBoneTransform(bone) is Transform target && target) sources[target] = source;
            }
            // Parents come before their children here, so a bone set earlier keeps its world rotation.
            foreach (Transform target in replacement.GetComponentsInChildren<Transform>())
            {
                if (!sources.TryGetValue(target, out Transform source)) continue;
                target.rotation = source.rotation;
                if (source.name == nameof(HumanBodyBones.Hips)) target.position = source.position;
            }
        }
    }
}

namespace ModelReplacement.Scripts
{
    public static class MeshHelper
    {
        /// <summary>
        /// This stub returns the model unchanged, so the view model is only an unaltered copy of
        /// the visible model; the real ModelReplacementAPI helper builds a separate first-person
        /// view model from it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject ConvertModelToViewModel(GameObject model) => model;
    }
}
