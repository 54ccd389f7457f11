// Stand-in for the game's own classes (GameNetcodeStuff.PlayerControllerB, the enemies, items,
// suits and the round): a player and a masked enemy built on the game's rig bone names, the suit
// switch, held items placed at their parent as the game places them, and the enemy's animator
// switched off when no camera sees it. Methods that plugins patch are not inlined.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public static class GameRig
{
    /// <summary>The game's rig at rest: bone|parent|world position|world rotation.</summary>
    static readonly string[] Bones =
    {
        "spine|metarig|0,0.95,0|0.1264,0,0,0.99198",
        "spine.001|spine|0,1.08,0|0.09571,0,0,0.99541",
        "spine.002|spine.001|0,1.22,0|0.0176,0,0,0.99985",
        "spine.003|spine.002|0,1.36,0|-0.03571,0,0,0.99936",
        "spine.004|spine.003|0,1.56,0|0.02272,0,0,0.99974",
        "shoulder.L|spine.003|-0.05,1.46,0|-0.48973,0.50034,0.49966,0.51006",
        "arm.L_upper|shoulder.L|-0.17,1.46,0|-0.734,0.67302,-0.04037,-0.08161",
        "arm.L_lower|arm.L_upper|-0.45,1.46,0|-0.73625,0.67067,-0.04031,-0.08072",
        "hand.L|arm.L_lower|-0.7,1.46,0|-0.51402,0.47666,0.47048,0.53594",
        "finger1.L|hand.L|-0.73,1.44,0.03|0.18518,0.1686,0.67672,0.69234",
        "finger1.L.001|finger1.L|-0.76,1.43,0.05|-0.32532,0.60019,0.7231,0.10517",
        "finger2.L|hand.L|-0.79,1.46,0.025|0.00083,-0.01117,0.69731,0.71668",
        "finger5.L|hand.L|-0.78,1.46,-0.035|0.01396,-0.1224,0.66726,0.73456",
        "thigh.L|spine|-0.1,0.92,0|0.99918,-0.00894,0.0323,0.02275",
        "shin.L|thigh.L|-0.1,0.5,0|0.99945,0.0007,0.03021,-0.01334",
        "foot.L|shin.L|-0.1,0.08,0|0.89389,0.00697,0.03816,0.44661",
        "toe.L|foot.L|-0.1,0.02,0.12|-0.03861,0.67574,0.73612,0.00382",
        "shoulder.R|spine.003|0.05,1.46,0|-0.49077,-0.49931,-0.50068,0.50906",
        "arm.R_upper|shoulder.R|0.17,1.46,0|-0.53005,-0.50261,-0.50314,0.46183",
        "arm.R_lower|arm.R_upper|0.45,1.46,0|-0.72833,-0.66675,0.11034,-0.11317",
        "hand.R|arm.R_lower|0.7,1.46,0|-0.51996,-0.51034,-0.45818,0.50918",
        "finger1.R|hand.R|0.73,1.44,0.03|0.18769,-0.22029,-0.65455,0.69843",
        "finger1.R.001|finger1.R|0.76,1.43,0.05|0.32533,0.60018,0.72311,-0.10517",
        "finger2.R|hand.R|0.79,1.46,0.025|0.04185,-0.07806,-0.71482,0.69368",
        "finger5.R|hand.R|0.78,1.46,-0.035|-0.05416,0.0162,-0.61404,0.78725",
        "thigh.R|spine|0.1,0.92,0|0.99927,0.01112,-0.03177,0.01824",
        "shin.R|thigh.R|0.1,0.5,0|0.9994,0.0015,-0.02976,-0.01786",
        "foot.R|shin.R|0.1,0.08,0|0.89594,-0.00558,-0.03708,0.44259",
        "toe.R|foot.R|0.1,0.02,0.12|0.03718,0.67244,0.73921,-0.00485",
    };

    /// <summary>Builds the rig under a new child of the owner and returns its bones.</summary>
    internal static Transform[] Build(Transform owner, string root)
    {
        var top = new GameObject(root).transform;
        top.SetParent(owner, false);
        var nodes = new Dictionary<string, Transform> { ["metarig"] = new GameObject("metarig").transform };
        nodes["metarig"].SetParent(top, false);
        foreach (string[] f in Bones.Select(b => b.Split('|')))
        {
            float[] p = f[2].Split(',').Concat(f[3].Split(',')).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Transform bone = nodes[f[0]] = new GameObject(f[0]).transform;
            bone.SetParent(nodes[f[1]], false);
            bone.position = owner.TransformPoint(new Vector3(p[0], p[1], p[2]));
            bone.rotation = owner.rotation * new Quaternion(p[3], p[4], p[5], p[6]);
        }
        return nodes.Values.Skip(1).ToArray();
    }

    internal static SkinnedMeshRenderer Skin(Transform parent, string name, Transform[] bones, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var skin = go.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bones;
        skin.sharedMesh = new Mesh { name = name, bindposes = bones.Select(b => b.worldToLocalMatrix).ToArray() };
        skin.sharedMaterial = material;
        return skin;
    }

    /// <summary>Turns a bone in world space, about the owner's own axis.</summary>
    internal static void Turn(Transform owner, string bone, Vector3 axis, float degrees)
    {
        Transform t = owner.FindDeep(bone);
        t.rotation = Quaternion.AngleAxis(degrees, owner.rotation * axis) * t.rotation;
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public class UnlockablesList : Object
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    /// <summary>A round whose suit rack holds these suits.</summary>
    public static StartOfRound Begin(params string[] suits)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        foreach (string suit in suits)
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit, suitMaterial = new Material(Shader.Named("HDRP/Lit")) { name = suit } });
        return round;
    }
}

