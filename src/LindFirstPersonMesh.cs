/*
 * Builds arm-only copies of a humanoid model's skinned meshes for a first-person view and swaps
 * them onto the model's renderers. ArmBones collects every transform under the shoulders, upper
 * arms and hands. Get keeps only triangles whose three vertices are weighted entirely to those
 * bones, compacts vertices, bones and submeshes, and caches the result under the shared source
 * mesh, so models that share a mesh reuse one copy. Convert installs the copy, remapping bones and
 * materials through the stored index arrays, and disables renderers left with nothing. Prime and
 * PrimeIncremental fill the cache ahead of time, and Clear destroys the generated meshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace IxbeNor {
    public static class LindFirstPersonMesh {
        /// <summary>
        /// BoneIndices gives, for each bone slot of the new mesh, its index in the source
        /// renderer's bones; MaterialSlots gives, for each new submesh, the source submesh and
        /// material index.
        /// </summary>
        private sealed class Entry {
            public Mesh Mesh;
            public int[] BoneIndices;
            public int[] MaterialSlots;
        }
        /// <summary>
        /// Static and keyed by shared mesh, so entries persist across models until Clear; a null
        /// value marks a mesh with no arm geometry so it is not processed again.
        /// </summary>
        private static readonly Dictionary<Mesh, Entry> Cache = new Dictionary<Mesh, Entry>();
        public static int CachedMeshes { get { return Cache.Count; } }

        /// <summary>
        /// Throws for a model without a humanoid Animator. Each root contributes all its
        /// descendants, such as fingers, and the HashSet absorbs the overlap between shoulder, arm
        /// and hand subtrees; bones the avatar lacks are skipped.
        /// </summary>
        private static HashSet<Transform> ArmBones(GameObject model) {
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isHuman) throw new InvalidOperationException("Lind first-person avatar must be humanoid.");
            HashSet<Transform> bones = new HashSet<Transform>();
            foreach (var human in new[] { HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftHand, HumanBodyBones.RightHand }) {
                Transform root = animator.GetBoneTransform(human);
                if (root == null) continue;
                foreach (Transform transform in root.GetComponentsInChildren<Transform>(true)) bones.Add(transform);
            }
            return bones;
        }
        public static void Prime(GameObject model) {
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Get(renderer, arms);
        }
        /// <summary>
        /// Processes one renderer per frame, so the cost of building meshes is spread out.
        /// </summary>
        public static IEnumerator PrimeIncremental(GameObject model) {
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Get(renderer, arms);
                yield return null;
            }
        }

        /// <summary>
        /// A vertex passes when every influence with positive weight lies on an allowed bone;
        /// zero-weight slots are ignored, so 0.7 on a hand, 0.3 on an upper arm and 0 on a spine
        /// bone still passes.
        /// </summary>
        private static bool Allowed(BoneWeight weight, bool[] bones) {
            return (weight.weight0 <= 0f || bones[weight.boneIndex0]) && (weight.weight1 <= 0f || bones[weight.boneIndex1]) && (weight.weight2 <= 0f || bones[weight.boneIndex2]) && (weight.weight3 <= 0f || bones[weight.boneIndex3]);
        }
        private static Entry Get(SkinnedMeshRenderer renderer, HashSet<Transform> arms) {
            Mesh source = renderer.sharedMesh;
            // A renderer without a mesh returns null without a cache entry, and Convert then
            // disables it.
            if (!source) return null;
            if (Cache.TryGetValue(source, out Entry entry)) return entry;
            // The mesh must be readable because its vertex, weight and triangle data are read on
            // the CPU below.
            if (!source.isReadable) throw new InvalidOperationException("Lind first-person source mesh is not readable: " + source.name);
            Transform[] bones = renderer.bones;
            bool[] allowedBones = new bool[bones.Length];
            // Null or destroyed bone entries count as not allowed.
            for (int i = 0; i < allowedBones.Length; i++) allowedBones[i] = bones[i] && arms.Contains(bones[i]);
            BoneWeight[] weights = source.boneWeights;
            // Requires one BoneWeight entry per vertex, since allowedVertex is indexed by vertex.
            if (weights.Length != source.vertexCount) throw new InvalidOperationException("Lind arms require four-weight source skinning.");
            bool[] allowedVertex = new bool[source.vertexCount];
            for (int i = 0; i < weights.Length; i++) allowedVertex[i] = Allowed(weights[i], allowedBones);
            List<int> retainedVertices = new List<int>();
            Dictionary<int, int> vertexRemap = new Dictionary<int, int>();
            List<int[]> retainedTriangles = new List<int[]>();
            List<int> materialSlots = new List<int>();
            for (int submesh = 0; submesh < source.subMeshCount; submesh++) {
                int[] triangles = source.GetTriangles(submesh);
                List<int> kept = new List<int>();
                // Vertices are renumbered in first-use order across all submeshes; a first kept
                // triangle (12, 7, 30) becomes (0, 1, 2), and a next one (7, 30, 45) becomes (1,
                // 2, 3).
                for (int i = 0; i < triangles.Length; i += 3) {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    if (!allowedVertex[a] || !allowedVertex[b] || !allowedVertex[c]) continue;
                    int[] corners = { a, b, c };
                    for (int corner = 0; corner < corners.Length; corner++) {
                        int old = corners[corner];
                        if (!vertexRemap.TryGetValue(old, out int sparse)) {
                            sparse = retainedVertices.Count;
                            vertexRemap.Add(old, sparse);
                            retainedVertices.Add(old);
                        }
                        kept.Add(sparse);
                    }
                }
                // Empty submeshes are dropped; materialSlots records each survivor's source
                // submesh so Convert can pick the matching materials.
                if (kept.Count > 0) {
                    materialSlots.Add(submesh);
                    retainedTriangles.Add(kept.ToArray());
                }
            }
            // Caches null when no triangle survives, so later calls return null at once.
            if (retainedVertices.Count == 0) {
                Cache.Add(source, null);
                return null;
            }

            // Bones are compacted the same way, in first-use order; zero-weight slots are pointed
            // at 0 because they contribute nothing to skinning.
            List<int> retainedBones = new List<int>();
            Dictionary<int, int> boneRemap = new Dictionary<int, int>();
            BoneWeight[] retainedWeights = new BoneWeight[retainedVertices.Count];
            for (int vertex = 0; vertex < retainedWeights.Length; vertex++) {
                BoneWeight weight = weights[retainedVertices[vertex]];
                int[] indices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
                float[] values = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                for (int link = 0; link < indices.Length; link++) {
                    if (values[link] <= 0f) { indices[link] = 0; continue; }
                    if (!boneRemap.TryGetValue(indices[link], out int sparse)) {
                        sparse = retainedBones.Count;
                        boneRemap.Add(indices[link], sparse);
                        retainedBones.Add(indices[link]);
                    }
                    indices[link] = sparse;
                }
                weight.boneIndex0 = indices[0]; weight.boneIndex1 = indices[1]; weight.boneIndex2 = indices[2]; weight.boneIndex3 = indices[3];
                retainedWeights[vertex] = weight;
            }

            // Switches to 32-bit indices once more than 65535 vertices remain, for example 70000.
            Mesh mesh = new Mesh { name = source.name + "_LindFirstPerson", indexFormat = retainedVertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.vertices = Subset(source.vertices, retainedVertices);
            // Optional attributes are copied only when the source has one value per vertex.
            if (source.normals.Length == source.vertexCount) mesh.normals = Subset(source.normals, retainedVertices);
            if (source.tangents.Length == source.vertexCount) mesh.tangents = Subset(source.tangents, retainedVertices);
            if (source.colors32.Length == source.vertexCount) mesh.colors32 = Subset(source.colors32, retainedVertices);
            // Reads each of the eight UV channels as Vector4 so that three- and four-component
            // coordinates survive.
            for (int channel = 0; channel < 8; channel++) {
                List<Vector4> coordinates = new List<Vector4>();
                source.GetUVs(channel, coordinates);
                if (coordinates.Count == source.vertexCount) mesh.SetUVs(channel, Subset(coordinates.ToArray(), retainedVertices));
            }
            mesh.boneWeights = retainedWeights;
            // Bindposes follow retainedBones, so bindpose i matches the bone that Convert places
            // in slot i.
            mesh.bindposes = Subset(source.bindposes, retainedBones);
            mesh.subMeshCount = retainedTriangles.Count;
            // Bounds are not computed per submesh; RecalculateBounds runs once at the end.
            for (int i = 0; i < retainedTriangles.Count; i++) mesh.SetTriangles(retainedTriangles[i], i, false);
            mesh.RecalculateBounds();
            entry = new Entry { Mesh = mesh, BoneIndices = retainedBones.ToArray(), MaterialSlots = materialSlots.ToArray() };
            Cache.Add(source, entry);
            return entry;
        }
        private static T[] Subset<T>(T[] source, List<int> indices) {
            T[] values = new T[indices.Count];
            for (int i = 0; i < indices.Count; i++) values[i] = source[indices[i]];
            return values;
        }
        /// <summary>
        /// Modifies the given model in place and returns that same object.
        /// </summary>
        public static GameObject Convert(GameObject model) {
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Entry entry = Get(renderer, arms);
                if (entry == null) { renderer.enabled = false; Remove(renderer); continue; }
                Transform[] source = renderer.bones;
                Material[] sourceMaterials = renderer.sharedMaterials;
                Transform[] bones = new Transform[entry.BoneIndices.Length];
                Material[] materials = new Material[entry.MaterialSlots.Length];
                for (int i = 0; i < bones.Length; i++) bones[i] = source[entry.BoneIndices[i]];
                for (int i = 0; i < materials.Length; i++) materials[i] = sourceMaterials[entry.MaterialSlots[i]];
                renderer.sharedMesh = entry.Mesh;
                renderer.bones = bones;
                renderer.sharedMaterials = materials;
                // The trimmed mesh keeps up to four bone influences, has its bounds updated while
                // off screen and casts no shadows.
                renderer.quality = SkinQuality.Bone4;
                renderer.updateWhenOffscreen = true;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            StripSimulation(model);
            return model;
        }
        /// <summary>
        /// Behaviours are matched by full type name string, which also covers the JigglePhysics
        /// type without referencing it; each match is disabled before being destroyed.
        /// </summary>
        public static void StripSimulation(GameObject model) {
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Remove(collider); }
            foreach (MonoBehaviour component in model.GetComponentsInChildren<MonoBehaviour>(true)) {
                string name = component.GetType().FullName;
                if (name == "IxbeNor.LindLollipopMount" || name == "IxbeNor.LindSecondaryMotion" ||
                    name == "IxbeNor.LindHeadTracking" || name == "IxbeNor.LindFootGrounding" || name == "IxbeNor.LindFace" || name == "IxbeNor.LindToonFrame" ||
                    name == "JigglePhysics.JiggleRigBuilder") { component.enabled = false; Remove(component); }
            }
        }
        /// <summary>
        /// Destroy is deferred to the end of the frame in play mode; DestroyImmediate is used in
        /// edit mode, where Destroy is not allowed.
        /// </summary>
        private static void Remove(Object component) {
            if (Application.isPlaying) Object.Destroy(component); else Object.DestroyImmediate(component);
        }
        /// <summary>
        /// Destroys only the generated meshes and skips null entries; renderers still using those
        /// meshes lose them.
        /// </summary>
        public static void Clear() {
            foreach (Entry entry in Cache.Values) if (entry != null && entry.Mesh) Remove(entry.Mesh);
            Cache.Clear();
        }
    }
}
