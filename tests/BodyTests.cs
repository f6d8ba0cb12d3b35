/*
 * Tests that the worn Lind model carries its scripts and that its face, head tracking, foot
 * grounding, lollipop mount, pelvis corrective and ink outline react to the player's rig and to
 * the scene. Each test opens a Scene and puts a suit on a player. It then changes the player's rig
 * bones, voice state or nearby objects, advances frames with Frames.Run, and reads the model's
 * bones, blend-shape weights or the scripts' last-result fields. Lind and Tracking fetch the
 * model, Rig reaches the player's own skeleton that drives it, and Facing turns a bone's forward
 * vector into yaw and pitch degrees.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace IxbeNor.Tests
{
    public class BodyTests
    {
        /// <summary>
        /// Wears suit 1 on the player and returns the object Scene.Model reports for that
        /// replacement, which the first test shows is a LindDefault.
        /// </summary>
        static GameObject Lind(Scene scene, PlayerControllerB player) => Scene.Model(scene.Wear(player, 1));
        static Transform Bone(GameObject model, HumanBodyBones bone) => model.GetComponent<Animator>().GetBoneTransform(bone);
        /// <summary>
        /// Single throws unless exactly one transform under the model has the name, so every name
        /// these tests look up must stay unique in the hierarchy.
        /// </summary>
        static Transform Find(GameObject model, string name) => model.GetComponentsInChildren<Transform>().Single(t => t.name == name);
        static SkinnedMeshRenderer Skin(GameObject model, string name) => Find(model, name).GetComponent<SkinnedMeshRenderer>();
        /// <summary>
        /// Reads the player's own rig, not the Lind model; tests move these bones and expect the
        /// model to follow. First throws if no bone has the name.
        /// </summary>
        static Transform Rig(PlayerControllerB player, string bone) => player.thisPlayerModel.bones.First(b => b.name == bone);

        /// <summary>
        /// Yaw comes from atan2(x, z), so 0° points along +z and positive angles turn toward +x;
        /// pitch is the asin of the height, and Transform.forward is a unit vector. Both must be
        /// within ±1°. Example: forward (0.707, 0, 0.707) gives 45° yaw and 0° pitch.
        /// </summary>
        static void Facing(Transform head, float yaw, float pitch = 0f)
        {
            Vector3 f = head.forward;
            Assert.InRange(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, yaw - 1f, yaw + 1f);
            Assert.InRange(Mathf.Asin(f.y) * Mathf.Rad2Deg, pitch - 1f, pitch + 1f);
        }

        /// <summary>
        /// Wears suit 1, hands back the animator's head bone through the out parameter, and returns
        /// the LindHeadTracking on the model root.
        /// </summary>
        static LindHeadTracking Tracking(Scene scene, PlayerControllerB player, out Transform head)
        {
            GameObject model = Lind(scene, player);
            head = Bone(model, HumanBodyBones.Head);
            return model.GetComponent<LindHeadTracking>();
        }

        /// <summary>
        /// Places the object at height 1.57, the wearer's head height in the head-tracking test, so
        /// targets sit level and only yaw changes.
        /// </summary>
        static T Put<T>(float x, float z) where T : Component
        {
            T thing = new GameObject().AddComponent<T>();
            thing.transform.position = new Vector3(x, 1.57f, z);
            return thing;
        }

        /// <summary>
        /// Each thigh turns half the angle about z in opposite directions, so the angle between
        /// them is the full value. One frame then runs so the model can react to the pose.
        /// </summary>
        static void Spread(PlayerControllerB player, float degrees)
        {
            Rig(player, "LeftUpperLeg").localRotation = Quaternion.Euler(0f, 0f, -degrees / 2f);
            Rig(player, "RightUpperLeg").localRotation = Quaternion.Euler(0f, 0f, degrees / 2f);
            Frames.Run();
        }

        // The remote wearer talks; so does the local player, 45° to her right.
        static SkinnedMeshRenderer TalkingFace(Scene scene)
        {
            SkinnedMeshRenderer face = Skin(Lind(scene, scene.Remote), "Default_Face");
            scene.Remote.voicePlayerState.IsSpeaking = scene.Local.voicePlayerState.IsSpeaking = true;
            scene.Remote.voicePlayerState.Amplitude = 0.03f;
            scene.Local.transform.position = new Vector3(2f, 0f, 4f);
            return face;
        }

        // Each face shape's highest weight over 6 s of frames.
        static float[] Peaks(SkinnedMeshRenderer face)
        {
            // One slot for each blend shape index 0–6; a shape that never rises stays exactly 0
            // because every slot starts there.
            float[] peak = new float[7];
            for (int f = 0; f < 360; f++)
            {
                Frames.Run();
                for (int s = 0; s < 7; s++) peak[s] = Mathf.Max(peak[s], face.GetBlendShapeWeight(s));
            }
            return peak;
        }

        [Fact]
        public void LindSuitWearsDefaultBodyWithScriptsAndLollipop()
        {
            using (Scene scene = new Scene())
            {
                // Suit 1 yields a LindDefault replacement. The superset check requires every
                // listed script on the model root and allows extra components.
                Assert.IsType<LindDefault>(scene.Wear(scene.Local, 1));
                GameObject model = Lind(scene, scene.Local);
                Assert.Superset("LindSecondaryMotion LindToonFrame LindHeadTracking LindFace LindPelvisCorrective LindInkOutline GarneNexLod LindLollipopMount"
                    .Split(' ').ToHashSet(), model.GetComponents<Component>().Select(c => c.GetType().Name).ToHashSet());
                // The gaze frame must sit directly under the animator's head bone so it turns with
                // the head.
                Assert.Equal(Bone(model, HumanBodyBones.Head), Find(model, "LindGazeFrame").parent);
                // The second suit, worn by the remote player, carries no lollipop mount.
                Assert.Null(Scene.On<LindLollipopMount>(scene.Wear(scene.Remote, 2)));
            }
        }

        [Fact]
        public void FaceBlinksSpeaksLooksAndRestsWhenFar()
        {
            using (Scene scene = new Scene())
            {
                SkinnedMeshRenderer face = TalkingFace(scene);
                float[] peak = Peaks(face);
                // Over 6 s of talking, shapes 0, 1, 2 and 4 must each move at some point, while
                // shape 3 must never rise above zero.
                Assert.All(new[] { 0, 1, 2, 4 }, s => Assert.True(peak[s] > 0f, "shape " + s));
                Assert.Equal(0f, peak[3]);
                // Moving the wearer 60 units along +z puts her far from the local player. After
                // two frames to settle, a further 6 s must keep every shape at zero, so the far
                // state resets the face and holds it there.
                scene.Remote.transform.position = new Vector3(0f, 0f, 60f);
                Frames.Run(2);
                Assert.All(Peaks(face), w => Assert.Equal(0f, w));
            }
        }

        [Fact]
        public void FaceSettingsSwitchEachOff()
        {
            using (Scene scene = new Scene())
            {
                // With the Blink, Mouth and Eyes settings off, all seven shapes must stay at zero,
                // even in the talking setup that animates them in the previous test.
                Plugin.Blink.Value = Plugin.Mouth.Value = Plugin.Eyes.Value = false;
                Assert.All(Peaks(TalkingFace(scene)), w => Assert.Equal(0f, w));
            }
        }

        [Fact]
        public void HeadTurnsToSpeakerEnemyItemThenForwardAndResetsWhenFar()
        {
            using (Scene scene = new Scene())
            {
                LindHeadTracking tracking = Tracking(scene, scene.Remote, out Transform head);
                void Turns(int frames, float yaw) { Frames.Run(frames); Facing(head, yaw); }
                // the wearer's head is at (0, 1.57, 2) facing +z
                scene.Remote.voicePlayerState.IsSpeaking = scene.Local.voicePlayerState.IsSpeaking = true;
                // Relative to the head at (0, 1.57, 2), the local player is offset (-2, 2) in x
                // and z, 45° to the left. The first enemy is offset (2, 2), 45° right, and the
                // second is directly behind.
                scene.Local.transform.position = new Vector3(-2f, 0f, 4f);
                EnemyAI enemy = Put<EnemyAI>(2f, 4f), behind = Put<EnemyAI>(0f, 1f);
                // The near item is offset (0.7, 2), so atan2(0.7, 2) gives 19.3°, about 2.1 away.
                // The far item is offset (-1, 4), about 4.1 away, and never becomes the target.
                GrabbableObject item = Put<GrabbableObject>(0.7f, 4f), far = Put<GrabbableObject>(-1f, 6f);
                // The steps trace the priority. A speaking player beats the live enemy (−45°).
                // Once that player is silent, the enemy wins (45°). Once the enemy is dead, the
                // near item wins (19.3°). Once the item is held, the head returns to 0° with zero
                // correction.
                Turns(90, -45f);
                Assert.True(tracking.LastCorrectionAngle > 0f);
                scene.Local.voicePlayerState.IsSpeaking = false;
                Turns(120, 45f);
                enemy.isEnemyDead = true;
                Turns(60, 19.3f);
                item.isHeld = true;
                Turns(120, 0f);
                Assert.Equal(0f, tracking.LastCorrectionAngle);
                scene.Local.voicePlayerState.IsSpeaking = true;
                Frames.Run(60);
                // After 60 frames turned back to the speaker, moving the wearer far away must
                // bring the head forward and zero the correction within just 2 frames.
                scene.Remote.transform.position = new Vector3(0f, 0f, 60f);
                Turns(2, 0f);
                Assert.Equal(0f, tracking.LastCorrectionAngle);
            }
        }

        [Fact]
        public void HeadClampsAndSmoothsOncePerFrame()
        {
            using (Scene scene = new Scene())
            {
                LindHeadTracking tracking = Tracking(scene, scene.Local, out Transform head);
                // Any starting value works; each step only takes effect when its token differs
                // from the last one applied.
                int token = -9;
                tracking.StepFromDirection(Vector3.right, 0.02f, token);
                Quaternion once = head.rotation;
                // Repeating the token must change nothing, which limits the head to one smoothing
                // step per token.
                tracking.StepFromDirection(Vector3.right, 0.02f, token);
                Assert.Equal(0f, Quaternion.Angle(once, head.rotation));
                // A fresh token with the same target moves the head more than 1° further, so the
                // first step only partly reached the target.
                tracking.StepFromDirection(Vector3.right, 0.02f, ++token);
                Assert.True(Quaternion.Angle(once, head.rotation) > 1f);
                // Runs 100 steps of 0.1 s, 10 s in all, with a new token each time, so the
                // smoothing settles on the clamp.
                void Settle(float x, float y, float z) { for (int i = 0; i < 100; i++) tracking.StepFromDirection(new Vector3(x, y, z), 0.1f, ++token); }
                // A target just right of straight behind must stop at the right-hand yaw limit
                // instead of wrapping past it.
                Settle(0.1f, 0f, -1f);
                Facing(head, LindHeadTracking.MaximumYaw);
                // A target nearly straight up, then nearly straight down, clamps pitch to the
                // separate up and down limits while yaw stays at 0.
                Settle(0f, 1f, 0.01f);
                Facing(head, 0f, LindHeadTracking.MaximumUpPitch);
                Settle(0f, -1f, 0.01f);
                Facing(head, 0f, -LindHeadTracking.MaximumDownPitch);
                // 50° yaw with 35° pitch lies 58° off forward, past the correction limit
                Settle(0.1f, 1f, -1f);
                // With both limits reached at once, the reported correction must lie between 54.9°
                // and MaximumCorrection.
                Assert.InRange(tracking.LastCorrectionAngle, 54.9f, LindHeadTracking.MaximumCorrection + 0.1f);
            }
        }

        [Fact]
        public void AvatarUpdateGroundsModelSolesIgnoringNonFiniteFloors()
        {
            using (Scene scene = new Scene())
            {
                GameObject model = Lind(scene, scene.Local);
                Transform hips = Bone(model, HumanBodyBones.Hips);
                // player soles at 0.05 - 0.05 = 0, model soles at 0.05 - 0.07 = -0.02, hips at 0.9
                foreach (float foot in new[] { -0.4f, float.NaN, float.NegativeInfinity })
                {
                    // Each pass moves the player's right foot bone, including to NaN and negative
                    // infinity, then runs two frames.
                    Rig(scene.Local, "RightFoot").localPosition = new Vector3(0f, foot, 0f);
                    Frames.Run(2);
                    // LastCorrection reads the 0.02 gap between player and model soles on every
                    // pass. The hips rise from 0.9 to 0.92 only when the foot value is finite.
                    // Both checks use 4 decimal places.
                    Assert.Equal(0.02f, model.GetComponent<LindFootGrounding>().LastCorrection, 4);
                    Assert.Equal(float.IsFinite(foot) ? 0.92f : 0.9f, hips.position.y, 4);
                }
            }
        }

        [Fact]
        public void LollipopFollowsSkinnedHand()
        {
            using (Scene scene = new Scene())
            {
                GameObject model = Lind(scene, scene.Local);
                Transform hand = Bone(model, HumanBodyBones.RightHand), mount = Find(model, "accessory_lollipop_mount");
                // Records where the mount sits in the hand's local space; Slip measures how far
                // the mount has drifted from that rigid attachment.
                Vector3 held = hand.InverseTransformPoint(mount.position);
                float Slip() => Vector3.Distance(hand.TransformPoint(held), mount.position);
                // Moving and turning the whole player carries hand and mount together, so slip
                // must stay under 1e-4.
                scene.Local.transform.SetPositionAndRotation(new Vector3(1f, 0f, 3f), Quaternion.Euler(0f, 90f, 0f));
                Frames.Run();
                Assert.True(Slip() < 1e-4f);
                // Bending only the wrist must move the mount off the rigid hand point by 0.001 to
                // 0.05 units, so the mount follows the skinned surface rather than the hand bone
                // alone.
                Rig(scene.Local, "RightHand").localRotation = Quaternion.Euler(90f, 0f, 0f);
                Frames.Run();
                // a corner of the tracked face is 20% forearm-weighted
                Assert.InRange(Slip(), 1e-3f, 0.05f);
            }
        }

        [Fact]
        public void ThighSpreadDrivesPelvisCorrective()
        {
            using (Scene scene = new Scene())
            {
                SkinnedMeshRenderer body = Skin(Lind(scene, scene.Local), "Default_Body");
                // a quarter of the way from 45° to 110° eases to 15.625, not 25
                foreach ((float spread, float weight) in new[] { (45f, 0f), (61.25f, 15.625f), (110f, 100f) })
                {
                    Spread(scene.Local, spread);
                    // Blend shape 0 on the body carries the corrective, and the check allows 0.05
                    // weight either way.
                    Assert.Equal(weight, body.GetBlendShapeWeight(0), 0.05f);
                }
            }
        }

        [Fact]
        public void InkFollowsSource()
        {
            using (Scene scene = new Scene())
            {
                GameObject model = Lind(scene, scene.Local);
                SkinnedMeshRenderer body = Skin(model, "Default_Body"), ink = Skin(model, "GFL2 Thin Ink");
                Mesh face = Skin(model, "Default_Face").sharedMesh;
                // A 120° spread is past the 110° that gives full weight, so the weight is capped
                // at 100. The ink renderer must show the same weight on the same shared mesh.
                Spread(scene.Local, 120f);
                Assert.Same(body.sharedMesh, ink.sharedMesh);
                Assert.Equal(100f, ink.GetBlendShapeWeight(0));
                // Disabling the body must hide the ink by the next frame.
                body.enabled = false;
                Frames.Run();
                Assert.False(ink.enabled);
                // Swapping the body's mesh and setting shape 6 must both reach the ink after one
                // frame, so the ink keeps following changes made after setup.
                body.sharedMesh = face;
                body.SetBlendShapeWeight(6, 30f);
                Frames.Run();
                Assert.Same(face, ink.sharedMesh);
                Assert.Equal(30f, ink.GetBlendShapeWeight(6));
            }
        }
    }
}
