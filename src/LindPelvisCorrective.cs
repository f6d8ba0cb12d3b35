/*
 * Drives a corrective blend shape on body, clothes and dress meshes based on how far apart the
 * thighs are spread. Initialize finds the four leg bones through a humanoid Animator and collects
 * the matching renderers, skipping ink clones. In each late update, Apply measures the angle
 * between the two hip-to-knee directions, maps it to a weight and writes that weight wherever the
 * mesh has the named shape and the value has changed. OnDisable sets the shape back to zero and
 * clears the remembered weights, so the next Apply writes again.
 */
using UnityEngine;
namespace IxbeNor
{
    /// <summary>Drives post-authored pelvic-spread deltas on every matching Lind mesh layer.</summary>
    [DefaultExecutionOrder(425)]
    public class LindPelvisCorrective : MonoBehaviour
    {
        public const string ShapeName = "PelvisSmoothSpread";
        Transform leftThigh, rightThigh, leftKnee, rightKnee;
        Target[] targets;
        bool ready;

        /// <summary>Last angle between the left and right hip-to-knee directions.</summary>
        public float SpreadAngle { private set; get; }
        /// <summary>Applied corrective shape weight in Lind normalized units.</summary>
        public float CorrectiveWeight { private set; get; }
        void Awake() => Initialize();

        class Target
        {
            public SkinnedMeshRenderer renderer;
            public Mesh mesh;
            public int index = -1;
            /// <summary>
            /// NaN never equals any weight, so the first Apply after discovery or a reset always
            /// writes.
            /// </summary>
            public float previous = float.NaN;
        }

        public bool Initialize()
        {
            if (ready) return true;
            var animator = GetComponent<Animator>();
            // Returning false leaves ready unset, so Apply tries initialization again every frame
            // until a humanoid Animator with an avatar is present.
            if (animator == null || animator.avatar == null || !animator.isHuman) return false;
            leftThigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            rightThigh = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            leftKnee = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            rightKnee = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (leftThigh == null || rightThigh == null || leftKnee == null || rightKnee == null) return false;
            var discovered = new System.Collections.Generic.List<Target>();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.name.StartsWith("GFL2 Thin Ink", System.StringComparison.Ordinal)) continue;
                // A renderer is included when its name contains any of these three substrings,
                // compared with case-sensitive ordinal matching.
                if (renderer.name.IndexOf("_Body", System.StringComparison.Ordinal) < 0
                    && renderer.name.IndexOf("_Clothes", System.StringComparison.Ordinal) < 0
                    && renderer.name.IndexOf("_Dress", System.StringComparison.Ordinal) < 0) continue;
                var target = new Target { renderer = renderer };
                Refresh(target);
                discovered.Add(target);
            }
            targets = discovered.ToArray();
            ready = true;
            return true;
        }

        static void Refresh(Target target)
        {
            var mesh = target.renderer.sharedMesh;
            // The index lookup is skipped when the mesh is unchanged; the second condition still
            // resets a stale index when the mesh has become null.
            if (target.mesh == mesh && (mesh != null || target.index < 0)) return;
            target.mesh = mesh;
            target.index = mesh != null ? mesh.GetBlendShapeIndex(ShapeName) : -1;
            // A reset weight may have been applied before this mesh had the new
            // channel, which would otherwise make the first corrective write a no-op.
            target.previous = float.NaN;
        }

        /// <summary>Maps the thigh spread angle onto the corrective blend shape weight.</summary>
        public void Apply()
        {
            if (!ready && !Initialize()) return;
            if (leftThigh == null || rightThigh == null || leftKnee == null || rightKnee == null) return;
            // Vector3.Angle returns 0 to 180 degrees; legs held parallel give 0.
            SpreadAngle = Vector3.Angle(leftKnee.position - leftThigh.position, rightKnee.position - rightThigh.position);
            // Angles of 45 or less give 0 and angles of 110 or more give 100; 58 degrees gives t
            // 0.2, which eases to 0.104 and a weight of 10.4, and 77.5 gives 50.
            CorrectiveWeight = Mathf.SmoothStep(0f, 100f, Mathf.InverseLerp(45f, 110f, SpreadAngle));
            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                if (target.renderer == null) continue;
                Refresh(target);
                // Meshes without the shape are skipped, and so is a write whose value matches the
                // last one.
                if (target.index < 0 || target.previous == CorrectiveWeight) continue;
                target.renderer.SetBlendShapeWeight(target.index, CorrectiveWeight);
                target.previous = CorrectiveWeight;
            }
        }
        void LateUpdate() => Apply();

        void OnDisable()
        {
            if (!ready) return;
            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                if (target.renderer == null) continue;
                Refresh(target);
                // Zero is written only when the last weight is not already zero; NaN compares
                // unequal, so an unknown weight is also cleared.
                if (target.index >= 0 && target.previous != 0f) target.renderer.SetBlendShapeWeight(target.index, 0f);
                // Resetting to NaN makes the first Apply after re-enable write its weight even if
                // the value matches the old one.
                target.previous = float.NaN;
            }
            SpreadAngle = CorrectiveWeight = 0f;
        }
    }
}
