/*
 * Sorts other players' replaced bodies into three detail tiers by distance to the local player,
 * and rations face updates by tier. Install binds the distance and rate settings into static
 * fields. GarneNexLod.Update reads those fields each frame to set its Tier.
 * GarneNexFaceBudget.Begin reads that Tier from the face's object and decides whether the face
 * updates this frame, and with how much elapsed time. Until Install runs, or after Shutdown clears
 * the fields, every tier is 0.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>
    /// Detail tiers by distance to the local player: 0 full, 1 reduced face rate, 2 far (no face
    /// or head tracking).
    /// </summary>
    public static class GarneNexPerformance
    {
        internal static ConfigEntry<float> ReducedDistance;
        internal static ConfigEntry<float> FarDistance;
        internal static ConfigEntry<float> ReducedFaceRate;

        public static void Install(ConfigFile config, ManualLogSource logger)
        {
            ReducedDistance = config.Bind("Performance", "ReducedDetailDistance", 15f, new ConfigDescription("Distance in metres beyond which other players' Lind faces update at the reduced rate.", new AcceptableValueRange<float>(2f, 100f)));
            FarDistance = config.Bind("Performance", "FarDistance", 40f, new ConfigDescription("Distance in metres beyond which face animation and head tracking pause.", new AcceptableValueRange<float>(5f, 200f)));
            ReducedFaceRate = config.Bind("Performance", "ReducedFaceUpdateRate", 20f, new ConfigDescription("Face updates per second at the reduced detail tier.", new AcceptableValueRange<float>(1f, 60f)));
            logger.LogInfo("Detail tiers: full within " + ReducedDistance.Value + " m, face at " + ReducedFaceRate.Value + " Hz within " + FarDistance.Value + " m, paused beyond.");
        }

        public static void Shutdown()
        {
            ReducedDistance = null;
            FarDistance = null;
            ReducedFaceRate = null;
        }
    }

    /// <summary>
    /// Update runs before every LateUpdate, so the tier is current when the face and head
    /// tracking read it.
    /// </summary>
    public class GarneNexLod : MonoBehaviour
    {
        public PlayerControllerB Player;
        public int Tier { get; private set; }

        public static GarneNexLod Ensure(GameObject model, PlayerControllerB player)
        {
            GarneNexLod lod = model.GetComponent<GarneNexLod>();
            // Only a newly added component takes the given player; an existing one keeps the
            // Player it already has.
            if (!lod)
            {
                lod = model.AddComponent<GarneNexLod>();
                lod.Player = player;
            }
            return lod;
        }

        private void Update()
        {
            PlayerControllerB local = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            // Tier 0 also covers the local player's own body and every frame before Install, while
            // the distance settings are still null.
            if (!local || Player == local || GarneNexPerformance.FarDistance == null)
            {
                Tier = 0;
                return;
            }
            float distance = Vector3.Distance(transform.position, local.transform.position);
            // The far check comes first. With the defaults of 15 and 40 m, 10 m gives 0, 20 m
            // gives 1 and exactly 40 m gives 2. If ReducedDistance is set above FarDistance, tier
            // 1 never occurs.
            Tier = distance >= GarneNexPerformance.FarDistance.Value ? 2 : distance >= GarneNexPerformance.ReducedDistance.Value ? 1 : 0;
        }
    }

    /// <summary>
    /// Its fields carry state from frame to frame, so the same stored instance has to be called
    /// every frame; a copy starts over with no lookup and no gathered time.
    /// </summary>
    public struct GarneNexFaceBudget
    {
        private GarneNexLod lod;
        private bool resolved;
        private bool paused;
        private float gathered;

        public bool Begin(LindFace face, ref float delta, out bool cleanup)
        {
            // The lookup happens once: a GarneNexLod added to the face's object later is never
            // seen, and that face then stays at tier 0.
            if (!resolved)
            {
                lod = face.GetComponent<GarneNexLod>();
                resolved = true;
            }
            int tier = lod ? lod.Tier : 0;
            // Only the first paused frame asks for the neutral face.
            cleanup = tier == 2 && !paused;
            paused = tier == 2;
            // A pause drops any gathered time, so after leaving tier 2 the reduced rate waits a
            // full interval before the next pass.
            gathered = paused ? 0f : gathered + delta;
            // The small margin keeps float sums of frame deltas from missing a due pass.
            if (paused || tier == 1 && GarneNexPerformance.ReducedFaceRate != null && gathered < 1f / GarneNexPerformance.ReducedFaceRate.Value - 0.0001f)
            {
                return false;
            }
            // At 20 Hz the threshold is 0.05 - 0.0001 = 0.0499 s. At 60 fps, gathered reaches
            // about 0.05 on the third frame, so the face updates once with delta 0.05 instead of
            // three times with 1/60.
            delta = gathered;
            gathered = 0f;
            return true;
        }
    }
}
