/*
 * xUnit tests that check the worn model, its first-person view and its shadow, covering pose, hair
 * motion, face shader vectors, global light values, a masked enemy's suit, distance-based detail
 * and arm mesh compaction. Each test creates a Scene inside a using block, so it is disposed even
 * when an assertion throws. Scene.Wear puts a model on the local or remote player, Frames.Run
 * advances frames, and the assertions then read the resulting objects.
 */
using System.Linq;
using ModelReplacement.Scripts;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IxbeNor.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// GetComponentsInChildren includes the model's own transform. First throws
        /// InvalidOperationException when no transform has the given name.
        /// </summary>
        static Transform Bone(GameObject model, string name) => model.GetComponentsInChildren<Transform>().First(t => t.name == name);

        /// <summary>
        /// Looks up Default_Face again on every call and returns blend shape weights 0 to 6 in
        /// index order.
        /// </summary>
        static float[] Face(GameObject model) => Enumerable.Range(0, 7).Select(Bone(model, "Default_Face").GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight).ToArray();

        // Two frames: the tier reads the model's position of the frame before.
        static void Move(Component player, float z, int frames = 2)
        {
            player.transform.position = new Vector3(0f, 0f, z);
            // HairLagsBehindMotionThenSettles passes 1, so the player moves again on every frame.
            Frames.Run(frames);
        }

        [Fact]
        public void FirstPersonViewHasArmsAndPosedShadow()
        {
            using (Scene scene = new Scene())
            {
                var body = scene.Wear(scene.Local, 1);
                var shadow = Scene.Model(body, "replacementModelShadow");
                // Disabled renderers are included and then filtered out, so only renderers that
                // actually draw are checked.
                var shown = Scene.Model(body, "replacementViewModel").GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled).ToArray();
                Assert.Equal(new[] { "Default_Body_LindFirstPerson" }, shown.Select(r => r.sharedMesh.name));
                // Every bone of the single drawn renderer must be an arm, forearm or hand bone.
                Assert.All(shown[0].bones, b => Assert.Matches("^(arm|forearm|hand)\\.", b.name));
                var other = Object.Instantiate(Plugin.Models["Lind_Default"]);
                other.name = "Other";
                var meshes = other.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.sharedMesh).ToList();
                // A separate instance named Other converted directly must keep all of its original
                // meshes, in their original order.
                Assert.Equal(meshes, MeshHelper.ConvertModelToViewModel(other).GetComponentsInChildren<SkinnedMeshRenderer>().Where(r => r.enabled).Select(r => r.sharedMesh));
                // Sets bone 1 of the player model and keeps the rotation for the spine check after
                // one frame.
                var bend = scene.Local.thisPlayerModel.bones[1].localRotation = Quaternion.Euler(20f, 0f, 0f);
                Frames.Run();
                // Unity's bool conversion on components returns false for missing ones, so this
                // passes only when none of the four components is present.
                Assert.False(shadow.GetComponent<LindFace>() || shadow.GetComponent<LindHeadTracking>() || shadow.GetComponent<LindSecondaryMotion>() || shadow.GetComponent<LindToonFrame>());
                Assert.True(Bone(shadow, "spine").localRotation == bend);
            }
        }

        [Fact]
        public void HairLagsBehindMotionThenSettles()
        {
            using (Scene scene = new Scene())
            {
                GameObject model = Scene.Model(scene.Wear(scene.Local, 1));
                Transform hair = Bone(model, "hair.1"), tip = Bone(model, "hair.2");
                // Five one-frame steps of 0.05 add up to 0.25 along z, with no frames allowed for
                // settling.
                for (int i = 1; i <= 5; i++) Move(scene.Local, i * 0.05f, 1);
                Assert.True(tip.position.z < hair.position.z - 0.05f);
                Frames.Run(120);
                // Quaternion == compares within a tolerance, so after 120 frames the hair only
                // needs to be almost aligned with the head.
                Assert.True(hair.rotation == Bone(model, "head").rotation);
            }
        }

        [Fact]
        public void FaceFrameFollowsHead()
        {
            using (Scene scene = new Scene())
            {
                GameObject model = Scene.Model(scene.Wear(scene.Local, 1));
                scene.Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                Frames.Run();
                var block = new MaterialPropertyBlock();
                Bone(model, "Default_Face").GetComponent<Renderer>().GetPropertyBlock(block);
                Assert.True((Vector3)block.GetVector("_LindHeadForward") == Vector3.right && (Vector3)block.GetVector("_LindHeadRight") == Vector3.back);
            }
        }

        [Fact]
        public void LightFollowsBrightestDirectionalLight()
        {
            using (Scene scene = new Scene())
            {
                Light Add(float intensity, LightType type = LightType.Directional)
                {
                    Light light = new GameObject().AddComponent<Light>();
                    (light.type, light.intensity) = (type, intensity);
                    // Yaw is 90 times the intensity. The 2-intensity light faces 180°, so its
                    // forward is back, and the expected global direction forward points from the
                    // model toward that light.
                    light.transform.rotation = Quaternion.Euler(0f, 90f * intensity, 0f);
                    return light;
                }
                Light[] on = { Add(1f), Add(2f), Add(0.5f) };
                // The disabled 5-intensity light and the 9-intensity point light must both be
                // ignored, or they would win on brightness.
                Add(5f).enabled = false;
                Add(9f, LightType.Point);
                Frames.Run();
                Assert.True((Vector3)Shader.GetGlobalVector("_LindLightDirection") == Vector3.forward);
                // The colour is white scaled by the chosen light's intensity of 2.
                Assert.True(Shader.GetGlobalColor("_LindLightColor") == Color.white * 2f);
                foreach (Light light in on) light.enabled = false;
                Frames.Run();
                // Once no directional light is enabled, the expected values are up for direction
                // and plain white for colour.
                Assert.True((Vector3)Shader.GetGlobalVector("_LindLightDirection") == Vector3.up);
                Assert.True(Shader.GetGlobalColor("_LindLightColor") == Color.white);
            }
        }

        [Fact]
        public void MaskedCopyOfLindWearsDefaultSuit()
        {
            using (Scene scene = new Scene())
            {
                scene.Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Green" });
                var masked = new GameObject().AddComponent<MaskedPlayerEnemy>();
                masked.mimickingPlayer = scene.Local;
                scene.Wear(scene.Local, 1);
                // Suits 1 and 2 come back as 0, while suit 3 is kept.
                Assert.Equal(new[] { 0, 0, 3 }, new[] { 1, 2, 3 }.Select(suit => { masked.SetSuit(suit); return masked.currentSuitID; }));
            }
        }

        [Fact]
        public void DistantWearersGetLessDetail()
        {
            using (Scene scene = new Scene())
            {
                // The local wearer's detail tier is 0.
                Assert.Equal(0, Scene.On<GarneNexLod>(scene.Wear(scene.Local, 1)).Tier);
                GameObject model = Scene.Model(scene.Wear(scene.Remote, 1));
                scene.Local.voicePlayerState.IsSpeaking = scene.Remote.voicePlayerState.IsSpeaking = true;
                scene.Remote.voicePlayerState.Amplitude = 1f;
                Move(scene.Remote, 20f);
                // Each of the 12 frames records how far the summed mouth weights 1 and 2 fall
                // short of 85.
                float[] gap = new float[12].Select(_ => { Frames.Run(); return 85f - Face(model)[1] - Face(model)[2]; }).ToArray();
                // At a distance of 20 the gap changes only on frames 1, 4, 7 and 10, so the face
                // updates every third frame.
                Assert.Equal(new[] { 1, 4, 7, 10 }, Enumerable.Range(1, 11).Where(i => gap[i] != gap[i - 1]));
                // A pass over 3 gathered frames leaves e^(-24 * 0.05) of the mouth gap.
                Assert.Equal(Mathf.Exp(-1.2f), gap[4] / gap[1], 3);
                System.Func<float> aim = () => Quaternion.Angle(Bone(model, "head").rotation, scene.Remote.playerGlobalHead.rotation);
                // The close/far sequence runs twice to show that the far state at 50 clears the
                // face and resets the head.
                for (int pause = 0; pause < 2; pause++)
                {
                    Move(scene.Remote, 2f);
                    // At a distance of 2 the head must track the player's head within 20°, but it
                    // drifts past 40° after 30 more frames while the mouth stays open.
                    Assert.True(aim() < 20f);
                    Frames.Run(30);
                    Assert.True(aim() > 40f && Face(model)[1] > 0f);
                    Move(scene.Remote, 50f);
                    Assert.All(Face(model), w => Assert.Equal(0f, w));
                    Assert.Equal(0f, aim());
                }
            }
        }

        /// <summary>
        /// Bone a gets weight 1-w and bone b gets w, while slot c always gets zero weight. For
        /// example, W(3,2,0.4f,4) gives hand.L 0.6, arm.L 0.4 and a zero-weight slot on thigh.L.
        /// </summary>
        static BoneWeight W(int a, int b = 0, float w = 0f, int c = 0) => new BoneWeight { boneIndex0 = a, weight0 = 1f - w, boneIndex1 = b, weight1 = w, boneIndex2 = c };

        [Fact]
        public void ArmMeshCompactsVerticesTrianglesAndBones()
        {
            using (Scene scene = new Scene())
            {
                scene.Wear(scene.Local, 1);
                GameObject model = Object.Instantiate(Plugin.Models["Lind_Default"]);
                var bones = new[] { "hips", "spine", "arm.L", "hand.L", "thigh.L" }.Select(n => Bone(model, n)).ToArray();
                // Vertex 1 has a zero-weight thigh slot, vertex 2 is on the hips, vertex 4 unused.
                var mesh = new Mesh { vertices = Enumerable.Range(0, 6).Select(i => Vector3.right * i).ToArray(), boneWeights = new[] { W(2), W(3, 2, 0.4f, 4), W(0), W(3), W(3), W(2) }, bindposes = bones.Select(b => b.worldToLocalMatrix).ToArray(), subMeshCount = 3 };
                // Triangle (0,1,2) and all of submesh 1 touch vertex 2 on the hips, so only
                // (3,1,0) and (0,5,3) can remain.
                int[][] triangles = { new[] { 0, 1, 2, 3, 1, 0 }, new[] { 2, 4, 0 }, new[] { 0, 5, 3 } };
                for (int i = 0; i < 3; i++) mesh.SetTriangles(triangles[i], i);
                var arms = bones[1].gameObject.AddComponent<SkinnedMeshRenderer>();
                Material[] materials = { new(), new(), new() };
                (arms.sharedMesh, arms.bones, arms.sharedMaterials) = (mesh, bones, materials);
                LindFirstPersonMesh.Convert(model);
                mesh = arms.sharedMesh;
                // Surviving vertices are renumbered in order of first use (3→0, 1→1, 0→2, 5→3),
                // which turns the kept triangles into (0,1,2) and (2,3,0).
                Assert.Equal(new[] { 3f, 1f, 0f, 5f }, mesh.vertices.Select(v => v.x));
                Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, mesh.triangles);
                // Submesh 1 loses every triangle, so its material is removed.
                Assert.Equal(new[] { materials[0], materials[2] }, arms.sharedMaterials);
                // Bones are renumbered in order of first use, starting with hand.L from vertex 3
                // and then arm.L. The zero-weight thigh slot adds no bone.
                Assert.Equal(new[] { bones[3], bones[2] }, arms.bones);
                Assert.Equal(new[] { bones[3].worldToLocalMatrix, bones[2].worldToLocalMatrix }, mesh.bindposes);
                BoneWeight weight = mesh.boneWeights[1];
                // The zero-weight third slot of vertex 1 is remapped to index 0.
                Assert.Equal((0, 1, 0), (weight.boneIndex0, weight.boneIndex1, weight.boneIndex2));
                // A model that has no renderer to convert must throw.
                Assert.Throws<System.InvalidOperationException>(() => LindFirstPersonMesh.Convert(new GameObject()));
            }
        }
    }
}
