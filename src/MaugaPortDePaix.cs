/*
 * Loads a humanoid prefab from an asset bundle next to the plugin and registers it as a suit model
 * with ModelReplacementAPI. Awake must finish before any PortBody is built, because each body
 * clones the static Prefab. Each PortBody clone gets an eye material, per-frame lighting tuning
 * and a name billboard raised above the model's highest vertex. GroundedAvatarUpdater lifts the
 * model each frame so the lowest foot vertex sits on the character controller's bottom. Harmony
 * patches attach MaugaMaskedVisual to masked enemies copying a player who wears this suit, or
 * wearing it by suit index, and keep those enemies out of the library's own handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Player;
using UnityEngine;

namespace MaugaPortDePaix
{
    /// <summary>
    /// The hard dependency makes BepInEx load the model replacement library first, so the API types
    /// used in Awake are available when this plugin starts.
    /// </summary>
    [BepInPlugin("aj.mauga.portdepaix", "Mauga Port de Paix", "1.0.18")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Scale of the prefab as loaded, captured before anything touches it; every clone is reset
        /// to this value in LoadAssetsAndReturnModel.
        /// </summary>
        internal static Vector3 OriginalScale;
        /// <summary>
        /// Single prefab asset shared by every PortBody; components and materials changed on it are
        /// carried into every later clone.
        /// </summary>
        internal static GameObject Prefab;
        AssetBundle bundle;

        void Awake()
        {
            // Info.Location is the path of the plugin assembly, so the bundle file must sit in the
            // same folder as the plugin DLL.
            bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "maugaportassets"));
            // An exception here ends Awake early, so neither the Harmony patches nor the suit
            // registration below take effect.
            if (!bundle) throw new Exception("Mauga Port asset bundle missing");
            Prefab = bundle.LoadAsset<GameObject>("Assets/MaugaPort/MaugaPortDePaix.prefab");
            if (!Prefab) throw new Exception("Mauga Port prefab missing");
            OriginalScale = Prefab.transform.localScale;

            Animator animator = Prefab.GetComponentInChildren<Animator>();
            // A humanoid avatar is required because Apply and the later bone lookups address bones
            // through HumanBodyBones.
            if (!animator || !animator.isHuman) throw new Exception("Mauga Port humanoid invalid");

            // The OffsetBuilder is added to the prefab asset itself, so every clone carries it;
            // rootScale set here is overwritten in LoadAssetsAndReturnModel before each clone is
            // made.
            OffsetBuilder offsets = animator.gameObject.AddComponent<OffsetBuilder>();
            offsets.rootScale = Vector3.one;
            offsets.rootPositionOffset = Vector3.zero;
            offsets.GenerateViewModel = true;

            // Each call touches a different bone, so their order does not matter; a name that does
            // not match HumanTrait.BoneName exactly is skipped without error.
            Apply(animator, "LeftLowerArm", new Quaternion(-0.7046245f,0.70844114f,0.033515144f,-0.022199526f), new Quaternion(-0.0105037745f,-0.09538018f,0.045421287f,0.9943487f));
            Apply(animator, "Head", new Quaternion(0.017403882f,1.1210217E-07f,5.577656E-08f,0.99984884f), new Quaternion(-0.0053172777f,2.3251351E-07f,5.1505566E-08f,0.9999861f));
            Apply(animator, "Left Thumb Proximal", new Quaternion(-0.21466082f,0.6048781f,0.749175f,0.16364832f), new Quaternion(0.104095966f,0.6751861f,0.25973865f,0.68251306f));
            Apply(animator, "Hips", new Quaternion(-0.7071069f,5.744918E-15f,-1.0986727E-14f,0.70710677f), new Quaternion(-0.79081154f,1.4592635E-07f,1.885441E-07f,0.6120598f));
            Apply(animator, "LeftUpperArm", new Quaternion(0.7289471f,-0.68451166f,0.0013474178f,0.00886638f), new Quaternion(-0.026259882f,0.07833261f,-0.011584526f,-0.99651414f));
            Apply(animator, "Right Middle Intermediate", new Quaternion(0.46973386f,0.43143642f,0.6687906f,-0.3820114f), new Quaternion(-0.10425274f,0.5968648f,0.07843716f,-0.7916644f));
            Apply(animator, "RightToes", new Quaternion(5.889287E-07f,0.674072f,0.73866564f,6.397197E-08f), new Quaternion(0.001572002f,0.024189109f,-0.028645046f,0.999296f));
            Apply(animator, "Right Thumb Proximal", new Quaternion(0.21466017f,0.60487825f,0.7491752f,-0.16364768f), new Quaternion(-0.05024603f,0.6675385f,0.25531194f,-0.6976277f));
            Apply(animator, "Left Index Proximal", new Quaternion(-0.48711988f,0.47100183f,0.6308608f,0.37800378f), new Quaternion(-0.013938686f,0.6819777f,0.19358613f,0.70515054f));
            Apply(animator, "UpperChest", new Quaternion(-0.13728917f,1.07006876E-07f,7.2030645E-08f,0.99053127f), new Quaternion(-0.10182974f,2.2341894E-07f,8.5647365E-08f,0.9948019f));
            Apply(animator, "Right Little Intermediate", new Quaternion(0.53814834f,0.47355324f,0.610485f,-0.336827f), new Quaternion(-0.16132891f,0.6320671f,0.1863722f,-0.7346634f));
            Apply(animator, "LeftShoulder", new Quaternion(-0.46142855f,0.5315864f,0.46571925f,0.5362888f), new Quaternion(0.05987964f,0.005299839f,-0.0009534326f,0.9981913f));
            Apply(animator, "RightUpperLeg", new Quaternion(0.9978794f,0.05348973f,0.0004051795f,0.037087627f), new Quaternion(-0.020566516f,0.032673806f,-0.041166347f,0.9984061f));
            Apply(animator, "Chest", new Quaternion(-0.09277f,1.1544902E-07f,5.5689824E-08f,0.9956877f), new Quaternion(-0.11028221f,2.3512912E-07f,6.446378E-08f,0.9939004f));
            Apply(animator, "RightLowerLeg", new Quaternion(0.9987851f,0.015411388f,-0.00027104645f,-0.046805833f), new Quaternion(0.028484266f,0.029245792f,-0.015293689f,0.99904937f));
            Apply(animator, "Right Middle Proximal", new Quaternion(0.4859401f,0.47129986f,0.62978125f,-0.38093945f), new Quaternion(0.04448355f,0.6578162f,0.17750603f,-0.73061043f));
            Apply(animator, "LeftLowerLeg", new Quaternion(0.9987852f,-0.015411392f,0.00027105297f,-0.046805844f), new Quaternion(0.032995537f,-0.02966162f,0.017516213f,0.9988618f));
            Apply(animator, "Spine", new Quaternion(0.0050373916f,1.0927937E-07f,9.043406E-09f,0.9999875f), new Quaternion(-0.090695515f,2.283612E-07f,9.354435E-09f,0.9958787f));
            Apply(animator, "LeftHand", new Quaternion(0.7641798f,-0.64218247f,-0.05502292f,0.024576299f), new Quaternion(0.1462848f,-0.68713367f,-0.0068933833f,-0.7116184f));
            Apply(animator, "RightUpperArm", new Quaternion(0.728947f,0.68451184f,-0.0013476958f,0.008866387f), new Quaternion(-0.003734426f,0.6880562f,0.00029217143f,-0.72564846f));
            Apply(animator, "Right Ring Proximal", new Quaternion(0.48196203f,0.468968f,0.6268595f,-0.39348376f), new Quaternion(0.022951754f,0.6427967f,0.22274269f,-0.7325793f));
            Apply(animator, "Left Ring Proximal", new Quaternion(-0.48196164f,0.4689686f,0.62685907f,0.39348432f), new Quaternion(0.037790608f,0.6583081f,0.2626676f,0.70442104f));
            Apply(animator, "RightLowerArm", new Quaternion(0.70462453f,0.70844114f,0.033515204f,0.022199588f), new Quaternion(0.036936495f,-0.1675329f,0.039932106f,-0.9843653f));
            Apply(animator, "Left Middle Intermediate", new Quaternion(-0.46973544f,0.43143392f,0.6687935f,0.38200715f), new Quaternion(0.13288003f,0.6527844f,0.060467158f,0.74334383f));
            Apply(animator, "RightFoot", new Quaternion(0.89587235f,4.2992934E-07f,7.5390126E-08f,0.44431153f), new Quaternion(-0.0015695206f,0.03569569f,0.011470113f,0.99929583f));
            Apply(animator, "Right Index Intermediate", new Quaternion(0.51879776f,0.46810317f,0.6291544f,-0.34043184f), new Quaternion(-0.09156327f,0.6723106f,0.050513975f,-0.7328465f));
            Apply(animator, "LeftFoot", new Quaternion(0.8958725f,-4.0969712E-07f,-6.58795E-08f,0.44431162f), new Quaternion(0.0029454872f,-0.037284967f,-0.010713695f,0.99924314f));
            Apply(animator, "Left Little Proximal", new Quaternion(-0.42731124f,0.43113172f,0.66927296f,0.4284914f), new Quaternion(0.049730502f,0.6636151f,0.25199392f,0.7025965f));
            Apply(animator, "RightShoulder", new Quaternion(-0.46142697f,-0.53158784f,-0.46571773f,0.53629017f), new Quaternion(0.061919242f,-0.0053016753f,0.0009424845f,0.9980669f));
            Apply(animator, "Left Index Intermediate", new Quaternion(-0.5187976f,0.46810392f,0.6291542f,0.34043142f), new Quaternion(0.16441715f,0.7087535f,0.0039437767f,0.68601793f));
            Apply(animator, "LeftToes", new Quaternion(-5.731474E-07f,0.6740723f,0.7386655f,-5.111725E-08f), new Quaternion(-0.0029435526f,-0.02593908f,0.028846247f,0.9992432f));
            Apply(animator, "Right Index Proximal", new Quaternion(0.48711902f,0.47100252f,0.63086075f,-0.37800395f), new Quaternion(0.066287056f,0.6718245f,0.1096749f,-0.72954106f));
            Apply(animator, "Left Middle Proximal", new Quaternion(-0.48594126f,0.471299f,0.6297812f,0.38093925f), new Quaternion(0.02288521f,0.6746723f,0.18444186f,0.71433556f));
            Apply(animator, "Right Ring Intermediate", new Quaternion(0.509517f,0.47900414f,0.62906045f,-0.33945718f), new Quaternion(-0.15616556f,0.63118553f,0.15121324f,-0.74454886f));
            Apply(animator, "Right Little Proximal", new Quaternion(0.4273102f,0.43113294f,0.66927266f,-0.4284917f), new Quaternion(0.03761272f,0.5724875f,0.29404625f,-0.7644481f));
            Apply(animator, "Left Ring Intermediate", new Quaternion(-0.5095167f,0.4790051f,0.6290594f,0.33945817f), new Quaternion(0.17432314f,0.6889039f,0.097261354f,0.6968238f));
            Apply(animator, "LeftUpperLeg", new Quaternion(0.99787945f,-0.05348973f,-0.0004051795f,0.037087627f), new Quaternion(-0.016086996f,-0.033524282f,0.04332151f,0.9983691f));
            Apply(animator, "RightHand", new Quaternion(0.76418f,0.64218235f,0.05502296f,0.024576146f), new Quaternion(0.13572784f,0.6610523f,-0.016803715f,-0.7377711f));
            Apply(animator, "Left Little Intermediate", new Quaternion(-0.53814787f,0.47355482f,0.6104829f,0.33682948f), new Quaternion(0.22019285f,0.6290908f,0.2238834f,0.7110817f));

            // PatchAll applies every HarmonyPatch class in this assembly, meaning the four
            // masked-enemy patches below and the held-item patch in Patches.cs.
            new HarmonyLib.Harmony("aj.mauga.portdepaix.masked").PatchAll(typeof(Plugin).Assembly);
            // Suits are matched by this display name; MaugaMaskedSuitPatch relies on its
            // normalized form to recognise the suit.
            ModelReplacementAPI.RegisterSuitModelReplacement("Mauga Port de Paix", typeof(PortBody));
            Logger.LogInfo("Mauga Port de Paix normal-sized suit registered.");
        }

        /// <summary>
        /// Adds a RotationOffset to one humanoid bone, with offset = referenceOffset *
        /// inverse(referenceRotation) * bone's current world rotation. If the bone's rotation
        /// equals referenceRotation, the middle terms cancel and the offset is exactly
        /// referenceOffset; otherwise the difference from the reference is carried into the offset.
        /// </summary>
        static void Apply(Animator anim, string human, Quaternion referenceRotation, Quaternion referenceOffset)
        {
            // HumanTrait.BoneName lists bones in HumanBodyBones enum order, which is what makes
            // the cast on the next lines valid; -1 means the name is unknown.
            int bone = Array.IndexOf(HumanTrait.BoneName, human);
            if (bone < 0) { return; }
            Transform target = anim.GetBoneTransform((HumanBodyBones)bone);
            // Optional humanoid bones such as fingers, toes or upper chest return null when the
            // avatar does not map them.
            if (!target) { return; }
            RotationOffset offset = target.gameObject.AddComponent<RotationOffset>();
            // Quaternion products apply right to left, so this order cannot be swapped without
            // changing the result.
            offset.offset = referenceOffset * Quaternion.Inverse(referenceRotation) * target.rotation;
        }
    }

    /// <summary>
    /// Replacement body for one player: builds the model from the shared prefab, measures where the
    /// name tag should float, and retunes lighting after every base LateUpdate.
    /// </summary>
    public class PortBody : BodyReplacementBase
    {
        /// <summary>
        /// One lighting helper per body, applied to all four model variants and disposed when the
        /// body is destroyed.
        /// </summary>
        readonly SurfaceLighting lighting = new SurfaceLighting();
        /// <summary>
        /// Static, so it is built once from the first eye slot found and then reused for every slot
        /// and every later body.
        /// </summary>
        static Material eyeMaterial;
        Transform nameHead;
        Transform billboard;
        Vector3 originalNamePosition;
        /// <summary>
        /// Vertical distance from the head bone to the billboard, at least 0.3.
        /// </summary>
        float nameClearance;
        /// <summary>
        /// Set only after PrepareName succeeds; it guards both the per-frame billboard move and the
        /// restore in OnDestroy.
        /// </summary>
        bool nameReady;
        /// <summary>
        /// Clone returned to the base class, kept only so AddModelScripts can destroy it
        /// afterwards.
        /// </summary>
        GameObject sourceCopy;

        /// <summary>
        /// The view model is the only variant passed true; this runs every LateUpdate after the
        /// base update.
        /// </summary>
        void TuneLighting()
        {
            lighting.Apply(replacementModel, false);
            lighting.Apply(replacementViewModel, true);
            lighting.Apply(replacementDeadBody, false);
            lighting.Apply(replacementModelShadow, false);
        }
        /// <summary>
        /// Places a held item at its parent object: HoldPlacement.Position combines the item's
        /// positionOffset with delta, and the rotation is the parent's rotation followed by the
        /// item's Euler rotationOffset.
        /// </summary>
        internal void ApplyGrip(GrabbableObject item, Vector3 delta)
        {
            Transform source = item.parentObject;
            Item prop = item.itemProperties;
            item.transform.SetPositionAndRotation(HoldPlacement.Position(source, prop.positionOffset, delta), source.rotation * Quaternion.Euler(prop.rotationOffset));
        }

        protected override ViewModelUpdater GetViewModelUpdater() => new PortViewModelUpdater();

        /// <summary>
        /// The base update runs first so lighting and the name position follow this frame's pose.
        /// </summary>
        public override void LateUpdate()
        {
            base.LateUpdate();
            TuneLighting();
            if (!nameReady || !nameHead || !billboard) { return; }
            // Set in world space every frame, so the tag follows the head at a fixed height
            // instead of the player's original local position.
            billboard.position = nameHead.position + Vector3.up * nameClearance;
        }
        protected override void OnDestroy()
        {
            // Puts the billboard back at the local position saved in PrepareName before the base
            // teardown runs.
            if (nameReady && billboard) { billboard.localPosition = originalNamePosition; }
            base.OnDestroy();
            lighting.Dispose();
        }

        /// <summary>
        /// Finds the highest world-space point of the posed model and stores how far above the head
        /// bone the billboard must sit. Example: head at y 1.7 and top vertex at 1.9 gives 0.2 +
        /// 0.2 = 0.4; a top level with the head gives 0.2, raised to the 0.3 minimum.
        /// </summary>
        void PrepareName()
        {
            if (!replacementModel || !controller.usernameBillboard) { return; }
            Animator animator = replacementModel.GetComponentInChildren<Animator>();
            nameHead = animator.GetBoneTransform(HumanBodyBones.Head);
            if (!nameHead) { return; }
            billboard = controller.usernameBillboard;
            originalNamePosition = billboard.localPosition;
            float top = nameHead.position.y;
            // One scratch mesh is reused for every renderer because BakeMesh overwrites its
            // contents each time.
            Mesh scratch = new Mesh();
            foreach (SkinnedMeshRenderer renderer in replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // BakeMesh captures the current skinned pose in the renderer's local space;
                // TransformPoint below converts each vertex to world space.
                renderer.BakeMesh(scratch);
                foreach (Vector3 vertex in scratch.vertices)
                {
                    top = Mathf.Max(top, renderer.transform.TransformPoint(vertex).y);
                }
            }
            // The scratch mesh is a runtime object, so it is destroyed here once measuring is
            // done.
            UnityEngine.Object.Destroy(scratch);
            nameClearance = Mathf.Max(0.3f, top - nameHead.position.y + 0.2f);
            nameReady = true;
        }

        protected override AvatarUpdater GetAvatarUpdater() => new GroundedAvatarUpdater();
        /// <summary>
        /// PrepareName needs the models built by the base call, so it must come after it; the clone
        /// is no longer needed then, and clearing the field keeps a second call from destroying it
        /// again.
        /// </summary>
        protected override void AddModelScripts()
        {
            base.AddModelScripts();
            PrepareName();
            if (!sourceCopy) { return; }
            UnityEngine.Object.Destroy(sourceCopy);
            sourceCopy = null;
        }

        /// <summary>
        /// Prepares the shared prefab, then returns a fresh clone of it. The root scale and eye
        /// materials are written onto the prefab asset itself, so the clone and every later clone
        /// carry them.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            Animator shared = Plugin.Prefab.GetComponentInChildren<Animator>();
            shared.GetComponent<OffsetBuilder>().rootScale = Vector3.one * 1.1169372f;
            foreach (SkinnedMeshRenderer renderer in Plugin.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Case-insensitive substring match, so any renderer whose name contains the word
                // is treated as an eye mesh.
                if (renderer.name.IndexOf("Eyes", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                Material[] materials = renderer.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    // The texture comes from whichever eye slot is reached first; later slots
                    // reuse the material without reading their own textures.
                    if (!eyeMaterial)
                    {
                        Texture eye = materials[slot].mainTexture;
                        Shader shader = Shader.Find("HDRP/Lit");
                        // Falls back to the player model's own shader when the HDRP Lit shader
                        // cannot be found by name.
                        if (!shader) { shader = controller.thisPlayerModel.sharedMaterial.shader; }
                        eyeMaterial = new Material(shader) { name = "Mauga Port Eyes" };
                        eyeMaterial.SetTexture("_BaseColorMap", eye);
                        eyeMaterial.SetColor("_BaseColor", Color.white);
                        eyeMaterial.SetFloat("_Metallic", 0f);
                        eyeMaterial.SetFloat("_Smoothness", 0.35f);
                        eyeMaterial.SetFloat("_AORemapMin", 1f);
                        eyeMaterial.SetFloat("_AORemapMax", 1f);
                        eyeMaterial.SetFloat("_NormalScale", 0f);
                        eyeMaterial.SetFloat("_EnableSpecularOcclusion", 0f);
                        eyeMaterial.SetFloat("_SupportDecals", 0f);
                        eyeMaterial.SetFloat("_ReceivesSSR", 0f);
                        eyeMaterial.SetFloat("_UseEmissiveIntensity", 0f);
                        eyeMaterial.SetTexture("_EmissiveColorMap", eye);
                        // A dim emissive colour over the eye texture keeps the eyes faintly
                        // visible in darkness without glowing brightly.
                        eyeMaterial.SetColor("_EmissiveColor", new Color(0.035f, 0.035f, 0.035f, 1f));
                        eyeMaterial.SetFloat("_EmissiveExposureWeight", 1f);
                        // HDRP needs its keywords and passes rebuilt after properties are set in
                        // code, or some of these settings may not take effect.
                        UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(eyeMaterial);
                    }
                    materials[slot] = eyeMaterial;
                }
                // Unity returns a copy of the sharedMaterials array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
            sourceCopy = UnityEngine.Object.Instantiate(Plugin.Prefab);
            // Resets the clone to the prefab's original scale; any enlargement goes through the
            // OffsetBuilder rootScale set above.
            sourceCopy.transform.localScale = Plugin.OriginalScale;
            return sourceCopy;
        }
    }

    /// <summary>
    /// Avatar updater that, after the base pose, runs forearm and thumb helpers and then raises the
    /// model so its lowest foot vertex meets the ground.
    /// </summary>
    public class GroundedAvatarUpdater : AvatarUpdater
    {
        /// <summary>
        /// Per-renderer cache holding only foot vertices, their weights, and the indices of the
        /// bones those vertices use.
        /// </summary>
        sealed class FootMesh
        {
            internal Transform[] Bones;
            internal Matrix4x4[] Bind;
            internal Matrix4x4[] Pose;
            internal Vector3[] Vertices;
            internal BoneWeight[] Weights;
            /// <summary>
            /// Bone indices referenced by the kept vertices; only these Pose entries are recomputed
            /// each frame.
            /// </summary>
            internal int[] Used;
        }
        readonly List<FootMesh> feet = new List<FootMesh>();
        ForearmDeformation leftRoll;
        ForearmDeformation rightRoll;
        ThumbMotion leftThumb;
        ThumbMotion rightThumb;
        /// <summary>
        /// Set at the start of InitializeFeet so the scan runs once even when no foot vertices are
        /// found.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Limits the placement diagnostic to a single log line.
        /// </summary>
        bool reported;
        CharacterController capsule;
        float lastLift;

        /// <summary>
        /// Helpers are rebuilt each time a model is assigned; the thumb helpers pair bones from the
        /// player rig, looked up by name, with the replacement animator.
        /// </summary>
        public override void AssignModelReplacement(GameObject source, GameObject model)
        {
            base.AssignModelReplacement(source, model);
            if (!model) { return; }
            leftRoll = new ForearmDeformation(replacementAnimator, true);
            rightRoll = new ForearmDeformation(replacementAnimator, false);
            leftThumb = new ThumbMotion(GetPlayerTransformFromBoneName("finger1.L"), GetPlayerTransformFromBoneName("finger1.L.001"), replacementAnimator, true);
            rightThumb = new ThumbMotion(GetPlayerTransformFromBoneName("finger1.R"), GetPlayerTransformFromBoneName("finger1.R.001"), replacementAnimator, false);
        }

        /// <summary>
        /// Exact, lowercase name comparison, so only these four bone names count as feet.
        /// </summary>
        static bool IsFoot(Transform bone)
        {
            if (!bone) { return false; }
            string name = bone.name.ToLowerInvariant();
            return name == "leg left foot" || name == "leg right foot" || name == "leg left toes" || name == "leg right toes";
        }
        /// <summary>
        /// Sums the weights of a vertex's influences that sit on foot bones. Example: 0.6 on a foot
        /// bone and 0.4 on a shin bone gives 0.6.
        /// </summary>
        static float FootWeight(BoneWeight w, Transform[] b)
        {
            float f = 0f;
            if (w.weight0 > 0f && IsFoot(b[w.boneIndex0])) f += w.weight0;
            if (w.weight1 > 0f && IsFoot(b[w.boneIndex1])) f += w.weight1;
            if (w.weight2 > 0f && IsFoot(b[w.boneIndex2])) f += w.weight2;
            if (w.weight3 > 0f && IsFoot(b[w.boneIndex3])) f += w.weight3;
            return f;
        }
        /// <summary>
        /// Scans each skinned mesh once and keeps only vertices mostly bound to foot bones, so the
        /// per-frame sole search works on a small set.
        /// </summary>
        void InitializeFeet()
        {
            initialized = true;
            capsule = player.GetComponent<CharacterController>();
            foreach (SkinnedMeshRenderer renderer in replacement.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                Mesh mesh = renderer.sharedMesh;
                // CPU-side vertex and weight arrays can only be read from readable meshes.
                if (!mesh || !mesh.isReadable) { continue; }
                Transform[] bones = renderer.bones;
                BoneWeight[] weights = mesh.boneWeights;
                Vector3[] vertices = mesh.vertices;
                // Vertices and weights are matched by index, so meshes whose arrays differ in
                // length are skipped.
                if (weights.Length != vertices.Length) { continue; }
                List<Vector3> v = new List<Vector3>();
                List<BoneWeight> w = new List<BoneWeight>();
                HashSet<int> used = new HashSet<int>();
                for (int index = 0; index < vertices.Length; index++)
                {
                    BoneWeight vw = weights[index];
                    // A vertex needs at least half of its weight on foot bones; 0.6 from the
                    // example above passes, 0.4 does not.
                    if (FootWeight(vw, bones) < 0.5f) { continue; }
                    v.Add(vertices[index]);
                    w.Add(vw);
                    if (vw.weight0 > 0f) used.Add(vw.boneIndex0);
                    if (vw.weight1 > 0f) used.Add(vw.boneIndex1);
                    if (vw.weight2 > 0f) used.Add(vw.boneIndex2);
                    if (vw.weight3 > 0f) used.Add(vw.boneIndex3);
                }
                if (v.Count == 0) { continue; }
                int[] usedArray = new int[used.Count];
                used.CopyTo(usedArray);
                // Pose is sized to all bones so bone indices map directly, but only the Used
                // entries are filled.
                feet.Add(new FootMesh { Bones = bones, Bind = mesh.bindposes, Pose = new Matrix4x4[bones.Length], Vertices = v.ToArray(), Weights = w.ToArray(), Used = usedArray });
            }
        }
        protected override void UpdateModel()
        {
            base.UpdateModel();
            if (!replacement) { return; }
            leftRoll?.Update();
            rightRoll?.Update();
            leftThumb?.Update();
            rightThumb?.Update();
            // Deferred to the first update so the player's controller and the replacement model
            // already exist.
            if (!initialized) { InitializeFeet(); }
            if (!capsule || feet.Count == 0) { return; }
            float soleY = float.PositiveInfinity;
            foreach (FootMesh mesh in feet)
            {
                foreach (int index in mesh.Used)
                {
                    // Linear blend skinning: a bone's current world matrix times its bind pose
                    // maps a mesh vertex into world space for that bone.
                    mesh.Pose[index] = mesh.Bones[index].localToWorldMatrix * mesh.Bind[index];
                }
                for (int index = 0; index < mesh.Vertices.Length; index++)
                {
                    BoneWeight w = mesh.Weights[index];
                    Vector3 v = mesh.Vertices[index];
                    float y = 0f;
                    // Only the world y of each weighted bone transform is blended, since the
                    // lowest point is all that is needed.
                    if (w.weight0 > 0f) y += mesh.Pose[w.boneIndex0].MultiplyPoint3x4(v).y * w.weight0;
                    if (w.weight1 > 0f) y += mesh.Pose[w.boneIndex1].MultiplyPoint3x4(v).y * w.weight1;
                    if (w.weight2 > 0f) y += mesh.Pose[w.boneIndex2].MultiplyPoint3x4(v).y * w.weight2;
                    if (w.weight3 > 0f) y += mesh.Pose[w.boneIndex3].MultiplyPoint3x4(v).y * w.weight3;
                    soleY = Mathf.Min(soleY, y);
                }
            }
            // The target is two millimetres above the controller's bottom.
            float targetY = GripGeometry.CapsuleBottom(capsule) + 0.002f;
            // The lift only raises the model and never lowers it, and is capped at 0.5. Example:
            // sole at 0.95 and target 1.002 give 0.052; a sole already above the target gives 0.
            lastLift = Mathf.Clamp(targetY - soleY, 0f, 0.5f);
            if (!reported)
            {
                Debug.LogWarning("Mauga sole placement: meshes=" + feet.Count + ", soleY=" + soleY + ", controllerBottom=" + targetY + ", lift=" + lastLift);
                reported = true;
            }
            // Applied after the base update has positioned the model for this frame.
            replacement.transform.position += Vector3.up * lastLift;
        }
    }

    /// <summary>
    /// Prefix that skips the original DisableAnimatorWhenNotVisible for enemies with a bound visual
    /// and calls KeepSourceAnimating instead; returning true lets the original run for everything
    /// else.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyAI), "DisableAnimatorWhenNotVisible")]
    internal static class MaugaMaskedAnimationVisibility
    {
        [HarmonyLib.HarmonyPrefix]
        static bool Before(EnemyAI __instance)
        {
            MaugaMaskedVisual state = __instance.GetComponent<MaugaMaskedVisual>();
            if (!state || !state.HasBoundModel) { return true; }
            state.KeepSourceAnimating();
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class MaugaMaskedRegistryGuard
    {
        /// <summary>
        /// The patched library method lives on an internal type, so it is resolved by name through
        /// reflection from the library's assembly.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(
            typeof(MaskedReplacementBase).Assembly.GetType("ModelReplacement.Patches.MaskedPlayerEnemyPatch"), "ManageRegistryBodyReplacements");
        [HarmonyLib.HarmonyPrefix]
        static bool Before(ref EnemyAI __0) => !__0 || !__0.GetComponent<MaugaMaskedVisual>();
    }

    [HarmonyLib.HarmonyPatch(typeof(MaskedReplacementBase), "SetReplacement")]
    internal static class MaugaMaskedPlayerSourcePatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void After(MaskedReplacementBase __instance, PlayerControllerB __0)
        {
            // Acts only when the copied player currently wears PortBody; any other suit leaves the
            // enemy untouched.
            if (!__0 || !ModelReplacementAPI.GetPlayerModelReplacement(__0, out BodyReplacementBase replacement) || !(replacement is PortBody)) { return; }
            MaskedPlayerEnemy masked = __instance.GetComponent<MaskedPlayerEnemy>();
            if (!masked) { return; }
            MaugaMaskedVisual state = masked.GetComponent<MaugaMaskedVisual>();
            // Reuses an existing component, so repeated calls re-run Initialize rather than
            // stacking components.
            if (!state) { state = masked.gameObject.AddComponent<MaugaMaskedVisual>(); }
            state.Initialize(masked);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(MaskedPlayerEnemy), "SetSuit")]
    internal static class MaugaMaskedSuitPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void After(MaskedPlayerEnemy __instance, int __0)
        {
            // Suit names come from StartOfRound's unlockables, so nothing can be checked before it
            // exists.
            if (!StartOfRound.Instance) { return; }
            System.Collections.Generic.List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            // Out-of-range suit indices are ignored without changing any existing visual.
            if (__0 < 0 || __0 >= unlockables.Count) { return; }
            // Lowercases the suit name and strips everything except letters and digits; the
            // display name registered in Awake normalizes to the searched string.
            bool maugaSuit = System.Text.RegularExpressions.Regex.Replace(unlockables[__0].unlockableName.ToLowerInvariant(), "[^a-z0-9]", "").Contains("maugaportdepaix");
            MaugaMaskedVisual state = __instance.GetComponent<MaugaMaskedVisual>();
            if (maugaSuit)
            {
                if (!state) { state = __instance.gameObject.AddComponent<MaugaMaskedVisual>(); }
                state.Initialize(__instance);
                return;
            }
            // Switching a masked enemy to any other suit removes the visual.
            if (state) { UnityEngine.Object.Destroy(state); }
        }
    }
}
