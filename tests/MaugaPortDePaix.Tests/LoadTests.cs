/*
 * Tests plugin loading. The session's bundle-editing callback can alter the asset text before
 * Awake runs. A good bundle must register the suit, log it and give the prefab's animator an
 * OffsetBuilder plus per-bone RotationOffsets. A missing bundle, a missing prefab or a
 * non-humanoid animator must log an error and leave the suit unregistered.
 */
using System.Linq;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using Xunit;

namespace MaugaPortDePaix.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingRegistersTheSuitAndOffsetsThePrefab()
        {
            // The head sits at rest here, not at Awake's reference rotation for it.
            using var session = new Session(bundle => bundle.Replace("node|Head|UpperChest|0,1.4,0|0.0174,0,0,0.99985", "node|Head|UpperChest|0,1.4,0|0,0,0,1"));
            // Both keys in this order means the Mauga plugin loaded after the API it depends on.
            Assert.Equal(new[] { "meow.ModelReplacementAPI", "aj.mauga.portdepaix" }, session.Loaded.Keys);
            Assert.True(ModelReplacementAPI.IsRegistered("Mauga Port de Paix"));
            Assert.Contains("Mauga Port de Paix normal-sized suit registered.", session.Log.ToString());
            Animator animator = Plugin.Prefab.GetComponentInChildren<Animator>();
            OffsetBuilder offsets = animator.GetComponent<OffsetBuilder>();
            Assert.Equal(Vector3.one, offsets.rootScale);
            Assert.True(offsets.GenerateViewModel);
            Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
            // The middle factor matches the head rotation that the callback removed from the
            // bundle text, so the offset must be computed against that value and not the head's
            // current rest rotation. The tolerance is 0.01 degrees.
            Quaternion expected = new Quaternion(-0.0053172777f, 2.3251351E-07f, 5.1505566E-08f, 0.9999861f) *
                Quaternion.Inverse(new Quaternion(0.017403882f, 1.1210217E-07f, 5.577656E-08f, 0.99984884f)) * head.rotation;
            Assert.True(Quaternion.Angle(expected, head.GetComponent<RotationOffset>().offset) < 0.01f);
            // One RotationOffset per mapped bone, 39 in this prefab.
            Assert.Equal(39, animator.GetComponentsInChildren<RotationOffset>().Length);
        }

        [Theory]
        [InlineData("Mauga Port asset bundle missing")]
        [InlineData("Mauga Port prefab missing")]
        [InlineData("Mauga Port humanoid invalid")]
        public void AwakeFailsWithoutRegistering(string error)
        {
            // Returning null stands for no bundle at all. The other two cases edit the text to
            // rename the prefab or to make the animator generic.
            using var session = new Session(bundle => error.Contains("bundle") ? null
                : error.Contains("prefab") ? bundle.Replace("MaugaPortDePaix.prefab", "Other.prefab")
                : bundle.Replace("animator|MaugaPortDePaix|human", "animator|MaugaPortDePaix|generic"));
            // Only the API loaded, so Awake stopped before registering.
            Assert.Equal(new[] { "meow.ModelReplacementAPI" }, session.Loaded.Keys);
            Assert.False(ModelReplacementAPI.IsRegistered("Mauga Port de Paix"));
            Assert.Contains("Error loading [Mauga Port de Paix 1.0.18]: " + error, session.Log.ToString());
            Assert.DoesNotContain("suit registered", session.Log.ToString());
        }
    }
}
