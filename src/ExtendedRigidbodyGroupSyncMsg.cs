/*
 * Declares two Mirror network messages keyed by netId: one carries a tick-stamped rigidbody group
 * payload, the other an entity stack.
 */
using Aggro.Core;
using Mirror;

namespace CrashoutCrew_SkysTheLimit
{
    public struct ExtendedRigidbodyGroupSyncMsg : NetworkMessage
    {
        public uint netId;
        public uint tick;
        public ExtendedRigidbodyGroupPayload payload;
    };

    public struct StackContextMsg : NetworkMessage
    {
        public uint netId;
        public Entity[] stack;
    };
}
