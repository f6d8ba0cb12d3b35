/*
 * Shifts a model's hips vertically so that its lowest sole point sits at the height of the lowest
 * sole point on the player's own skinned mesh. Serialized data gives, per outfit, sample points as
 * weighted bone-space positions. Bind resolves the bone names once, Floor skins each sample to a
 * world height and takes the minimum, and Step applies the difference. Initialize must run before
 * Step, which does nothing until then.
 */
using System;
using System.Linq;
using UnityEngine;

namespace IxbeNor {
    [Serializable] public class LindSolePoint { public string[] bones; public Vector3[] points; public float[] weights; }
    [Serializable] public class LindSoleOutfit { public string id; public LindSolePoint[] points; }
    [Serializable] public class LindSoleData { public LindSoleOutfit[] outfits; }

    public class LindFootGrounding : MonoBehaviour {
        private class BoundSole {
            public Transform[] bones;
            public Matrix4x4[] matrices;
            public BoundPoint[] samples;
        }
        private struct BoundPoint {
            public int[] bones;
            public Vector3[] points;
            public float[] weights;
        }
        private BoundSole native, model;
        private Transform hips;
        private bool ready;

        /// <summary>
        /// Bone names are deduplicated so each bone's matrix is read once per Floor call; First
        /// throws if a name has no matching transform.
        /// </summary>
        private static BoundSole Bind(LindSoleOutfit data, Transform[] bones) {
            string[] names = data.points.SelectMany(p => p.bones).Distinct().ToArray();
            return new BoundSole {
                bones = names.Select(n => bones.First(b => b.name == n)).ToArray(),
                matrices = new Matrix4x4[names.Length],
                samples = data.points.Select(p => new BoundPoint {
                    bones = p.bones.Select(n => Array.IndexOf(names, n)).ToArray(), points = p.points, weights = p.weights
                }).ToArray()
            };
        }
        public void Initialize(SkinnedMeshRenderer player, LindSoleData data) {
            if (ready || !player || data == null) return;
            // The outfit is chosen by object name prefix, and any name matching neither prefix
            // uses S002; the player's mesh always uses the Vanilla outfit.
            string id = name.StartsWith("Lind_Default") ? "Default" : name.StartsWith("Lind_S001") ? "S001" : "S002";
            native = Bind(data.outfits.First(o => o.id == "Vanilla"), player.bones);
            model = Bind(data.outfits.First(o => o.id == id), GetComponentsInChildren<Transform>(true));
            hips = GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
            ready = true;
        }
        private static float Floor(BoundSole values) {
            for (int i = 0; i < values.bones.Length; i++) values.matrices[i] = values.bones[i].localToWorldMatrix;
            float floor = float.PositiveInfinity;
            foreach (BoundPoint point in values.samples) {
                float height = 0;
                for (int link = 0; link < point.bones.Length; link++) {
                    Matrix4x4 matrix = values.matrices[point.bones[link]];
                    Vector3 local = point.points[link];
                    // Computes only the world y of the point, the second row of the bone matrix,
                    // blended by weight; heights 0.02 and 0.05 with weights 0.6 and 0.4 give
                    // 0.032.
                    height += (matrix.m10 * local.x + matrix.m11 * local.y + matrix.m12 * local.z + matrix.m13) * point.weights[link];
                }
                floor = Mathf.Min(floor, height);
            }
            return floor;
        }
        public float LastCorrection { get; private set; }
        public void Step() {
            if (!ready || !hips) return;
            // A native floor of 0.05 and a model floor of 0.02 give 0.03, raising the hips by that
            // amount.
            float correction = Floor(native) - Floor(model);
            // An outfit with no samples makes Floor return infinity, which yields an infinite or
            // NaN difference that is skipped here.
            if (float.IsNaN(correction) || float.IsInfinity(correction)) return;
            LastCorrection = correction;
            hips.position += Vector3.up * correction;
        }
    }
}
