// Stand-in for the model-replacement API plugin (meow.ModelReplacementAPI): a small working
// replacement. Suits registered by name give a player who switches to them that body replacement;
// the model is posed from the player's rig by the bone map and each bone's RotationOffset, a view
// model follows the first-person arm rig, and masked enemies copying such a player wear a copy.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Patches;
using ModelReplacement.Scripts.Enemies;
using ModelReplacement.Scripts.Player;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.0")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        void Awake()
        {
            suits.Clear();
            var harmony = new Harmony("meow.ModelReplacementAPI");
            harmony.Patch(AccessTools.Method(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitForPlayer)),
                postfix: new HarmonyMethod(typeof(ModelReplacementAPI), nameof(SuitSwitched)));
            harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.SetSuit)),
                postfix: new HarmonyMethod(typeof(MaskedPlayerEnemyPatch), nameof(MaskedPlayerEnemyPatch.SuitSet)));
            Logger.LogInfo("Plugin meow.ModelReplacementAPI is loaded!");
        }

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType) => suits[suitNameToReplace] = bodyReplacementType;
        public static bool IsRegistered(string suitName) => suits.ContainsKey(suitName);

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = player.GetComponent<BodyReplacementBase>();
            return modelReplacement != null;
        }

        /// <summary>The suit's registered body replacement replaces any other; an unregistered suit removes it.</summary>
        static void SuitSwitched(PlayerControllerB player, int suitID)
        {
            suits.TryGetValue(StartOfRound.Instance.unlockablesList.unlockables[suitID].unlockableName, out Type type);
            GetPlayerModelReplacement(player, out BodyReplacementBase current);
            if (current != null && current.GetType() == type) return;
            if (current != null) Destroy(current);
            if (type != null) player.gameObject.AddComponent(type);
        }
    }

    /// <summary>Runs after the game's own item placement, so the replacement's placement stands.</summary>
    [DefaultExecutionOrder(100)]
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel, replacementViewModel, replacementDeadBody, replacementModelShadow;
        public ViewModelUpdater viewModelAvatar;
        public ViewStateManager viewState;
        AvatarUpdater avatar;

        public GrabbableObject heldItem => controller.currentlyHeldObjectServer;
        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }
        protected virtual AvatarUpdater GetAvatarUpdater() => new AvatarUpdater();
        protected virtual ViewModelUpdater GetViewModelUpdater() => new ViewModelUpdater();

        void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            viewState = new ViewStateManager(controller);
            GameObject model = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(model);
            OffsetBuilder offsets = replacementModel.GetComponentInChildren<OffsetBuilder>();
            replacementModel.transform.localScale = offsets.rootScale;
            avatar = GetAvatarUpdater();
            avatar.AssignModelReplacement(controller.gameObject, replacementModel);
            if (offsets.GenerateViewModel)
            {
                replacementViewModel = Instantiate(model);
                viewModelAvatar = GetViewModelUpdater();
                viewModelAvatar.AssignViewModelReplacement(controller.gameObject, replacementViewModel);
            }
            AddModelScripts();
            controller.thisPlayerModel.enabled = false;
        }

        public virtual void LateUpdate()
        {
            avatar.Update();
            bool firstPerson = viewState.GetViewState() == ViewState.FirstPerson;
            controller.thisPlayerModelArms.enabled = !firstPerson || replacementViewModel == null;
            if (replacementViewModel != null)
            {
                replacementViewModel.SetActive(firstPerson);
                if (firstPerson) viewModelAvatar.Update();
            }
            if (heldItem != null) UpdateItemTransform();
        }

        /// <summary>The API's own placement: the held item at the right hand of the model the viewer sees.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateItemTransform()
        {
            GrabbableObject item = heldItem;
            if (item.isPocketed || item.itemProperties == null) return;
            GameObject seen = replacementViewModel != null && replacementViewModel.activeSelf ? replacementViewModel : replacementModel;
            Transform hand = seen.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
            item.transform.SetPositionAndRotation(hand.position + hand.rotation * item.itemProperties.positionOffset,
                hand.rotation * Quaternion.Euler(item.itemProperties.rotationOffset));
        }

        protected virtual void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementViewModel);
            if (controller == null) return;
            controller.thisPlayerModel.enabled = true;
            controller.thisPlayerModelArms.enabled = true;
        }
    }
}

namespace ModelReplacement.Scripts.Player
{
    public enum ViewState { None, FirstPerson, ThirdPerson }
}

