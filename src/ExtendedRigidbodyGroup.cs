/*
 * Holds group state for predicted rigidbodies: a component with the server-side entity list, the
 * last recorded state and a timestamp-sorted history, plus the snapshot struct and the compact
 * wire payload. Interpolate blends two snapshots entry by entry, and the payload's parallel lists
 * share one index per rigidbody.
 */
using System;
using System.Collections.Generic;
using Aggro.Core;
using UnityEngine;
using Mirror;
using Unity.Mathematics;
using static Mirror.NetworkWriterExtensions;
using static Mirror.NetworkReaderExtensions;
using static Unity.Mathematics.math;
using Random = System.Random;

namespace CrashoutCrew_SkysTheLimit;

public class ExtendedPredictedRigidbodyGroup : MonoBehaviour
{
    public List<Entity> serverGroup = new();
    public ExtendedRigidbodyGroupState lastRecorded = new();
    /// <summary>
    /// Keyed by snapshot timestamp, so iteration runs oldest to newest; SortedList.Add with an
    /// existing timestamp throws.
    /// </summary>
    public readonly SortedList<double, ExtendedRigidbodyGroupState> stateHistory = new();
}

public struct ExtendedRigidbodyGroupState
{
    public double timestamp;
    public List<RigidbodyGroupEntryState> group;

    /// <summary>
    /// Runs only through new(); default(ExtendedRigidbodyGroupState) or an array element leaves
    /// group null.
    /// </summary>
    public ExtendedRigidbodyGroupState()
    {
        timestamp = 0;
        group = new List<RigidbodyGroupEntryState>();
    }

    /// <summary>
    /// Walks a's entries and reads b at the same index, so b needs at least as many entries in
    /// matching order; the result keeps timestamp 0.
    /// </summary>
    public static ExtendedRigidbodyGroupState Interpolate(in ExtendedRigidbodyGroupState a, in ExtendedRigidbodyGroupState b, float t)
    {
        var state = new ExtendedRigidbodyGroupState();
        for (int i = 0, n = a.group.Count; i < n; i++)
        {
            var ga = a.group[i];
            var gb = b.group[i];
            state.group.Add(RigidbodyGroupEntryState.Interpolate(ref ga, ref gb, t));
        }

        return state;
    }
}

// network payload of a rigidbody group sync message
// the difference is that this struct contains the state required for rigidbody updates,
// as opposed to ExtendedRigidbodyGroupState that contains potentially changed rigidbodies.
public struct ExtendedRigidbodyGroupPayload
{
    public const byte MovingBit = 1;
    public const byte UprightBit = 2;
    public byte count;
    public float dt;
    public List<byte> flags;
    public List<Entity> entities;
    public List<Vector3> positions;
    public List<Quaternion> rotations;
    public List<Vector3> velocities;
    public List<Vector3> angularVelocities;

    public static ExtendedRigidbodyGroupPayload Create() => new()
    {
        flags = new(),
        entities = new(),
        positions = new(),
        rotations = new(),
        velocities = new(),
        angularVelocities = new()
    };
}
