/*
 * Checks how the protogen model is put on and taken off a player, and how it follows that player's
 * rig, hands, ears and corpse. Each test starts a fresh two-player round with Play.Begin and works
 * on the second, non-local player. It applies the model through ProtogenManager.Apply or the
 * player's ProtogenSync, then advances frames with Host.Step or Host.Steps before comparing bones,
 * renderers and materials. Bones on both sides are found by name through Play.Bone, so every check
 * depends on the names in the rig and the model.
 */
using CompanyIssuedProtogen.Protogen;
using UnityEngine;
using Xunit;

/// <summary>
/// The Plugins collection makes xUnit build PluginsFixture once and run these tests one at a time,
/// so the plugins and their process-wide patches are already loaded.
/// </summary>
[Collection("Plugins")]
public class BodyTests
{
    [Fact]
    public void ApplyPutsTheModelOnThePlayerAndTakesItOff()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other);
        var lods = other.GetComponentInChildren<LODGroup>();
        // All three player model renderers, the LOD group and its LOD3 renderer must be off while
        // the model is worn.
        Assert.False(other.thisPlayerModel.enabled || other.thisPlayerModelLOD1.enabled || other.thisPlayerModelLOD2.enabled);
        Assert.False(lods.enabled || lods.transform.Find("LOD3").GetComponent<SkinnedMeshRenderer>().enabled);
        // The model hangs under the player's transform, with the ears, tail and tank under the
        // model's Head, Spine and Chest bones.
        Assert.Same(other.transform, protogen.transform.parent);
        Assert.Equal("Head", protogen.ears.parent.name);
        Assert.Equal("Spine", protogen.tail.parent.name);
        Assert.Equal("Chest", protogen.tank.parent.name);
        // The body's first material takes its shader from the player's own material, and the tank
        // takes the player model's layer.
        Assert.Same(other.thisPlayerModel.sharedMaterial.shader, protogen.bodyRenderer.sharedMaterials[0].shader);
        Assert.Equal(other.thisPlayerModel.gameObject.layer, protogen.tankRenderer.gameObject.layer);

        // The game turning the body back on is undone by the next frame.
        other.DisablePlayerModel(other.gameObject, true);
        Host.Step();
        Assert.False(other.thisPlayerModel.enabled);

        ProtogenManager.Apply(other, false);
        // Compared with == because a destroyed Unity object equals null while the C# reference
        // stays set, so Assert.Null would fail here.
        Assert.True(protogen == null);
        Assert.True(other.thisPlayerModel.enabled && lods.enabled);
    }

    [Fact]
    public void HandlerLeftWithoutAPlayerRunsQuietly()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other);
        protogen.RemoveFromPlayer();
        // Only console output written after this point is searched, so messages from earlier tests
        // in the shared log don't count.
        var logged = PluginsFixture.Log.Length;
        Host.Step();
        Assert.DoesNotContain("Exception", PluginsFixture.Log.Substring(logged));
        Object.Destroy(protogen.gameObject);
    }

    [Fact]
    public void ModelFollowsTheRig()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other).transform;
        var rig = Play.Rig(other);

        // The rig's head-end bone is turned and the player moved; after one frame the model's Head
        // must match that world rotation within 0.1 degrees, and the model root must match the
        // player's position.
        Play.Bone(rig, "spine.004_end").localRotation = Quaternion.Euler(0, 40, 10);
        other.transform.position += new Vector3(3, 0, 1);
        Host.Step();

        Assert.True(Quaternion.Angle(Play.Bone(rig, "spine.004_end").rotation, Play.Bone(protogen, "Head").rotation) < 0.1f);
        Play.Near(other.transform.position, protogen.position);
        // Spine, thighs and feet carry the rig's position; the other bones only its rotation.
        Play.Near(Play.Bone(rig, "spine").position, Play.Bone(protogen, "Spine").position);
        Play.Near(Play.Bone(rig, "thigh.L").position, Play.Bone(protogen, "thigh.L").position);
        Play.Near(Play.Bone(rig, "foot.R").position, Play.Bone(protogen, "foot.R").position);
        Assert.False((Play.Bone(rig, "spine.003").position - Play.Bone(protogen, "Chest").position).magnitude < 0.01f);
    }

    [Fact]
    public void RigWithoutSpineUsesSpine001()
    {
        var other = Play.Begin().allPlayerScripts[1];
        var rig = Play.Rig(other);
        // Renaming the spine bone before Apply leaves the rig with no bone named spine, so the
        // model's Spine must follow spine.001 instead.
        Play.Bone(rig, "spine").name = "pelvis";
        ProtogenManager.Apply(other, true);
        Host.Step();
        Play.Near(Play.Bone(rig, "spine.001").position, Play.Bone(Play.Protogen(other).transform, "Spine").position);
    }

    [Fact]
    public void HandsReachTheRigsHandsOrPointAtThem()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other).transform;
        var rig = Play.Rig(other);
        // Bending the left forearm 60 degrees moves hand.L, and the model's hand must reach the
        // same position and rotation; the right hand must still match its untouched target.
        Play.Bone(rig, "arm.L_lower").localRotation = Quaternion.Euler(0, 0, 60);
        Host.Step();
        Play.Near(Play.Bone(rig, "hand.L").position, Play.Bone(protogen, "hand.L").position);
        Assert.True(Quaternion.Angle(Play.Bone(rig, "hand.L").rotation, Play.Bone(protogen, "hand.L").rotation) < 0.1f);
        Play.Near(Play.Bone(rig, "hand.R").position, Play.Bone(protogen, "hand.R").position);

        // Out of reach the arm straightens towards the target.
        Play.Bone(rig, "hand.R").localPosition = new Vector3(2, 0, 0);
        Host.Step();
        // Shoulder-to-hand and shoulder-to-forearm directions must both match the
        // shoulder-to-target direction, which puts the whole arm on one straight line.
        var shoulder = Play.Bone(protogen, "upper_arm.R").position;
        var toTarget = (Play.Bone(rig, "hand.R").position - shoulder).normalized;
        Play.Near(toTarget, (Play.Bone(protogen, "hand.R").position - shoulder).normalized);
        Play.Near(toTarget, (Play.Bone(protogen, "forearm.R").position - shoulder).normalized);
    }

    [Fact]
    public void EarsTrailTheHeadAndSettle()
    {
        var other = Play.Begin().allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        Host.Step();
        var ear = Play.Bone(Play.Protogen(other).ears, "Ear.L.001");
        // After a 70 degree head turn the ear must still lag its parent by over 5 degrees two
        // frames later, and be within 0.5 degrees after 120 more.
        Play.Bone(Play.Rig(other), "spine.004_end").localRotation = Quaternion.Euler(0, 0, 70);
        Host.Steps(2);
        Assert.True(Quaternion.Angle(ear.parent.rotation, ear.rotation) > 5);
        Host.Steps(120);
        Assert.True(Quaternion.Angle(ear.parent.rotation, ear.rotation) < 0.5f);
    }

    [Fact]
    public void CorpseOfAKnownDeathWearsTheProtogen()
    {
        var other = Play.Begin().allPlayerScripts[1];
        other.GetComponent<ProtogenSync>().SetEnabledServerRpc(true);
        Host.Step();
        other.KillPlayer(CauseOfDeath.Gravity);
        Host.Steps(2);
        var protogen = Play.Protogen(other);
        var corpse = other.deadBody;
        // For a gravity death the corpse's own mesh is hidden, and the model's body is shown with
        // the blank face texture in material slot 3.
        Assert.False(corpse.GetComponentInChildren<SkinnedMeshRenderer>().enabled);
        Assert.True(protogen.bodyRenderer.enabled);
        Assert.Same(ProtogenPrefabs.face_none, protogen.bodyRenderer.sharedMaterials[3].GetTexture("_BaseColorMap"));

        // Moving the corpse four units must carry the model's root and Spine with it, so the model
        // now tracks the corpse rather than the player.
        corpse.transform.position += new Vector3(0, 0, 4);
        Host.Step();
        Play.Near(corpse.transform.position, protogen.transform.position);
        Play.Near(Play.Bone(corpse.transform, "spine").position, Play.Bone(protogen.transform, "Spine").position);

        // The corpse goes away and the player comes back: the protogen follows the player again.
        other.Revive();
        Host.Steps(2);
        // After the revive, temp_bones is cleared, the bones component is enabled again and Spine
        // matches the rig's spine once more.
        Assert.Null(protogen.temp_bones);
        Assert.True(protogen.bones.enabled);
        Play.Near(Play.Bone(Play.Rig(other), "spine").position, Play.Bone(protogen.transform, "Spine").position);
    }

    [Fact]
    public void CorpseOfAnUnknownDeathKeepsItsOwnMesh()
    {
        var other = Play.Begin().allPlayerScripts[1];
        other.GetComponent<ProtogenSync>().SetEnabledServerRpc(true);
        // Unlike the gravity test, no frame passes between the RPC and the kill; with an Unknown
        // cause the corpse keeps its visible mesh and temp_bones stays null.
        other.KillPlayer(CauseOfDeath.Unknown);
        Host.Steps(2);
        Assert.True(other.deadBody.GetComponentInChildren<SkinnedMeshRenderer>().enabled);
        Assert.Null(Play.Protogen(other).temp_bones);
    }

    [Fact]
    public void PlayerEventsReapplyEveryEnabledProtogen()
    {
        var round = Play.Begin();
        var other = round.allPlayerScripts[1];
        // Only Enabled is set, without Apply, so the model must come from the local player's spawn
        // animation.
        other.GetComponent<ProtogenSync>().Enabled = true;
        Play.Local.SpawnPlayerAnimation();
        Assert.True(Play.Wears(other));

        // After the model is taken off, the local player's DisablePlayerModel call must put it
        // back while Enabled is still true.
        ProtogenManager.Apply(other, false);
        Play.Local.DisablePlayerModel(Play.Local.gameObject);
        Assert.True(Play.Wears(other));

        var protogen = Play.Protogen(other);
        // Destroying the player's object must also destroy the model and leave no protogen
        // recorded for that player.
        Object.Destroy(other.gameObject);
        Assert.True(protogen == null);
        Assert.False(Play.Wears(other));
    }
}
