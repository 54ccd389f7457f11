// Stand-in for the Unity engine's animation types (UnityEngine): an Animator with a human bone
// map, bool parameters from its controller and one looping motion that the controller names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// The bone map is filled only by AssetBundle.LoadFromFile for human animators; Update ignores
    /// it.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        /// <summary>In HumanBodyBones order; finger names are spelled with spaces ("Left Thumb Proximal").</summary>
        public static readonly string[] BoneName = Enum.GetNames(typeof(HumanBodyBones)).Take((int)HumanBodyBones.LastBone)
            .Select(n => n.Contains("Thumb") || n.Contains("Index") || n.Contains("Middle") || n.Contains("Ring") || n.Contains("Little")
                ? Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ") : n).ToArray();
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        /// <summary>The one looping motion: this bone swings about the axis by up to the degrees.</summary>
        public string motionBone;
        public Vector3 motionAxis;
        public float motionDegrees;
    }

    public class Animator : Behaviour
    {
        internal Transform[] human;
        RuntimeAnimatorController controller;
        Dictionary<string, bool> bools = new Dictionary<string, bool>();
        Transform moving;
        Quaternion rest;
        public AnimatorCullingMode cullingMode;

        public bool isHuman => human != null;
        public Transform GetBoneTransform(HumanBodyBones bone) => human?[(int)bone];
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; bools.Clear(); }
        }
        public AnimatorControllerParameter[] parameters => controller == null ? new AnimatorControllerParameter[0] : controller.parameters.ToArray();
        /// <summary>
        /// A parameter that is unknown or not a bool is silently ignored here, while Unity logs a
        /// warning that the parameter does not exist.
        /// </summary>
        public void SetBool(string parameter, bool value)
        {
            if (parameters.Any(p => p.name == parameter && p.type == AnimatorControllerParameterType.Bool)) bools[parameter] = value;
        }
        public bool GetBool(string parameter) => bools.TryGetValue(parameter, out bool value) && value;
        internal override void OnCloned() => bools = new Dictionary<string, bool>(bools);

        /// <summary>
        /// Unlike Unity, which evaluates the controller's states and clips, this stub only swings
        /// one named bone around the rotation it had when first found, by motionDegrees times the
        /// sine of three times Time.time, and it ignores cullingMode.
        /// </summary>
        void Update()
        {
            if (controller == null || controller.motionBone == null) return;
            if (moving == null) { moving = transform.FindDeep(controller.motionBone); if (moving == null) return; rest = moving.localRotation; }
            moving.localRotation = rest * Quaternion.AngleAxis(controller.motionDegrees * Mathf.Sin(Time.time * 3f), controller.motionAxis);
        }
    }
}
