// The start: does the host's part. It loads a plugins folder as the loader would (the folder this
// host was built into, or the one named as the first argument), then plays a short session in the
// game stand-in and prints what happens. The plugin's own log lines come in between.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

// Without an argument the plugins are loaded from the folder the host runs from.
string folder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
Console.WriteLine($"Loading the plugins folder {folder}");
// LoadPlugins returns only the plugins that were created without error, keyed by GUID. If the suit
// plugin is missing from it, the message shows whether its suit reached the API's registry anyway,
// and the host exits with code 1.
if (!Chainloader.LoadPlugins(folder).ContainsKey("aj.mauga.portdepaix"))
{
    Console.WriteLine($"Mauga Port de Paix did not load; suit registered: {ModelReplacementAPI.IsRegistered("Mauga Port de Paix")}.");
    return 1;
}

// The rack order sets the suit IDs used below: orange is 0, green is 1 and Mauga is 2, as the
// constants on the next lines say. Spawned players and enemies start in suit 0.
StartOfRound.Begin("Orange suit", "Green suit", "Mauga Port de Paix");
// The enemy's animator is switched on only while one of its renderers is visible, so a camera has
// to be in the scene.
new GameObject("Camera").AddComponent<Camera>();
const int Orange = 0, Green = 1, Mauga = 2;

Console.WriteLine("\n== The suit on a player ==");
// This player is spawned as the local one, so at first its replacement is viewed in first person.
PlayerControllerB player = PlayerControllerB.Spawn("Player", new Vector3(0, 0, 0), true);
// Kept so that, after the switch back to orange, the billboard can be compared with where it
// started.
Vector3 firstBillboard = player.usernameBillboard.localPosition;
UnlockableSuit.SwitchSuitForPlayer(player, Mauga);
// Switching to the registered suit adds the body replacement. The frames let its LateUpdate pose
// the model before anything is read.
Engine.RunFrames(2);
// The result of the lookup is not checked. If no replacement was added, body is null and the next
// line throws.
ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
GameObject model = body.replacementModel;
Console.WriteLine($"{player.name} wears {body.GetType().Name}; model scale {model.transform.localScale.x:F7}");
// The true argument includes inactive children, so eye renderers are listed even when hidden.
Console.WriteLine("eye slots: " + string.Join(", ", model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
    .Where(r => r.name == "Eyes").SelectMany(r => r.sharedMaterials).Select(m => m.name)));
Standing("standing");
// Crouching moves the rig's hips down by 0.36 and shrinks the capsule. Its centre goes from 0.9 to
// 0.6 and its height from 1.8 to 1.2, so the capsule bottom stays at 0.9 − 0.9 = 0.6 − 0.6 = 0.
player.Crouch();
Engine.RunFrames(2);
Standing("crouching");
// Suit 0 is not registered, so the API's hook destroys the replacement, and its OnDestroy also
// destroys the model. Unity destroys objects at the end of the frame, which is why a frame runs
// before model is compared with null.
UnlockableSuit.SwitchSuitForPlayer(player, Orange);
Engine.RunFrames(1);
Console.WriteLine($"switched to the orange suit: body replacement {(player.GetComponent<BodyReplacementBase>() == null ? "removed" : "kept")}, " +
    $"model {(model == null ? "destroyed" : "still there")}, billboard at {player.usernameBillboard.localPosition} (first {firstBillboard})");

Console.WriteLine("\n== First-person arms and held items ==");
// This spawn becomes the round's local player, so the first player is now seen in third person.
PlayerControllerB local = PlayerControllerB.Spawn("Local player", new Vector3(3, 0, 0), true);
UnlockableSuit.SwitchSuitForPlayer(local, Mauga);
Hold(local, "Flashlight", false);
// GrabObject first lets go of the flashlight, turning its arm back, before reaching with both
// arms.
Hold(local, "Cash register", true);
// A pocketed item is skipped by the API's UpdateItemTransform, so it should stay at the game's own
// placement.
local.PocketItem();
Engine.RunFrames(1);
Where(local, "pocketed");
PlayerControllerB other = PlayerControllerB.Spawn("Other player", new Vector3(6, 0, 0), false);
// The other player is not the local one, so its item hangs from the body rig's holder and is
// placed at the third-person model.
StartOfRound.Instance.localPlayerController = local;
UnlockableSuit.SwitchSuitForPlayer(other, Mauga);
Hold(other, "Shovel", false);

