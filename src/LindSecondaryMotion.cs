using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>Swings hair, skirt and strap bones after the body's motion on damped springs.</summary>
    // Order 300: after LindHeadTracking (200) has turned the head the hair hangs from, and before
    // LindLollipopMount (450) and LindShadowPose (500) read the swung bones.
    [DefaultExecutionOrder(300)]
    public class LindSecondaryMotion : MonoBehaviour
    {
        const float Omega = 12f, Zeta = 0.6f, MaxAngle = 50f, MaxSpeed = 6f;
        /// <summary>Per source mesh and bone index: centroid (xyz, bone space at rest) of the vertices the bone weights most, and their weight (w).</summary>
        static readonly Dictionary<Mesh, Vector4[]> Surface = new Dictionary<Mesh, Vector4[]>();

        class Link { public Transform bone; public Quaternion rest; public Vector3 tip, position, velocity, goal; }
        Link[] links;
        bool started;

        public static void PrimeSurfaceData(GameObject model)
        {
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Tips(renderer.sharedMesh);
        }
        public static void ClearSurfaceCache() => Surface.Clear();

        static Vector4 Add(Vector4 sum, Vector3 p, float w) => new Vector4(sum.x + p.x * w, sum.y + p.y * w, sum.z + p.z * w, sum.w + w);
        static Vector3 Tip(Vector4 sum) => new Vector3(sum.x, sum.y, sum.z) / sum.w;

        static Vector4[] Tips(Mesh mesh)
        {
            if (!mesh) return new Vector4[0];
            if (Surface.TryGetValue(mesh, out var tips)) return tips;
            var bind = mesh.bindposes;
            tips = new Vector4[bind.Length];
            // Unreadable or unskinned meshes carry no surface.
            var weights = mesh.isReadable ? mesh.boneWeights : new BoneWeight[0];
            var vertices = mesh.vertices;
            for (int i = 0; i < weights.Length && i < vertices.Length; i++)
            {
                var w = weights[i];
                int bone = w.boneIndex0; float most = w.weight0;
                if (w.weight1 > most) { bone = w.boneIndex1; most = w.weight1; }
                if (w.weight2 > most) { bone = w.boneIndex2; most = w.weight2; }
                if (w.weight3 > most) { bone = w.boneIndex3; most = w.weight3; }
                if (most > 0f && bone < bind.Length) tips[bone] = Add(tips[bone], bind[bone].MultiplyPoint3x4(vertices[i]), most);
            }
            for (int b = 0; b < tips.Length; b++) if (tips[b].w > 0f) { var tip = Tip(tips[b]); tips[b] = new Vector4(tip.x, tip.y, tip.z, tips[b].w); }
            Surface.Add(mesh, tips);
            return tips;
        }

        void Awake()
        {
            var animator = GetComponentInChildren<Animator>();
            var human = new HashSet<Transform>();
            if (animator && animator.isHuman)
                foreach (HumanBodyBones id in Enum.GetValues(typeof(HumanBodyBones)))
                {
                    // LastBone is a count, not a bone.
                    var bone = id.ToString() == "LastBone" ? null : animator.GetBoneTransform(id);
                    if (bone) human.Add(bone);
                }
            // A bone shared by several meshes gets the weight-blended tip of all of them.
            var carried = new Dictionary<Transform, Vector4>();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = renderer.bones;
                var tips = Tips(renderer.sharedMesh);
                for (int i = 0; i < bones.Length && i < tips.Length; i++)
                {
                    var bone = bones[i];
                    if (!bone || tips[i].w <= 0f || human.Contains(bone) || human.Any(h => h.IsChildOf(bone))) continue;
                    carried.TryGetValue(bone, out var sum);
                    carried[bone] = Add(sum, tips[i], tips[i].w);
                }
            }
            // Hierarchy order: each child springs from its parent's swung pose.
            links = GetComponentsInChildren<Transform>(true).Where(carried.ContainsKey)
                .Select(t => new Link { bone = t, rest = t.localRotation, tip = Tip(carried[t]) })
                .Where(l => l.tip.sqrMagnitude > 1e-8f).ToArray();
        }

        void OnEnable() => started = false;

        void LateUpdate()
        {
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float a = Zeta * Omega, wd = Omega * Mathf.Sqrt(1f - Zeta * Zeta);
            float e = Mathf.Exp(-a * dt), c = Mathf.Cos(wd * dt), s = Mathf.Sin(wd * dt);
            foreach (var link in links)
            {
                if (!link.bone) continue;
                link.bone.localRotation = link.rest;
                var origin = link.bone.position;
                var goal = link.bone.TransformPoint(link.tip);
                if (!started)
                {
                    link.position = link.goal = goal;
                    link.velocity = Vector3.zero;
                }
                else if (dt > 0f)
                {
                    // Exact damped spring in the frame of the goal, which moved at a constant
                    // velocity over the step: its speed-up leaves the tip behind.
                    var goalVelocity = (goal - link.goal) / dt;
                    var x = link.position - link.goal;
                    var u = link.velocity - goalVelocity;
                    if (u.sqrMagnitude > MaxSpeed * MaxSpeed) u = u.normalized * MaxSpeed;
                    var k = (u + x * a) / wd;
                    link.position = goal + (x * c + k * s) * e;
                    link.velocity = goalVelocity + (u * c - (x * wd + k * a) * s) * e;
                    link.goal = goal;
                }
                var swing = Quaternion.FromToRotation(goal - origin, link.position - origin);
                link.bone.rotation = Quaternion.RotateTowards(Quaternion.identity, swing, MaxAngle) * link.bone.rotation;
                // The tip stays on the bone.
                link.position = link.bone.TransformPoint(link.tip);
            }
            started = true;
        }
    }
}
