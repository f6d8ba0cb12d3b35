/*
 * Pins an accessory transform to a small triangle on the body mesh by skinning three stored points
 * on the CPU every late update. Attach builds the component from serialized data, packing four
 * bone ids and four influences per point into BoneWeight entries. Skin and Point repeat linear
 * blend skinning with the renderer's bones and bind poses, SurfaceFrame turns the three skinned
 * points into a centroid and orientation, and Sync moves the mount there with the stored offsets.
 */
using System;
using System.Linq;
using UnityEngine;
namespace IxbeNor
{
    [Serializable]
    public class LindLollipopData
    {
        /// <summary>
        /// These are bind-space points, and Skin indexes them together with weights, so both arrays
        /// must line up; boneIds and influences need at least twelve entries, four per point.
        /// </summary>
        public Vector3[] points;
        public int[] boneIds;
        public float[] influences;
        public Vector3 positionOffset;
        public Quaternion rotationOffset;
    }

    /// <summary>Bakes the skinned hand surface into the runtime accessory mount.</summary>
    [DefaultExecutionOrder(450)]
    public class LindLollipopMount : MonoBehaviour
    {
        public SkinnedMeshRenderer source;
        public Transform mount;
        public Vector3[] points;
        public BoneWeight[] weights;
        public Vector3 positionOffset;
        public Quaternion rotationOffset;
        Transform[] bones;
        Matrix4x4[] bind;

        public static LindLollipopMount Attach(GameObject model, LindLollipopData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            var mount = model.GetComponent<LindLollipopMount>();
            // An existing component is returned as it is, and the new data is not applied.
            if (mount != null) return mount;
            mount = model.AddComponent<LindLollipopMount>();
            // Single throws when there is no renderer or more than one renderer with this name,
            // and so does the mount lookup below.
            mount.source = model.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "Default_Body");
            mount.mount = model.GetComponentsInChildren<Transform>().Single(t => t.name == "accessory_lollipop_mount");
            mount.points = data.points;
            mount.weights = new BoneWeight[3];
            for (int i = 0; i < 3; i++)
            {
                // Each point reads four consecutive entries; point 2 takes boneIds and influences
                // 8 to 11.
                var j = i * 4;
                mount.weights[i] = new BoneWeight { boneIndex0 = data.boneIds[j], boneIndex1 = data.boneIds[j + 1], boneIndex2 = data.boneIds[j + 2], boneIndex3 = data.boneIds[j + 3], weight0 = data.influences[j], weight1 = data.influences[j + 1], weight2 = data.influences[j + 2], weight3 = data.influences[j + 3] };
            }
            mount.positionOffset = data.positionOffset;
            mount.rotationOffset = data.rotationOffset;
            // AddComponent ran Awake while source was still unset, so this first Sync is where
            // Initialize actually caches bones and bind poses.
            mount.Sync();
            return mount;
        }
        void Awake() => Initialize();

        void Initialize()
        {
            // Bones and bind poses are cached only once, so a later change to source or its bones
            // is not picked up.
            if (bones == null && source != null)
            {
                bones = source.bones;
                bind = source.sharedMesh.bindposes;
            }
        }

        Vector3 Skin(int index)
        {
            var point = points[index];
            var weight = weights[index];
            return Point(weight.boneIndex0, point) * weight.weight0
                + Point(weight.boneIndex1, point) * weight.weight1
                + Point(weight.boneIndex2, point) * weight.weight2
                + Point(weight.boneIndex3, point) * weight.weight3;
        }
        /// <summary>
        /// The bind pose moves the point into the bone's local space, and the bone's current
        /// transform brings it back into world space; Skin sums these results scaled by the four
        /// weights.
        /// </summary>
        Vector3 Point(int bone, Vector3 point) => bones[bone].TransformPoint(bind[bone].MultiplyPoint3x4(point));

        /// <summary>World centroid and frame of the tracked hand face.</summary>
        public bool SurfaceFrame(out Vector3 center, out Quaternion rotation)
        {
            Initialize();
            center = Vector3.zero;
            rotation = Quaternion.identity;
            if (bones == null || points == null || points.Length != 3) return false;
            var a = Skin(0); var b = Skin(1); var c = Skin(2);
            var x = b - a; var normal = Vector3.Cross(x, c - a);
            // A collapsed triangle (a zero edge or collinear points) gives no usable normal, so
            // the frame is rejected and Sync leaves the mount where it is.
            if (x.sqrMagnitude < 1e-12f || normal.sqrMagnitude < 1e-16f) return false;
            center = (a + b + c) / 3f;
            // The mount's forward is the face normal, and its up comes from the first edge, a to
            // b.
            rotation = Quaternion.LookRotation(normal.normalized, x.normalized);
            return true;
        }

        public void Sync()
        {
            if (mount == null || !SurfaceFrame(out var center, out var rotation)) return;
            // The offset is turned into the surface frame and scaled by the x component of the
            // object's lossy scale only.
            mount.SetPositionAndRotation(center + rotation * positionOffset * transform.lossyScale.x, rotation * rotationOffset);
        }
        void LateUpdate() => Sync();
    }
}
