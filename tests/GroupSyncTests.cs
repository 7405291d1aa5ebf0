/*
 * Tests how stacked grabbables keep their group in step between the test host's server side and a
 * remote client. The server side builds the group's membership and sends its state; the remote
 * client learns, records and corrects it. Each test first starts a fresh host through Host,
 * because clocks and network flags are shared statics. It builds a stack whose first item is the
 * root, and often switches to a remote client part-way through. Send runs one server send at a
 * chosen time, Deliver sets the clock and drains the client's queue, and Frame poses the group's
 * entity and runs the client's late update.
 */
using System.Collections.Generic;
using System.Linq;
using Aggro.Core;
using CrashoutCrew_SkysTheLimit;
using Mirror;
using UnityEngine;
using Xunit;

public class GroupSyncTests
{
    /// <summary>
    /// A 10° turn about the up axis: a unit quaternion holds half the angle, so y is sin 5° and w
    /// is cos 5°.
    /// </summary>
    static readonly Quaternion TenDegrees = new(0, 0.08715574f, 0, 0.9961947f);

    static ExtendedPredictedRigidbodyGroup Extended(Component component) => component.gameObject.GetComponent<ExtendedPredictedRigidbodyGroup>();

    /// <summary>The server's send of the group's state at sentAt; the server is on for the send alone.</summary>
    static void Send(PredictedRigidbodyGroup group, double sentAt)
    {
        // The server flag is saved and put back, so a test that already plays a remote client
        // stays one after the send. _serverSendRpc is forced on so this call sends, as the tick 2
        // in the moving-group test shows.
        bool wasActive = NetworkServer.active;
        (NetworkServer.active, NetworkTime.time, group._serverSendRpc) = (true, sentAt, true);
        group.OnUpdatePresentationLate();
        NetworkServer.active = wasActive;
    }

    static void Deliver(double now)
    {
        // Both clocks are set before the queue is drained, so a state received here counts as
        // arriving at now: LearntGroup's send at 0.96 is recorded at 1.
        NetworkTime.time = NetworkTime.predictedTime = now;
        NetworkClient.Update();
    }

    /// <summary>One client frame: the body stands at position and rotation, then the group's late update runs.</summary>
    static void Frame(PredictedRigidbodyGroup group, double now, Vector3 position, Quaternion rotation = default, double? predicted = null)
    {
        (NetworkTime.time, NetworkTime.predictedTime) = (now, predicted ?? now);
        // A default Quaternion is all zeros, which is not a rotation, so a zero w is taken as
        // "none given" and becomes identity.
        group.entity.transform.SetPositionAndRotation(position, rotation.w == 0 ? Quaternion.identity : rotation);
        group.OnUpdateSimulationLate();
    }

    /// <summary>A remote client that has learnt the group from the server's state sent at 0.96 and recorded it at 1.</summary>
    static PredictedRigidbodyGroup LearntGroup(int count, out Grabbable[] items)
    {
        // The stack is built while the server is on, so membership exists before the client turns
        // remote and receives the state sent at 0.96.
        Host.Start();
        items = Host.Stack(count);
        Host.PlayRemoteClient();
        var group = items[0].entity.predictedRigidbodyGroup;
        Send(group, 0.96);
        Deliver(1);
        return group;
    }

    [Fact]
    public void ServerMembershipKeepsTheRootFirstAndMarksTheGroupDirty()
    {
        Host.Start();
        var items = Host.Stack(3);
        var group = items[0].entity.predictedRigidbodyGroup;
        var e = Host.Entities(items);
        // Dirty bits are cleared before each change, so a nonzero value afterwards comes from that
        // change alone.
        void Check(System.Action change, params Entity[] expected)
        {
            group.ClearAllDirtyBits();
            change();
            Assert.Equal(expected, Extended(group).serverGroup);
            Assert.NotEqual(0ul, group.syncVarDirtyBits);
        }

        Check(() => group.ServerAddToGroup(e[1]), e[0], e[1], e[2]);
        Check(() => group.ServerRemoveFromGroup(e[1]), e[0], e[2]);
        // Clearing also drops the root; the next add puts the root back in front of the new
        // member.
        Check(() => group.ServerClearGroup());
        Check(() => group.ServerAddToGroup(e[1]), e[0], e[1]);
        Check(() => group.ServerResetGroup(), e[0]);
        // Adding the root again gives no duplicate, and removing the root leaves it in place, so
        // the list ends e0, e1.
        group.ServerAddToGroup(e[0]);
        group.ServerAddToGroup(e[1]);
        group.ServerRemoveFromGroup(e[0]);
        Assert.Equal(new[] { e[0], e[1] }, Extended(group).serverGroup);
    }

