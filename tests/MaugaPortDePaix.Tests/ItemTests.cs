/*
 * Tests where a held item ends up for a player wearing the Mauga suit. For the Port body in first
 * person, the item should sit at HoldPlacement moved by the view-model updater's grip offset.
 * Every other hold should fall back to the hand bone plus the item's position offset. Each test
 * opens its own disposable Session, picks a player, grabs an item through Hold and then compares
 * world positions.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;
using static MaugaPortDePaix.Tests.Session;

namespace MaugaPortDePaix.Tests
{
    public class ItemTests
    {
        /// <summary>Another suit's body replacement, wearing the same model.</summary>
        public class OtherBody : BodyReplacementBase
        {
            protected override GameObject LoadAssetsAndReturnModel() => Plugin.Prefab;
        }

        /// <summary>
        /// Gives the item non-zero position and rotation offsets so that a wrong placement moves it
        /// visibly. Runs one frame after the grab so the placement has been applied before the
        /// caller reads positions.
        /// </summary>
        static GrabbableObject Hold<T>(PlayerControllerB player, bool twoHanded = false) where T : GrabbableObject
        {
            var item = new GameObject("Item").AddComponent<T>();
            item.itemProperties = new Item { positionOffset = new Vector3(0, 0.1f, 0.05f), rotationOffset = new Vector3(0, 90, 0), twoHandedAnimation = twoHanded };
            player.GrabObject(item);
            Engine.RunFrames(1);
            return item;
        }

        [Fact]
        public void HeldItemSitsAtTheHoldPlacementMovedByTheGripAndTheViewArmReachesTheRig()
        {
            using var session = new Session();
            PlayerControllerB player = session.Player(Mauga);
            PortBody body = Body<PortBody>(player);
            GrabbableObject item = Hold<GrabbableObject>(player);
            var updater = Assert.IsType<PortViewModelUpdater>(body.viewModelAvatar);
            Vector3 grip = updater.GripOffset(false);
            // A zero grip would make the expected position the same as the no-grip placement, so
            // the next check would prove nothing.
            Assert.NotEqual(Vector3.zero, grip);
            Near(HoldPlacement.Position(item.parentObject, item.itemProperties.positionOffset, grip), item.transform.position);
            Transform elbow = Bone(body.replacementViewModel, HumanBodyBones.RightLowerArm), hand = Bone(body.replacementViewModel, HumanBodyBones.RightHand);
            Transform rigElbow = updater.GetArmTransformFromBoneName("arm.R_lower");
            // Compares only normalised elbow-to-hand directions, so the model arm and the rig arm
            // may differ in length.
            Near((updater.HandTransformRight.position - rigElbow.position).normalized, (hand.position - elbow.position).normalized);
        }

        [Theory]
        [InlineData("pocketed")]
        [InlineData("jetpack")]
        [InlineData("third person")]
        [InlineData("another body")]
        public void OtherHoldsFallThroughToTheApiPlacement(string hold)
        {
            using var session = new Session();
            if (hold == "another body") ModelReplacementAPI.RegisterSuitModelReplacement("Orange suit", typeof(OtherBody));
            // Orange takes OtherBody only because the suit was registered just above. Every case
            // except third person passes true as Player's second argument.
            PlayerControllerB player = session.Player(hold == "another body" ? Orange : Mauga, hold != "third person");
            GrabbableObject item = hold == "jetpack" ? Hold<JetpackItem>(player) : Hold<GrabbableObject>(player);
            if (hold == "pocketed") { player.PocketItem(); Engine.RunFrames(1); }
            ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
            Transform hand = Bone(hold == "third person" ? body.replacementModel : body.replacementViewModel, HumanBodyBones.RightHand);
            // Only a pocketed item uses HoldPlacement, and with a zero grip. The others expect
            // hand position plus hand rotation times positionOffset. In third person the hand
            // comes from replacementModel, otherwise from the view model.
            Near(hold == "pocketed" ? HoldPlacement.Position(item.parentObject, item.itemProperties.positionOffset, Vector3.zero)
                : hand.position + hand.rotation * item.itemProperties.positionOffset, item.transform.position);
        }

        [Fact]
        public void TwoHandedGripAveragesBothHandsAndAPalmWithoutFingersIsTheWrist()
        {
            using var session = new Session();
            PlayerControllerB player = session.Player(Mauga);
            Hold<GrabbableObject>(player, true);
            var updater = (PortViewModelUpdater)Body<PortBody>(player).viewModelAvatar;
            // The left hand's grip is its custom palm minus the rig palm, built the same way as
            // the right hand's GripOffset(false).
            Vector3 left = GripGeometry.Palm(updater.CustomHandTransformLeft, updater.GetViewModelTransformFromBoneName("finger2.L"), updater.GetViewModelTransformFromBoneName("finger5.L")) -
                GripGeometry.Palm(updater.HandTransformLeft, updater.GetArmTransformFromBoneName("finger2.L"), updater.GetArmTransformFromBoneName("finger5.L"));
            // Two-handed grip must be the mean of the right and left offsets.
            Near((updater.GripOffset(false) + left) * 0.5f, updater.GripOffset(true));
            // With a null first finger, Palm must return the hand's own position even though the
            // other finger is a real transform.
            Near(updater.HandTransformLeft.position, GripGeometry.Palm(updater.HandTransformLeft, null, updater.HandTransformRight));
        }
    }
}
