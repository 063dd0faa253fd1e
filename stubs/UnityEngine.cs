// Stand-in for the Unity engine (UnityEngine.dll), which this machine lacks: only the members that
// the plug-in, the game's stand-ins and the example call, with plain bodies. No rendering and no
// physics step: a Rigidbody changes only when a force, torque or velocity is given to it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string ownName = "";

        public virtual string name { get => ownName; set => ownName = value; }

        // A live object is true, a missing one false, as `if (obj)` reads in Unity.
        public static implicit operator bool(Object obj) => obj is not null;

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public sealed class GameObject : Object
    {
        public readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public HideFlags hideFlags { get; set; }

        // Runs the new component's Awake at once, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            // Only Awake runs here. Unity would also call OnEnable and later Start, which this
            // stub never calls, so the example and tests invoke PlayerController.Start by hand.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        // Looks at its own object first, then up the parent chain.
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                foreach (Component component in current.gameObject.components)
                {
                    if (component is T found)
                        return found;
                }
            }

            return null;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 right => Vector3.Cross(Vector3.up, forward).normalized;
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;

        /// <summary>
        /// Velocity changes at once here. Unity gathers forces and applies them at the next physics
        /// step, so velocity read right after AddForce would not yet show the change.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += Change(force, mode);

        // Inertia is taken as the mass.
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 amount, ForceMode mode) => mode switch
        {
            ForceMode.Force => amount * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => amount * Time.fixedDeltaTime,
            ForceMode.Impulse => amount * (1f / mass),
            _ => amount,
        };
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float sqrMagnitude => (x * x) + (y * y) + (z * z);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;

        public void Normalize() => this = normalized;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new((a.y * b.z) - (a.z * b.y), (a.z * b.x) - (a.x * b.z), (a.x * b.y) - (a.y * b.x));

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) =>
            vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    // Holds only the facing that it was made to look along.
    public struct Quaternion
    {
        public Vector3 forward;

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => new() { forward = forward.normalized };
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + ((b - a) * Clamp01(t));
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public Transform rectTransform => transform;
    }
}
