/*
 * Copies local position and rotation from one hierarchy's skinned-mesh bones onto same-named
 * transforms under this object every LateUpdate. Initialize builds the paired arrays once, and
 * Step then copies each pair, skipping destroyed transforms.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>
    /// Order 500 runs this LateUpdate after components with a lower order, such as LindFace at 250.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class LindShadowPose : MonoBehaviour
    {
        private Transform[] sourceBones;
        private Transform[] targetBones;

        /// <summary>
        /// Number of matched bone pairs, or 0 before Initialize.
        /// </summary>
        public int CopiedBones
        {
            get { return sourceBones != null ? sourceBones.Length : 0; }
        }

        public void Initialize(GameObject source)
        {
            Dictionary<string, Transform> targetsByName = new Dictionary<string, Transform>();
            foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
            {
                // When names repeat, the first transform found keeps the slot.
                if (!targetsByName.ContainsKey(candidate.name))
                {
                    targetsByName.Add(candidate.name, candidate);
                }
            }

            List<Transform> sources = new List<Transform>();
            List<Transform> targets = new List<Transform>();
            HashSet<Transform> seen = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Transform bone in renderer.bones)
                {
                    Transform current = bone;
                    // Walks from each bone up to the source root, so unskinned parent bones are
                    // matched too. The seen set stops the walk at the first transform already
                    // visited, which pairs each source transform at most once.
                    while (current != null && current != source.transform)
                    {
                        if (!seen.Add(current))
                        {
                            break;
                        }

                        Transform counterpart;
                        // Bones with no same-named target are skipped, so the two lists stay
                        // aligned by index.
                        if (targetsByName.TryGetValue(current.name, out counterpart))
                        {
                            sources.Add(current);
                            targets.Add(counterpart);
                        }

                        current = current.parent;
                    }
                }
            }

            sourceBones = sources.ToArray();
            targetBones = targets.ToArray();
        }

        public void Step()
        {
            if (sourceBones == null)
            {
                return;
            }

            for (int i = 0; i < sourceBones.Length; i++)
            {
                if (sourceBones[i] != null && targetBones[i] != null)
                {
                    targetBones[i].localPosition = sourceBones[i].localPosition;
                    targetBones[i].localRotation = sourceBones[i].localRotation;
                }
            }
        }

        private void LateUpdate()
        {
            Step();
        }
    }
}