Console.WriteLine("\n== Masked enemies in the suit ==");
MaskedPlayerEnemy masked = MaskedPlayerEnemy.Spawn("Masked", new Vector3(-3, 0, 2));
masked.SetRunning(true);
// The enemy copies no player, so the API's SetSuit hook gives it no model. Any Mauga model bound
// after these frames comes from the suit plugin.
masked.SetSuit(Mauga);
Engine.RunFrames(130);
var visual = masked.GetComponent<MaugaPortDePaix.MaugaMaskedVisual>();
// First throws if no Animator object has this name, that is, if the plugin bound no model.
GameObject maskedModel = UnityEngine.Object.FindObjectsOfType<Animator>().Select(a => a.gameObject).First(g => g.name == "Mauga Port de Paix (Masked)");
Console.WriteLine($"bound model scale {maskedModel.transform.localScale.x:F3}; enemy's own renderers hidden: {Hidden(masked)}");
// The enemy's controller names arm.R_upper as its moving bone. Comparing that bone's turn with the
// model's upper arm shows whether the model follows the enemy's animation.
Transform enemyArm = masked.animationContainer.GetComponentsInChildren<Transform>().First(t => t.name == "arm.R_upper");
Transform modelArm = maskedModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightUpperArm);
Quaternion armBefore = modelArm.rotation, enemyBefore = enemyArm.rotation;
Engine.RunFrames(10);
Console.WriteLine($"over 10 frames the enemy's arm turned {Quaternion.Angle(enemyBefore, enemyArm.rotation):F1} degrees and the model's {Quaternion.Angle(armBefore, modelArm.rotation):F1}");
// Clearing the controller checks, one frame later, whether it is put back and whether its Running
// and Dead parameters still hold values.
masked.creatureAnimator.runtimeAnimatorController = null;
Console.WriteLine("the enemy's animator loses its controller");
Engine.RunFrames(1);
Console.WriteLine($"controller {masked.creatureAnimator.runtimeAnimatorController?.name ?? "none"}; Running={masked.creatureAnimator.GetBool("Running")}, Dead={masked.creatureAnimator.GetBool("Dead")}");
// 999 is outside the suit rack, so the game's SetSuit returns without changing anything, and the
// visual should survive.
masked.SetSuit(999);
Engine.RunFrames(1);
Console.WriteLine($"suit index 999: visual {(visual != null ? "kept" : "removed")}");
// The green suit is not registered. The check is whether the visual is removed, its model
// destroyed and the enemy's own renderers and culling mode given back.
masked.SetSuit(Green);
Engine.RunFrames(1);
Console.WriteLine($"green suit: visual {(visual != null ? "kept" : "removed")}, model {(maskedModel == null ? "destroyed" : "kept")}, " +
    $"enemy's own renderers hidden: {Hidden(masked)}, culling {masked.creatureAnimator.cullingMode}");
MaskedPlayerEnemy copier = MaskedPlayerEnemy.Spawn("Masked copying the local player", new Vector3(-6, 0, 2));
// Mimic calls SetSuit with the local player's suit, 2. That player has a body replacement, so the
// API's hook also dresses this enemy.
copier.Mimic(local);
Engine.RunFrames(3);
// The ?. yields null when the API added no masked replacement, so that case prints an empty value
// instead of throwing.
Console.WriteLine($"{copier.name}: Mauga visual {(copier.GetComponent<MaugaPortDePaix.MaugaMaskedVisual>() != null ? "bound" : "missing")}, " +
    $"API's masked model shown: {copier.GetComponent<ModelReplacement.Monobehaviors.Enemies.MaskedReplacementBase>()?.replacementModel.activeSelf}, own renderers hidden: {Hidden(copier)}");
return 0;

void Standing(string how)
{
    Animator pose = model.GetComponent<Animator>();
    Transform head = pose.GetBoneTransform(HumanBodyBones.Head);
    // Takes the lowest point of all the model's skinned meshes, in world space, as the sole
    // height.
    float sole = model.GetComponentsInChildren<SkinnedMeshRenderer>().Min(s => s.bounds.min.y);
    CharacterController capsule = player.thisController;
    // The capsule bottom in world space is its transformed centre minus half its height; standing
    // at the origin that is 0.9 − 0.9 = 0.
    float bottom = player.transform.TransformPoint(capsule.center).y - capsule.height / 2;
    Console.WriteLine($"{how}: model hips at {pose.GetBoneTransform(HumanBodyBones.Hips).position.y:F3}, capsule height {capsule.height:F2}, name billboard {player.usernameBillboard.position.y - head.position.y:F3} above the model's head, " +
        $"lowest sole at {sole:F3} against the capsule bottom {bottom:F3}");
}

void Hold(PlayerControllerB holder, string name, bool twoHanded)
{
    var item = new GameObject(name).AddComponent<GrabbableObject>();
    // The non-zero offsets and the 90° turn make any placement that ignores them show up as a
    // difference in Where.
    item.itemProperties = new Item { name = name, positionOffset = new Vector3(0, 0.1f, 0.05f), rotationOffset = new Vector3(0, 90, 0), twoHandedAnimation = twoHanded };
    holder.GrabObject(item);
    Engine.RunFrames(1);
    Where(holder, twoHanded ? "two-handed" : "one-handed");
}

void Where(PlayerControllerB holder, string how)
{
    GrabbableObject item = holder.currentlyHeldObjectServer;
    ModelReplacementAPI.GetPlayerModelReplacement(holder, out BodyReplacementBase wearer);
    GameObject seen = wearer.replacementViewModel.activeSelf ? wearer.replacementViewModel : wearer.replacementModel;
    Animator a = seen.GetComponent<Animator>();
    // The palm is taken as halfway between the hand bone and the midpoint of the index and
    // little-finger knuckles.
    Vector3 palm = Vector3.Lerp(a.GetBoneTransform(HumanBodyBones.RightHand).position,
        (a.GetBoneTransform(HumanBodyBones.RightIndexProximal).position + a.GetBoneTransform(HumanBodyBones.RightLittleProximal).position) * 0.5f, 0.5f);
    // This repeats the game's placement from the item's parent, so the printed difference is how
    // far the replacement moved the item.
    Vector3 plain = item.parentObject.position + item.parentObject.rotation * item.itemProperties.positionOffset;
    Console.WriteLine($"{holder.name}, {how} {item.name} ({(seen == wearer.replacementViewModel ? "view model" : "third person")}): at {item.transform.position}, " +
        $"{Vector3.Distance(item.transform.position, palm):F3} from the model's palm, {item.transform.position - plain} from the plain hold placement");
}

// An LOD counts as hidden if it is either forced off or disabled, and all three must be hidden.
static bool Hidden(MaskedPlayerEnemy enemy) => new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }.All(r => r.forceRenderingOff || !r.enabled);