public class UnlockableSuit : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        // Only the body renderer takes the suit material and playAudio is ignored, while the
        // game's version also dresses the arms and plays a sound when playAudio is true.
        player.currentSuitID = suitID;
        player.thisPlayerModel.sharedMaterial = StartOfRound.Instance.unlockablesList.unlockables[suitID].suitMaterial;
    }
}

public class Item : Object
{
    public Vector3 positionOffset, rotationOffset;
    public bool twoHandedAnimation;
}

public class GrabbableObject : MonoBehaviour
{
    public Transform parentObject;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isPocketed;

    /// <summary>The game's placement: at the parent, moved by the item's offsets.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
}

public class JetpackItem : GrabbableObject { }

public class EnemyType : Object
{
    public GameObject enemyPrefab;
}

public class EnemyAI : MonoBehaviour
{
    public Animator creatureAnimator;
    public EnemyType enemyType;
    public bool isEnemyDead;

    public virtual void Update() => DisableAnimatorWhenNotVisible();

    /// <summary>Switches the animator off while no camera sees any of the enemy's renderers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableAnimatorWhenNotVisible()
    {
        if (creatureAnimator != null) creatureAnimator.enabled = GetComponentsInChildren<Renderer>().Any(r => r.isVisible);
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public Transform animationContainer;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;
    public PlayerControllerB mimickingPlayer;
    bool running, crouching, handsOut, inKillAnimation;

    public static MaskedPlayerEnemy Spawn(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var enemy = go.AddComponent<MaskedPlayerEnemy>();
        Transform[] bones = GameRig.Build(go.transform, "ScavengerModel");
        enemy.animationContainer = bones[0].parent.parent;
        var controller = new RuntimeAnimatorController
        {
            name = "MaskedPlayerEnemyController", motionBone = "arm.R_upper", motionAxis = new Vector3(0, 0, 1), motionDegrees = 30f,
            parameters = new[] { "HandsOut", "Running", "Crouching", "killing", "Dead" }
                .Select(p => new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Bool }).ToArray(),
        };
        enemy.creatureAnimator = enemy.animationContainer.gameObject.AddComponent<Animator>();
        enemy.creatureAnimator.runtimeAnimatorController = controller;
        enemy.creatureAnimator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        var prefab = new GameObject("MaskedPlayerEnemyPrefab", true);
        prefab.AddComponent<Animator>().runtimeAnimatorController = controller;
        enemy.enemyType = new EnemyType { name = "Masked", enemyPrefab = prefab };
        Material suit = StartOfRound.Instance.unlockablesList.unlockables[0].suitMaterial;
        enemy.rendererLOD0 = GameRig.Skin(enemy.animationContainer, "LOD0", bones, suit);
        enemy.rendererLOD1 = GameRig.Skin(enemy.animationContainer, "LOD1", bones, suit);
        enemy.rendererLOD2 = GameRig.Skin(enemy.animationContainer, "LOD2", bones, suit);
        return enemy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId)
    {
        if (suitId < 0 || suitId >= StartOfRound.Instance.unlockablesList.unlockables.Count) return;
        Material suit = StartOfRound.Instance.unlockablesList.unlockables[suitId].suitMaterial;
        foreach (SkinnedMeshRenderer lod in new[] { rendererLOD0, rendererLOD1, rendererLOD2 }) lod.sharedMaterial = suit;
    }

