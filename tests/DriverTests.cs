/*
 * Steps stubbed frames on a freshly loaded plug-in and checks when bodies get or lose villager
 * rigs: parts under a body mean it is dressed, and an enabled first skin means its original is
 * visible.
 */
using CellMenu;
using Player;
using UnityEngine;
using static Torleto.VillagerCharacter.Tests.Host;
using Object = UnityEngine.Object;

namespace Torleto.VillagerCharacter.Tests;

public class DriverTests
{
    private static Animator Spawn(int slot) => PlayerManager.Spawn(slot, "P" + slot, slot == 0).BodyAnimator!;
    /// <summary>
    /// Counts live objects of type T whose names start with TORLETO_; with Object it counts every
    /// such object of any type.
    /// </summary>
    private static int Built<T>() => Object.FindObjectsOfType(typeof(T)).Count(item => item.name.StartsWith("TORLETO_"));

    [Fact]
    public void DressesOtherPlayerWithLimbsOnTheirBonesAndKeepsOriginalHidden()
    {
        Load();
        var other = Spawn(1);
        Engine.Step(0.1f);
        var parts = Parts(other);
        // There is one part per bone in ModelData.BoneNames, each parented straight to the bone of
        // that name.
        Assert.Equal(ModelData.BoneNames.Order(), parts.Select(part => part.transform.parent!.name).Order());
        // The shin runs from its bone down to the foot bone.
        var shin = parts.Single(part => part.name == "TORLETO_Villager_LeftShin");
        var points = shin.sharedMesh!.vertices.Select(shin.transform.TransformPoint).ToArray();
        // With the stub humanoid the shin spans from the foot bone at 0.1 to the lower leg bone at
        // 0.52, compared to four decimals.
        Assert.Equal(other.GetBoneTransform(HumanBodyBones.LeftFoot)!.position.y, points.Min(point => point.y), 4);
        Assert.Equal(other.GetBoneTransform(HumanBodyBones.LeftLowerLeg)!.position.y, points.Max(point => point.y), 4);
        // Turning the original back on is undone within the next 0.1 s frame.
        other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].enabled = true;
        Engine.Step(0.1f);
        Assert.False(OriginalOn(other));
    }

    [Fact]
    public void SlotsSkipBadEntriesAndLocalPlayerNeedsIncludeLocal()
    {
        Load();
        var bodies = Enumerable.Range(0, 4).Select(Spawn).ToArray();
        // x is not a number and 7 is past the last slot, so only slots 0 and 3 are dressed, and
        // slot 0 only because IncludeLocal is on.
        Plugin.Slots.Value = "0, x,3,7";
        Plugin.IncludeLocal.Value = true;
        Engine.Step(0.1f);
        Assert.Equal(new[] { 15, 0, 0, 15 }, bodies.Select(body => Parts(body).Length));
        Plugin.IncludeLocal.Value = false;
        // Just over a second lets the next scan take the local rig off.
        Run(1.1f);
        Assert.Equal(new[] { 0, 0, 0, 15 }, bodies.Select(body => Parts(body).Length));
        Assert.True(OriginalOn(bodies[0]));
    }

    [Fact]
    public void ToggleKeyTakesEveryRigOffAndTheNextPressDressesAtOnce()
    {
        Load();
        var body = Spawn(1);
        Engine.Step(0.1f);
        // One press takes every rig off in its own frame; the next press dresses without waiting
        // for a scan.
        Engine.Step(0.1f, KeyCode.F6);
        Assert.Empty(Parts(body));
        Assert.True(OriginalOn(body));
        Engine.Step(0.1f, KeyCode.F6);
        Assert.Equal(15, Parts(body).Length);
    }

    [Fact]
    public void BodyMissingBoneStaysUnchangedUntilRetriedAfter15Seconds()
    {
        Load();
        var body = Spawn(1);
        var hand = body.GetBoneTransform(HumanBodyBones.LeftHand)!;
        // The stub finds bones by name, so renaming the hand makes the body lack LeftHand.
        hand.name = "Palm";
        Engine.Step(0.1f);
        Assert.Contains("[Warning:TORLETO Brown Robe Villager] 槽位 1 保留原人物，未替换：人物缺少骨骼 LeftHand", Log.ToString());
        Assert.True(OriginalOn(body));
        hand.name = "LeftHand";
        // The first try was at 0.1 s, so 14 more seconds stay inside the 15-second wait, and 2.5
        // more pass it.
        Run(14);
        Assert.Empty(Parts(body));
        Run(2.5f);
        Assert.Equal(15, Parts(body).Length);
    }

    [Fact]
    public void RigMissingAPartIsRebuiltOnTheNextScan()
    {
        Load();
        var body = Spawn(1);
        Engine.Step(0.1f);
        Object.Destroy(Parts(body)[0].gameObject);
        Run(1.1f);
        Assert.Equal(15, Parts(body).Length);
        // Exactly fifteen plug-in meshes are live, so rebuilding left no extra meshes behind.
        Assert.Equal(15, Built<Mesh>());
    }

    [Fact]
    public void GonePlayerAndDestroyedDriverRestoreTheOriginals()
    {
        Load();
        var gone = PlayerManager.Spawn(1, "Bo", false);
        var stays = Spawn(2);
        Engine.Step(0.1f);
        gone.IsBeingDespawned = true;
        Run(1.1f);
        Assert.Empty(Parts(gone.BodyAnimator!));
        Assert.True(OriginalOn(gone.BodyAnimator!));
        Assert.False(OriginalOn(stays));
        Object.Destroy(((Component)Object.FindObjectsOfType(typeof(CharacterDriver)).Single()).gameObject);
        Assert.True(OriginalOn(stays));
        Assert.Equal(0, Built<Object>());
    }

    [Fact]
    public void LobbyPreviewIsDressedOnlyWithIncludeLocalPlayer()
    {
        Load();
        var bar = CM_PlayerLobbyBar.Spawn();
        var body = bar.m_playerAnim!;
        Run(1);
        Assert.Empty(Parts(body));
        // A bar with no character yet is tried again after 15 seconds.
        Plugin.IncludeLocal.Value = true;
        bar.m_playerAnim = null;
        Run(1);
        Assert.Contains("[Warning:", Log.ToString());
        bar.m_playerAnim = body;
        Run(13);
        Assert.Empty(Parts(body));
        Run(3);
        Assert.False(OriginalOn(body));
        Assert.Equal(15, Parts(body).Length);
        Plugin.IncludeLocal.Value = false;
        Run(1.1f);
        Assert.Empty(Parts(body));
        Assert.True(OriginalOn(body));
    }
}
