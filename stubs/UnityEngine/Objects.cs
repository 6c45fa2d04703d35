/*
 * Stand-in for the engine's scene objects: Object (a name, and a registry of the live objects that
 * FindObjectsOfType searches and Destroy leaves), GameObject with its components and layer,
 * Component with its lookups up and down the transform hierarchy, Transform (world position,
 * heading and parent), Time and LayerMask. There is no scene loop: the stand-in game moves time.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static readonly List<Object> Live = new();

        public Object() => Live.Add(this);

        public virtual string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        /// <summary>Removes the object, and for a game object its components and children.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (var c in Live.OfType<Component>().Where(c => c.transform.IsUnder(go.transform)).ToList())
                {
                    Live.Remove(c);
                    Live.Remove(c.gameObject);
                }
            Live.Remove(obj);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public int layer;
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>The components of type T on this object and on every object below it.</summary>
        public T[] GetComponentsInChildren<T>() where T : Component =>
            FindObjectsOfType<T>().Where(c => c.transform.IsUnder(transform)).ToArray();

        /// <summary>The first component of type T on this object or on the nearest object above it.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.Components.OfType<T>().FirstOrDefault() is T found) return found;
            return null;
        }
    }

    public sealed class Transform : Component
    {
        Vector3 _forward = new Vector3(0, 0, 1);

        /// <summary>World position; a child does not move with its parent here.</summary>
        public Vector3 position;
        public Transform parent;

        /// <summary>The heading, kept level and of unit length.</summary>
        public Vector3 forward { get => _forward; set => _forward = new Vector3(value.x, 0f, value.z).normalized; }
        public Vector3 right => new Vector3(_forward.z, 0f, -_forward.x);

        internal bool IsUnder(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    /// <summary>Game time; the stand-in game's frame advances it.</summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    }
}
