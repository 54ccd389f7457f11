/*
 * Loads the model prefab from an asset bundle beside the plugin DLL, records its scale, and
 * prepares its humanoid rig before registering PortBody as a suit replacement. An OffsetBuilder
 * goes on the Animator's object and a RotationOffset goes on each listed humanoid bone, all on the
 * prefab itself, which PortBody later reads through the static fields. A missing bundle, prefab or
 * humanoid Animator throws inside Awake, so registration is never reached.
 */
using BepInEx;
using ModelReplacement;
using System.IO;
using UnityEngine;
namespace MaugaPortDePaix;

/// <summary>
/// BepInDependency makes BepInEx load ModelReplacementAPI before this plugin.
/// </summary>
[BepInPlugin("jalrinia.mauga.portdepaix", "Mauga Port de Paix", "1.0.3")]
[BepInDependency("meow.ModelReplacementAPI")]
public class Plugin:BaseUnityPlugin
{
 /// <summary>
 /// Prefab and OriginalScale are static so PortBody can read them; OriginalScale is taken before
 /// anything on the prefab is changed.
 /// </summary>
 internal static Vector3 OriginalScale;internal static GameObject Prefab;AssetBundle bundle;
 void Awake(){
  // Info.Location is the plugin DLL's path, so the bundle file must sit in the same folder.
  bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"maugaportassets"));
  // LoadFromFile gives null when the file cannot be loaded; this is checked before any asset is
  // read.
  if(!bundle)throw new System.Exception("Mauga Port asset bundle missing");
  Prefab=bundle.LoadAsset<GameObject>("Assets/MaugaPort/MaugaPortDePaix.prefab");
  if(!Prefab)throw new System.Exception("Mauga Port prefab missing");
  OriginalScale=Prefab.transform.localScale;
  // Searches the prefab and its children, so the Animator may sit below the root; the
  // OffsetBuilder and bone offsets go on that object's hierarchy.
  Animator anim=Prefab.GetComponentInChildren<Animator>();
  // GetBoneTransform with HumanBodyBones only resolves bones on a humanoid avatar, which Apply
  // depends on.
  if(!anim||!anim.isHuman)throw new System.Exception("Mauga Port humanoid invalid");
  // Neutral root scale and offset here; PortBody overwrites rootScale on this same component when
  // it builds a model.
  AvatarBodyUpdater.OffsetBuilder build=anim.gameObject.AddComponent<AvatarBodyUpdater.OffsetBuilder>();build.rootScale=Vector3.one;build.rootPositionOffset=Vector3.zero;build.GenerateViewModel=false;
  // Each call pairs a HumanTrait bone name with a reference rotation and a reference offset; each
  // call touches one bone and changes no rotation, so their order does not matter.
  Apply(anim,"LeftLowerArm",new Quaternion(-0.7046245f,0.70844114f,0.033515144f,-0.022199526f),new Quaternion(-0.0105037745f,-0.09538018f,0.045421287f,0.9943487f));
  Apply(anim,"Head",new Quaternion(0.017403882f,1.1210217E-7f,5.577656E-8f,0.99984884f),new Quaternion(-0.0053172777f,2.3251351E-7f,5.1505566E-8f,0.9999861f));
  // Finger names keep HumanTrait's spaced spelling while body bones do not; any other spelling is
  // skipped by Apply without a message.
  Apply(anim,"Left Thumb Proximal",new Quaternion(-0.21466082f,0.6048781f,0.749175f,0.16364832f),new Quaternion(0.104095966f,0.6751861f,0.25973865f,0.68251306f));
  Apply(anim,"Hips",new Quaternion(-0.7071069f,5.744918E-15f,-1.0986727E-14f,0.70710677f),new Quaternion(-0.79081154f,1.4592635E-7f,1.885441E-7f,0.6120598f));
  Apply(anim,"LeftUpperArm",new Quaternion(0.7289471f,-0.68451166f,0.0013474178f,0.00886638f),new Quaternion(-0.026259882f,0.07833261f,-0.011584526f,-0.99651414f));
  Apply(anim,"Right Middle Intermediate",new Quaternion(0.46973386f,0.43143642f,0.6687906f,-0.3820114f),new Quaternion(-0.10425274f,0.5968648f,0.07843716f,-0.7916644f));
  // Toe and UpperChest bones are optional in a humanoid mapping; when they are unmapped, Apply
  // finds no transform and adds nothing.
  Apply(anim,"RightToes",new Quaternion(5.889287E-7f,0.674072f,0.73866564f,6.397197E-8f),new Quaternion(0.001572002f,0.024189109f,-0.028645046f,0.999296f));
  Apply(anim,"Right Thumb Proximal",new Quaternion(0.21466017f,0.60487825f,0.7491752f,-0.16364768f),new Quaternion(-0.05024603f,0.6675385f,0.25531194f,-0.6976277f));
  Apply(anim,"Left Index Proximal",new Quaternion(-0.48711988f,0.47100183f,0.6308608f,0.37800378f),new Quaternion(-0.013938686f,0.6819777f,0.19358613f,0.70515054f));
  Apply(anim,"UpperChest",new Quaternion(-0.13728917f,1.07006876E-7f,7.2030645E-8f,0.99053127f),new Quaternion(-0.10182974f,2.2341894E-7f,8.5647365E-8f,0.9948019f));
  Apply(anim,"Right Little Intermediate",new Quaternion(0.53814834f,0.47355324f,0.610485f,-0.336827f),new Quaternion(-0.16132891f,0.6320671f,0.1863722f,-0.7346634f));
  Apply(anim,"LeftShoulder",new Quaternion(-0.46142855f,0.5315864f,0.46571925f,0.5362888f),new Quaternion(0.05987964f,0.005299839f,-0.0009534326f,0.9981913f));
  Apply(anim,"RightUpperLeg",new Quaternion(0.9978794f,0.05348973f,0.0004051795f,0.037087627f),new Quaternion(-0.020566516f,0.032673806f,-0.041166347f,0.9984061f));
  Apply(anim,"Chest",new Quaternion(-0.09277f,1.1544902E-7f,5.5689824E-8f,0.9956877f),new Quaternion(-0.11028221f,2.3512912E-7f,6.446378E-8f,0.9939004f));
  Apply(anim,"RightLowerLeg",new Quaternion(0.9987851f,0.015411388f,-0.00027104645f,-0.046805833f),new Quaternion(0.028484266f,0.029245792f,-0.015293689f,0.99904937f));
  Apply(anim,"Right Middle Proximal",new Quaternion(0.4859401f,0.47129986f,0.62978125f,-0.38093945f),new Quaternion(0.04448355f,0.6578162f,0.17750603f,-0.73061043f));
  Apply(anim,"LeftLowerLeg",new Quaternion(0.9987852f,-0.015411392f,0.00027105297f,-0.046805844f),new Quaternion(0.032995537f,-0.02966162f,0.017516213f,0.9988618f));
  Apply(anim,"Spine",new Quaternion(0.0050373916f,1.0927937E-7f,9.043406E-9f,0.9999875f),new Quaternion(-0.090695515f,2.283612E-7f,9.354435E-9f,0.9958787f));
  Apply(anim,"LeftHand",new Quaternion(0.7641798f,-0.64218247f,-0.05502292f,0.024576299f),new Quaternion(0.1462848f,-0.68713367f,-0.0068933833f,-0.7116184f));
  Apply(anim,"RightUpperArm",new Quaternion(0.728947f,0.68451184f,-0.0013476958f,0.008866387f),new Quaternion(-0.003734426f,0.6880562f,0.00029217143f,-0.72564846f));
  Apply(anim,"Right Ring Proximal",new Quaternion(0.48196203f,0.468968f,0.6268595f,-0.39348376f),new Quaternion(0.022951754f,0.6427967f,0.22274269f,-0.7325793f));
  Apply(anim,"Left Ring Proximal",new Quaternion(-0.48196164f,0.4689686f,0.62685907f,0.39348432f),new Quaternion(0.037790608f,0.6583081f,0.2626676f,0.70442104f));
  Apply(anim,"RightLowerArm",new Quaternion(0.70462453f,0.70844114f,0.033515204f,0.022199588f),new Quaternion(0.036936495f,-0.1675329f,0.039932106f,-0.9843653f));
  Apply(anim,"Left Middle Intermediate",new Quaternion(-0.46973544f,0.43143392f,0.6687935f,0.38200715f),new Quaternion(0.13288003f,0.6527844f,0.060467158f,0.74334383f));
  Apply(anim,"RightFoot",new Quaternion(0.89587235f,4.2992934E-7f,7.5390126E-8f,0.44431153f),new Quaternion(-0.0015695206f,0.03569569f,0.011470113f,0.99929583f));
  Apply(anim,"Right Index Intermediate",new Quaternion(0.51879776f,0.46810317f,0.6291544f,-0.34043184f),new Quaternion(-0.09156327f,0.6723106f,0.050513975f,-0.7328465f));
  Apply(anim,"LeftFoot",new Quaternion(0.8958725f,-4.0969712E-7f,-6.58795E-8f,0.44431162f),new Quaternion(0.0029454872f,-0.037284967f,-0.010713695f,0.99924314f));
  Apply(anim,"Left Little Proximal",new Quaternion(-0.42731124f,0.43113172f,0.66927296f,0.4284914f),new Quaternion(0.049730502f,0.6636151f,0.25199392f,0.7025965f));
  Apply(anim,"RightShoulder",new Quaternion(-0.46142697f,-0.53158784f,-0.46571773f,0.53629017f),new Quaternion(0.061919242f,-0.0053016753f,0.0009424845f,0.9980669f));
  Apply(anim,"Left Index Intermediate",new Quaternion(-0.5187976f,0.46810392f,0.6291542f,0.34043142f),new Quaternion(0.16441715f,0.7087535f,0.0039437767f,0.68601793f));
  Apply(anim,"LeftToes",new Quaternion(-5.731474E-7f,0.6740723f,0.7386655f,-5.111725E-8f),new Quaternion(-0.0029435526f,-0.02593908f,0.028846247f,0.9992432f));
  Apply(anim,"Right Index Proximal",new Quaternion(0.48711902f,0.47100252f,0.63086075f,-0.37800395f),new Quaternion(0.066287056f,0.6718245f,0.1096749f,-0.72954106f));
  Apply(anim,"Left Middle Proximal",new Quaternion(-0.48594126f,0.471299f,0.6297812f,0.38093925f),new Quaternion(0.02288521f,0.6746723f,0.18444186f,0.71433556f));
  Apply(anim,"Right Ring Intermediate",new Quaternion(0.509517f,0.47900414f,0.62906045f,-0.33945718f),new Quaternion(-0.15616556f,0.63118553f,0.15121324f,-0.74454886f));
  Apply(anim,"Right Little Proximal",new Quaternion(0.4273102f,0.43113294f,0.66927266f,-0.4284917f),new Quaternion(0.03761272f,0.5724875f,0.29404625f,-0.7644481f));
  Apply(anim,"Left Ring Intermediate",new Quaternion(-0.5095167f,0.4790051f,0.6290594f,0.33945817f),new Quaternion(0.17432314f,0.6889039f,0.097261354f,0.6968238f));
  Apply(anim,"LeftUpperLeg",new Quaternion(0.99787945f,-0.05348973f,-0.0004051795f,0.037087627f),new Quaternion(-0.016086996f,-0.033524282f,0.04332151f,0.9983691f));
  Apply(anim,"RightHand",new Quaternion(0.76418f,0.64218235f,0.05502296f,0.024576146f),new Quaternion(0.13572784f,0.6610523f,-0.016803715f,-0.7377711f));
  Apply(anim,"Left Little Intermediate",new Quaternion(-0.53814787f,0.47355482f,0.6104829f,0.33682948f),new Quaternion(0.22019285f,0.6290908f,0.2238834f,0.7110817f));
  // Runs only after every offset component is attached, so models built for this suit start from
  // the fully prepared prefab.
  ModelReplacementAPI.RegisterSuitModelReplacement("Mauga Port de Paix",typeof(PortBody));Logger.LogInfo("Mauga Port de Paix normal-sized suit registered.");
 }
 /// <summary>
 /// Adds a RotationOffset to one humanoid bone of the prefab; the index found in
 /// HumanTrait.BoneName equals the HumanBodyBones value, which lets the name be cast to the enum.
 /// </summary>
 static void Apply(Animator anim,string human,Quaternion referenceRotation,Quaternion referenceOffset){
  int index=System.Array.IndexOf(HumanTrait.BoneName,human);if(index<0)return;
  // Null when the avatar has no transform mapped to that bone.
  Transform bone=anim.GetBoneTransform((HumanBodyBones)index);if(!bone)return;
  // Inverse(referenceRotation) * bone.rotation is the change from the reference to the bone's
  // current world rotation; when the two are equal it cancels to identity and the offset is
  // exactly referenceOffset, otherwise that change is carried into the offset.
  bone.gameObject.AddComponent<AvatarBodyUpdater.RotationOffset>().offset=referenceOffset*Quaternion.Inverse(referenceRotation)*bone.rotation;
 }
}
