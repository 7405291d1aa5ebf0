/*
 * Harmony patches on Grabbable that let item stacks grow to SkysTheLimitAPI.StackLimit. At
 * initialization, a prefix sizes the spring table to the limit and a postfix sets the server's
 * count of remaining slots. A transpiler swaps one hard-coded constant in OnUpdateSimulation for
 * the limit. Each server-side stack action is replaced by a prefix that forwards to the stack's
 * base grabbable, walks the stack, applies physics or kinematic placement, broadcasts a
 * StackContextMsg snapshot and then fires the RPC with placeholder entities. The matching client
 * RPC prefixes skip hosts and rebuild the stack from that snapshot through GetRpcStack, falling
 * back to a local walk.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using Aggro;
using Aggro.Core;
using UnityEngine;
using Unity.Mathematics;
using System.Reflection.Emit;

namespace CrashoutCrew_SkysTheLimit.Patches {
    /// <summary>
    /// Overrides original max stack size code to support higher stacks than 5.
    /// </summary>
    [HarmonyPatch(typeof(Grabbable))]
    public class Grabbable_Patches {
        /// <summary>
        /// Client-side snapshots keyed by grabbable netId, shared by every Grabbable because the
        /// field is static. OnStackContext writes an entry and GetRpcStack removes it, so each
        /// snapshot serves at most one RPC. A second message for the same netId that arrives before
        /// any RPC overwrites the first.
        /// </summary>
        private static readonly Dictionary<uint, Entity[]> PendingStacks = new();

        /// <summary>
        /// Looks up spring data by index, clamped to the last sample.
        /// </summary>
        static float SpringInterpolation(float[] samples, int x) {
            // Indices past the end reuse the last sample, so every slot beyond the table gets the
            // final value; with four samples, x = 6 returns samples[3]. x must be non-negative and
            // samples non-empty, or the indexing throws.
            if (x >= samples.Length) return samples[samples.Length - 1];
            return samples[x];
        }

        /// <summary>
        /// Sends the given stack to the ready observers of the grabbable, so RPC receivers can resolve
        /// the grabbable's stack from the server's snapshot instead of their local state.
        /// </summary>
        static void SendStackContext(Grabbable grabbable, List<Entity> stack) {
            // Runs only on an active server. ToArray copies the list, so callers may clear or
            // reuse their list afterwards. Each caller sends this message before firing its RPC,
            // so a client that processes them in order finds the snapshot waiting.
            if (!NetworkServer.active) return;
            NetworkServer.SendToReadyObservers(grabbable.netIdentity, new StackContextMsg {
                netId = grabbable.netId,
                stack = stack.ToArray()
            });
        }

        /// <summary>
        /// Client handler for StackContextMsg. It returns early whenever a server is active, so a
        /// host stores nothing; the host's RPC prefixes return on isServer and would never consume
        /// an entry.
        /// </summary>
        public static void OnStackContext(StackContextMsg msg) {
            if (NetworkServer.active) return;
            PendingStacks[msg.netId] = msg.stack;
        }

        /// <summary>
        /// Resolves the stack for an RPC: prefers the pending snapshot last received from the server,
        /// consuming it. Falls back to the local GetStack walk when no snapshot is pending.
        /// </summary>
        static void GetRpcStack(Grabbable grabbable, List<Entity> into) {
            // Remove both reads and deletes the entry, so a snapshot is used once. If none is
            // pending, the stack is rebuilt from local state, which can differ from the server's.
            if (PendingStacks.Remove(grabbable.netId, out var cached)) {
                into.AddRange(cached);
                return;
            }
            grabbable.GetStack(into);
        }

        /// <summary>
        /// Runs before initialization so the spring table gets one entry per slot up to StackLimit.
        /// </summary>
        [HarmonyPatch(nameof(Grabbable.OnInitializeBehaviour))]
        [HarmonyPrefix]
        public static void OnInitializeBehaviour_Prefix(Grabbable __instance) {
            // Spring data
            __instance.springs = new Grabbable.SpringData[SkysTheLimitAPI.StackLimit];
            // Traced values: i = 0 gives frequency 12, damping 1.125, distance 1.4 + 1.6/1 = 3.0
            // and lerp 1/1 = 1. i = 2 gives 16, 2, about 1.93 and 0.5. i = 5 is clamped to 20 and
            // 3, with distance about 1.67 and lerp 1/3.5, about 0.29. Distance falls toward 1.4
            // and lerp toward 0 as the slot index rises.
            for (int i = 0; i < __instance.springs.Length; i++) {
                Grabbable.SpringData springData = new Grabbable.SpringData();
                // NOTE: index starts at 0, not 1, so the given dataset is shifted
                springData.angularFrequency = SpringInterpolation(new float[] { 12, 14, 16, 20 }, i);
                springData.dampingRatio = SpringInterpolation(new float[] { 1.125f, 1.5f, 2, 3 }, i);
                springData.distanceMultiplier = 1.4f + 1.6f / (i + 1);
                springData.lerpMultiplier = 1 / (0.5f * i + 1);
                __instance.springs[i] = springData;
            }
        }

        [HarmonyPatch(nameof(Grabbable.OnInitializeBehaviour))]
        [HarmonyPostfix]
        public static void OnInitializeBehaviour_Postfix(Grabbable __instance) {
            // Only the server writes this synced field. It gets one less than the limit, so a
            // limit of 8 leaves 7 slots remaining.
            if (__instance.isServer) // Only runs on server
                __instance.Network_stackSlotsRemaining = SkysTheLimitAPI.StackLimit - 1;
        }

        /// <summary>
        /// Copies the IL of OnUpdateSimulation and replaces the first ldc.i4.4 that is immediately
        /// stored into a local with a load of the static StackLimit field, so that local takes the
        /// configurable limit. The break leaves any later matching pair unchanged, and if no pair
        /// matches the IL is returned as it was.
        /// </summary>
        [HarmonyPatch(nameof(Grabbable.OnUpdateSimulation))]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var il = new List<CodeInstruction>(instructions);
            for (int i = 0; i < il.Count; i++) {
                if (il[i].opcode == OpCodes.Ldc_I4_4 && il[i+1].opcode == OpCodes.Stloc_S) {
                    il[i] = new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(SkysTheLimitAPI), nameof(SkysTheLimitAPI.StackLimit)));
                    break;
                }
            }
            return il;
        }

        /// <summary>
        /// Returning false from this and every other prefix here skips the patched Grabbable
        /// method, so the prefix body is the whole behaviour. On a client, each server prefix only
        /// logs a warning.
        /// </summary>
        [HarmonyPatch(nameof(Grabbable.ServerBackFromOutbound))]
        [HarmonyPrefix]
        public static bool ServerBackFromOutbound(Grabbable __instance) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerBackFromOutbound()' called when server was not active");
                return false;
            }
            // Stack operations act on the base grabbable. A call on a stacked item is forwarded to
            // its base, and that call passes through this prefix again until it reaches a
            // grabbable with no base.
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerBackFromOutbound();
                return false;
            }

            __instance._isInteractable = true;
            __instance._serverIsOutbounding = false;

            // Clears the outbound flag on every entity in the base's _stack list. This reads
            // _stack directly, apart from the GetStack walk below.
            for (int i = 0; i < __instance._stack.Count; i++) {
                var other = __instance._stack[i];
                var otherGrabbable = other.GetObject<Grabbable>();
                otherGrabbable._serverIsOutbounding = false;
            }

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // Every entry after the first returns to physics in the current room; the first entry
            // is left as it is.
            foreach (var entity in stack.Skip(1)) {
                __instance.SetPhysics(entity, currentRoom);
            }

            var position = __instance.entity.transform.position;
            var rotation = __instance.entity.transform.rotation;

            // Realigns the stack at the base's current pose before the snapshot and the RPC go
            // out.
            __instance.ServerFixStack(position, rotation);

            SendStackContext(__instance, stack);

            // The entity arguments carry Entity.invalid because clients take the stack from the
            // snapshot sent just before.
            __instance.RpcReadyFromInbound(Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcReadyFromInbound__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcReadyFromInbound__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity e2, Entity e3, Entity e4, RoomType room) {
            // A host has already applied this on the server path, so it only returns.
            if (__instance.isServer) return false;
            __instance._isInteractable = true;

            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);
            // As on the server, the first entry is skipped and the rest get physics in the room
            // the server sent.
            foreach (var entity in stack.Skip(1)) {
                __instance.SetPhysics(entity, room);
            }
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerBreakEntireStack))]
        [HarmonyPrefix]
        public static bool ServerBreakEntireStack(Grabbable __instance) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerBreakEntireStack()' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerBreakEntireStack();
                return false;
            }

            // If the stack sits in a holder, the shared static _holders list is cleared and
            // refilled from the holder entity. Only the first holder whose id matches
            // serverHolderId removes the item.
            if (__instance.serverHolderEntity != Entity.invalid) {
                Grabbable._holders.Clear();
                __instance.serverHolderEntity.GetObjects(Grabbable._holders);
                foreach (var holder in Grabbable._holders.Where(holder => holder.id == __instance.serverHolderId)) {
                    holder.ServerRemoveItem();
                    break;
                }
                __instance.serverHolderEntity = Entity.invalid;
            }
            // If a player carries the stack, its PlayerGrabber drops it and the player reference
            // is cleared.
            if (__instance.serverPlayerEntity != Entity.invalid) {
                var grabber = __instance.serverPlayerEntity.GetObject<PlayerGrabber>();
                grabber.ServerDropBoxesSimple();
                __instance.serverPlayerEntity = Entity.invalid;
            }

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // Unlike the return from outbound, every entry here, the first included, goes back on
            // physics.
            foreach (var other in stack) {
                __instance.SetPhysics(other, currentRoom);
            }

            // The snapshot is taken before _stack is cleared below, so clients still receive the
            // full list of entities to release.
            SendStackContext(__instance, stack);

            __instance.RpcBreakStack(Entity.invalid, Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);
            __instance.entity.predictedRigidbodyGroup.ServerResetGroup();

            // Each stacked item gets an impulse. onUnitSphere gives a random direction, and its y
            // is made non-negative so the push points into the upper half of the item's local
            // space. TransformDirection turns it into world space, and breakStackForceAmount
            // scales it. Clearing Network_baseGrabbable detaches the item from this base.
            foreach (var other in __instance._stack) {
                var otherGrabbable = other.GetObject<Grabbable>();
                otherGrabbable.RpcQueueEvBrokeEntireStack();
                var force = UnityEngine.Random.onUnitSphere;
                force.y = math.abs(force.y);
                var worldForce = other.transform.TransformDirection(force);
                other.rigidbody.AddForce(worldForce * otherGrabbable.breakStackForceAmount, ForceMode.Impulse);
                otherGrabbable.Network_baseGrabbable = null;
                other.predictedRigidbodyGroup.ServerResetGroup();
            }

            // Emptied only after the loop, so the foreach above never modifies the list it
            // iterates.
            __instance._stack.Clear();
            __instance.tutorialStackBroken = true;
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcBreakStack__Entity__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcBreakStack__Entity__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity e1, Entity e2, Entity e3, Entity e4, RoomType room) {
            // Hosts return at once; on clients every snapshot entry, the first included, goes back
            // to physics.
            if (__instance.isServer) return false;

            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);
            foreach (var entity in stack) {
                __instance.SetPhysics(entity, room);
            }
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerPlaceInHolder))]
        [HarmonyPrefix]
        public static bool ServerPlaceInHolder(Grabbable __instance, GrabbableHolder holder) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerPlaceInHolder()' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerPlaceInHolder(holder);
                return false;
            }

            // Holder references replace any player reference. serverHolderId is the value
            // ServerBreakEntireStack later matches against.
            var holderTransform = holder.container;
            __instance.serverPlayerEntity = Entity.invalid;
            __instance.serverHolderEntity = holder.entity;
            __instance.serverHolderId = holder.id;

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // Entry i is attached to the holder container at slot i, and ServerFixStack then
            // aligns the stack to the container's pose.
            for (int i = 0; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], holderTransform, i, true, true);
            }
            __instance.ServerFixStack(holderTransform.position, holderTransform.rotation);

            SendStackContext(__instance, stack);

            __instance.RpcPlaceInHolder(holder.entity, holder.id, Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcPlaceInHolder__Entity__Int32__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcPlaceInHolder__Entity__Int32__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4, RoomType room) {
            if (__instance.isServer) return false;

            // If the holder cannot be resolved, the handler logs and returns without reading the
            // snapshot, so any pending entry for this netId stays for the next RPC.
            if (!__instance.TryGetHolder(holderEntity, holderId, out var holder)) {
                Debug.LogError("Could not find holder!");
                return false;
            }

            var holderTransform = holder.container;
            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);

            // Uses the same slot indices and flags as the server, so both sides place each entry
            // the same way.
            for (int i = 0; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], holderTransform, i, true, true);
            }
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerPlayerDropped))]
        [HarmonyPrefix]
        public static bool ServerPlayerDropped(Grabbable __instance, Vector3 position, Vector3 velocity, Quaternion rotation) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerPlayerDropped(UnityEngine.Vector3,UnityEngine.Vector3,UnityEngine.Quaternion)' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerPlayerDropped(position, velocity, rotation);
                return false;
            }

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // The player reference is cleared before physics is restored to every entry.
            __instance.serverPlayerEntity = Entity.invalid;
            foreach (var other in stack) {
                __instance.SetPhysics(other, currentRoom);
            }

            SendStackContext(__instance, stack);

            __instance.RpcPlayerDropped(Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);

            // The shared static _entities list is cleared and refilled by a second walk of the
            // stack.
            Grabbable._entities.Clear();
            __instance.GetStack(Grabbable._entities);

            // Only the first entity whose rigidbody constraints lock rotation is used: the drop
            // rotation is constrained by it and the loop stops. With no such entity, the given
            // rotation passes through unchanged.
            foreach (var constraints in Grabbable._entities.Select(e => e.rigidbody.constraints).Where(PhysicsUtil.IsConstrainingRotation)) {
                rotation = PhysicsUtil.Constrain(rotation, constraints);
                break;
            }

            // Places the stack at the drop pose with the drop velocity, after the RPC has gone
            // out.
            __instance.ServerFixStack(position, velocity, rotation);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcPlayerDropped__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcPlayerDropped__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity e2, Entity e3, Entity e4, RoomType room) {
            if (__instance.isServer) return false;

            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);
            // Every snapshot entry goes back to physics in the room the server sent.
            foreach (var entity in stack) {
                __instance.SetPhysics(entity, room);
            }
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerPlayerGrabbed))]
        [HarmonyPrefix]
        public static bool ServerPlayerGrabbed(Grabbable __instance, PlayerGrabber grabber) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerPlayerGrabbed(PlayerGrabber)' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerPlayerGrabbed(grabber);
                return false;
            }

            // The stack follows the grabber's grabbedContainer, and grabbing clears any holder
            // reference.
            var grabberTransform = grabber.grabbedContainer;
            __instance.serverPlayerEntity = grabber.entity;
            __instance.serverHolderEntity = Entity.invalid;

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            // Entry i goes to slot i of the grabber container with SetKinematic's default flags.
            // No room is passed, so the RPC carries only entities.
            for (int i = 0; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], grabberTransform, i);
            }

            SendStackContext(__instance, stack);

            __instance.RpcSetPlaceInPlayerGrabber(grabber.entity, Entity.invalid, Entity.invalid, Entity.invalid);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcSetPlaceInPlayerGrabber__Entity__Entity__Entity__Entity))]
        [HarmonyPrefix]
        public static bool UserCode_RpcSetPlaceInPlayerGrabber__Entity__Entity__Entity__Entity(Grabbable __instance, Entity player, Entity e2, Entity e3, Entity e4) {
            // A host has already placed the stack on the server path; it only plays the sound.
            if (__instance.isServer) {
                AudioManager.PlaySfx(__instance.pickUpSfx, __instance.entity.transform.position);
                return false;
            }
            // Without a PlayerGrabber on the player entity, the handler returns before consuming
            // the snapshot and plays no sound.
            if (!player.TryGetObject<PlayerGrabber>(out var grabber)) return false;

            var grabberTransform = grabber.grabbedContainer;
            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);

            for (int i = 0; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], grabberTransform, i);
            }

            // The sound plays at the grabbable's own position after the stack has been placed.
            AudioManager.PlaySfx(__instance.pickUpSfx, __instance.entity.transform.position);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerPlayerPrepareForStacked))]
        [HarmonyPrefix]
        public static bool ServerPlayerPrepareForStacked(Grabbable __instance) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerPlayerPrepareForStacked()' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerPlayerPrepareForStacked();
                return false;
            }

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // Clears the player reference and returns every entry to physics, like a drop but
            // without repositioning the stack.
            __instance.serverPlayerEntity = Entity.invalid;
            foreach (var other in stack) {
                __instance.SetPhysics(other, currentRoom);
            }

            SendStackContext(__instance, stack);

            __instance.RpcPlayerPrepareForStacked(Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcPlayerPrepareForStacked__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcPlayerPrepareForStacked__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity e2, Entity e3, Entity e4, RoomType room) {
            if (__instance.isServer) return false;

            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);
            foreach (var entity in stack) {
                __instance.SetPhysics(entity, room);
            }
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerReadyForOutboundTransition))]
        [HarmonyPrefix]
        public static bool ServerReadyForOutboundTransition(Grabbable __instance, GrabbableHolder holder) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerReadyForOutboundTransition(GrabbableHolder)' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerReadyForOutboundTransition(holder);
                return false;
            }

            // The reverse of ServerBackFromOutbound: the base stops being interactable and every
            // _stack entry is flagged as outbounding.
            __instance._isInteractable = false;
            __instance._serverIsOutbounding = true;

            for (int i = 0; i < __instance._stack.Count; i++) {
                var other = __instance._stack[i];
                var otherGrabbable = other.GetObject<Grabbable>();
                otherGrabbable._serverIsOutbounding = true;
            }

            var holderTransform = holder.container;
            var stack = new List<Entity>();
            __instance.GetStack(stack);

            // Starts at 1, so the first entry stays where it is while the rest are attached to the
            // holder container at their slot indices.
            for (int i = 1; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], holderTransform, i, false, true);
            }

            SendStackContext(__instance, stack);

            __instance.RpcReadyForOutboundTransition(holder.entity, holder.id, Entity.invalid, Entity.invalid, Entity.invalid);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcReadyForOutboundTransition__Entity__Int32__Entity__Entity__Entity))]
        [HarmonyPrefix]
        public static bool UserCode_RpcReadyForOutboundTransition__Entity__Int32__Entity__Entity__Entity(Grabbable __instance, Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4) {
            if (__instance.isServer) return false;

            // Interactability is turned off before the holder lookup, so it stays off even when
            // the lookup fails.
            __instance._isInteractable = false;
            if (!__instance.TryGetHolder(holderEntity, holderId, out var holder)) {
                Debug.LogError("Could not find holder!");
                return false;
            }

            var holderTransform = holder.container;
            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);

            for (int i = 1; i < stack.Count; i++) {
                __instance.SetKinematic(stack[i], holderTransform, i, false, true);
            }

            return false;
        }

        [HarmonyPatch(nameof(Grabbable.ServerRemoveFromHolder))]
        [HarmonyPrefix]
        public static bool ServerRemoveFromHolder(Grabbable __instance) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void Grabbable::ServerRemoveFromHolder()' called when server was not active");
                return false;
            }
            if (__instance.Network_baseGrabbable != null) {
                __instance.Network_baseGrabbable.GetEntity().GetObject<Grabbable>().ServerRemoveFromHolder();
                return false;
            }

            // Clears only the holder entity; serverHolderId keeps its last value.
            __instance.serverHolderEntity = Entity.invalid;

            var stack = new List<Entity>();
            __instance.GetStack(stack);

            RoomType currentRoom = GameUtil.GetCurrentRoomType();
            // Every entry goes back on physics, and the snapshot lets clients release the same
            // entities.
            foreach (var other in stack) {
                __instance.SetPhysics(other, currentRoom);
            }

            SendStackContext(__instance, stack);

            __instance.RpcRemoveFromHolder(Entity.invalid, Entity.invalid, Entity.invalid, currentRoom);
            return false;
        }

        [HarmonyPatch(nameof(Grabbable.UserCode_RpcRemoveFromHolder__Entity__Entity__Entity__RoomType))]
        [HarmonyPrefix]
        public static bool UserCode_RpcRemoveFromHolder__Entity__Entity__Entity__RoomType(Grabbable __instance, Entity e2, Entity e3, Entity e4, RoomType room) {
            if (__instance.isServer) return false;

            var stack = new List<Entity>();
            GetRpcStack(__instance, stack);
            // Every snapshot entry goes back to physics in the room the server sent.
            foreach (var entity in stack) {
                __instance.SetPhysics(entity, room);
            }
            return false;
        }
    }
}