    [Fact]
    public void AGroupThatStartsMovingSendsItsPayloadWithARisingTick()
    {
        Host.Start();
        var items = Host.Stack(3);
        var group = items[0].entity.predictedRigidbodyGroup;
        group.constrainedUpRight = true;
        var sent = new List<ExtendedRigidbodyGroupSyncMsg>();
        NetworkClient.ReplaceHandler<ExtendedRigidbodyGroupSyncMsg>(sent.Add);
        items[0].entity.rigidbody.velocity = new Vector3(1, 0, 0);
        group.SetDirty();

        // The first simulation step turns the dirty state into a pending send and clears the dirty
        // bits. The second step finds nothing newly dirtied and leaves no send pending, so the
        // automatic send and the forced one give ticks 1 and 2.
        group.OnUpdateSimulationLate();
        Assert.Equal((true, 0ul), (group._serverSendRpc, group.syncVarDirtyBits));
        group.OnUpdatePresentationLate();
        group.OnUpdateSimulationLate();
        Assert.False(group._serverSendRpc);
        group.OnUpdatePresentationLate();
        Send(group, 0);
        NetworkClient.Update();

        Assert.Equal(new uint[] { 1, 2 }, sent.Select(m => m.tick));
        var payload = sent[0].payload;
        Assert.Equal((group.netId, (byte)3), (sent[0].netId, payload.count));
        // count is 3, yet only the two followers' entities travel; the root is left out.
        Assert.Equal(Host.Entities(items.Skip(1)), payload.entities);
        // Only the moving root of this upright group gets flag 3; the still followers get 0 and
        // zero velocities.
        Assert.Equal(new byte[] { 3, 0, 0 }, payload.flags);
        Assert.Equal(new[] { new Vector3(1, 0, 0), Vector3.zero, Vector3.zero }, payload.velocities);
    }

    [Fact]
    public void TheSendIntervalFollowsWhetherAnyMemberMoves()
    {
        Host.Start();
        var items = Host.Stack(2);
        var group = items[0].entity.predictedRigidbodyGroup;
        // With nothing moving, the interval is 1 and every dirty bit is set. A spin on a single
        // follower switches the group to the dynamic minimum interval.
        group.UpdateServer();
        Assert.Equal((1f, ulong.MaxValue), (group.syncInterval, group.syncVarDirtyBits));
        items[1].entity.rigidbody.angularVelocity = new Vector3(0, 6, 0);
        group.UpdateServer();
        Assert.Equal(group.dynamicMinSyncInterval, group.syncInterval);

        // An emptied group with clean bits keeps interval 1 and does not dirty itself.
        group.ServerClearGroup();
        group.ClearAllDirtyBits();
        group.UpdateServer();
        Assert.Equal((1f, 0ul), (group.syncInterval, group.syncVarDirtyBits));
    }

    [Fact]
    public void ARemoteClientLearnsTheGroupAndStartsAnewWhenItsOrderChanges()
    {
        var group = LearntGroup(3, out var items);
        var e = Host.Entities(items);
        Assert.Equal(e, Extended(group).lastRecorded.group.Select(s => s.entity));
        Frame(group, 2, new Vector3(0, 5, 0));
        Assert.Equal(new[] { 1.0, 2.0 }, Extended(group).stateHistory.Keys);

        // The server is on only for the remove and re-add, which moves e1 behind e2.
        NetworkServer.active = true;
        group.ServerRemoveFromGroup(e[1]);
        group.ServerAddToGroup(e[1]);
        NetworkServer.active = false;
        Send(group, 2.96);
        Deliver(3);

        // The new order replaces the record, and the history restarts with the single key 3
        // instead of keeping 1 and 2.
        Assert.Equal(new[] { e[0], e[2], e[1] }, Extended(group).lastRecorded.group.Select(s => s.entity));
        Assert.Equal(new[] { 3.0 }, Extended(group).stateHistory.Keys);
    }

