/*
 * Tests how stacks of grabbables move between a player, a holder, the floor and the outbound
 * state. Level builds a host with a seven-item stack linked to both a holder and a player.
 * Transitions names the server calls, so theories can run each one. Most tests first check the
 * server's result and then replay the same call on a remote client with stale state through
 * AssertClientReplays. Other tests check that stacks behave the same whether a call is made on the
 * base or on a member, and that nothing changes when no server is active. They also cover how a
 * client snapshot is used once or kept for the next RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggro;
using Aggro.Core;
using CrashoutCrew_SkysTheLimit;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>A host's level: a stack of seven on the first item, held by the player and in the holder, every body pinned.</summary>
sealed class Level
{
    /// <summary>
    /// Items are in stack order with the base first, and the asserts index them by height: member i
    /// sits i units above the base.
    /// </summary>
    public readonly Grabbable[] Items;
    public readonly GrabbableHolder Holder;
    public readonly PlayerGrabber Grabber;

    public Level()
    {
        Host.Start();
        Items = Host.Stack(7);
        Holder = Host.Spawn<GrabbableHolder>("holder", new Vector3(10, 0, 0));
        // Id 2 is the serverHolderId the placed test expects, and it differs from the second
        // holder the break test adds with id 1.
        Holder.id = 2;
        // Grabbed positions are expected at this spot plus i on y. The base is then linked to both
        // the holder and the player, so every transition has a link to clear or replace.
        Grabber = Host.Spawn<PlayerGrabber>("player", new Vector3(0, 1, 5));
        (Base.serverHolderEntity, Base.serverHolderId, Holder.heldItem) = (Holder.entity, 2, Base.entity);
        (Base.serverPlayerEntity, Grabber.heldItem) = (Grabber.entity, Base.entity);
        // Pinning every body makes any transition that frees the stack show up as a change in
        // isKinematic.
        foreach (var item in Items)
            item.entity.rigidbody.isKinematic = true;
    }

    public Grabbable Base => Items[0];

    /// <summary>Puts every body in the opposite state, far from anywhere the stack goes.</summary>
    public void DisturbBodies()
    {
        // Flipping each flag and moving every body to -50 means no replay assertion can pass if
        // the client leaves the bodies alone.
        foreach (var body in Bodies)
            (body.isKinematic, body.position) = (!body.isKinematic, new Vector3(-50, 0, 0));
    }
    /// <summary>
    /// A new array is built on each access, but its entries are the live bodies, so changes made
    /// through it stick.
    /// </summary>
    public Rigidbody[] Bodies => Items.Select(i => i.entity.rigidbody).ToArray();

    /// <summary>
    /// Captures each item's body state, flags, links, base reference and stack count, plus whether
    /// the holder and grabber hold something. Equal strings mean two levels ended in the same
    /// state, or one level was left unchanged.
    /// </summary>
    public string Fingerprint() => string.Join("; ", Items.Select(i =>
        $"{i.entity.rigidbody.isKinematic} {i.entity.transform.position} {i._isInteractable} {i._serverIsOutbounding} " +
        $"{i.serverPlayerEntity != Entity.invalid} {i.serverHolderEntity != Entity.invalid} {i.Network_baseGrabbable != null} {i._stack.Count}"))
        + $" | {Holder.heldItem != Entity.invalid} {Grabber.heldItem != Entity.invalid}";
}

public class StackTests
{
    /// <summary>
    /// The drop call always uses the same position, an upward velocity and no rotation, which the
    /// fingerprint comparisons rely on.
    /// </summary>
    static readonly Dictionary<string, Action<Grabbable, Level>> Transitions = new()
    {
        ["grabbed"] = (g, level) => g.ServerPlayerGrabbed(level.Grabber),
        ["placed"] = (g, level) => g.ServerPlaceInHolder(level.Holder),
        ["dropped"] = (g, _) => g.ServerPlayerDropped(new Vector3(1, 2, 3), new Vector3(0, 1, 0), Quaternion.identity),
        ["prepared"] = (g, _) => g.ServerPlayerPrepareForStacked(),
        ["removed"] = (g, _) => g.ServerRemoveFromHolder(),
        ["outbound"] = (g, level) => g.ServerReadyForOutboundTransition(level.Holder),
        ["inbound"] = (g, _) => g.ServerBackFromOutbound(),
        ["broken"] = (g, _) => g.ServerBreakEntireStack(),
    };

    /// <summary>
    /// Feeds every key of Transitions to the theories below, so adding an entry adds a case to
    /// each.
    /// </summary>
    public static TheoryData<string> TransitionNames => new(Transitions.Keys);

    /// <summary>
    /// The client half: a remote client whose own stack is stale and whose bodies are all wrong
    /// gets the snapshot and the RPC. Items from firstCovered on end as the server left them; the
    /// ones before are not touched.
    /// </summary>
    static void AssertClientReplays(Level level, int firstCovered = 0)
    {
        var bodies = level.Bodies;
        // The server's result must be recorded before the bodies are disturbed, because these
        // values are what the client must restore.
        var expected = bodies.Select(b => (b.isKinematic, b.position)).ToArray();
        level.DisturbBodies();
        // Clearing the base's stack as well as disturbing the bodies makes the client rebuild
        // everything from the snapshot rather than from local state.
        level.Base._stack.Clear();
        Host.PlayRemoteClient();
        NetworkClient.Update();
        for (int i = 0; i < bodies.Length; i++)
        {
            // For items before firstCovered, the expected flag is flipped, so the body must keep
            // its disturbed state. With firstCovered 1, a pinned base must read false, which is
            // what DisturbBodies left.
            Assert.Equal(expected[i].isKinematic ^ (i < firstCovered), bodies[i].isKinematic);
            // Positions are compared only for covered bodies the server left pinned.
            if (expected[i].isKinematic && i >= firstCovered)
                Assert.Equal(expected[i].position, bodies[i].position);
        }
    }

    [Fact]
    public void StackLimitSetBeforeTheSceneLoadReachesHoldersSpringsSlotsAndTheStackingUpdate()
    {
        Host.Start(stackLimit: 6);
        var holder = Host.Spawn<GrabbableHolder>("holder");
        holder.OnEntityCreated();
        var items = Host.Stack(3);

        Assert.Equal(6, holder.maximumStackHeight);
        Assert.Equal(6, items[0].springs.Length);
        // A fresh grabbable reports one less than the limit, 6 − 1 = 5, until the stacking update
        // recounts with three items: 6 − 3 = 3.
        Assert.Equal(5, items[0].Network_stackSlotsRemaining);
        items[0].OnUpdateSimulation();
        Assert.Equal(6 - 3, items[0].Network_stackSlotsRemaining);
    }

    [Fact]
    public void SpringLevelsFollowTheDatasetsThenKeepTheLastValue()
    {
        Host.Start(stackLimit: 6);
        var springs = Host.Grabbable().springs;

        // Frequency and damping change over the first four levels and then repeat their last value
        // for levels five and six.
        Assert.Equal(new float[] { 12, 14, 16, 20, 20, 20 }, springs.Select(s => s.angularFrequency));
        Assert.Equal(new[] { 1.125f, 1.5f, 2, 3, 3, 3 }, springs.Select(s => s.dampingRatio));
        // The distance and lerp multipliers keep changing at every level, so they are compared
        // after rounding to four places.
        Assert.Equal(new[] { 3f, 2.2f, 1.9333f, 1.8f, 1.72f, 1.6667f }, springs.Select(s => MathF.Round(s.distanceMultiplier, 4)));
        Assert.Equal(new[] { 1f, 0.6667f, 0.5f, 0.4f, 0.3333f, 0.2857f }, springs.Select(s => MathF.Round(s.lerpMultiplier, 4)));
    }

    [Fact]
    public void FreeSlotsAreSetOnTheServerOnly()
    {
        Host.Start();
        // The server is turned off before initialisation, so the grabbable sets up as a client.
        // The preset slot count must survive, while springs are still built for the default limit
        // of 32.
        NetworkServer.active = false;
        var body = Host.Spawn<Rigidbody>("client box");
        var grabbable = body.gameObject.AddComponent<Grabbable>();
        grabbable.Network_stackSlotsRemaining = 3;
        grabbable.OnInitializeBehaviour();

        Assert.Equal(3, grabbable.Network_stackSlotsRemaining);
        Assert.Equal(32, grabbable.springs.Length);
    }

    [Fact]
    public void PlayerGrabbedPinsTheStackToTheGrabber()
    {
        var level = new Level();
        level.Base.ServerPlayerGrabbed(level.Grabber);

        Assert.Equal(level.Grabber.entity, level.Base.serverPlayerEntity);
        Assert.Equal(Entity.invalid, level.Base.serverHolderEntity);
        for (int i = 0; i < 7; i++)
            Assert.Equal(new Vector3(0, 1 + i, 5), level.Bodies[i].position);
        // Clearing the last sound means the assertion after the replay sees only the sound the
        // client played.
        AudioManager.lastSfx = null;
        AssertClientReplays(level);
        Assert.Equal("pick_up", AudioManager.lastSfx);
    }

    [Fact]
    public void PlacedInHolderPinsTheStackToTheHolder()
    {
        var level = new Level();
        level.Base.ServerPlaceInHolder(level.Holder);

        Assert.Equal((Entity.invalid, level.Holder.entity, 2), (level.Base.serverPlayerEntity, level.Base.serverHolderEntity, level.Base.serverHolderId));
        for (int i = 0; i < 7; i++)
            Assert.Equal((true, new Vector3(10, i, 0)), (level.Bodies[i].isKinematic, level.Bodies[i].position));
        AssertClientReplays(level);
    }

    [Fact]
    public void PlayerDroppedFreesTheStackTurnedByTheFirstRotationLockedMember()
    {
        var level = new Level();
        // Body 2 is the first member with a rotation lock, and body 4 is locked on a different
        // axis. Every body is then expected at one shared rotation that differs from the tilted
        // input.
        level.Bodies[2].constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        level.Bodies[4].constraints = RigidbodyConstraints.FreezeRotationY;
        var tilted = new Quaternion(0.5f, 0.5f, 0, 0.70710677f);
        level.Base.ServerPlayerDropped(new Vector3(1, 2, 3), new Vector3(0, 1, 0), tilted);

        Assert.Equal(Entity.invalid, level.Base.serverPlayerEntity);
        for (int i = 0; i < 7; i++)
        {
            var body = level.Bodies[i];
            // Each body is freed, placed i units above the drop point and given the drop velocity.
            Assert.Equal((false, new Vector3(1, 2 + i, 3), new Vector3(0, 1, 0)), (body.isKinematic, body.position, body.velocity));
            Assert.Equal(0, Quaternion.Angle(new Quaternion(0, 0.57735026f, 0, 0.8164966f), body.rotation), 2);
        }
        AssertClientReplays(level);
    }

    [Theory]
    [InlineData("prepared")]
    [InlineData("removed")]
    public void PrepareForStackedAndRemovedFromHolderFreeTheStack(string transition)
    {
        var level = new Level();
        Transitions[transition](level.Base, level);

        Assert.All(level.Bodies, b => Assert.False(b.isKinematic));
        // Preparing clears only the player link, and removing clears only the holder link. Both
        // free every body.
        Assert.Equal(transition == "prepared", level.Base.serverPlayerEntity == Entity.invalid);
        Assert.Equal(transition == "removed", level.Base.serverHolderEntity == Entity.invalid);
        AssertClientReplays(level);
    }

    [Fact]
    public void ReadyForOutboundPinsTheMembersButNotTheBase()
    {
        var level = new Level();
        level.Base.ServerReadyForOutboundTransition(level.Holder);

        Assert.False(level.Base._isInteractable);
        Assert.All(level.Items, i => Assert.True(i._serverIsOutbounding));
        // The base is not moved. The members are pinned above the holder at (10, i, 0).
        Assert.Equal(Vector3.zero, level.Bodies[0].position);
        for (int i = 1; i < 7; i++)
            Assert.Equal(new Vector3(10, i, 0), level.Bodies[i].position);
        // Setting the flag back to true makes the replay prove that the client clears it again.
        // firstCovered 1 then checks that the client leaves the base body untouched.
        level.Base._isInteractable = true;
        AssertClientReplays(level, firstCovered: 1);
        Assert.False(level.Base._isInteractable);
    }

    [Fact]
    public void BackFromOutboundFreesTheMembersAndRealignsTheStack()
    {
        var level = new Level();
        // Every item starts in the outbound state with interaction off, as the outbound transition
        // leaves them.
        foreach (var item in level.Items)
            (item._isInteractable, item._serverIsOutbounding) = (false, true);
        level.Base.ServerBackFromOutbound();

        Assert.True(level.Base._isInteractable);
        Assert.All(level.Items, i => Assert.False(i._serverIsOutbounding));
        // The base stays pinned, while the members are freed and realigned above it at (0, i, 0).
        Assert.True(level.Bodies[0].isKinematic);
        for (int i = 1; i < 7; i++)
            Assert.Equal((false, new Vector3(0, i, 0)), (level.Bodies[i].isKinematic, level.Bodies[i].position));
        // The flag is turned off so that the replay must turn interaction back on.
        level.Base._isInteractable = false;
        AssertClientReplays(level, firstCovered: 1);
        Assert.True(level.Base._isInteractable);
    }

    [Fact]
    public void BreakEntireStackEmptiesTheHolderDropsThePlayerAndPushesEachMemberAway()
    {
        var level = new Level();
        // A second holder with id 1 holds the top member and must keep it, so only the holder the
        // base was linked to is emptied.
        var otherHolder = level.Holder.gameObject.AddComponent<GrabbableHolder>();
        (otherHolder.id, otherHolder.heldItem) = (1, level.Items[6].entity);
        level.Base.ServerBreakEntireStack();

        Assert.Equal((Entity.invalid, Entity.invalid, Entity.invalid), (level.Holder.heldItem, level.Grabber.heldItem, level.Base.serverPlayerEntity));
        Assert.Equal(level.Items[6].entity, otherHolder.heldItem);
        Assert.Equal(Entity.invalid, level.Base.serverHolderEntity);
        Assert.Empty(level.Base._stack);
        Assert.True(level.Base.tutorialStackBroken);
        Assert.All(level.Bodies, b => Assert.False(b.isKinematic));
        foreach (var member in level.Items.Skip(1))
        {
            var velocity = member.entity.rigidbody.velocity;
            // Each member gets a push of speed 2, checked to three places, that never points
            // downward. Each member also loses its base reference.
            Assert.Equal(2f, MathF.Sqrt(velocity.sqrMagnitude), 3);
            Assert.True(velocity.y >= 0);
            Assert.Null(member.Network_baseGrabbable);
        }
        AssertClientReplays(level);
    }

    [Theory]
    [MemberData(nameof(TransitionNames))]
    public void ACallOnAMemberActsOnTheWholeStackFromItsBase(string transition)
    {
        var fromBase = new Level();
        // The NotEqual check below proves the transition changed something, so the equality of the
        // base and member runs is not trivially true.
        var before = fromBase.Fingerprint();
        Transitions[transition](fromBase.Base, fromBase);
        var fromMember = new Level();
        Transitions[transition](fromMember.Items[3], fromMember);

        Assert.NotEqual(before, fromBase.Fingerprint());
        // Calling on member 3 of a fresh level must end exactly like calling on the base.
        Assert.Equal(fromBase.Fingerprint(), fromMember.Fingerprint());
    }

    [Theory]
    [MemberData(nameof(TransitionNames))]
    public void WithoutAnActiveServerEachTransitionWarnsAndChangesNothing(string transition)
    {
        var level = new Level();
        var before = level.Fingerprint();
        // The server is switched off after the level is built, so the transition must fail its
        // check, log the warning and leave every fingerprinted value as it was.
        NetworkServer.active = false;
        Debug.lastMessage = null;
        Transitions[transition](level.Base, level);

        Assert.EndsWith("called when server was not active", Debug.lastMessage);
        Assert.Equal(before, level.Fingerprint());
    }

    [Theory]
    [MemberData(nameof(TransitionNames))]
    public void OnAHostTheRpcHalfLeavesTheServersStateAlone(string transition)
    {
        var level = new Level();
        Transitions[transition](level.Base, level);
        // Bodies are disturbed after the server call. Delivering the RPC on the host must keep
        // that disturbed state, so the host does not apply the call a second time.
        level.DisturbBodies();
        var afterServer = level.Fingerprint();
        NetworkClient.Update();

        Assert.Equal(afterServer, level.Fingerprint());
    }

    [Fact]
    public void ASnapshotIsConsumedOnceAndTheNextRpcWalksTheLocalStack()
    {
        var level = new Level();
        level.Base.ServerRemoveFromHolder();
        // The first replay uses up the snapshot. The bodies are then pinned again and a bare RPC
        // is sent with invalid entities.
        AssertClientReplays(level);
        foreach (var body in level.Bodies)
            body.isKinematic = true;
        level.Base.RpcRemoveFromHolder(Entity.invalid, Entity.invalid, Entity.invalid, RoomType.Level);
        NetworkClient.Update();

        // Without a snapshot, the RPC frees only the base and leaves the six members pinned.
        Assert.Equal(new[] { false, true, true, true, true, true, true }, level.Bodies.Select(b => b.isKinematic));
    }

    [Theory]
    [InlineData("placed")]
    [InlineData("outbound")]
    [InlineData("grabbed")]
    public void AClientMissingTheHolderOrGrabberKeepsTheSnapshotForTheNextRpc(string transition)
    {
        var level = new Level();
        Transitions[transition](level.Base, level);
        // Without the holder or grabber, the client cannot apply the snapshot, so after the first
        // update every body stays free.
        Entity.Despawn(transition == "grabbed" ? level.Grabber.entity : level.Holder.entity);
        foreach (var body in level.Bodies)
            body.isKinematic = false;
        level.Base._stack.Clear();
        Host.PlayRemoteClient();
        NetworkClient.Update();
        Assert.All(level.Bodies, b => Assert.False(b.isKinematic));

        // A later break RPC arrives while the bodies are pinned. Every body ending free shows that
        // the kept snapshot was applied with it.
        level.Base.RpcBreakStack(Entity.invalid, Entity.invalid, Entity.invalid, Entity.invalid, RoomType.Level);
        foreach (var body in level.Bodies)
            body.isKinematic = true;
        NetworkClient.Update();
        Assert.All(level.Bodies, b => Assert.False(b.isKinematic));
    }
}
