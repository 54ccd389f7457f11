/*
 * Replaces the masked enemy's visible body with a Mauga model whose bones copy the enemy's own
 * animated skeleton, and adjusts the first-person arms and held-item grip for the player body.
 * MaugaMaskedVisual binds a couple of frames after its first Initialize call. It instantiates and
 * scales the prefab, converts its materials, hides the enemy's renderers and any earlier masked
 * replacement, then has MaugaMaskedUpdater map source bones onto model bones. The pose is
 * re-copied in LateUpdate and again before each camera renders, and OnDestroy restores the saved
 * renderer, animator and replacement states. PortViewModelUpdater corrects the view-model arms and
 * gives PortItemGripPatch a palm-based item offset.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Scripts;
using ModelReplacement.Scripts.Enemies;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Player;
using ModelReplacement.Monobehaviors;
using UnityEngine;
using UnityEngine.Rendering;
using GameNetcodeStuff;

namespace MaugaPortDePaix
{
    // Copies the masked enemy's source skeleton pose onto the replacement
    // model bone by bone, then applies the forearm deformation.
    internal sealed class MaugaMaskedUpdater : MaskedAvatarUpdater
    {
        /// <summary>
        /// One bone binding: the target's world rotation becomes the source's world rotation
        /// followed by Offset.
        /// </summary>
        private struct Link
        {
            internal Transform Source;
            internal Transform Target;
            internal Quaternion Offset;
        }
        /// <summary>
        /// Kept sorted by target hierarchy depth after binding, so parents are posed before their
        /// children.
        /// </summary>
        private readonly List<Link> links = new List<Link>();
        /// <summary>
        /// The pair bound from the "spine" name is treated as the hips; only this pair also
        /// receives a position, not just a rotation.
        /// </summary>
        private Transform sourceHips;
        private Transform targetHips;
        private ForearmDeformation leftRoll, rightRoll;
        /// <summary>
        /// The right upper arm pair feeds a render-time probe and a one-time motion check, so one
        /// bone can be followed for diagnostics.
        /// </summary>
        private MaskedPoseProbe renderProbe;
        private Transform probeTarget;
        private Quaternion probeOffset;
        private Transform probeSource;
        /// <summary>
        /// Source arm rotation at bind time, compared once, two seconds later, in UpdateModel;
        /// checkedMotion keeps that log to a single line.
        /// </summary>
        private Quaternion initialSource;
        private float checkAt;
        private bool checkedMotion;

        /// <summary>
        /// Builds the bone bindings. A humanoid source is looked up by HumanBodyBones first, and
        /// any other source falls back to a name table. Throws if fewer than 12 bindings or no hips
        /// are found; MaugaMaskedVisual.Initialize catches that and gives up on this enemy.
        /// </summary>
        public override void AssignModelReplacement(GameObject source, GameObject model)
        {
            base.AssignModelReplacement(source, model);
            leftRoll = new ForearmDeformation(replacementAnimator, true);
            rightRoll = new ForearmDeformation(replacementAnimator, false);
            Animator sourceAnimator = MaugaMaskedVisual.FindSourceAnimator(source.GetComponent<MaskedPlayerEnemy>());
            MaskedSkinning.DescribeSource(
                "MAUGA_MASKED", source, source.GetComponent<MaskedPlayerEnemy>().creatureAnimator,
                sourceAnimator);
            // The true argument includes inactive children, so bones on disabled objects can still
            // be matched by name.
            var sourceTransforms = sourceAnimator.GetComponentsInChildren<Transform>(true);
            var names = new Dictionary<string, Transform>();
            foreach (var transform in sourceTransforms)
            {
                // The first transform wins for a normalized name: "arm_R_upper" and "arm.R_upper"
                // both become "arm.r.upper", and only the one met first is kept.
                var key = Normalize(transform.name);
                if (!names.ContainsKey(key)) names.Add(key, transform);
            }
            // Renderer bones fill in any names the animator hierarchy lacks.
            foreach (var bone in source.GetComponent<MaskedPlayerEnemy>().rendererLOD0.bones)
            {
                if (bone == null) continue;
                var key = Normalize(bone.name);
                if (!names.ContainsKey(key)) names.Add(key, bone);
            }
            // The keys are copied so the two extra spine names can be appended; those extras are
            // resolved by hand below because modelToAvatarBone is not consulted for them.
            var boneNames = new List<string>(modelToAvatarBone.Keys);
            boneNames.Add("spine.002");
            boneNames.Add("spine.003");
            foreach (var name in boneNames)
            {
                Transform target = GetAvatarTransformFromBoneName(name);
                if (target == null) continue;
                HumanBodyBones bone;
                // spine.002 always takes Chest. spine.003 takes UpperChest only when the source is
                // humanoid and has one; otherwise it takes Chest as well, so both targets can
                // follow the same source bone.
                if (name == "spine.002") bone = HumanBodyBones.Chest;
                else if (name == "spine.003")
                    bone = sourceAnimator.isHuman && sourceAnimator.GetBoneTransform(HumanBodyBones.UpperChest) != null
                        ? HumanBodyBones.UpperChest : HumanBodyBones.Chest;
                else if (!modelToAvatarBone.TryGetValue(name, out bone)) continue;
                // A non-humanoid source, or a humanoid one lacking this bone, falls back to the
                // normalized-name table. A bone found in neither is skipped rather than bound to
                // null.
                Transform sourceBone = sourceAnimator.isHuman ? sourceAnimator.GetBoneTransform(bone) : null;
                if (sourceBone == null && !names.TryGetValue(Normalize(name), out sourceBone)) continue;
                // A RotationOffset on the target corrects for differing rest orientations; without
                // one the source rotation is copied unchanged.
                var offset = target.GetComponent<RotationOffset>();
                links.Add(new Link {
                    Source = sourceBone, Target = target,
                    Offset = offset != null ? offset.offset : Quaternion.identity
                });
                if (name == "spine")
                {
                    sourceHips = sourceBone;
                    targetHips = target;
                }
                if (name == "arm.R_upper")
                {
                    probeSource = sourceBone;
                    probeTarget = target;
                    probeOffset = offset != null ? offset.offset : Quaternion.identity;
                }
            }
            // Rotations are written in world space, and changing a parent afterwards would move a
            // child that is already set. Sorting by depth (root 1, its child 2, and so on) avoids
            // that.
            links.Sort((a, b) => Depth(a.Target).CompareTo(Depth(b.Target)));
            // A partial mapping is rejected instead of leaving the model half posed.
            if (links.Count < 12 || sourceHips == null)
                throw new Exception("Masked animated skeleton mapping incomplete: " + links.Count);
            if (probeSource != null && probeTarget != null)
                renderProbe = new MaskedPoseProbe(
                    "MAUGA_MASKED", probeSource, probeTarget, probeOffset,
                    model.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            // Reference rotation for the pose check; if no probe bone was bound, the check logs -1
            // instead.
            if (probeSource != null) initialSource = probeSource.rotation;
            checkAt = Time.time + 2f;
            Debug.LogWarning("MAUGA_MASKED_ANIMATION_BOUND: " + links.Count +
                " bones on " + sourceAnimator.name + " enabled=" + sourceAnimator.enabled +
                " active=" + sourceAnimator.gameObject.activeInHierarchy +
                " controller=" +
                (sourceAnimator.runtimeAnimatorController != null
                     ? sourceAnimator.runtimeAnimatorController.name : "none"));
        }

        /// <summary>
        /// Counts the node and all its ancestors: a root gives 1, its child 2, and null gives 0.
        /// </summary>
        private static int Depth(Transform node)
        {
            int depth = 0;
            while (node != null) { depth++; node = node.parent; }
            return depth;
        }

        /// <summary>
        /// Makes "_" and "." equivalent and ignores case: "Arm_L_Lower" becomes "arm.l.lower".
        /// </summary>
        private static string Normalize(string name)
        {
            return name.Replace('_', '.').ToLowerInvariant();
        }

        /// <summary>
        /// Order matters: rotations are copied first, then the hips are moved, then the forearm
        /// deformation runs on the copied arm bones.
        /// </summary>
        protected override void UpdateModel()
        {
            // The logged angle is how far the source arm has turned since binding; 0 means it has
            // not moved at all in those two seconds.
            if (!checkedMotion && Time.time >= checkAt)
            {
                checkedMotion = true;
                Debug.LogWarning("MAUGA_MASKED_POSE_CHECK: bindings=" + links.Count +
                    " sourceHandDelta=" + (probeSource != null
                        ? Quaternion.Angle(initialSource, probeSource.rotation) : -1f));
            }
            // Null checks skip bindings whose transforms have since been destroyed without
            // dropping them from the list.
            foreach (var link in links)
                if (link.Source != null && link.Target != null)
                    link.Target.rotation = link.Source.rotation * link.Offset;
            // TransformVector applies the source hips' rotation and scale to rootPositionOffset
            // but not its position, which is added separately.
            if (sourceHips != null && targetHips != null)
                targetHips.position = sourceHips.position +
                    sourceHips.TransformVector(rootPositionOffset);
            if (leftRoll != null) leftRoll.Update();
            if (rightRoll != null) rightRoll.Update();
        }

        /// <summary>
        /// Gives MaugaMaskedVisual access to the protected UpdateModel so it can pose on its own
        /// schedule.
        /// </summary>
        internal void ApplyPose() { UpdateModel(); }

        /// <summary>
        /// Called after each camera renders; does nothing when no right-arm probe was bound.
        /// </summary>
        internal void ReportRender()
        {
            if (renderProbe != null) renderProbe.Report();
        }
    }

    /// <summary>
    /// The high execution order runs this LateUpdate after components with lower orders, so the
    /// copied pose is written late in the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class MaugaMaskedVisual : MonoBehaviour
    {
        private MaskedPlayerEnemy enemy;
        private GameObject model;
        private MaugaMaskedUpdater updater;
        /// <summary>
        /// The enemy's three LOD renderers, with their forceRenderingOff values saved in
        /// previousForceOff at matching indexes so OnDestroy can put them back.
        /// </summary>
        private Renderer[] originals;
        private bool[] previousForceOff;
        /// <summary>
        /// An earlier masked replacement found on the enemy, plus its enabled flag and its model's
        /// active state, saved so OnDestroy can restore them.
        /// </summary>
        private MaskedReplacementBase prior;
        private GameObject priorModel;
        private bool priorEnabled;
        private bool priorModelActive;
        /// <summary>
        /// Set once binding throws; it stops LateUpdate from retrying Initialize.
        /// </summary>
        private bool failed;
        private readonly SurfaceLighting lighting = new SurfaceLighting();
        private SkinnedMeshRenderer[] skins;
        private Material[] converted;
        private Animator sourceAnimator;
        /// <summary>
        /// Stays -1 until the first Initialize call sets it two frames ahead.
        /// </summary>
        private int bindAfterFrame = -1;
        private readonly MaskedControllerRecovery recovery =
            new MaskedControllerRecovery("MAUGA_MASKED");
        /// <summary>
        /// Private enemy fields read by reflection to rebuild animator booleans; a field that could
        /// not be found is left null and skipped in SyncRecoveredState.
        /// </summary>
        private static readonly FieldInfo runningState = AccessTools.Field(typeof(MaskedPlayerEnemy), "running");
        private static readonly FieldInfo crouchingState = AccessTools.Field(typeof(MaskedPlayerEnemy), "crouching");
        private static readonly FieldInfo handsState = AccessTools.Field(typeof(MaskedPlayerEnemy), "handsOut");
        private static readonly FieldInfo killingState = AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation");

        /// <summary>
        /// Maps each bool parameter by name onto its enemy field, sets "Dead" from isEnemyDead, and
        /// leaves unknown or non-bool parameters untouched.
        /// </summary>
        private void SyncRecoveredState(Animator animator)
        {
            // A fresh controller starts from its defaults. Re-establish the
            // enemy's own state booleans on the recovered animator.
            if (enemy == null) return;
            foreach (var parameter in animator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Bool) continue;
                FieldInfo state = null;
                switch (parameter.name)
                {
                    case "HandsOut": state = handsState; break;
                    case "Running": state = runningState; break;
                    case "Crouching": state = crouchingState; break;
                    case "killing": state = killingState; break;
                    case "Dead":
                        animator.SetBool(parameter.name, enemy.isEnemyDead);
                        continue;
                    default: continue;
                }
                if (state != null)
                    animator.SetBool(parameter.name, (bool)state.GetValue(enemy));
            }
        }

        internal bool HasBoundModel
        {
            get { return isActiveAndEnabled && model != null && updater != null; }
        }

        /// <summary>
        /// Runs every bound frame. recovery.Ensure is asked again each time for the enemy's source
        /// animator before MaskedSkinning is applied to it.
        /// </summary>
        internal void KeepSourceAnimating()
        {
            if (sourceAnimator != null)
            {
                recovery.Ensure(enemy.gameObject, sourceAnimator);
                MaskedSkinning.KeepSourceAnimating(sourceAnimator);
            }
        }

        internal static Animator FindSourceAnimator(MaskedPlayerEnemy target)
        {
            return HoldPlacement.MaskedAnimator(
                target.gameObject, target.animationContainer,
                target.rendererLOD0, target.creatureAnimator);
        }

        /// <summary>
        /// Safe to call repeatedly: it returns at once when already bound or failed. The first call
        /// only records the enemy and candidate animators; the model is built on a later call, once
        /// bindAfterFrame is reached, creatureAnimator exists and recovery.Ensure accepts the found
        /// animator.
        /// </summary>
        internal void Initialize(MaskedPlayerEnemy target)
        {
            if (model != null || failed) return;
            if (enemy == null)
            {
                enemy = target;
                recovery.OnRecovered = SyncRecoveredState;
                // enemyType is not guaranteed on the first call; wait two
                // frames before binding to any discovered animator.
                bindAfterFrame = Time.frameCount + 2;
                recovery.Remember(FindSourceAnimator(target));
                if (target.enemyType != null && target.enemyType.enemyPrefab != null)
                    recovery.Remember(target.enemyType.enemyPrefab.GetComponentInChildren<Animator>(true));
            }
            // Example: a first call on frame 100 sets bindAfterFrame to 102, so the calls on
            // frames 100 and 101 return here and LateUpdate keeps retrying.
            if (Time.frameCount < bindAfterFrame || target.creatureAnimator == null) return;
            var foundSource = FindSourceAnimator(target);
            if (foundSource == null || !recovery.Ensure(target.gameObject, foundSource)) return;
            try
            {
                model = Instantiate(Plugin.Prefab);
                model.name = "Mauga Port de Paix (Masked)";
                model.SetActive(true);
                skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (skins.Length == 0) throw new Exception("Mauga has no skinned meshes");
                // Bounds are measured across all skinned meshes together; extents.y is half their
                // combined height.
                var bounds = skins[0].bounds;
                foreach (var skin in skins) bounds.Encapsulate(skin.bounds);
                if (bounds.extents.y < 0.001f) throw new Exception("Mauga bounds invalid");
                // Worked example: extents.y of 0.7325 gives 1.465 / 0.7325 = 2, times 1.1169372,
                // so the scale is OriginalScale × 2.2338744.
                model.transform.localScale = Plugin.OriginalScale *
                    (1.465f / bounds.extents.y) * 1.1169372f;
                var materialHelper = new MaterialHelper();
                // Each distinct source material is converted only once and reused by every
                // renderer that shares it; a failed conversion aborts the whole bind.
                var map = new Dictionary<Material, Material>();
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var materialsForRenderer = renderer.sharedMaterials;
                    for (int i = 0; i < materialsForRenderer.Length; i++)
                    {
                        Material replacement;
                        if (!map.TryGetValue(materialsForRenderer[i], out replacement))
                        {
                            // Conversion takes the enemy's LOD0 material as the base for every
                            // replacement.
                            replacement = materialHelper.GetReplacementMaterial(enemy.rendererLOD0.sharedMaterial, materialsForRenderer[i]);
                            if (replacement == null) throw new Exception("Mauga material conversion failed");
                            map.Add(materialsForRenderer[i], replacement);
                        }
                        materialsForRenderer[i] = replacement;
                    }
                    renderer.sharedMaterials = materialsForRenderer;
                    renderer.renderingLayerMask = 513u;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                }
                lighting.Apply(model, false);
                // The converted materials are kept so OnDestroy can destroy the runtime instances
                // among them.
                converted = new Material[map.Count];
                map.Values.CopyTo(converted, 0);
                model.transform.position = enemy.transform.position;
                model.transform.rotation = enemy.transform.rotation;
                var maskedAnimator = model.GetComponentInChildren<Animator>();
                MaskedSkinning.Initialize(maskedAnimator);
                var offsetBuilder = maskedAnimator.GetComponent<OffsetBuilder>();
                if (offsetBuilder == null) throw new Exception("Mauga OffsetBuilder missing");
                // rootScale uses the same 1.1169372 factor that was applied to localScale above.
                offsetBuilder.rootScale = Vector3.one * 1.1169372f;
                // Items are parented under this object; anchor it to the
                // model's right hand.
                if (offsetBuilder.itemHolder == null)
                {
                    offsetBuilder.itemHolder = new GameObject("MaskedItemHolder");
                    offsetBuilder.itemHolder.transform.SetParent(
                        maskedAnimator.GetBoneTransform(HumanBodyBones.RightHand), false);
                }
                // Only the current forceRenderingOff values are saved here; the renderers are
                // forced off each frame in LateUpdate.
                originals = new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 };
                previousForceOff = new bool[originals.Length];
                for (int i = 0; i < originals.Length; i++) if (originals[i] != null) previousForceOff[i] = originals[i].forceRenderingOff;
                // An earlier replacement is disabled, and its model is read by reflection from the
                // "replacementModel" field and hidden. If the field or value is missing, only the
                // component is disabled.
                prior = enemy.GetComponent<MaskedReplacementBase>();
                if (prior != null)
                {
                    priorEnabled = prior.enabled;
                    prior.enabled = false;
                    var field = typeof(MaskedReplacementBase).GetField("replacementModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    priorModel = field != null ? field.GetValue(prior) as GameObject : null;
                    if (priorModel != null) { priorModelActive = priorModel.activeSelf; priorModel.SetActive(false); }
                }
                sourceAnimator = foundSource;
                if (sourceAnimator == null) throw new Exception("Masked source animator missing");
                // The mode is saved for OnDestroy. AlwaysAnimate keeps the source skeleton
                // updating even though its own renderers will be forced off.
                previousCulling = sourceAnimator.cullingMode;
                sourceAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Building the updater throws on an incomplete skeleton mapping, which lands in
                // the catch below.
                updater = new MaugaMaskedUpdater();
                updater.AssignModelReplacement(enemy.gameObject, model);
                targetAnimator = maskedAnimator;
                MaskedSkinning.UseExternalPose(targetAnimator);
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    // Every object between the renderer and the model root is activated, so no
                    // inactive parent keeps a renderer hidden.
                    for (var t = renderer.transform; t != null && t != model.transform; t = t.parent)
                        t.gameObject.SetActive(true);
                    renderer.gameObject.layer = 0;
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                    var skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null) MaskedSkinning.Prepare(skinned);
                }
                // The first pose is applied now, so the model is not shown in its prefab pose
                // before the next LateUpdate.
                updater.ApplyPose();
                Debug.LogWarning("MAUGA_MASKED_MODEL_READY: active-renderer model rooted at " +
                    model.transform.position + "; skins=" + model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length);
            }
            catch (Exception e)
            {
                // Destroy(this) runs OnDestroy, which undoes whatever had been changed before the
                // exception.
                failed = true;
                Debug.LogException(e);
                Destroy(this);
            }
        }

        /// <summary>
        /// Until bound, this only retries Initialize, and only after an outside call has set enemy.
        /// Once bound, each frame keeps the source animating, moves the model onto the enemy,
        /// copies the pose, and re-applies the hidden states of the originals and the prior model.
        /// </summary>
        private void LateUpdate()
        {
            if (enemy != null && model == null && !failed)
            {
                Initialize(enemy);
                return;
            }
            if (enemy == null || model == null || updater == null) return;
            KeepSourceAnimating();
            model.transform.position = enemy.transform.position;
            model.transform.rotation = enemy.transform.rotation;
            updater.ApplyPose();
            foreach (var skin in skins) MaskedSkinning.Prepare(skin);
            foreach (var original in originals) if (original != null) original.forceRenderingOff = true;
            if (priorModel != null) priorModel.SetActive(false);
        }

        private void OnEnable()
        {
            // Removed first so a re-enable does not subscribe twice; OnDestroy removes the one left.
            RenderPipelineManager.beginCameraRendering -= BeforeRendering;
            RenderPipelineManager.endCameraRendering -= AfterRendering;
            RenderPipelineManager.beginCameraRendering += BeforeRendering;
            RenderPipelineManager.endCameraRendering += AfterRendering;
        }

        /// <summary>
        /// Re-poses just before each camera renders, so anything that moved the model's bones after
        /// LateUpdate is overwritten for that render.
        /// </summary>
        private void BeforeRendering(ScriptableRenderContext context, Camera camera)
        {
            if (enemy == null || model == null || updater == null) return;
            if (targetAnimator != null)
                MaskedSkinning.UseExternalPose(targetAnimator);
            updater.ApplyPose();
        }

        /// <summary>
        /// Reports from the probe after each camera finishes, pairing each render with the pose it
        /// drew.
        /// </summary>
        private void AfterRendering(ScriptableRenderContext context, Camera camera)
        {
            if (updater != null) updater.ReportRender();
        }

        /// <summary>
        /// Unsubscribing here matches OnEnable. Restores are done field by field, so a bind that
        /// failed partway restores only what it had set.
        /// </summary>
        private void OnDestroy()
        {
            lighting.Dispose();
            RenderPipelineManager.beginCameraRendering -= BeforeRendering;
            RenderPipelineManager.endCameraRendering -= AfterRendering;
            if (sourceAnimator != null) sourceAnimator.cullingMode = previousCulling;
            // Only materials named with "(Instance)", the suffix Unity gives runtime material
            // copies, are destroyed; others in the list are left alone.
            if (converted != null) foreach (var material in converted) if (material != null && material.name.Contains("(Instance)")) Destroy(material);
            if (model != null) Destroy(model);
            if (originals != null) for (int i = 0; i < originals.Length; i++) if (originals[i] != null) originals[i].forceRenderingOff = previousForceOff[i];
            if (prior != null) { prior.enabled = priorEnabled; if (priorModel != null) priorModel.SetActive(priorModelActive); }
        }

        private AnimatorCullingMode previousCulling;
        private Animator targetAnimator;
    }

    /// <summary>
    /// Drives the first-person arms. Base view-model matching runs first, then arm reach, forearm
    /// roll and thumbs are applied on top; it also gives the grip patch a palm-based offset.
    /// </summary>
    public sealed class PortViewModelUpdater : ViewModelUpdater
    {
        private Transform leftElbow, rightElbow, leftWrist, rightWrist;
        private Transform customLeftElbow, customRightElbow;
        private Transform leftIndex, leftLittle, rightIndex, rightLittle;
        private Transform customLeftIndex, customLeftLittle, customRightIndex, customRightLittle;
        private ForearmDeformation leftRoll, rightRoll;
        private ThumbMotion leftThumb, rightThumb;
        private ArmReach leftReach, rightReach;

        /// <summary>
        /// With a null model it returns before any helper is created, and UpdateViewModel's null
        /// checks then skip them. Each "Arm" transform is the original arm bone, and each
        /// "ViewModel" transform is its counterpart on the replacement.
        /// </summary>
        public override void AssignViewModelReplacement(GameObject player, GameObject model)
        {
            base.AssignViewModelReplacement(player, model);
            if (model == null) return;
            leftElbow = GetArmTransformFromBoneName("arm.L_lower");
            rightElbow = GetArmTransformFromBoneName("arm.R_lower");
            leftWrist = HandTransformLeft;
            rightWrist = HandTransformRight;
            customLeftElbow = GetViewModelTransformFromBoneName("arm.L_lower");
            customRightElbow = GetViewModelTransformFromBoneName("arm.R_lower");
            // Each ArmReach receives the replacement's upper arm, elbow and hand, then the
            // original elbow and wrist.
            leftReach = new ArmReach(GetViewModelTransformFromBoneName("arm.L_upper"), customLeftElbow, CustomHandTransformLeft, leftElbow, leftWrist);
            rightReach = new ArmReach(GetViewModelTransformFromBoneName("arm.R_upper"), customRightElbow, CustomHandTransformRight, rightElbow, rightWrist);
            // Grip from the palm, not the wrist.
            leftIndex = GetArmTransformFromBoneName("finger2.L");
            leftLittle = GetArmTransformFromBoneName("finger5.L");
            rightIndex = GetArmTransformFromBoneName("finger2.R");
            rightLittle = GetArmTransformFromBoneName("finger5.R");
            customLeftIndex = GetViewModelTransformFromBoneName("finger2.L");
            customLeftLittle = GetViewModelTransformFromBoneName("finger5.L");
            customRightIndex = GetViewModelTransformFromBoneName("finger2.R");
            customRightLittle = GetViewModelTransformFromBoneName("finger5.R");
            // Thumbs take the original arm's finger1 bones as the motion source and the
            // replacement's humanoid thumb bones as targets.
            leftRoll = new ForearmDeformation(model.GetComponentInChildren<Animator>(), true);
            rightRoll = new ForearmDeformation(model.GetComponentInChildren<Animator>(), false);
            leftThumb = new ThumbMotion(GetArmTransformFromBoneName("finger1.L"), GetArmTransformFromBoneName("finger1.L.001"), model.GetComponentInChildren<Animator>(), true);
            rightThumb = new ThumbMotion(GetArmTransformFromBoneName("finger1.R"), GetArmTransformFromBoneName("finger1.R.001"), model.GetComponentInChildren<Animator>(), false);
        }

        /// <summary>
        /// The base update runs first; arm reach follows before the corrections below, so those
        /// corrections act on the reached arm.
        /// </summary>
        protected override void UpdateViewModel()
        {
            base.UpdateViewModel();
            if (leftReach != null) leftReach.Update();
            if (rightReach != null) rightReach.Update();
            // This runs after the base hand update. Re-apply the forearm
            // deformation and thumbs to the final Mauga bones.
            if (leftRoll != null) leftRoll.Update();
            if (rightRoll != null) rightRoll.Update();
            if (leftThumb != null) leftThumb.Update();
            if (rightThumb != null) rightThumb.Update();
        }

        /// <summary>
        /// Returns how far the replacement palm sits from the original palm. For two-handed items
        /// both hands are averaged: right (0.1,0,0) and left (0.3,0,0) give (0.2,0,0).
        /// </summary>
        internal Vector3 GripOffset(bool twoHanded)
        {
            var offset = GripGeometry.Palm(CustomHandTransformRight, customRightIndex, customRightLittle) -
                    GripGeometry.Palm(rightWrist, rightIndex, rightLittle);
            if (!twoHanded) return offset;
            offset += GripGeometry.Palm(CustomHandTransformLeft, customLeftIndex, customLeftLittle) -
                     GripGeometry.Palm(leftWrist, leftIndex, leftLittle);
            return offset * 0.5f;
        }
    }

    /// <summary>
    /// World-space geometry used for grip placement.
    /// </summary>
    internal static class GripGeometry
    {
        // The bottom of the capsule in world space, independent of scaling.
        internal static float CapsuleBottom(CharacterController capsule)
        {
            var transform = capsule.transform;
            var center = transform.TransformPoint(capsule.center);
            // The half-height is at least the radius, since a capsule cannot be shorter than its
            // sphere. Example: center y 2, height 1, radius 0.6 and lossyScale.y 2 give 2 − 0.6 ×
            // 2 = 0.8.
            var halfHeight = Mathf.Max(capsule.height * 0.5f, capsule.radius);
            return center.y - halfHeight * Mathf.Abs(transform.lossyScale.y);
        }

        /// <summary>
        /// Halfway between the wrist and the midpoint of the index and little finger bones. Wrist
        /// (0,0,0), index (0.1,0,0.02) and little (0.1,0,−0.02) give (0.05,0,0). Missing fingers
        /// fall back to the wrist.
        /// </summary>
        internal static Vector3 Palm(Transform wrist, Transform index, Transform little)
        {
            if (index == null || little == null) return wrist.position;
            return Vector3.Lerp(wrist.position, (index.position + little.position) * 0.5f, 0.5f);
        }
    }

    /// <summary>
    /// A Harmony prefix: returning false skips the original UpdateItemTransform, and true lets it
    /// run unchanged.
    /// </summary>
    [HarmonyPatch(typeof(BodyReplacementBase), "UpdateItemTransform")]
    internal static class PortItemGripPatch
    {
        [HarmonyPrefix]
        private static bool Before(BodyReplacementBase __instance)
        {
            var port = __instance as PortBody;
            if (port == null) return true;
            var updater = port.viewModelAvatar as PortViewModelUpdater;
            // Only the Port body, in first person, with its own view-model updater and model,
            // takes the custom grip.
            if (updater == null || port.replacementViewModel == null || port.viewState.GetViewState() != ViewState.FirstPerson) return true;
            var item = port.heldItem;
            // Unity's implicit bool treats destroyed objects as false. Items not held by this
            // player, pocketed items, items lacking properties and jetpacks keep the original
            // placement.
            if (!item || !item.parentObject || item.playerHeldBy != port.controller || item.isPocketed || !item.itemProperties || item is JetpackItem) return true;
            port.ApplyGrip(item, updater.GripOffset(item.itemProperties.twoHandedAnimation));
            return false;
        }
    }

    /// <summary>
    /// Copies the bend of a source thumb onto the model's thumb, spreading it over the intermediate
    /// and distal joints.
    /// </summary>
    internal sealed class ThumbMotion
    {
        private readonly Transform sourceRoot, sourceTip, middle, tip;
        private readonly Quaternion tipOffset, middleRest, tipRest;

        /// <summary>
        /// Stores the rest local rotations and an offset from a fixed per-side reference rotation
        /// to the model tip's current world rotation; that offset maps source tip rotations onto
        /// the model tip.
        /// </summary>
        internal ThumbMotion(Transform root, Transform end, Animator model, bool left)
        {
            sourceRoot = root;
            sourceTip = end;
            middle = model.GetBoneTransform(left ? HumanBodyBones.LeftThumbIntermediate : HumanBodyBones.RightThumbIntermediate);
            tip = model.GetBoneTransform(left ? HumanBodyBones.LeftThumbDistal : HumanBodyBones.RightThumbDistal);
            var referenceTip = left
                ? new Quaternion(-0.32532394f, 0.6001865f, 0.7231043f, 0.10517379f)
                : new Quaternion(0.3253256f, 0.6001833f, 0.7231062f, -0.10517466f);
            // If either model thumb bone is missing, nothing is captured and Update returns early.
            if (middle != null && tip != null)
            {
                middleRest = middle.localRotation;
                tipRest = tip.localRotation;
                tipOffset = Quaternion.Inverse(referenceTip) * tip.rotation;
            }
        }

        internal void Update()
        {
            if (sourceRoot == null || sourceTip == null || middle == null || tip == null) return;
            // Reset to rest, give the middle joint half of the remaining
            // rotation, then set the tip to its target.
            var target = sourceTip.rotation * tipOffset;
            middle.localRotation = middleRest;
            tip.localRotation = tipRest;
            // delta is the world rotation from the rest tip to the target. Half of it goes to the
            // middle joint, so a 40° delta turns the middle by 20°, and the tip is then set to the
            // target exactly.
            var delta = target * Quaternion.Inverse(tip.rotation);
            middle.rotation = Quaternion.Slerp(Quaternion.identity, delta, 0.5f) * middle.rotation;
            tip.rotation = target;
        }
    }
}