    [Theory]
    [InlineData("slow")]
    [InlineData("fast")]
    [InlineData("turned only")]
    public void ANewerServerStateSnapsSlowBodiesMovesFastOnesAndSkipsPositionsThatAgree(string kind)
    {
        // For the server's send at 2, both bodies are shifted by z + 1 (not in the turned-only
        // case) and turned 10°. The client's bodies are then put back before delivery at 2.
        var group = LearntGroup(2, out var items);
        var bodies = items.Select(i => i.entity.rigidbody).ToArray();
        var offset = kind == "turned only" ? Vector3.zero : new Vector3(0, 0, 1);
        foreach (var body in bodies)
            (body.velocity, body.position, body.rotation) = (kind == "fast" ? new Vector3(3, 0, 0) : Vector3.zero, body.position + offset, TenDegrees);
        Send(group, 2);
        foreach (var body in bodies)
            (body.position, body.rotation) = (body.position - offset, Quaternion.identity);
        Deliver(2);

        // Slow and fast bodies end at z 1 and 10°. When positions agree, the turn alone is not
        // applied, so turned-only bodies stay at z 0 with no rotation.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(kind == "turned only" ? 0 : 1, bodies[i].position.z, 0.01f);
            Assert.Equal(kind == "turned only" ? 0 : 10, Quaternion.Angle(Quaternion.identity, bodies[i].rotation), 0.1f);
        }
        // A slow state replaces the history with one key, 2.04: as 1 is 0.04 after the 0.96 send,
        // 2.04 is 0.04 after this send at 2. The fast and turned-only cases keep keys 1 and 2.
        Assert.Equal(kind == "slow" ? new[] { 2.04 } : new[] { 1.0, 2.0 }, Extended(group).stateHistory.Keys.Select(k => System.Math.Round(k, 3)));
    }

    [Theory]
    [InlineData(1.46, 2f)]
    [InlineData(0.46, 0.5f)]
    public void AStateFromThePastIsReplayedThroughTheHistoryOrAppliedWhenOlderThanIt(double sentAt, float expectedX)
    {
        var group = LearntGroup(1, out var items);
        var body = items[0].entity.rigidbody;
        // The history holds x 0 at key 1, x 1 at key 2 and x 2 at key 3. The server reports x 0.5
        // with z 1, and the client is back at x 2 before delivery.
        Frame(group, 2, new Vector3(1, 0, 0));
        Frame(group, 3, new Vector3(2, 0, 0));
        body.position = new Vector3(0.5f, 0, 1);
        Send(group, sentAt);
        body.position = new Vector3(2, 0, 0);
        Deliver(3);

        // Sent at 1.46, the state lands between keys 1 and 2 and is replayed through the later
        // keys: x ends at 2 and z 1 carries over. Sent at 0.46, it is older than key 1 and is
        // applied as sent, leaving x at 0.5.
        Assert.Equal(expectedX, body.position.x, 0.02f);
        Assert.Equal(1, body.position.z, 0.02f);
    }

    [Fact]
    public void StaleTicksTheServersOwnMessagesAndUnknownGroupsAreIgnored()
    {
        Host.Start();
        var group = Host.Grabbable().entity.predictedRigidbodyGroup;
        var holder = Host.Spawn<GrabbableHolder>("holder");
        Send(group, 1);
        Deliver(1);
        Host.PlayRemoteClient();
        // Copying the server's counter into the last tick makes the next send stale, so it is
        // dropped.
        group._lastTick = group._serverTick;
        Send(group, 1);
        // An unknown netId and the netId of an object without a group are dropped whatever their
        // tick; only the later fresh send is recorded.
        NetworkServer.SendToAll(new ExtendedRigidbodyGroupSyncMsg { netId = 999999, tick = 9, payload = ExtendedRigidbodyGroupPayload.Create() });
        NetworkServer.SendToAll(new ExtendedRigidbodyGroupSyncMsg { netId = holder.netId, tick = 9, payload = ExtendedRigidbodyGroupPayload.Create() });
        Deliver(1);
        Assert.Empty(Extended(group).lastRecorded.group);

        Send(group, 1);
        Deliver(1);
        Assert.Single(Extended(group).lastRecorded.group);
    }

    [Fact]
    public void TheSpawnStateCarriesThePayloadInTheInitialStateOnly()
    {
        Host.Start();
        var items = Host.Stack(2);
        var group = items[0].entity.predictedRigidbodyGroup;
        var initial = new NetworkWriter();
        // A later serialize writes no bytes but leaves a send pending; the payload goes only into
        // the initial state.
        group.OnSerialize(initial, true);
        var later = new NetworkWriter();
        group.OnSerialize(later, false);
        Assert.Empty(later.ToArray());
        Assert.True(group._serverSendRpc);

        Host.PlayRemoteClient();
        var reader = new NetworkReader(initial.ToArray());
        // A non-initial read consumes and records nothing. The initial read then uses every byte
        // and learns both entities.
        group.OnDeserialize(reader, false);
        Assert.Empty(Extended(group).lastRecorded.group);
        group.OnDeserialize(reader, true);
        Assert.Equal(0, reader.Remaining);
        Assert.Equal(Host.Entities(items), Extended(group).lastRecorded.group.Select(s => s.entity));
    }

    [Fact]
    public void AClientOnlyGroupRecordsItsChangesThrottledCappedAndAsDeltas()
    {
        var group = LearntGroup(1, out _);
        var history = Extended(group).stateHistory;
        group.stateHistoryLimit = 3;

        // x 0.05 at time 2 is not kept, x 1 at 2.001 is, and x 2 at 2.005 is not. A frame whose
        // predicted time is again 2.001 adds nothing, so the keys are 1 and 2.001, and that delta
        // is x 1 minus x 0.
        Frame(group, 2, new Vector3(0.05f, 0, 0));
        Frame(group, 2.001, new Vector3(1, 0, 0));
        Frame(group, 2.005, new Vector3(2, 0, 0));
        Frame(group, 3, new Vector3(2, 0, 0), predicted: 2.001);
        Assert.Equal(new[] { 1.0, 2.001 }, history.Keys);
        Assert.Equal(new Vector3(1, 0, 0), history[2.001].group[0].positionDelta);

        Frame(group, 4, new Vector3(1, 0, 0), TenDegrees);
        Frame(group, 5, new Vector3(3, 0, 0), TenDegrees);
        // With a limit of 3, keys 4 and 5 push key 1 out. Key 5's delta is taken from the last
        // kept state: x 3 minus x 1.
        Assert.Equal(new[] { 2.001, 4.0, 5.0 }, history.Keys);
        Assert.Equal(10, Quaternion.Angle(Quaternion.identity, history[4].group[0].rotationDelta), 0.1f);
        Assert.Equal(new Vector3(2, 0, 0), history[5].group[0].positionDelta);

        group.ClientClearState();
        Assert.Empty(history);
    }

    [Fact]
    public void AMemberThatNoLongerExistsKeepsItsSlotWithZeroValues()
    {
        Host.Start();
        var items = Host.Stack(3);
        var group = items[0].entity.predictedRigidbodyGroup;
        // The velocity is set before the despawn, yet the slot goes out with flag 0, near-zero
        // position and identity rotation, and the client keeps the slot's entity.
        items[1].entity.rigidbody.velocity = new Vector3(0, 0, 9);
        Entity.Despawn(items[1].entity);
        var writer = new NetworkWriter();
        group.OnSerialize(writer, true);
        var payload = new NetworkReader(writer.ToArray()).ReadExtendedRigidbodyGroupPayload();
        Assert.Equal(0, payload.flags[1]);
        Assert.True(payload.positions[1].sqrMagnitude < 1e-4f && Quaternion.Angle(Quaternion.identity, payload.rotations[1]) < 0.5f);

        Host.PlayRemoteClient();
        Send(group, 0.96);
        Deliver(1);
        var slot = Extended(group).stateHistory[1].group[1];
        Assert.Equal((items[1].entity, Vector3.zero, Quaternion.identity), (slot.entity, slot.position, slot.rotation));
    }
}