namespace ModelReplacement.Monobehaviors
{
    public class ViewStateManager
    {
        readonly PlayerControllerB player;
        public ViewStateManager(PlayerControllerB player) => this.player = player;
        /// <summary>First person for the round's local player, third person for the others.</summary>
        public ViewState GetViewState() => StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == player ? ViewState.FirstPerson : ViewState.ThirdPerson;
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class OffsetBuilder : MonoBehaviour
    {
        public Vector3 rootScale = Vector3.one, rootPositionOffset;
        public bool GenerateViewModel;
        public GameObject itemHolder;
    }

    public class RotationOffset : MonoBehaviour
    {
        public Quaternion offset = Quaternion.identity;
    }

    public class AvatarUpdater
    {
        /// <summary>The game rig's bones and the human bones they drive.</summary>
        protected internal static readonly Dictionary<string, HumanBodyBones> modelToAvatarBone = new Dictionary<string, HumanBodyBones>
        {
            ["spine"] = HumanBodyBones.Hips, ["spine.001"] = HumanBodyBones.Spine, ["spine.002"] = HumanBodyBones.Chest,
            ["spine.003"] = HumanBodyBones.UpperChest, ["spine.004"] = HumanBodyBones.Head,
            ["shoulder.L"] = HumanBodyBones.LeftShoulder, ["arm.L_upper"] = HumanBodyBones.LeftUpperArm, ["arm.L_lower"] = HumanBodyBones.LeftLowerArm,
            ["hand.L"] = HumanBodyBones.LeftHand, ["finger1.L"] = HumanBodyBones.LeftThumbProximal, ["finger2.L"] = HumanBodyBones.LeftIndexProximal,
            ["finger5.L"] = HumanBodyBones.LeftLittleProximal, ["thigh.L"] = HumanBodyBones.LeftUpperLeg, ["shin.L"] = HumanBodyBones.LeftLowerLeg,
            ["foot.L"] = HumanBodyBones.LeftFoot, ["toe.L"] = HumanBodyBones.LeftToes,
            ["shoulder.R"] = HumanBodyBones.RightShoulder, ["arm.R_upper"] = HumanBodyBones.RightUpperArm, ["arm.R_lower"] = HumanBodyBones.RightLowerArm,
            ["hand.R"] = HumanBodyBones.RightHand, ["finger1.R"] = HumanBodyBones.RightThumbProximal, ["finger2.R"] = HumanBodyBones.RightIndexProximal,
            ["finger5.R"] = HumanBodyBones.RightLittleProximal, ["thigh.R"] = HumanBodyBones.RightUpperLeg, ["shin.R"] = HumanBodyBones.RightLowerLeg,
            ["foot.R"] = HumanBodyBones.RightFoot, ["toe.R"] = HumanBodyBones.RightToes,
        };
        protected GameObject player, replacement;
        protected Animator replacementAnimator;
        protected Vector3 rootScale = Vector3.one, rootPositionOffset;

        public virtual void AssignModelReplacement(GameObject player, GameObject model)
        {
            this.player = player;
            replacement = model;
            if (model == null) return;
            replacementAnimator = model.GetComponentInChildren<Animator>();
            OffsetBuilder offsets = replacementAnimator.GetComponent<OffsetBuilder>();
            if (offsets == null) return;
            rootScale = offsets.rootScale;
            rootPositionOffset = offsets.rootPositionOffset;
        }

        /// <summary>The player's (or enemy's) body rig bone of that name.</summary>
        public Transform GetPlayerTransformFromBoneName(string boneName) => player.transform.FindDeep(boneName);
        public Transform GetAvatarTransformFromBoneName(string boneName) =>
            modelToAvatarBone.TryGetValue(boneName, out HumanBodyBones bone) ? replacementAnimator.GetBoneTransform(bone) : null;

        public void Update() => UpdateModel();

        protected virtual void UpdateModel()
        {
            if (replacement == null) return;
            replacement.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            replacement.transform.localScale = rootScale;
            Pose(replacementAnimator, GetPlayerTransformFromBoneName, rootPositionOffset);
        }

        /// <summary>Each mapped model bone takes its rig bone's rotation times its RotationOffset;
        /// the hips also take the rig hips' position, moved by the root offset.</summary>
        internal static void Pose(Animator model, Func<string, Transform> rig, Vector3 rootPositionOffset)
        {
            foreach (KeyValuePair<string, HumanBodyBones> pair in modelToAvatarBone)
            {
                Transform source = rig(pair.Key), target = model.GetBoneTransform(pair.Value);
                if (source == null || target == null) continue;
                RotationOffset offset = target.GetComponent<RotationOffset>();
                target.rotation = source.rotation * (offset != null ? offset.offset : Quaternion.identity);
                if (pair.Value == HumanBodyBones.Hips) target.position = source.position + source.TransformVector(rootPositionOffset);
            }
        }
    }

