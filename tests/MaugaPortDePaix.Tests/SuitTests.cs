/*
 * Checks the Mauga suit end to end. Each test opens a Session, makes players in a suit or drives
 * the updaters by hand, and asserts the resulting geometry. The geometry covers model scale,
 * shadow modes, the eye material, sole height above the capsule, the lift clamp, the height of the
 * name billboard, forearm and thumb twist sharing, and the capsule-bottom formula. Top and Sole
 * measure the model's skinned mesh bounds in world space, and the expectations are derived from
 * them.
 */
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static MaugaPortDePaix.Tests.Session;

namespace MaugaPortDePaix.Tests
{
    public class SuitTests
    {
        /// <summary>
        /// Top counts inactive renderers as well, while Sole counts only active ones.
        /// </summary>
        static float Top(GameObject model) => model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Max(s => s.bounds.max.y);
        static float Sole(GameObject model) => model.GetComponentsInChildren<SkinnedMeshRenderer>().Min(s => s.bounds.min.y);

        [Fact]
        public void TheSuitDressesThePlayerUntilAnotherSuit()
        {
            using var session = new Session();
            PlayerControllerB player = session.Player(Mauga);
            // This is the billboard's local position before any suit changes it, so the test can
            // check it is restored later.
            Vector3 billboardAtFirst = new Vector3(0, 2.1f, 0);
            GameObject model = Body<PortBody>(player).replacementModel;
            // The lighting pass keeps the first-person view model from casting a shadow.
            Assert.All(Body<PortBody>(player).replacementViewModel.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
            Assert.All(model.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.On, r.shadowCastingMode));
            Assert.Equal(1.1169372f, model.transform.localScale.y);
            SkinnedMeshRenderer eyes = model.GetComponentsInChildren<SkinnedMeshRenderer>().Single(s => s.name == "Eyes");
            Assert.Equal("Mauga Port Eyes", eyes.sharedMaterial.name);
            Assert.Equal(0f, eyes.sharedMaterial.GetFloat("_Metallic"));
            Assert.False(player.thisPlayerModel.enabled);
            Assert.Contains("Mauga sole placement: meshes=1", session.Log.ToString());
            // The player stands at y 0, so the lowest sole sits 0.002 above the ground.
            Near(0.002f, Sole(model));
            Transform head = Bone(model, HumanBodyBones.Head);
            // The billboard rises 0.2 above the mesh top, measured from the head bone.
            Near(Top(model) - head.position.y + 0.2f, player.usernameBillboard.position.y - head.position.y);

            Material tuned = eyes.sharedMaterial;
            UnlockableSuit.SwitchSuitForPlayer(player, Orange);
            Engine.RunFrames(1);
            Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(player, out _));
            // Destroyed Unity objects compare equal to null. So leaving the suit destroyed the
            // model and also the tuned eye material built for it.
            Assert.True(model == null && tuned == null);
            Near(billboardAtFirst, player.usernameBillboard.localPosition);
            Assert.True(player.thisPlayerModel.enabled);
        }

        [Fact]
        public void ForearmTakesHalfTheHandsTwistAndTheThumbMiddleHalfTheTipsTurn()
        {
            using var session = new Session();
            PlayerControllerB player = session.Player(Mauga, false);
            GameObject model = Body<PortBody>(player).replacementModel;
            Transform hand = Rig(player, "hand.L"), lower = Rig(player, "arm.L_lower"), tip = Rig(player, "finger1.L.001");
            Transform modelHand = Bone(model, HumanBodyBones.LeftHand), modelLower = Bone(model, HumanBodyBones.LeftLowerArm);
            Transform modelTip = Bone(model, HumanBodyBones.LeftThumbDistal), modelMiddle = Bone(model, HumanBodyBones.LeftThumbIntermediate);
            // This twists the hand 60° about the forearm axis, which runs from the lower arm
            // toward the hand.
            hand.rotation = Quaternion.AngleAxis(60f, hand.position - lower.position) * hand.rotation;
            Engine.RunFrames(1);
            Quaternion Offset(Transform bone) => bone.GetComponent<ModelReplacement.AvatarBodyUpdater.RotationOffset>().offset;
            Assert.Equal(0f, Quaternion.Angle(hand.rotation * Offset(modelHand), modelHand.rotation), 1);
            // The forearm takes half of the hand's 60° twist, so it is off by 30°, checked to
            // whole degrees.
            Assert.Equal(30f, Quaternion.Angle(lower.rotation * Offset(modelLower), modelLower.rotation), 0);
            Quaternion tipBefore = modelTip.rotation, middleBefore = modelMiddle.rotation, turn = Quaternion.AngleAxis(40f, Vector3.up);
            tip.rotation = turn * tip.rotation;
            Engine.RunFrames(1);
            Assert.Equal(0f, Quaternion.Angle(turn * tipBefore, modelTip.rotation), 1);
            // The intermediate thumb bone follows half of the tip's 40° turn, which is 20°.
            Assert.Equal(20f, Quaternion.Angle(middleBefore, modelMiddle.rotation), 0);
        }

