/*
 * Tests of how protogen renderers are shown. The local body only casts a shadow, while other
 * players' bodies are drawn on their model's layer, or on the lowest layer the camera draws. A
 * `ThirdPersonPlugin` double with `Enabled` set shows the local body and hides the first-person
 * arms. First-person arms copy the game viewmodel's bones, and `ProtogenArms.CreateView` refuses a
 * mesh that does not match the body. Each check follows a `Host.Step`, because renderer state is
 * set during steps.
 */
using System.Linq;
using CompanyIssuedProtogen.Protogen;
using LCThirdPerson;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[Collection("Plugins")]
public class VisibilityTests
{
    /// <summary>
    /// The arms are a child rig of the protogen, reached by object names.
    /// </summary>
    private static SkinnedMeshRenderer Arms(ProtogenHandler protogen) =>
        protogen.transform.Find("ProtoFirstPersonArmRig").Find("ProtoFirstPersonArms").GetComponent<SkinnedMeshRenderer>();

    [Fact]
    public void LocalBodyCastsAShadowOnlyAndOthersAreShown()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(Play.Local, true);
        ProtogenManager.Apply(other, true);
        Host.Step();

        var local = Play.Protogen(Play.Local).bodyRenderer;
        Assert.Equal(ShadowCastingMode.ShadowsOnly, local.shadowCastingMode);
        // The shadow-only body stays on the player model's layer.
        Assert.Equal(Play.Local.thisPlayerModel.gameObject.layer, local.gameObject.layer);
        var shown = Play.Protogen(other).bodyRenderer;
        Assert.True(shown.enabled);
        Assert.Equal(ShadowCastingMode.On, shown.shadowCastingMode);
        Assert.Equal(other.thisPlayerModel.gameObject.layer, shown.gameObject.layer);

        // A camera that does not draw the model's layer gets the lowest layer it does draw.
        Play.Local.gameplayCamera.cullingMask = (1 << 7) | (1 << 9);
        Host.Step();
        Assert.Equal(7, shown.gameObject.layer);
    }

    [Fact]
    public void ThirdPersonShowsTheLocalBodyAndHidesTheArms()
    {
        Play.Begin();
        ProtogenManager.Apply(Play.Local, true);
        var protogen = Play.Protogen(Play.Local);
        try
        {
            // `Instance` is static, so `finally` sets it back to null for the other tests.
            ThirdPersonPlugin.Instance = new ThirdPersonPlugin { Enabled = true };
            Host.Step();
            Assert.Equal(ShadowCastingMode.On, protogen.bodyRenderer.shadowCastingMode);
            Assert.True(protogen.bodyRenderer.enabled);
            Assert.False(Arms(protogen).enabled);

            // Turning third person off restores the shadow-only body and the arms on the next
            // step.
            ThirdPersonPlugin.Instance.Enabled = false;
            Host.Step();
            Assert.Equal(ShadowCastingMode.ShadowsOnly, protogen.bodyRenderer.shadowCastingMode);
            Assert.True(Arms(protogen).enabled);
        }
        finally
        {
            ThirdPersonPlugin.Instance = null;
        }
    }

    [Fact]
    public void FirstPersonArmsFollowTheViewmodel()
    {
        Play.Begin();
        ProtogenManager.Apply(Play.Local, true);
        var protogen = Play.Protogen(Play.Local);
        var viewmodel = Play.Local.thisPlayerModelArms;
        // A scaled player and a scaled arm bone: view bones must match their sources' world scale.
        Play.Local.transform.localScale = new Vector3(2, 2, 2);
        var upper = viewmodel.bones.First(b => b.name == "arm.L_upper");
        upper.localRotation = Quaternion.Euler(20, 0, 30);
        upper.localScale = new Vector3(0.5f, 1, 1);
        Host.Steps(2);

        var arms = Arms(protogen);
        Assert.True(arms.enabled);
        // The game's viewmodel renderer is disabled while the protogen arms are shown.
        Assert.False(viewmodel.enabled);
        Assert.Equal(protogen.bodyRenderer.sharedMaterials, arms.sharedMaterials);
        Assert.Equal(viewmodel.gameObject.layer, arms.gameObject.layer);
        // The two rigs name bones differently: the viewmodel's "arm.L_upper" drives the protogen's
        // "upper_arm.L".
        var view = arms.bones.First(b => b.name == "upper_arm.L");
        Play.Near(upper.position, view.position);
        Play.Near(upper.lossyScale, view.lossyScale);
        // Rotations must agree to within 0.1 degrees.
        Assert.True(Quaternion.Angle(upper.rotation, view.rotation) < 0.1f);
        // Bones the viewmodel lacks are pinned to its spine.003.
        Play.Near(viewmodel.bones.First(b => b.name == "spine.003").position, arms.bones.First(b => b.name == "Head").position);
    }

    [Fact]
    public void ArmMeshThatDoesNotMatchTheBodyIsRefused()
    {
        var renderer = new GameObject("Other body").AddComponent<SkinnedMeshRenderer>();
        // A body with a single bone, its own transform, cannot match the arm mesh.
        renderer.bones = new[] { renderer.transform };
        // `CreateView` returns null and logs why instead of building arms.
        Assert.Null(ProtogenArms.CreateView(renderer));
        Assert.Contains("Protogen arm mesh does not match this body", PluginsFixture.Log);
    }
}