    public class ViewModelUpdater
    {
        protected GameObject player, replacementViewModel;
        Animator viewAnimator;
        Transform armsRig;
        Vector3 rootScale = Vector3.one;

        public Transform HandTransformLeft => GetArmTransformFromBoneName("hand.L");
        public Transform HandTransformRight => GetArmTransformFromBoneName("hand.R");
        public Transform CustomHandTransformLeft => viewAnimator?.GetBoneTransform(HumanBodyBones.LeftHand);
        public Transform CustomHandTransformRight => viewAnimator?.GetBoneTransform(HumanBodyBones.RightHand);

        public virtual void AssignViewModelReplacement(GameObject player, GameObject model)
        {
            this.player = player;
            replacementViewModel = model;
            armsRig = player.GetComponent<PlayerControllerB>().thisPlayerModelArms.transform.parent;
            if (model == null) return;
            viewAnimator = model.GetComponentInChildren<Animator>();
            rootScale = viewAnimator.GetComponent<OffsetBuilder>()?.rootScale ?? Vector3.one;
        }

        /// <summary>The first-person arm rig's bone of that name.</summary>
        public Transform GetArmTransformFromBoneName(string boneName) => armsRig.FindDeep(boneName);
        public Transform GetViewModelTransformFromBoneName(string boneName) =>
            AvatarUpdater.modelToAvatarBone.TryGetValue(boneName, out HumanBodyBones bone) ? viewAnimator.GetBoneTransform(bone) : null;

        public void Update() => UpdateViewModel();

        protected virtual void UpdateViewModel()
        {
            if (replacementViewModel == null) return;
            replacementViewModel.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            replacementViewModel.transform.localScale = rootScale;
            AvatarUpdater.Pose(viewAnimator, GetArmTransformFromBoneName, Vector3.zero);
        }
    }
}

namespace ModelReplacement.Scripts.Enemies
{
    /// <summary>Poses a masked enemy's model from the enemy's rig, as AvatarUpdater does for a player.</summary>
    public class MaskedAvatarUpdater : AvatarUpdater { }
}

namespace ModelReplacement.Scripts
{
    public class MaterialHelper
    {
        /// <summary>A copy of the game's material carrying the model material's texture.</summary>
        public Material GetReplacementMaterial(Material gameMaterial, Material modelMaterial)
        {
            if (gameMaterial == null || modelMaterial == null) return null;
            var material = new Material(gameMaterial) { name = modelMaterial.name + " (Instance)" };
            material.SetTexture("_BaseColorMap", modelMaterial.mainTexture);
            material.mainTexture = modelMaterial.mainTexture;
            return material;
        }
    }
}

namespace ModelReplacement.Monobehaviors.Enemies
{
    /// <summary>A masked enemy dressed as the player it copies: a copy of that player's model,
    /// posed from the enemy's rig, with the enemy's own renderers off.</summary>
    public class MaskedReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        MaskedAvatarUpdater avatar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReplacement(PlayerControllerB player)
        {
            ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
            Destroy(replacementModel);
            replacementModel = Instantiate(body.replacementModel);
            avatar = new MaskedAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            Show(false);
        }

        void LateUpdate() => avatar?.Update();

        void OnDestroy()
        {
            Destroy(replacementModel);
            Show(true);
        }

        void Show(bool own)
        {
            var enemy = GetComponent<MaskedPlayerEnemy>();
            foreach (SkinnedMeshRenderer lod in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }) lod.enabled = own;
        }
    }
}

namespace ModelReplacement.Patches
{
    public static class MaskedPlayerEnemyPatch
    {
        /// <summary>The API's hook on the game's SetSuit: the enemy follows the player it copies.</summary>
        internal static void SuitSet(MaskedPlayerEnemy __instance) => ManageRegistryBodyReplacements(__instance, __instance.mimickingPlayer);

        /// <summary>Dresses the enemy as the copied player's body replacement, or undresses it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ManageRegistryBodyReplacements(EnemyAI enemy, PlayerControllerB player)
        {
            var current = enemy.GetComponent<MaskedReplacementBase>();
            if (player == null || !ModelReplacementAPI.GetPlayerModelReplacement(player, out _))
            {
                if (current != null) UnityEngine.Object.Destroy(current);
                return;
            }
            if (current == null) current = enemy.gameObject.AddComponent<MaskedReplacementBase>();
            current.SetReplacement(player);
        }
    }
}
