/*
 * Keeps each ink-clone skinned renderer matched to the skinned renderer on its parent object.
 * Initialize pairs clones with their sources once, and every late update Step copies the source's
 * enabled state, layer, mesh, local bounds and blend shape weights onto the clone, so the outline
 * hides, deforms and culls along with its source.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace IxbeNor
{
    /// <summary>Pairs deformable opaque layers with their inverted-hull ink clones.</summary>
    [DefaultExecutionOrder(1000)]
    public class LindInkOutline : MonoBehaviour
    {
        readonly List<Pair> pairs = new List<Pair>();
        bool initializationAttempted;

        /// <summary>Discovers each generated ink clone exactly once.</summary>
        public void Initialize()
        {
            // The flag is set before the scan, so later calls never search again, even when no
            // clone was found; clones added after the first call are never paired.
            if (initializationAttempted) return;
            initializationAttempted = true;
            foreach (var ink in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!ink.name.StartsWith("GFL2 Thin Ink") || ink.transform.parent == null) continue;
                var source = ink.transform.parent.GetComponent<SkinnedMeshRenderer>();
                // The source's blend shape count is cached here so that Step does not read the
                // mesh every frame.
                if (source != null) pairs.Add(new Pair { source = source, ink = ink, shapes = source.sharedMesh != null ? source.sharedMesh.blendShapeCount : 0 });
            }
        }

        /// <summary>Keeps visibility, wounds, deformation and clipping bounds aligned.</summary>
        public void Step()
        {
            Initialize();
            foreach (var pair in pairs)
            {
                if (pair.source == null || pair.ink == null) continue;
                // A source that renders only shadows hides its ink, so a shadow-only layer draws
                // no outline.
                pair.ink.enabled = pair.source.enabled && pair.source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
                pair.ink.gameObject.layer = pair.source.gameObject.layer;
                if (pair.ink.sharedMesh != pair.source.sharedMesh)
                {
                    pair.ink.sharedMesh = pair.source.sharedMesh;
                    // After a mesh swap the cached count is refreshed, so the weight loop below
                    // stays within the new mesh's channels.
                    pair.shapes = pair.source.sharedMesh != null ? pair.source.sharedMesh.blendShapeCount : 0;
                }
                pair.ink.localBounds = pair.source.localBounds;
                for (int s = 0; s < pair.shapes; s++)
                {
                    var weight = pair.source.GetBlendShapeWeight(s);
                    // A weight is written only when it differs, so unchanged channels cost one
                    // read.
                    if (pair.ink.GetBlendShapeWeight(s) != weight) pair.ink.SetBlendShapeWeight(s, weight);
                }
            }
        }
        void Awake() => Initialize();
        void LateUpdate() => Step();
        class Pair { public SkinnedMeshRenderer source, ink; public int shapes; }
    }
}