        [Fact]
        public void LiftPutsTheLowestSoleJustAboveTheCapsuleOnlyUpwardAndAtMostHalfAMetre()
        {
            using var session = new Session();
            // At the prefab's own scale the soles stand 0.07 above the capsule's bottom at rest.
            foreach (float capsuleRaised in new[] { 0.2f, -0.5f, 1f })
            {
                PlayerControllerB player = PlayerControllerB.Spawn("Player", Vector3.zero, false);
                // Moving the capsule centre up moves its bottom up by the same amount.
                player.thisController.center += new Vector3(0, capsuleRaised, 0);
                // The prefab is attached directly and updated once by hand, with no suit involved.
                GameObject model = Object.Instantiate(Plugin.Prefab);
                var updater = new GroundedAvatarUpdater();
                updater.AssignModelReplacement(player.gameObject, model);
                updater.Update();
                float lift = model.transform.position.y;
                // A raise of 0.2 gives a positive lift, and the sole lands 0.002 above the raised
                // capsule bottom. A lowered capsule gives no lift, because lift only goes up. A
                // raise of 1 is clamped to 0.5.
                if (capsuleRaised == 0.2f) { Assert.True(lift > 0f); Near(0.202f, Sole(model)); }
                else Assert.Equal(capsuleRaised < 0 ? 0f : 0.5f, lift);
            }
        }

        [Fact]
        public void BillboardClearsTheMeshTopByAFifthAndTheHeadByAtLeastThreeTenths()
        {
            foreach (bool crown in new[] { true, false })
            {
                // Without the crown and with the eyes at the head's height, nothing rises above the head.
                using var session = new Session(bundle => crown ? bundle : bundle.Replace("0,1.62,0@2=1;", "").Replace(",1.5,0.09", ",1.4,0.09"));
                PlayerControllerB player = session.Player(Mauga);
                GameObject model = Body<PortBody>(player).replacementModel;
                float head = Bone(model, HumanBodyBones.Head).position.y;
                // With the crown, the mesh top plus 0.2 sets the height. Without it, that sum
                // falls below the floor of 0.3 above the head.
                Near(crown ? Top(model) - head + 0.2f : 0.3f, player.usernameBillboard.position.y - head);
            }
        }

        [Fact]
        public void CapsuleBottomFollowsTheScaleAndNeverRisesAboveOneRadiusBelowTheCentre()
        {
            using var session = new Session();
            PlayerControllerB player = PlayerControllerB.Spawn("Player", new Vector3(0, 1, 0), false);
            player.transform.localScale = new Vector3(1, 2, 1);
            player.thisController.center = new Vector3(0, 1, 0);
            player.thisController.height = 2f;
            // With scale y 2, the bottom is 1 + 2 × (1 − 2/2) = 1.
            Near(1f, GripGeometry.CapsuleBottom(player.thisController));
            player.thisController.height = 0.4f;
            // Half the height alone would give 1 + 2 × (1 − 0.2) = 2.6. The bottom is held one
            // radius below the centre instead, and the expected 2.2 matches an offset of 0.4
            // doubled by the scale.
            Near(2.2f, GripGeometry.CapsuleBottom(player.thisController));
        }
    }
}
