using System.Linq;
using UnityEngine;

namespace IxbeNor
{
    public static class NaturalEyeMath
    {
        /// <summary>
        /// Eye offset of a world direction in the look frame: x right positive, y down positive.
        /// The gaze cone's edge gives x = ±12, y = -7 up and y = 9 down, and offsets stop there.
        /// </summary>
        public static Vector2 Target(Vector3 direction, Vector3 forward, Vector3 up)
        {
            Vector3 right = Vector3.Cross(up, forward).normalized;
            float along = Vector3.Dot(direction, forward.normalized);
            float side = Vector3.Dot(direction, right);
            float yaw = Mathf.Atan2(side, along) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(Vector3.Dot(direction, up.normalized), Mathf.Sqrt(along * along + side * side)) * Mathf.Rad2Deg;
            return new Vector2(
                Mathf.Clamp(yaw / LindHeadTracking.MaximumYaw, -1f, 1f) * 12f,
                pitch > 0f ? -Mathf.Min(pitch / LindHeadTracking.MaximumUpPitch, 1f) * 7f : Mathf.Min(-pitch / LindHeadTracking.MaximumDownPitch, 1f) * 9f);
        }

        /// <summary>Closes 1 - e^(-15 delta) of the gap; delta is capped at 0.1 s.</summary>
        public static Vector2 Smooth(Vector2 current, Vector2 target, float delta)
        {
            float weight = 1f - Mathf.Exp(-Mathf.Clamp(delta, 0f, 0.1f) * 15f);
            return new Vector2(Mathf.Lerp(current.x, target.x, weight), Mathf.Lerp(current.y, target.y, weight));
        }
    }

    public static class NaturalEyeSockets
    {
        /// <summary>
        /// Adds a LindGazeFrame under the head between the eyes, turned like the model root, when
        /// the model has none. Returns null when no head bone is found.
        /// </summary>
        public static Transform Ensure(GameObject model)
        {
            Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
            Transform frame = transforms.FirstOrDefault(t => t.name == "LindGazeFrame");
            if (frame)
            {
                return frame;
            }
            Animator animator = model.GetComponentInChildren<Animator>();
            bool human = animator && animator.isHuman;
            Transform head = human ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (!head)
            {
                head = transforms.FirstOrDefault(t => t.name == "DEF-spine.006");
            }
            if (!head)
            {
                return null;
            }
            Transform left = human ? animator.GetBoneTransform(HumanBodyBones.LeftEye) : null;
            Transform right = human ? animator.GetBoneTransform(HumanBodyBones.RightEye) : null;
            frame = new GameObject("LindGazeFrame").transform;
            frame.SetParent(head, false);
            frame.SetPositionAndRotation(left && right ? (left.position + right.position) * 0.5f : head.position, model.transform.rotation);
            return frame;
        }
    }
}
