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
        Transform head, frame;
        Quaternion headToLook;
        MaterialPropertyBlock block;

        void Awake()
        {
            faces = GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("_Face")).ToArray();
            var transforms = GetComponentsInChildren<Transform>(true);
            frame = transforms.FirstOrDefault(t => t.name == "LindGazeFrame");
            var animator = GetComponentInChildren<Animator>();
            head = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (!head) head = transforms.FirstOrDefault(t => t.name == "DEF-spine.006");
            // Without a LindGazeFrame the look axes are the model's axes as they stood relative to
            // the head at rest.
            if (head) headToLook = Quaternion.Inverse(head.rotation) * transform.rotation;
            block = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            if (!frame && !head) return;
            var look = frame ? frame.rotation : head.rotation * headToLook;
            var forward = look * Vector3.forward;
            var right = look * Vector3.right;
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