    /// <summary>Takes on a player's looks, the suit included.</summary>
    public void Mimic(PlayerControllerB player)
    {
        mimickingPlayer = player;
        SetSuit(player.currentSuitID);
    }

    public void SetRunning(bool value)
    {
        running = value;
        creatureAnimator.SetBool("Running", value);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int currentSuitID;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform usernameBillboard, localItemHolder, serverItemHolder;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>A player standing at the position, the capsule's bottom on the ground there;
        /// the round's local player when local.</summary>
        public static PlayerControllerB Spawn(string name, Vector3 position, bool local)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var player = go.AddComponent<PlayerControllerB>();
            player.thisController = go.AddComponent<CharacterController>();
            player.thisController.center = new Vector3(0, 0.9f, 0);
            player.thisController.height = 1.8f;
            player.thisController.radius = 0.4f;
            Transform[] body = GameRig.Build(go.transform, "ScavengerModel");
            Transform[] arms = GameRig.Build(go.transform, "ScavengerModelArmsOnly");
            Material suit = StartOfRound.Instance.unlockablesList.unlockables[0].suitMaterial;
            player.thisPlayerModel = GameRig.Skin(body[0].parent.parent, "LOD1", body, suit);
            player.thisPlayerModelArms = GameRig.Skin(arms[0].parent.parent, "ArmsLOD", arms, suit);
            player.usernameBillboard = new GameObject("PlayerUsernameCanvas").transform;
            player.usernameBillboard.SetParent(go.transform, false);
            player.usernameBillboard.localPosition = new Vector3(0, 2.1f, 0);
            player.localItemHolder = Holder(arms[0], "LocalItemHolder");
            player.serverItemHolder = Holder(body[0], "ServerItemHolder");
            if (local) StartOfRound.Instance.localPlayerController = player;
            return player;
        }

        static Transform Holder(Transform rig, string name)
        {
            var holder = new GameObject(name).transform;
            holder.SetParent(rig.FindDeep("hand.R"), false);
            holder.localPosition = new Vector3(0, -0.05f, 0.04f);
            return holder;
        }

        /// <summary>Picks the item up: the right arm reaches forward, both for a two-handed item.</summary>
        public void GrabObject(GrabbableObject item)
        {
            if (currentlyHeldObjectServer != null) DiscardHeldObject();
            item.playerHeldBy = this;
            item.isPocketed = false;
            item.parentObject = StartOfRound.Instance.localPlayerController == this ? localItemHolder : serverItemHolder;
            currentlyHeldObjectServer = item;
            Reach(item.itemProperties.twoHandedAnimation, 1f);
        }

        /// <summary>Lets go of the held item; the arms come back.</summary>
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            Reach(item.itemProperties.twoHandedAnimation, -1f);
            item.parentObject = null;
            item.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }

        /// <summary>Turns the arms of both rigs forward, or back in reverse order.</summary>
        void Reach(bool twoHanded, float sign)
        {
            var turns = new List<(string bone, float degrees)> { ("arm.R_upper", -75f), ("arm.R_lower", -20f) };
            if (twoHanded) turns.AddRange(new[] { ("arm.L_upper", 75f), ("arm.L_lower", 20f) });
            if (sign < 0) turns.Reverse();
            foreach (Transform rig in new[] { thisPlayerModel.transform.parent, thisPlayerModelArms.transform.parent })
                foreach (var (bone, degrees) in turns) GameRig.Turn(rig, bone, Vector3.up, sign * degrees);
        }

        /// <summary>Puts the held item away in the inventory; it stays the player's.</summary>
        public void PocketItem() => currentlyHeldObjectServer.isPocketed = true;

        /// <summary>Crouches: the hips drop, the knees bend and the capsule shrinks.</summary>
        public void Crouch()
        {
            Transform rig = thisPlayerModel.transform.parent;
            rig.FindDeep("spine").position -= new Vector3(0, 0.36f, 0);
            foreach (string side in new[] { "L", "R" })
            {
                GameRig.Turn(rig, "thigh." + side, new Vector3(1, 0, 0), -60f);
                GameRig.Turn(rig, "shin." + side, new Vector3(1, 0, 0), 110f);
                GameRig.Turn(rig, "foot." + side, new Vector3(1, 0, 0), -50f);
            }
            thisController.center = new Vector3(0, 0.6f, 0);
            thisController.height = 1.2f;
        }
    }
}
