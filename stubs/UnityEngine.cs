// Stand-in for the game engine (UnityEngine, UnityEngine.SceneManagement, Unity.Mathematics):
// objects and components, real vector and quaternion maths, a plain rigidbody that only holds its
// state, and the scene-loaded event that the host raises. Not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// This stub's body is empty, so nothing is kept across scene loads. In Unity, the call
        /// keeps the root object alive through the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Creates the component on this object and, as the engine does, runs its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            // Awake is looked up on T alone, so a private Awake declared in a base class of T is
            // not found or run here, whereas Unity runs it.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            var found = new List<T>();
            GetComponents(found);
            component = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }

        public T GetComponent<T>() => TryGetComponent(out T component) ? component : default;

        public void GetComponents<T>(List<T> results)
        {
            foreach (var component in _components)
                if (component is T match)
                    results.Add(match);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public enum ForceMode { Force, Impulse }

    /// <summary>Holds a body's state; its pose is its object's transform. No simulation runs.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        public bool isSleeping = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void WakeUp() => isSleeping = false;
        /// <summary>
        /// The body jumps at once here. In Unity, MovePosition takes effect in the next physics
        /// step, and a kinematic body is interpolated there.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rotation) => this.rotation = rotation;

        /// <summary>Unit mass: an impulse adds straight to the velocity; a force is left to the simulation.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.Impulse)
                velocity += force;
        }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return a + (b - a) * t;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0, 0, 0, 1);

        public Quaternion normalized
        {
            get
            {
                var q = this;
                q.Normalize();
                return q;
            }
        }

        public void Normalize()
        {
            float length = MathF.Sqrt(Dot(this, this));
            if (length < 1e-12f)
            {
                this = identity;
                return;
            }
            x /= length;
            y /= length;
            z /= length;
            w /= length;
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion q)
        {
            float norm = Dot(q, q);
            return new Quaternion(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm);
        }

        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = MathF.Min(MathF.Abs(Dot(a.normalized, b.normalized)), 1f);
            return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * 180f / MathF.PI;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            a = a.normalized;
            b = b.normalized;
            float dot = Dot(a, b);
            if (dot < 0)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float wa = 1 - t, wb = t;
            if (dot < 0.9995f)
            {
                float theta = MathF.Acos(dot), sin = MathF.Sin(theta);
                wa = MathF.Sin((1 - t) * theta) / sin;
                wb = MathF.Sin(t * theta) / sin;
            }
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public static class Mathf
    {
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Acos(float f) => MathF.Acos(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    /// <summary>
    /// deltaTime is a writable field with a fixed 0.02 default in this stub. In Unity it is
    /// read-only and set by the engine each frame.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds of the current frame; the host sets it.</summary>
        public static float deltaTime = 0.02f;
    }

    public static class Random
    {
        static readonly System.Random Source = new();

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform on the sphere: a uniform height and a uniform angle around it.
                float y = (float)(Source.NextDouble() * 2 - 1), angle = (float)(Source.NextDouble() * 2 * Math.PI);
                float radius = MathF.Sqrt(1 - y * y);
                return new Vector3(radius * MathF.Cos(angle), y, radius * MathF.Sin(angle));
            }
        }
    }

    public static class Debug
    {
        /// <summary>The last line logged, so that a run can see what was reported.</summary>
        public static string lastMessage;

        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);

        static void Write(string level, object message)
        {
            lastMessage = $"[{level}] {message}";
            Console.Error.WriteLine(lastMessage);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// LoadScene here raises sceneLoaded inside the call and unloads nothing. In Unity, the load
    /// completes on a later frame, and a single-mode load destroys the previous scene's objects.
    /// </summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The host's scene load: only raises sceneLoaded.</summary>
        public static void LoadScene(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}

namespace Unity.Mathematics
{
    public static class math
    {
        public static uint f32tof16(float x) => BitConverter.HalfToUInt16Bits((Half)x);
        public static float f16tof32(uint x) => (float)BitConverter.UInt16BitsToHalf((ushort)x);
        public static float abs(float x) => MathF.Abs(x);
    }
}
