// Stand-in for the Unity engine: the objects, components and physics queries that the plug-in and
// the other stand-ins call. Plain: world positions only, colliders are points, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Unity's null: == compares liveness, Equals stays by reference.
    public class Object
    {
        public string name = "";
        private bool destroyed;

        public static implicit operator bool(Object? exists) => exists is not null && !exists.destroyed;
        public static bool operator ==(Object? a, Object? b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// This takes effect at once and leaves child objects alive and a destroyed component in
        /// its list; Unity destroys at the end of the frame, takes the children with it and removes
        /// the component.
        /// </summary>
        public static void Destroy(Object target)
        {
            target.destroyed = true;
            if (target is not GameObject body) return;
            GameObject.scene.Remove(body);
            foreach (Component component in body.components) component.destroyed = true;
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = [];
        internal readonly List<Component> components = [];
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        /// <summary>As the engine does, the new component's Awake runs before this returns.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            Message(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        internal static void Message(Component component, string method) => component.GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is not null;

        public T GetComponentInParent<T>()
        {
            for (Transform? level = transform; level != null; level = level.parent)
                if (level.GetComponent<T>() is T found) return found;
            return default!;
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new(0f, 0f, 1f);
        public Transform parent = null!;
    }

    public class MonoBehaviour : Component;

    public sealed class Collider : Component;

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public readonly float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public readonly Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override readonly string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class LayerMask
    {
        private static readonly string[] layers = ["Default", "piece", "character", "character_net",
            "character_ghost", "character_noenv", "hitbox"];

        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Sum(layer => 1 << layer);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Physics
    {
        /// <summary>
        /// Colliders are tested as points at their transform position, and the trigger argument is
        /// ignored; Unity tests each collider's shape and honours that argument.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in GameObject.scene.SelectMany(body => body.components).OfType<Collider>())
                if (count < results.Length && (layerMask & 1 << collider.gameObject.layer) != 0
                    && Vector3.Distance(collider.transform.position, position) <= radius)
                    results[count++] = collider;
            return count;
        }

        /// <summary>One fixed step: each live component's FixedUpdate, as the engine runs it.</summary>
        public static void Simulate(float step)
        {
            // This sets the fixed step and calls FixedUpdate itself, whereas Unity's
            // Physics.Simulate leaves fixedDeltaTime alone and calls no script's FixedUpdate.
            Time.fixedDeltaTime = step;
            foreach (Component component in GameObject.scene.SelectMany(body => body.components).ToArray())
                if (component) GameObject.Message(component, "FixedUpdate");
        }
    }
}

namespace UnityEngine.Pool
{
    public static class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly Stack<TCollection> pool = new();

        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = pool.Count > 0 ? pool.Pop() : new TCollection();
            return new PooledObject<TCollection>(value, Release);
        }

        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            pool.Push(toRelease);
        }
    }

    public readonly struct PooledObject<T>(T value, Action<T> release) : IDisposable where T : class
    {
        public void Dispose() => release(value);
    }
}
