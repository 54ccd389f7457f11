using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MaugaPortDePaix
{
    internal static class HoldPlacement
    {
        // Where the game puts a held item: the parent's position plus its rotation times the
        // item's offset, here moved by delta.
        internal static Vector3 Position(Transform parent, Vector3 positionOffset, Vector3 delta)
        {
            return parent.position + parent.rotation * positionOffset + delta;
        }

        /// <summary>
        /// The animator that really moves the enemy's skinned body: the first one under the
        /// container, then under the root, whose hierarchy holds the body's bones.
        /// </summary>
        internal static Animator MaskedAnimator(GameObject root, Transform animationContainer, SkinnedMeshRenderer body, Animator fallback)
        {
            if (body == null) return fallback;
            foreach (var scope in new[] { animationContainer, root != null ? root.transform : null })
            {
                if (scope == null) continue;
                foreach (var animator in scope.GetComponentsInChildren<Animator>(true))
                    if (body.bones.Any(bone => bone != null && bone.IsChildOf(animator.transform))) return animator;
            }
            return fallback;
        }
    }

    // Shares the hand's twist about the forearm with the lower arm, so the wrist does not pinch;
    // the hand keeps its world rotation.
    internal sealed class ForearmDeformation
    {
        private readonly Transform lower, hand;
        private readonly Quaternion handRest;

        internal ForearmDeformation(Animator model, bool left)
        {
            if (model == null) return;
            lower = model.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            hand = model.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            if (hand != null) handRest = hand.localRotation;
        }

        internal void Update()
        {
            if (lower == null || hand == null) return;
            // The hand's turn away from rest in the lower arm's frame, split into a twist about the
            // forearm axis and a swing; half the twist moves up to the lower arm.
            var axis = hand.localPosition.normalized;
            var turn = hand.localRotation * Quaternion.Inverse(handRest);
            var along = axis * Vector3.Dot(new Vector3(turn.x, turn.y, turn.z), axis);
            var twist = new Quaternion(along.x, along.y, along.z, turn.w).normalized;
            var handRotation = hand.rotation;
            lower.localRotation = lower.localRotation * Quaternion.Slerp(Quaternion.identity, twist, 0.5f);
            hand.rotation = handRotation;
        }
    }

    // Turns the model's upper arm toward the target elbow and its forearm toward the target
    // wrist; the hand keeps its world rotation.
    internal sealed class ArmReach
    {
        private readonly Transform upper, elbow, hand, targetElbow, targetWrist;

        internal ArmReach(Transform upper, Transform elbow, Transform hand, Transform targetElbow, Transform targetWrist)
        {
            this.upper = upper;
            this.elbow = elbow;
            this.hand = hand;
            this.targetElbow = targetElbow;
            this.targetWrist = targetWrist;
        }

        internal void Update()
        {
            if (upper == null || elbow == null || hand == null || targetElbow == null || targetWrist == null) return;
            var handRotation = hand.rotation;
            upper.rotation = Quaternion.FromToRotation(elbow.position - upper.position, targetElbow.position - upper.position) * upper.rotation;
            elbow.rotation = Quaternion.FromToRotation(hand.position - elbow.position, targetWrist.position - elbow.position) * elbow.rotation;
            hand.rotation = handRotation;
        }
    }

    // Gives the model's renderers tuned copies of their materials, lit with the same HDRP surface
    // settings as the eye material. Copies are made once per source material and reused.
    internal sealed class SurfaceLighting
    {
        private readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        private readonly HashSet<Material> made = new HashSet<Material>();

        internal void Apply(GameObject model, bool viewModel)
        {
            if (model == null) return;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) materials[i] = Tune(materials[i]);
                renderer.sharedMaterials = materials;
                // The view model is seen from inside; its shadow would fall on the camera.
                if (viewModel) renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        private Material Tune(Material source)
        {
            if (source == null || made.Contains(source)) return source;
            Material copy;
            if (copies.TryGetValue(source, out copy)) return copy;
            copy = new Material(source);
            copy.SetFloat("_Metallic", 0f);
            copy.SetFloat("_EnableSpecularOcclusion", 0f);
            copy.SetFloat("_SupportDecals", 0f);
            copy.SetFloat("_ReceivesSSR", 0f);
            HDMaterial.ValidateMaterial(copy);
            copies.Add(source, copy);
            made.Add(copy);
            return copy;
        }

        internal void Dispose()
        {
            foreach (var copy in made) UnityEngine.Object.Destroy(copy);
            copies.Clear();
            made.Clear();
        }
    }

    // Keeps the masked model's skins drawn from a pose copied in, and the enemy's own animator
    // running while the model copies it.
    internal static class MaskedSkinning
    {
        internal static void Initialize(Animator model)
        {
            UseExternalPose(model);
        }

        // The model's own animator would write its bones over the copied pose.
        internal static void UseExternalPose(Animator model)
        {
            if (model != null) model.enabled = false;
        }

        internal static void Prepare(SkinnedMeshRenderer skin)
        {
            skin.enabled = true;
            skin.forceRenderingOff = false;
            skin.updateWhenOffscreen = true;
        }

        internal static void KeepSourceAnimating(Animator source)
        {
            source.enabled = true;
            source.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        internal static void DescribeSource(string tag, GameObject owner, Animator creature, Animator source)
        {
            Debug.LogWarning(tag + "_SOURCE: " + owner.name + " creature=" + Describe(creature) + " source=" + Describe(source));
        }

        private static string Describe(Animator animator)
        {
            if (animator == null) return "none";
            return animator.name + " (enabled=" + animator.enabled + " human=" + animator.isHuman + " controller=" +
                (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none") + ")";
        }
    }

    // Logs once, after a camera has rendered, how far the target bone is from the source pose and
    // how many skins were drawn.
    internal sealed class MaskedPoseProbe
    {
        private readonly string tag;
        private readonly Transform source, target;
        private readonly Quaternion offset;
        private readonly SkinnedMeshRenderer[] skins;
        private bool reported;

        internal MaskedPoseProbe(string tag, Transform source, Transform target, Quaternion offset, SkinnedMeshRenderer[] skins)
        {
            this.tag = tag;
            this.source = source;
            this.target = target;
            this.offset = offset;
            this.skins = skins;
        }

        internal void Report()
        {
            if (reported || source == null || target == null) return;
            reported = true;
            Debug.LogWarning(tag + "_RENDER_PROBE: angle=" + Quaternion.Angle(target.rotation, source.rotation * offset) +
                " drawnSkins=" + skins.Count(skin => skin != null && skin.isVisible) + "/" + skins.Length);
        }
    }

    // Gives an animator that lost its controller the first controller seen.
    internal sealed class MaskedControllerRecovery
    {
        private readonly string tag;
        private RuntimeAnimatorController remembered;
        internal Action<Animator> OnRecovered;

        internal MaskedControllerRecovery(string tag)
        {
            this.tag = tag;
        }

        internal void Remember(Animator animator)
        {
            if (remembered == null && animator != null) remembered = animator.runtimeAnimatorController;
        }

        // True when the animator has a controller, recovered or its own.
        internal bool Ensure(GameObject owner, Animator animator)
        {
            if (animator == null) return false;
            if (animator.runtimeAnimatorController != null) return true;
            if (remembered == null) return false;
            animator.runtimeAnimatorController = remembered;
            if (OnRecovered != null) OnRecovered(animator);
            Debug.LogWarning(tag + "_CONTROLLER_RECOVERED: " + remembered.name + " on " + owner.name);
            return true;
        }
    }
}
