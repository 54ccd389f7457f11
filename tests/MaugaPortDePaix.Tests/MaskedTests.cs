/*
 * Tests the Masked enemy visual for the Mauga suit. MaugaMaskedVisual is added when an enemy takes
 * or copies the suit. It hides the three LOD renderers, keeps the creature animator running and
 * poses the model from the enemy's rig. Switching suits or a failed skeleton mapping removes it
 * and restores the enemy and the API's own masked model. Frames are run with Engine.RunFrames
 * between steps so per-frame updates take effect.
 */
using System.Linq;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Patches;
using UnityEngine;
using Xunit;
using static MaugaPortDePaix.Tests.Session;

namespace MaugaPortDePaix.Tests
{
    public class MaskedTests
    {
        /// <summary>
        /// Finds the model by its exact name and by an exact match with the enemy's position, so a
        /// model left at another position is not found.
        /// </summary>
        static GameObject Model(MaskedPlayerEnemy enemy) =>
            Object.FindObjectsOfType<Animator>().Select(a => a.gameObject).FirstOrDefault(g => g.name == "Mauga Port de Paix (Masked)" && g.transform.position == enemy.transform.position);
        /// <summary>
        /// True only when all three LOD renderers are forced off.
        /// </summary>
        static bool Hidden(MaskedPlayerEnemy enemy) => new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }.All(r => r.forceRenderingOff);
        /// <summary>
        /// False both when no visual is attached and when one is attached but has no bound model.
        /// </summary>
        static bool Bound(MaskedPlayerEnemy enemy) => enemy.GetComponent<MaugaMaskedVisual>() is MaugaMaskedVisual v && v.HasBoundModel;

