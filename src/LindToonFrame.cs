using System.Linq;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>Writes the head's look frame into the face renderers for the toon face shading.</summary>
    // Order 300 reads the head after LindHeadTracking (200) has turned it this frame.
    [DefaultExecutionOrder(300)]
    public class LindToonFrame : MonoBehaviour
    {
        Renderer[] faces;
        LindHeadTracking tracking;
        MaterialPropertyBlock block;

        void Awake()
        {
            faces = GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("_Face")).ToArray();
            block = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            // LindHeadTracking is added after this component, so it is looked up here. Its look
            // frame comes from the LindGazeFrame or the head bone.
            if (!tracking) tracking = GetComponent<LindHeadTracking>();
            if (!tracking || !tracking.Ready) return;
            var forward = tracking.LookForward;
            var right = Vector3.Cross(tracking.LookUp, forward);
            foreach (var face in faces)
            {
                if (!face) continue;
                // Reading the block first keeps properties that others set on this renderer.
                face.GetPropertyBlock(block);
                block.SetVector("_LindHeadForward", new Vector4(forward.x, forward.y, forward.z, 0f));
                block.SetVector("_LindHeadRight", new Vector4(right.x, right.y, right.z, 0f));
                face.SetPropertyBlock(block);
            }
        }
    }
}
