using System;
using System.Collections.Generic;
using System.Linq;
using Aggro.Core;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrashoutCrew_SkysTheLimit.Patches
{
    // PredictedRigidbodyGroup.cs
    [HarmonyPatch(typeof(PredictedRigidbodyGroup))]
    public static class PredictedRigidbodyGroup_Patches
    {
        [HarmonyPatch(nameof(PredictedRigidbodyGroup.OnEntityCreated))]
        [HarmonyPrefix]
        public static bool OnEntityCreated(PredictedRigidbodyGroup __instance)
        {
            var extended = GetExtendedData(__instance);
            __instance.motionSmoothingVelocityThresholdSqr = __instance.motionSmoothingVelocityThreshold * __instance.motionSmoothingVelocityThreshold;
            __instance.motionSmoothingAngularVelocityThresholdSqr = __instance.motionSmoothingAngularVelocityThreshold * __instance.motionSmoothingAngularVelocityThreshold;
            __instance.positionCorrectionThresholdSqr = __instance.positionCorrectionThreshold * __instance.positionCorrectionThreshold;
            __instance.predictedRigidbody = __instance.entity.rigidbody;
            __instance.predictedRigidbodyTransform = __instance.entity.transform;
            __instance.tf = __instance.predictedRigidbodyTransform;
            // The squared thresholds and the cached references are set on every peer. Only the
            // server keeps a member list.
            if (!__instance.isServer) return false;
            // The server group starts with the root alone, so the root is already at index 0
            // before any additions.
            extended.serverGroup.Clear();
            extended.serverGroup.Add(__instance.entity);
            return false;
        }

        private static ExtendedPredictedRigidbodyGroup GetExtendedData(PredictedRigidbodyGroup basePrg)
        {
            if (!basePrg.TryGetComponent<ExtendedPredictedRigidbodyGroup>(out var extended))
            {
                extended = basePrg.gameObject.AddComponent<ExtendedPredictedRigidbodyGroup>();
            }
            return extended;
        }

        private static List<Entity> GetExtendedGroup(PredictedRigidbodyGroup group)
        {
            var extended = GetExtendedData(group);
            return extended.serverGroup;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerAddToGroup))]
        [HarmonyPrefix]
        public static bool OnServerAddToGroup(PredictedRigidbodyGroup __instance, Entity e)
        {
            if (!NetworkServer.active) return true;
            // The root cannot be added as a member because it is already held at index 0.
            if (e == __instance.entity) return false;

            var serverGroup = GetExtendedGroup(__instance);

            // The root is put back at the front if a clear emptied the list, because receivers
            // treat entry 0 as the root.
            if (!serverGroup.Contains(__instance.entity)) serverGroup.Insert(0, __instance.entity);
            if (!serverGroup.Contains(e)) serverGroup.Add(e);

            __instance.SetDirty();
            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerRemoveFromGroup))]
        [HarmonyPrefix]
        public static bool OnServerRemoveFromGroup(PredictedRigidbodyGroup __instance, Entity e)
        {
            if (!NetworkServer.active) return true;
            // The root cannot be removed as a member, because receivers treat entry 0 as the root.
            if (e == __instance.entity) return false;

            var serverGroup = GetExtendedGroup(__instance);
            serverGroup.Remove(e);

            __instance.SetDirty();
            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerResetGroup))]
        [HarmonyPrefix]
        public static bool OnServerResetGroup(PredictedRigidbodyGroup __instance)
        {
            if (!NetworkServer.active) return true;

            var serverGroup = GetExtendedGroup(__instance);
            serverGroup.Clear();
            serverGroup.Add(__instance.entity);

            __instance.SetDirty();
            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerClearGroup))]
        [HarmonyPrefix]
        public static bool OnServerClearGroup(PredictedRigidbodyGroup __instance)
        {
            if (!NetworkServer.active) return true;

            var serverGroup = GetExtendedGroup(__instance);
            // After a clear the group has no root, so payloads carry a count of 0 until
            // OnServerAddToGroup puts the root back.
            serverGroup.Clear();

            __instance.SetDirty();
            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerTeleport), new Type[] { typeof(List<Vector3>), typeof(List<Quaternion>) })]
        [HarmonyPrefix]
        public static bool OnServerTeleport1(PredictedRigidbodyGroup __instance, List<Vector3> positions, List<Quaternion> rotations)
        {
            if (!NetworkServer.active) return true;

            var groupArr = GetExtendedGroup(__instance).ToArray();
            // An empty group falls through to the original method.
            if (groupArr.Length == 0) return true;

            // The positions list is passed unchecked. Its length is expected to match the group
            // size.
            var posArr = positions.ToArray();
            var rotArr = rotations.ToArray();
            var velArr = new Vector3[groupArr.Length];

            StackNetworkHandler.TeleportInternal(groupArr, posArr, rotArr, velArr);

            var msg = new ServerTeleportMsg1 { entities = groupArr, positions = posArr, rotations = rotArr };
            NetworkServer.SendToAll(msg, Channels.Reliable);

            // Clearing history right after the teleport stops clients from correcting the
            // teleported bodies back toward positions recorded before it. On a host this acts
            // locally.
            ClientClearState(groupArr);

            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerTeleport), new Type[] { typeof(List<Vector3>), typeof(Quaternion) })]
        [HarmonyPrefix]
        public static bool OnServerTeleport2(PredictedRigidbodyGroup __instance, List<Vector3> positions, Quaternion rotation)
        {
            if (!NetworkServer.active) return true;

            var groupArr = GetExtendedGroup(__instance).ToArray();
            if (groupArr.Length == 0) return true;

            var posArr = positions.ToArray();
            // Only one rotation is sent. Each client expands it back to one per entity.
            var rotArr = Enumerable.Repeat(rotation, groupArr.Length).ToArray();
            var velArr = new Vector3[groupArr.Length];

            StackNetworkHandler.TeleportInternal(groupArr, posArr, rotArr, velArr);

            var msg = new ServerTeleportMsg2 { entities = groupArr, positions = posArr, rotation = rotation };
            NetworkServer.SendToAll(msg, Channels.Reliable);

            ClientClearState(groupArr);

            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ServerTeleport), new Type[] { typeof(List<Vector3>), typeof(Vector3), typeof(Quaternion) })]
        [HarmonyPrefix]
        public static bool OnServerTeleport3(PredictedRigidbodyGroup __instance, List<Vector3> positions, Vector3 velocity, Quaternion rotation)
        {
            if (!NetworkServer.active) return true;

            var groupArr = GetExtendedGroup(__instance).ToArray();
            if (groupArr.Length == 0) return true;

            var posArr = positions.ToArray();
            var rotArr = Enumerable.Repeat(rotation, groupArr.Length).ToArray();
            var velArr = Enumerable.Repeat(velocity, groupArr.Length).ToArray();

            StackNetworkHandler.TeleportInternal(groupArr, posArr, rotArr, velArr);

            var msg = new ServerTeleportMsg3 { entities = groupArr, positions = posArr, velocity = velocity, rotation = rotation };
            NetworkServer.SendToAll(msg, Channels.Reliable);

            ClientClearState(groupArr);

            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.OnUpdateSimulationLate))]
        [HarmonyPrefix]
        public static bool OnUpdateSimulationLate(PredictedRigidbodyGroup __instance)
        {
            var extended = GetExtendedData(__instance);

            if (__instance.isServer)
            {
                // if we are moving, someone should know
                if (__instance.IsMoving())
                {
                    // if we were not last frame, make sure rpc is sent this frame
                    if (!__instance._wasMovingLastFrame)
                    {
                        // When movement starts, the RPC is forced out this frame and the dirty
                        // bits are cleared, so the next regular sync does not send the same data
                        // again.
                        __instance._serverSendRpc = true;
                        __instance.ClearAllDirtyBits();
                    }
                    __instance._wasMovingLastFrame = true;
                }
                else
                {
                    __instance._wasMovingLastFrame = false;
                }
            }

            // Only the client should be recording for prediction
            if (!(__instance.isClientOnly && extended.lastRecorded.group.Count > 0)) return false;

            if (__instance.onlyRecordChanges)
            {
                bool hasChanged = false;
                foreach (var v in extended.lastRecorded.group)
                {
                    // There is no need to perform this check if the target no longer exists
                    if (!v.entity.Exists()) continue;

                    v.entity.predictedRigidbodyGroup.tf.GetPositionAndRotation(out Vector3 pos, out Quaternion rot);

                    // The comparison is against the last recorded state, not against the previous
                    // frame. Slow drift therefore still triggers a record once it passes the
                    // threshold.
                    bool hasPosChanged = (v.position - pos).sqrMagnitude >= __instance.positionCorrectionThresholdSqr;
                    bool hasRotChanged = Quaternion.Angle(v.rotation, rot) >= __instance.rotationCorrectionThreshold;

                    if (hasPosChanged || hasRotChanged)
                    {
                        hasChanged = true;
                        break;
                    }
                }

                if (!hasChanged) return false;
            }

            __instance.RecordState();
            return false;
        }


        [HarmonyPatch(nameof(PredictedRigidbodyGroup.RecordState))]
        [HarmonyPrefix]
        public static bool RecordState(PredictedRigidbodyGroup __instance)
        {
            var extended = GetExtendedData(__instance);

            double time = NetworkTime.time;
            // This throttles recording to at most one state per recordInterval of network time.
            // The timestamp stored with the state is the predicted time, not this value.
            if (time < __instance.lastRecordTime + __instance.recordInterval) return false;
            __instance.lastRecordTime = time;

            double timestamp = NetworkTime.predictedTime;
            // Silently ignore if timestamp already exists, otherwise Keyframes would
            // start overwriting in at the wrong cursor index in RpcUpdateState()
            if (timestamp == extended.lastRecorded.timestamp) return false;

            // limit both ways. it's easy to accidentally set it too high and then all
            // datapoints clear instantly / too many.
            if (extended.stateHistory.Count >= __instance.stateHistoryLimit) extended.stateHistory.RemoveAt(0);

            // gather all entities in the chunk
            // -> RecordState can be called when no transform actually changed. never assume the
            //    object is moving just because RecordState was called.
            //    (might happen in OnUpdateSimulationLate if onlyRecordChanges is turned off)
            var originalIds = new List<Entity>();
            for (int i = 0; i < extended.lastRecorded.group.Count; ++i)
                originalIds.Add(extended.lastRecorded.group[i].entity);

            int historyCount = extended.stateHistory.Count;
            var lastState = new ExtendedRigidbodyGroupState();
            // A fresh state is used when there is no history, and in that case no deltas are read
            // from it.
            if (historyCount > 0) lastState = extended.stateHistory.Values[historyCount - 1];

            var state = new ExtendedRigidbodyGroupState
            {
                timestamp = timestamp
            };

            for (int i = 0; i < originalIds.Count; ++i)
            {
                var id = originalIds[i];
                var position = Vector3.zero;
                var rotation = Quaternion.identity;
                var velocity = Vector3.zero;
                var angularVelocity = Vector3.zero;

                // An entity that no longer exists is still given a slot, with zero and identity
                // values, so the indices stay lined up with lastRecorded and with the server
                // payload.
                if (id.Exists())
                {
                    var prg = id.predictedRigidbodyGroup;
                    prg.tf.GetPositionAndRotation(out position, out rotation);
                    velocity = prg.predictedRigidbody.velocity;
                    angularVelocity = prg.predictedRigidbody.angularVelocity;
                }

                // Delta
                var positionDelta = Vector3.zero;
                var velocityDelta = Vector3.zero;
                var angularVelocityDelta = Vector3.zero;
                var rotationDelta = Quaternion.identity;

                if (historyCount > 0)
                {
                    // This assumes the previous state's group has at least as many entries as this
                    // one, because it is indexed by position. ProcessPayload clears history
                    // whenever the group size or order changes, which keeps the indices aligned.
                    var lastEntry = lastState.group[i];

                    positionDelta = position - lastEntry.position;
                    velocityDelta = velocity - lastEntry.velocity;
                    // The rotation delta is stored as current * inverse(previous) so that
                    // CorrectHistory can rebuild the rotation as delta * base.
                    rotationDelta = rotation * Quaternion.Inverse(lastEntry.rotation);
                    rotationDelta = rotationDelta.normalized; // avoid drift
                    angularVelocityDelta = angularVelocity - lastEntry.angularVelocity;
                }

                state.group.Add(new RigidbodyGroupEntryState
                {
                    entity = id,
                    positionDelta = positionDelta,
                    position = position,
                    rotationDelta = rotationDelta,
                    rotation = rotation,
                    velocityDelta = velocityDelta,
                    velocity = velocity,
                    angularVelocityDelta = angularVelocityDelta,
                    angularVelocity = angularVelocity
                });
            }

            extended.stateHistory.Add(timestamp, state);

            extended.lastRecorded = state;

            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.UpdateServer))]
        [HarmonyPrefix]
        public static bool UpdateServer(PredictedRigidbodyGroup __instance)
        {
            var extended = GetExtendedData(__instance);

            if (__instance.reduceSendsWhileIdle)
            {
                bool groupIsMoving = extended.serverGroup.Any((Entity t) => t.Exists() && t.predictedRigidbodyGroup.IsMoving());
                // While idle or empty, the send interval is 1 second, and while any member moves
                // it uses dynamicMinSyncInterval.
                __instance.syncInterval = (!groupIsMoving || extended.serverGroup.Count <= 0) ? 1f : __instance.dynamicMinSyncInterval;
            }

            if (extended.serverGroup.Count <= 0) return false;
            __instance.SetDirty();
            return false;
        }

        private static ExtendedRigidbodyGroupState GetRigidbodyGroupState(PredictedRigidbodyGroup prg, ExtendedRigidbodyGroupPayload payload, double timestamp)
        {
            var state = new ExtendedRigidbodyGroupState();
            state.timestamp = timestamp;
            for (int i = 0; i < payload.count; ++i)
            {
                state.group.Add(new RigidbodyGroupEntryState
                {
                    // i=0 is root NB, i>0 is payload.entities for i-1
                    entity = (i == 0) ? prg.entity : payload.entities[i - 1],
                    position = payload.positions[i],
                    rotation = payload.rotations[i],
                    velocity = payload.velocities[i],
                    angularVelocity = payload.angularVelocities[i]
                });
            }
            return state;
        }

        private static void OnReceivedState(PredictedRigidbodyGroup prg, in ExtendedRigidbodyGroupState groupState)
        {
            var currentPositions = new List<Vector3>();
            var currentPositionSqrMagnitudes = new List<float>();
            var currentRotations = new List<Quaternion>();

            for (int i = 0; i < groupState.group.Count; ++i)
            {
                var entry = groupState.group[i];
                var pos = Vector3.zero;
                var rot = Quaternion.identity;
                if (entry.entity.Exists())
                {
                    entry.entity.predictedRigidbodyGroup.predictedRigidbodyTransform.GetPositionAndRotation(out pos, out rot);
                }
                currentPositions.Add(pos);
                currentRotations.Add(rot);
                currentPositionSqrMagnitudes.Add(Vector3.SqrMagnitude(entry.position - pos));
            }

            // server sends position of the object while it is moving. it stops syncing when the object stops moving.
            // to correct the last sent position even when not moving, we should constantly compare the last received
            // state's position/rotation with our current position/rotation.
            if (prg.compareLastFirst)
            {
                // When nothing differs beyond the thresholds, the state is only recorded and no
                // correction is attempted.
                bool alreadyProcessed = true;
                for (int i = 0; i < groupState.group.Count; ++i)
                {
                    // position is compared with tolerance because hard snap is noticeable.
                    // rotation is compared with tolerance because fetching Quaternion.Angle
                    // is expensive, and most rotations don't move anyway.
                    if (currentPositionSqrMagnitudes[i] >= prg.positionCorrectionThresholdSqr ||
                        Quaternion.Angle(groupState.group[i].rotation, currentRotations[i]) >= prg.rotationCorrectionThreshold)
                    {
                        alreadyProcessed = false;
                        break;
                    }
                }
                if (alreadyProcessed)
                {
                    // Keep recording server position updates so that if we stop updating entirely
                    // history still exists for when movement resumes.
                    //
                    // Any latency caused by this is inconsequential to the client since the server
                    // doesn't send replication messages unless the client is moving.
                    prg.RecordState();
                    return;
                }
            }

            // Always record state - this enables lag compensation if we receive a state that's
            // so old that it's outside of history which will cause us to snap to it
            prg.RecordState();

            var extended = GetExtendedData(prg);

            // the correction buffer can only wrap around if we aren't getting enough data to have a buffer size of stateHistoryLimit.
            // just skip everything until we have enough.
            if (extended.stateHistory.Count < 2) return;

            var oldest = extended.stateHistory.Values[0];
            var newest = extended.stateHistory.Values[extended.stateHistory.Count - 1];

            // A state older than all of history cannot be interpolated, so it is applied directly.
            if (groupState.timestamp < oldest.timestamp)
            {
                // if it's older than the oldest entry, insertion would fail.
                // log a warning for now.
                if (extended.stateHistory.Count >= prg.stateHistoryLimit)
                    Debug.LogWarning($"Hard correcting client object {prg.name} because the client is too far behind the server. History of size={extended.stateHistory.Count} @ t={groupState.timestamp:F3} oldest={oldest.timestamp:F3} newest={newest.timestamp:F3}. This would cause the client to be out of sync as long as it's behind.");

                // force apply state. we don't have a past entry to sample in interpolation
                ApplyState(prg, groupState);
                return;
            }

            // since we record all positions for prediction, it's very possible that the newest received entry isn't too old, but too far
            // into the past to be used for interpolation.
            if (newest.timestamp < groupState.timestamp)
            {
                // skip if difference to last is negligible (we would "over-correct" to the last recorded otherwise)
                bool hasAnyChanged = currentPositionSqrMagnitudes.Any(t => t >= prg.positionCorrectionThresholdSqr);
                if (!hasAnyChanged) return; // Skip interpolation

                ApplyState(prg, groupState);
                return;
            }

            // sample the recorded history at the received timestamp
            if (!Prediction.Sample(extended.stateHistory, groupState.timestamp, out var before, out var after, out var afterIndex, out var t))
            {
                // this can happen if the client is too far behind the server: the jitter buffer will keep
                // overwriting it until there is buffer for A and B again.
                // => if that happens simply hard snap to outside the buffer.
                Debug.LogError($"Failed to sample history of size={extended.stateHistory.Count} @ t={groupState.timestamp:F3} oldest={oldest.timestamp:F3} newest={newest.timestamp:F3}. This should never happen because the timestamp is within history.");
                ApplyState(prg, groupState);
                return;
            }

            // interpolate the recorded state at the received timestamp
            var computed = ExtendedRigidbodyGroupState.Interpolate(before, after, (float)t);

            bool anyEntryDiffers = false;
            for (int i = 0; i < groupState.group.Count; ++i)
            {
                var entry = groupState.group[i];
                // This assumes the recorded history has the same group layout as the incoming
                // state.
                var compare = computed.group[i];
                if (Vector3.SqrMagnitude(entry.position - compare.position) >= prg.positionCorrectionThresholdSqr ||
                    Quaternion.Angle(entry.rotation, compare.rotation) >= prg.rotationCorrectionThreshold)
                {
                    anyEntryDiffers = true;
                    break;
                }
            }

            // skip if hard snap isn't necessary
            // this is quite common for static objects. checking this here avoids a lot of
            // pointless correction calls where nothing would be corrected at all.
            if (!anyEntryDiffers) return;

            // calculate correction & delta
            var corrected = CorrectHistory(extended.stateHistory, prg.stateHistoryLimit, groupState, before, after, afterIndex);

            // apply correction
            ApplyState(prg, corrected);
        }

        private static void ApplyState(PredictedRigidbodyGroup prg, in ExtendedRigidbodyGroupState groupState)
        {
            bool hardSnap = false;
            float snapThresholdSqr = prg.snapThreshold * prg.snapThreshold;

            for (int i = 0; i < groupState.group.Count; ++i)
            {
                var entry = groupState.group[i];
                if (!entry.entity.Exists())
                    continue;

                var body = entry.entity.predictedRigidbodyGroup.predictedRigidbody;
                // hard snap as soon as a body's velocity and angular velocity are both within the snap threshold
                var vel = body.velocity;
                // One body that is slow in both linear and angular velocity switches the whole
                // group to a hard snap.
                if (vel.sqrMagnitude <= snapThresholdSqr)
                {
                    vel = body.angularVelocity;
                    if (vel.sqrMagnitude <= snapThresholdSqr)
                    {
                        hardSnap = true;
                        break;
                    }
                }
            }

            if (hardSnap)
            {
                foreach (var entry in groupState.group)
                {
                    if (!entry.entity.Exists()) continue;

                    var body = entry.entity.predictedRigidbodyGroup.predictedRigidbody;
                    // Setting the rigidbody pose directly snaps it without interpolation. The
                    // history is then reset to this one state, so later corrections build on it.
                    body.position = entry.position;
                    body.rotation = entry.rotation;
                    if (!body.isKinematic)
                    {
                        body.velocity = entry.velocity;
                        body.angularVelocity = entry.angularVelocity;
                    }
                }

                // clear existing local history and add new source of truth in ExtendedPredictedRigidbodyGroup
                var extended = GetExtendedData(prg);
                extended.stateHistory.Clear();
                extended.stateHistory.Add(groupState.timestamp, groupState);
                return;
            }
            else
            {
                foreach (var entry in groupState.group)
                {
                    if (!entry.entity.Exists()) continue;
                    var rb = entry.entity.predictedRigidbodyGroup.predictedRigidbody;
                    // MovePosition and MoveRotation carry the body to the target during the next
                    // physics step instead of teleporting it.
                    rb.MovePosition(entry.position);
                    rb.MoveRotation(entry.rotation);
                    if (!rb.isKinematic)
                    {
                        rb.velocity = entry.velocity;
                        rb.angularVelocity = entry.angularVelocity;
                    }
                }
            }
        }

        // Recalculates the whole history using accumulated deltas, and reapplies inputs on top of the
        // corrected state to get the final locally corrected state.
        //
        // History with out of date states on top of a new state base:
        // oldest      before    corrected                    newest
        //   *--*--*--*--*--*--*-----*---------------------------*
        //                           correct history from here  ^
        //
        // After correcting history:
        // oldest      corrected    ... computed with stored deltas ...   newest
        //   *-----------*--*--*--*--*--*--*--*--*--*--*--*--*--*--*--*--*--*--*
        //      returns ^
        //
        private static ExtendedRigidbodyGroupState CorrectHistory(SortedList<double, ExtendedRigidbodyGroupState> history, int stateHistoryLimit, ExtendedRigidbodyGroupState corrected, ExtendedRigidbodyGroupState before, ExtendedRigidbodyGroupState after, int afterIndex)
        {
            // remove older states to make space
            if (history.Count >= stateHistoryLimit)
            {
                history.RemoveAt(0);
                // Dropping the oldest entry shifts every index down by one, so afterIndex is moved
                // with it. Otherwise the replay loop would start one entry too late and skip
                // 'after'.
                afterIndex--;
            }

            // How long between before and after
            double fullDelta = after.timestamp - before.timestamp;
            // How much time is left between the corrected state and after
            double remainingDelta = after.timestamp - corrected.timestamp;
            // How much of the delta is left (how "late" the correction is in the full range from before to after)
            // assuming that full range of before to after is 1.0
            double lateness = fullDelta != 0.0 ? remainingDelta / fullDelta : 0.0;

            // Correct the 'after' state by recalculating its delta using the correction as the new 'before' state
            for (int i = 0; i < after.group.Count; ++i)
            {
                // The deltas of 'after' are scaled by lateness so they cover only the time from
                // the correction to 'after'. A lateness of 0.25 keeps a quarter of each delta, and
                // rotation is slerped from identity by the same amount.
                var entry = after.group[i];
                entry.positionDelta = Vector3.Lerp(Vector3.zero, entry.positionDelta, (float)lateness);
                entry.velocityDelta = Vector3.Lerp(Vector3.zero, entry.velocityDelta, (float)lateness);
                entry.angularVelocityDelta = Vector3.Lerp(Vector3.zero, entry.angularVelocityDelta, (float)lateness);
                entry.rotationDelta = Quaternion.Slerp(Quaternion.identity, entry.rotationDelta, (float)lateness);
                entry.rotationDelta = entry.rotationDelta.normalized; // avoid drift
                after.group[i] = entry;
            }

            // The scaled 'after' is written back under its own key before the replay reads history
            // by index.
            history[after.timestamp] = after;

            // Reapply all deltas to the new base state
            var prev = corrected;
            // Replays every entry from the corrected 'after' onward, each built from the previous
            // rebuilt entry plus its own stored deltas. This relies on each entry's group having
            // the same length and order as 'corrected', because entries are matched by index g
            // rather than by entity.
            for (int i = afterIndex; i < history.Count; ++i)
            {
                var timestamp = history.Keys[i];
                var entry = history.Values[i];

                // This loops steps entries by their group index within history.
                // Positioning must match the group order recorded.
                for (int g = 0; g < entry.group.Count; ++g)
                {
                    var e = entry.group[g];
                    // last corrected state is base
                    var last = prev.group[g];

                    // Apply deltas on top of base
                    e.position = last.position + e.positionDelta;
                    e.velocity = last.velocity + e.velocityDelta;
                    e.angularVelocity = last.angularVelocity + e.angularVelocityDelta;
                    e.rotation = (e.rotationDelta * last.rotation).normalized; // normalize to avoid drift

                    // Store calculated prediction
                    entry.group[g] = e;
                }

                // Store calculated prediction
                history[timestamp] = entry;
                prev = entry;
            }

            // return the newest corrected entry
            return prev;
        }

        // Can't be patched
        public static void OnSyncMsg(ExtendedRigidbodyGroupSyncMsg msg)
        {
            if (!NetworkClient.spawned.TryGetValue(msg.netId, out NetworkIdentity ident) || ident == null)
            {
                return;
            }

            if (!ident.TryGetComponent(out PredictedRigidbodyGroup prg))
            {
                return;
            }

            // The server never applies its own sync messages. A tick at or below the last one seen
            // is dropped, so each tick is processed at most once per instance.
            if (prg.isServer || msg.tick <= prg._lastTick)
            {
                // stale update. UDP keeps messages order when sent immediately like this
                // (if rpc is reliable) so the new update always arrives after old ones.
                return;
            }

            prg._lastTick = msg.tick;

            ProcessPayload(prg, msg.payload);
        }

        private static void ProcessPayload(PredictedRigidbodyGroup prg, ExtendedRigidbodyGroupPayload payload)
        {
            var extended = GetExtendedData(prg);

            double remoteTimestamp = NetworkClient.connection.remoteTimeStamp;
            int incomingCount = payload.count;

            // When the entry count changes, the old history cannot be used as a base for the new
            // entries. It is dropped here before the empty-group check, so a group that becomes
            // empty also loses its history.
            if (incomingCount != extended.lastRecorded.group.Count)
            {
                // Hierarchical cold start.
                // clear out existing state, we need a new base
                extended.stateHistory.Clear();
                prg.lastRecordTime = 0.0;
                extended.lastRecorded = new ExtendedRigidbodyGroupState();
            }

            // early out without wiping existing history
            if (incomingCount == 0) return;

            // Compute dt: This is the send rate
            double dt = payload.dt;

            // The state is stamped at the sender's time plus one send interval. With oneFrameAhead
            // set, a second interval is added.
            double remoteTime = remoteTimestamp + dt;

            if (prg.oneFrameAhead)
            {
                // the remoteTime is measured when sending. with one frame ahead the applied
                // movement is one frame ahead of the last received position update.
                // so let's add one dt to simulate offset to sender.
                remoteTime += dt;
            }

            var groupState = GetRigidbodyGroupState(prg, payload, remoteTime);

            // Check if history can be reused. I.e. is the group consistent. When a group changes
            // the base state has to rebuilt because each object after the base builds upon the last.
            bool groupChanged = false;
            // A group of the same size but in a different order or with different members also
            // counts as changed. Deltas are matched by index, so a reordered group would apply one
            // body's deltas to another.
            if (incomingCount == extended.lastRecorded.group.Count)
            {
                for (var i = 0; i < incomingCount; i++)
                {
                    if (groupState.group[i].entity != extended.lastRecorded.group[i].entity)
                    {
                        groupChanged = true;
                        break;
                    }
                }
            }
            else
            {
                groupChanged = true;
            }

            if (groupChanged)
            {
                // Clear history. Send down. Store it.
                extended.stateHistory.Clear();
                prg.lastRecordTime = 0.0;
                extended.lastRecorded = new ExtendedRigidbodyGroupState();

                // Add new group
                for (int i = 0; i < incomingCount; i++)
                {
                    // Only the entity list is seeded here. This makes lastRecorded non-empty, so
                    // OnUpdateSimulationLate and RecordState start recording for the new group.
                    extended.lastRecorded.group.Add(new RigidbodyGroupEntryState { entity = groupState.group[i].entity });
                }
            }

            // Entries that the first branch already cleared get cleared a second time here, since
            // their count differs and they also count as changed.
            OnReceivedState(prg, groupState);
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.OnUpdatePresentationLate))]
        [HarmonyPrefix]
        public static bool OnUpdatePresentationLate(PredictedRigidbodyGroup __instance)
        {
            if (!__instance._serverSendRpc) return false;
            __instance._serverSendRpc = false;
            if (!NetworkServer.active) return false;

            // The tick is incremented after it is read, so the first message carries the starting
            // value of _serverTick.
            ExtendedRigidbodyGroupSyncMsg message = new ExtendedRigidbodyGroupSyncMsg { netId = __instance.netId, tick = __instance._serverTick++, payload = ServerGetPayload(__instance) };
            NetworkServer.SendToReadyObservers(__instance.netIdentity, message, true, channelId: Channels.Unreliable);

            return false;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.OnSerialize))]
        [HarmonyPrefix]
        public static bool OnSerialize(PredictedRigidbodyGroup __instance, NetworkWriter writer, bool initialState)
        {
            if (initialState)
            {
                // scene objects spawned on server need to sync rigidbodies
                // immediately, otherwise if anything is spawned on top of them
                // (e.g. a trader placed on top of a mountain), then
                // everything falls until the trader rigidbody is synced.
                // => only for initial state. those objects will always be enabled,
                //    so we don't need to handle "[SyncVar] disabled" here too.
                StackNetworkHandler.WriteExtendedRigidbodyGroupPayload(writer, ServerGetPayload(__instance));
            }

            // always set rpc so server sends the first update immediately after
            // spawning, instead of waiting 1s
            __instance._serverSendRpc = true;
            return false;
        }


        [HarmonyPatch(nameof(PredictedRigidbodyGroup.OnDeserialize))]
        [HarmonyPrefix]
        public static bool OnDeserialize(PredictedRigidbodyGroup __instance, NetworkReader reader, bool initialState)
        {
            if (!initialState) return false;
            // scene objects spawned on server need to sync rigidbodies
            // immediately, otherwise if anything is spawned on top of them
            // (e.g. a trader placed on top of a mountain), then
            // everything falls until the trader rigidbody is synced
            ProcessPayload(__instance, StackNetworkHandler.ReadExtendedRigidbodyGroupPayload(reader));
            return false;
        }

        private static ExtendedRigidbodyGroupPayload ServerGetPayload(PredictedRigidbodyGroup prg)
        {
            var payload = ExtendedRigidbodyGroupPayload.Create();

            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] ServerGetPayload called when server was not active");
                return payload;
            }

            var extended = GetExtendedData(prg);

            // Byte can only encode up to 255, so the group is capped at that size
            int count = Math.Min(extended.serverGroup.Count, byte.MaxValue);
            payload.count = (byte)count;

            if (count == 0) return payload;

            // The receiver uses dt as the send interval when it places the state in time.
            payload.dt = Time.deltaTime;

            for (int i = 0; i < count; ++i)
            {
                var e = extended.serverGroup[i];

                bool exists = e.Exists();

                // flags are serialized
                byte flag = 0x00;
                bool moving = false;
                if (exists)
                {
                    var memberPrg = e.predictedRigidbodyGroup;
                    moving = memberPrg.IsMoving();
                    // Bit 0 marks a moving entity and bit 1 marks constrainedUpRight. Entities
                    // that do not exist send a flag of 0.
                    if (moving) flag |= ExtendedRigidbodyGroupPayload.MovingBit;
                    if (memberPrg.constrainedUpRight) flag |= ExtendedRigidbodyGroupPayload.UprightBit;
                }
                payload.flags.Add(flag);

                // Group root entity is NOT appended as it is implicit and serialized as payload.netId
                if (i > 0)
                {
                    payload.entities.Add(e);
                }

                if (exists)
                {
                    e.predictedRigidbodyGroup.tf.GetPositionAndRotation(out var pos,out var rot);
                    payload.positions.Add(pos);
                    payload.rotations.Add(rot);

                    // only write velocities if not idle. otherwise clients would apply gravity
                    // to everything as if it was in the air
                    if (moving)
                    {
                        var memberRb = e.rigidbody;
                        payload.velocities.Add(memberRb.velocity);
                        payload.angularVelocities.Add(memberRb.angularVelocity);
                    }
                    else
                    {
                        payload.velocities.Add(Vector3.zero);
                        payload.angularVelocities.Add(Vector3.zero);
                    }
                }
                else
                {
                    // If Remote Culling didn't remove from the group fast enough
                    // then at least send default vectors to flush it our and not break serialization
                    payload.positions.Add(Vector3.zero);
                    payload.rotations.Add(Quaternion.identity);
                    payload.velocities.Add(Vector3.zero);
                    payload.angularVelocities.Add(Vector3.zero);
                }
            }
            return payload;
        }

        // Clears the recorded history of a group so that it restarts from its current state
        private static void ClearExtendedState(PredictedRigidbodyGroup prg)
        {
            var extended = GetExtendedData(prg);
            extended.lastRecorded = new ExtendedRigidbodyGroupState();
            extended.stateHistory.Clear();
            prg.lastRecordTime = 0.0;
        }

        [HarmonyPatch(nameof(PredictedRigidbodyGroup.ClientClearState))]
        [HarmonyPrefix]
        public static bool ClientClearState_Prefix(PredictedRigidbodyGroup __instance)
        {
            // On a pure server the original method runs.
            if (!NetworkClient.active) return true;
            ClearExtendedState(__instance);
            return false;
        }

        // Clears the extended state of every existing entity after a ServerTeleport prefix
        public static void ClientClearState(Entity[] entities)
        {
            foreach (var e in entities)
            {
                // Entities that do not exist are skipped, because they have no component to clear.
                if (e.Exists()) ClearExtendedState(e.predictedRigidbodyGroup);
            }
        }
    }
}
