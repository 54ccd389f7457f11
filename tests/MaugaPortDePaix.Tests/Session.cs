/*
 * Builds a throwaway plugins folder from the test output's copies of Stubs.dll,
 * MaugaPortDePaix.dll and the maugaportassets bundle, which a test may rewrite or drop. It then
 * loads that folder through the chainloader and starts a round with three suits. Plugin console
 * output goes into Log, so tests can read it. Player and Masked place each new actor along x and
 * run frames so the code driven by frames has acted. Dispose undoes the patches, the scene, the
 * console and the folder, and tests must dispose each session before making the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaugaPortDePaix.Tests
{
    /// <summary>A plugins folder (the API stand-in, the plugin and the bundle, which a test may
    /// change or leave out) loaded as the start loads it, and a round with three suits. Disposing
    /// takes the patches off and clears the scene.</summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// These indices follow the order of the suit names given to StartOfRound.Begin.
        /// </summary>
        internal const int Orange = 0, Green = 1, Mauga = 2;
        internal readonly StringWriter Log = new StringWriter();
        internal readonly Dictionary<string, PluginInfo> Loaded;
        readonly TextWriter console = Console.Out;
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Shared by Player and Masked and raised by 3 on each spawn. The name takes the old value,
        /// so the first spawn is "Player0" at (3,0,0).
        /// </summary>
        float x;

        internal Session(Func<string, string> bundle = null)
        {
            Directory.CreateDirectory(folder);
            foreach (string dll in new[] { "Stubs.dll", "MaugaPortDePaix.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(folder, dll));
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "maugaportassets"));
            if (bundle != null) text = bundle(text);
            // If the rewrite returns null, no bundle is written and the plugin loads without one.
            if (text != null) File.WriteAllText(Path.Combine(folder, "maugaportassets"), text);
            // Redirected before loading so that messages printed during load are captured too.
            Console.SetOut(Log);
            Loaded = Chainloader.LoadPlugins(folder);
            StartOfRound.Begin("Orange suit", "Green suit", "Mauga Port de Paix");
        }

        /// <summary>A player of its own place in that suit, after two frames.</summary>
        internal PlayerControllerB Player(int suit, bool local = true)
        {
            PlayerControllerB player = PlayerControllerB.Spawn("Player" + x, new Vector3(x += 3, 0, 0), local);
            UnlockableSuit.SwitchSuitForPlayer(player, suit);
            Engine.RunFrames(2);
            return player;
        }

        internal MaskedPlayerEnemy Masked(int suit = -1)
        {
            MaskedPlayerEnemy enemy = MaskedPlayerEnemy.Spawn("Masked" + x, new Vector3(x += 3, 0, 5));
            // The default of -1 leaves the enemy's suit alone and runs no frames.
            if (suit >= 0) { enemy.SetSuit(suit); Engine.RunFrames(4); }
            return enemy;
        }

        /// <summary>
        /// Assert.IsType checks the exact type, so a subclass of T fails the test.
        /// </summary>
        internal static T Body<T>(PlayerControllerB player) where T : BodyReplacementBase => Assert.IsType<T>(player.GetComponent<BodyReplacementBase>());
        internal static Transform Bone(GameObject model, HumanBodyBones bone) => model.GetComponentInChildren<Animator>().GetBoneTransform(bone);
        /// <summary>
        /// Includes inactive children, and First throws if no transform has that name.
        /// </summary>
        internal static Transform Rig(Component owner, string bone) => owner.GetComponentsInChildren<Transform>(true).First(t => t.name == bone);
        internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");
        internal static void Near(float expected, float actual) => Assert.Equal(expected, actual, 3);

        public void Dispose()
        {
            // With no ID, UnpatchAll removes every patch from every owner, so the next session
            // patches from scratch.
            new Harmony("tests").UnpatchAll();
            // Only root objects are destroyed, and their children go with them.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }
    }
}