        [Fact]
        public void EnemySetToTheSuitWearsTheModelPosedFromItsAnimation()
        {
            using var session = new Session();
            // A camera must exist so that frames render, which the probe line checked below
            // depends on.
            new GameObject("Camera").AddComponent<Camera>();
            MaskedPlayerEnemy enemy = session.Masked(Mauga);
            Engine.RunFrames(20);
            Assert.True(Bound(enemy));
            Assert.True(Hidden(enemy));
            Transform arm = Bone(Model(enemy), HumanBodyBones.RightUpperArm), source = Rig(enemy, "arm.R_upper");
            // World rotation of the model's arm must equal the rig's arm rotation times the bone's
            // RotationOffset, within 0.1 degrees.
            Assert.True(Quaternion.Angle(source.rotation * arm.GetComponent<ModelReplacement.AvatarBodyUpdater.RotationOffset>().offset, arm.rotation) < 0.1f);
            Assert.True(enemy.creatureAnimator.enabled);
            var probe = System.Text.RegularExpressions.Regex.Match(session.Log.ToString(), "MAUGA_MASKED_RENDER_PROBE: angle=(.*) drawnSkins=2/2");
            // The probe must report both skins drawn and an angle below 0.1. The value is parsed
            // with the invariant culture so the decimal point does not depend on the machine's
            // locale.
            Assert.True(probe.Success && float.Parse(probe.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 0.1f);
        }

        [Fact]
        public void OnlySuitNamesThatReduceToTheMaugaNameAndInRangeIndicesCount()
        {
            using var session = new Session();
            // The first name differs from the suit name only in case, separators and a bracketed
            // suffix, and the test expects it to bind. The second is only a prefix and must not.
            foreach (string name in new[] { "MAUGA_port-de paix (v2)", "Mauga Port" })
                StartOfRound.Instance.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name, suitMaterial = new Material(Shader.Find("HDRP/Lit")) });
            Assert.True(Bound(session.Masked(3)));
            Assert.Null(session.Masked(4).GetComponent<MaugaMaskedVisual>());
            MaskedPlayerEnemy enemy = session.Masked(Mauga);
            // Indices 99 and -1 are out of range and must leave the existing visual bound.
            enemy.SetSuit(99);
            enemy.SetSuit(-1);
            Assert.True(Bound(enemy));
            MaskedPlayerEnemy plain = session.Masked();
            // Out of range on an enemy without the visual must not add one.
            plain.SetSuit(99);
            Assert.Null(plain.GetComponent<MaugaMaskedVisual>());
        }

        [Fact]
        public void AnotherSuitRemovesTheVisualAndRestoresTheEnemyAndTheApiModel()
        {
            using var session = new Session();
            MaskedPlayerEnemy enemy = session.Masked();
            enemy.Mimic(session.Player(Mauga));
            Engine.RunFrames(4);
            var api = enemy.GetComponent<MaskedReplacementBase>();
            GameObject model = Model(enemy);
            Assert.True(Bound(enemy) && Hidden(enemy));
            // While the visual is bound, the API's masked replacement must be disabled and its
            // model inactive.
            Assert.False(api.enabled || api.replacementModel.activeSelf);
            enemy.SetSuit(Green);
            Assert.Null(enemy.GetComponent<MaugaMaskedVisual>());
            // Uses == rather than Assert.Null because a destroyed Unity object is still a non-null
            // reference.
            Assert.True(model == null);
            Assert.False(Hidden(enemy));
            // Removal must restore the animator's culling mode to CullUpdateTransforms.
            Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, enemy.creatureAnimator.cullingMode);
            Assert.True(api.enabled && api.replacementModel.activeSelf);
        }

        [Fact]
        public void ReEnabledVisualLeavesNoRenderHandlerOnceRemoved()
        {
            using var session = new Session();
            MaskedPlayerEnemy enemy = session.Masked(Mauga);
            var visual = enemy.GetComponent<MaugaMaskedVisual>();
            // Disabling then enabling subscribes the render handlers again. Removal must then
            // clear that second subscription too.
            visual.enabled = false;
            visual.enabled = true;
            enemy.SetSuit(Green);
            foreach (string name in new[] { "beginCameraRendering", "endCameraRendering" })
            {
                // A field-like static event keeps its delegate in a private static field of the
                // same name, read here by reflection. It is null when there are no handlers.
                var handlers = (System.Delegate)typeof(UnityEngine.Rendering.RenderPipelineManager).GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                Assert.DoesNotContain(handlers?.GetInvocationList() ?? new System.Delegate[0], d => d.Target == (object)visual);
            }
        }

        [Fact]
        public void AnimatorCullingIsSkippedOnlyForABoundVisual()
        {
            using var session = new Session();
            MaskedPlayerEnemy bound = session.Masked(Mauga), plain = session.Masked();
            Engine.RunFrames(2);
            Assert.True(bound.creatureAnimator.enabled);
            // The plain enemy's animator is disabled after two frames, while the bound one stays
            // enabled.
            Assert.False(plain.creatureAnimator.enabled);
        }

        [Fact]
        public void CopyingAPlayerInPortBodyAddsTheVisualAndTheGuardKeepsTheApiOff()
        {
            using var session = new Session();
            var player = session.Player(Mauga);
            MaskedPlayerEnemy copier = session.Masked(), dressed = session.Masked(Mauga);
            // The copier has no suit and copies the Mauga player. The dressed enemy already wears
            // the suit.
            MaskedPlayerEnemyPatch.ManageRegistryBodyReplacements(copier, player);
            MaskedPlayerEnemyPatch.ManageRegistryBodyReplacements(dressed, player);
            Engine.RunFrames(3);
            Assert.True(Bound(copier));
            // The copier must still get the API's component.
            Assert.NotNull(copier.GetComponent<MaskedReplacementBase>());
            // The already dressed enemy must get none.
            Assert.Null(dressed.GetComponent<MaskedReplacementBase>());
        }

        [Fact]
        public void IncompleteSkeletonMarksTheVisualFailedAndRemovesIt()
        {
            using var session = new Session();
            MaskedPlayerEnemy enemy = session.Masked();
            // Renaming the rig's spine leaves a bone unmapped, which must make the visual fail.
            Rig(enemy, "spine").name = "pelvis";
            enemy.SetSuit(Mauga);
            Engine.RunFrames(3);
            Assert.Null(enemy.GetComponent<MaugaMaskedVisual>());
            Assert.Null(Model(enemy));
            // After the failure the LOD renderers must be shown again.
            Assert.False(Hidden(enemy));
            Assert.Contains("Masked animated skeleton mapping incomplete", session.Log.ToString());
        }

        [Fact]
        public void LostControllerIsRecoveredWithTheEnemyStateBooleans()
        {
            using var session = new Session();
            MaskedPlayerEnemy enemy = session.Masked(Mauga);
            RuntimeAnimatorController controller = enemy.creatureAnimator.runtimeAnimatorController;
            enemy.SetRunning(true);
            // Dead is set only on the enemy field and never on the animator, so after recovery it
            // can only come from the enemy's state.
            enemy.isEnemyDead = true;
            enemy.creatureAnimator.runtimeAnimatorController = null;
            Engine.RunFrames(1);
            Assert.Same(controller, enemy.creatureAnimator.runtimeAnimatorController);
            Assert.True(enemy.creatureAnimator.GetBool("Running") && enemy.creatureAnimator.GetBool("Dead"));
            // Crouching was never set, so recovery must leave it false.
            Assert.False(enemy.creatureAnimator.GetBool("Crouching"));
            Assert.Contains("MAUGA_MASKED_CONTROLLER_RECOVERED", session.Log.ToString());
        }
    }
}
