/*
 * Declares three Mirror teleport messages that pair an entity array with target positions. They
 * differ in whether rotation is sent per entity or once for all, and whether a velocity is
 * included.
 */
using Aggro.Core;
using UnityEngine;
using Mirror;
using Aggro;

namespace CrashoutCrew_SkysTheLimit
{
    public struct ServerTeleportMsg1 : NetworkMessage
    {
        public Entity[] entities;
        public Vector3[] positions;
        public Quaternion[] rotations;
    };





    public struct ServerTeleportMsg2 : NetworkMessage
    {

        public Entity[] entities;
        public Vector3[] positions;
        public Quaternion rotation;
    };




    public struct ServerTeleportMsg3 : NetworkMessage
    {

        public Entity[] entities;
        public Vector3[] positions;
        public Vector3 velocity;
        public Quaternion rotation;
    };




}
