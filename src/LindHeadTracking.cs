using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>
    /// Adds a natural additional gaze for facing pitch/yaw only after the game's
    /// normal spine and previously created upper-torso postures have been applied.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class LindHeadTracking : MonoBehaviour
    {
        /// <summary>Limits of the gaze cone in degrees.</summary>
        public const float MaximumYaw = 50f;
        public const float MaximumUpPitch = 35f;
        public const float MaximumDownPitch = 45f;
        /// <summary>Prevents any additive rotation from materially shoving the neck or head through the shoulders.</summary>
        public const float MaximumCorrection = 55f;
        /// <summary>Share of the gaze correction carried by the neck; the head takes the rest.</summary>
        public const float NeckShare = 0.3f;

        readonly LindAttention attention = new LindAttention();
        public PlayerControllerB Player;
        public bool TrackingEnabled = true;

        Transform neck, head;
        Quaternion headToLook;
        Quaternion neckBase, headBase, neckApplied, headApplied, neutralNeck, neutralHead;
        bool ready, applied, initializationAttempted;
        /// <summary>
        /// The sentinel makes the first step always advance the smoothing; the reset sets it again.
        /// </summary>
        int previousFrame = int.MinValue;
        float yaw, pitch, aimWeight;
        GarneNexLod performanceLod;
        bool performanceResolved;
        public Quaternion? WorldAimFrame = null;
        public bool HasAttentionTarget { private set; get; }
        public Vector3 AttentionDirection { private set; get; }

        /// <summary>Smoothed yaw in degrees.</summary>
        public float CurrentYaw => yaw;
        /// <summary>Smoothed pitch in degrees.</summary>
        public float CurrentPitch => pitch;
        /// <summary>Angle of the last applied additive correction.</summary>
        public float LastCorrectionAngle { private set; get; }
        public bool Ready => ready;
        /// <summary>Current look forward; the object's forward when uninitialized.</summary>
        public Vector3 LookForward => ready ? (head.rotation * headToLook * Vector3.forward) : transform.forward;
        /// <summary>Current look up; the object's up when uninitialized.</summary>
        public Vector3 LookUp => ready ? (head.rotation * headToLook * Vector3.up) : transform.up;

        void Awake() => Initialize();

        /// <summary>Finds stable required bones once; missing hierarchy disables gaze.</summary>
        void Initialize()
        {
            // The bone search runs only once; if it fails, gaze stays off for the component's
            // lifetime.
            if (ready || initializationAttempted) return;
            initializationAttempted = true;
            var transforms = GetComponentsInChildren<Transform>(true);
            var animator = GetComponentInChildren<Animator>();
            neck = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
            head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (neck == null) neck = transforms.FirstOrDefault(t => t.name == "DEF-spine.005");
            if (head == null) head = transforms.FirstOrDefault(t => t.name == "DEF-spine.006");
            // The head must sit under the neck so that rotating the neck carries the head with it.
            ready = neck != null && head != null && head.IsChildOf(neck);
            if (!ready) return;
            var frame = transforms.FirstOrDefault(t => t.name == "LindGazeFrame");
            // Fixed offset from the head bone to the gaze axes at load time. Without a
            // LindGazeFrame, the look axes are the world axes as they stood relative to the head
            // then.
            headToLook = Quaternion.Inverse(head.rotation) * (frame != null ? frame.rotation : Quaternion.identity);
            neckBase = neutralNeck = neck.localRotation;
            headBase = neutralHead = head.localRotation;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        static bool SameRotation(Quaternion a, Quaternion b)
        {
            // q and -q are the same rotation, so b is flipped into a's hemisphere before the
            // squared component distance is compared.
            var sign = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
            var dx = a.x - sign * b.x;
            var dy = a.y - sign * b.y;
            var dz = a.z - sign * b.z;
            var dw = a.w - sign * b.w;
            return dx * dx + dy * dy + dz * dz + dw * dw < 1e-9f;
        }

        /// <summary>Replaces a previously applied look pose with its neutral value without trusting stale cache.</summary>
        void RestoreAppliedPose()
        {
            if (!ready || !applied) return;
            // A bone is reset only if it still holds exactly what this script wrote. If the
            // Animator or another script has already overwritten it this frame, that newer pose is
            // kept rather than replaced by an old base.
            if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
            if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
            applied = false;
        }

        /// <summary>Restores a previously applied local pose before Animator writes the authored pose.</summary>
        public void PrepareForAvatarPose() => RestoreAppliedPose();

        /// <summary>Applies a world direction already converted into the retained aim frame.</summary>
        public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true)
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            // The bases are taken after the restore, so they hold whatever pose the Animator and
            // earlier scripts produced this frame.
            neckBase = neck.localRotation;
            headBase = head.localRotation;
            bool desired = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
            var frame = WorldAimFrame ?? transform.rotation;
            // Smoothing advances once per frame token. A second call in the same frame reapplies
            // the same yaw, pitch and weight on the fresh base pose.
            if (previousFrame != frameToken)
            {
                previousFrame = frameToken;
                float targetYaw = yaw, targetPitch = pitch;
                if (desired)
                {
                    var local = Quaternion.Inverse(frame) * direction.normalized;
                    // Yaw is measured around the aim frame's up axis and pitch above its
                    // horizontal plane. For example, local (1, 0, 1) gives 45° yaw and 0° pitch.
                    // Positive pitch is up, so it is negated in Euler below.
                    targetYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -MaximumYaw, MaximumYaw);
                    targetPitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg, -MaximumDownPitch, MaximumUpPitch);
                }
                // Frame-rate-independent exponential smoothing with a 0.1 s time constant. At 60
                // fps, 1 - exp(-10/60) ≈ 0.154 of the gap closes each frame. A stalled frame is
                // capped at 0.1 s, closing 0.632, and a negative delta gives 0.
                float weight = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, 0.1f) * 10f);
                yaw = Mathf.Lerp(yaw, targetYaw, weight);
                pitch = Mathf.Lerp(pitch, targetPitch, weight);
                aimWeight = Mathf.Lerp(aimWeight, desired ? 1f : 0f, weight);
            }
            LastCorrectionAngle = 0f;
            // The base pose was already restored above, so skipping here leaves the bones
            // untouched.
            if (!TrackingEnabled || aimWeight < 0.000001f) return;
            var target = frame * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            var correction = Quaternion.FromToRotation(LookForward, target);
            correction = Quaternion.RotateTowards(Quaternion.identity, correction, MaximumCorrection);
            correction = Quaternion.Slerp(Quaternion.identity, correction, aimWeight);
            LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, correction);
            // The neck turns first, so the head's world rotation already carries the neck's 30%
            // share. Both slerps lie on the single correction axis, so adding the remaining 70% on
            // the head gives the whole correction.
            neck.rotation = Quaternion.Slerp(Quaternion.identity, correction, NeckShare) * neck.rotation;
            head.rotation = Quaternion.Slerp(Quaternion.identity, correction, 1f - NeckShare) * head.rotation;
            // Remembered so the next restore can tell whether these bones were overwritten since.
            neckApplied = neck.localRotation;
            headApplied = head.localRotation;
            applied = true;
        }

        /// <summary>Resolves attention from the owning player; the farthest detail tier clears the aim instead.</summary>
        public void Step()
        {
            if (!performanceResolved)
            {
                performanceLod = GetComponent<GarneNexLod>();
                performanceResolved = true;
            }
            if (performanceLod && performanceLod.Tier == 2)
            {
                ResetAim();
                return;
            }
            TrackingEnabled = Plugin.HeadTracking.Value;
            bool desired = Player && TrackingEnabled && !Player.isPlayerDead && Player.isPlayerControlled;
            Initialize();
            // Yaw and pitch are measured against the player's body facing, falling back to this
            // object's rotation when there is no player.
            WorldAimFrame = Player ? Player.transform.rotation : null;
            var frame = WorldAimFrame ?? transform.rotation;
            var fallback = frame * Vector3.forward;
            var resolved = fallback;
            // Attention is resolved only when tracking is wanted and the bones exist. Otherwise
            // the direction stays body-forward, and the false flag fades the aim weight to zero.
            HasAttentionTarget = desired && ready && attention.Resolve(Player, transform, head.position, fallback, Time.unscaledTime, out resolved);
            AttentionDirection = resolved;
            if (!desired) attention.Reset();
            StepFromDirection(resolved, Time.deltaTime, Time.frameCount, HasAttentionTarget);
        }

        /// <summary>Restores the neutral authored neck and head pose.</summary>
        public void PrepareNeutralTrackingPose()
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            neck.localRotation = neutralNeck;
            head.localRotation = neutralHead;
        }

        void LateUpdate() => Step();

        /// <summary>Returns neutral additive rotation and clears attention state.</summary>
        public void ResetAim()
        {
            RestoreAppliedPose();
            yaw = pitch = aimWeight = 0f;
            previousFrame = int.MinValue;
            LastCorrectionAngle = 0f;
            HasAttentionTarget = false;
            attention.Reset();
        }
        void OnDisable() => ResetAim();
    }
}
