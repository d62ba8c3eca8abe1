// Stand-in for the Unity engine: only the UnityEngine members the plug-ins call, plus Engine, which
// plays Unity's player loop (one Step is one frame). Not Unity; a plain host for the plug-ins' code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Takes effect at once here, so the object tests false straight away; Unity delays the
        /// actual destruction until after the current update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o)
                o.OnDestroy();
        }

        internal virtual void OnDestroy() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Engine.Deserialized(component);
            components.Add(component);
            if (activeSelf)
                Engine.Wake(component);
            return component;
        }

        /// <summary>
        /// Deactivating only clears the flag; Unity would also disable the object's behaviours and
        /// stop their coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            var waking = value && !activeSelf;
            activeSelf = value;
            if (waking)
                components.ToList().ForEach(Engine.Wake);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>
        /// Searches inactive GameObjects too, unlike Unity, whose GetComponentInChildren and
        /// GetComponentsInChildren skip inactive ones unless includeInactive is passed.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        internal void Remove(Component component) => components.Remove(component);

        internal override void OnDestroy()
        {
            base.OnDestroy();
            components.ForEach(c => c.destroyed = true);
            transform.children.ToList().ForEach(c => Destroy(c.gameObject));
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine { }

    public class Texture : Object
    {
        public Texture(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            floats = new Dictionary<int, float>(source.floats);
        }

        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var value) ? value : 0f;
    }

    public class Renderer : Component
    {
        private Material instance;

        public Material sharedMaterial { get; set; }

        /// <summary>Like Unity: the first read makes this renderer its own copy of the assigned material.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != null && sharedMaterial != instance)
                    sharedMaterial = instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public class Mesh : Object
    {
        public int blendShapeCount { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }

        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var value) ? value : 0f;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height) { }
    }

    /// <summary>The player loop: components' Awake and Start, coroutines and per-frame callbacks.</summary>
    public static class Engine
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();
        private static readonly List<Func<bool>> updates = new List<Func<bool>>();

        /// <summary>Advances the given number of frames: new components' Start, then coroutines, then per-frame callbacks.</summary>
        public static void Step(int frames = 1)
        {
            // Only Awake and Start are sent as messages; unlike Unity's loop, Update, LateUpdate,
            // OnEnable, OnDisable and OnDestroy are never called.
            for (; frames > 0; frames--)
            {
                var started = starting.ToList();
                starting.Clear();
                started.Where(b => b).ToList().ForEach(b => Call(b, "Start"));
                // Whatever a coroutine yields is ignored and it resumes on the next Step; Unity
                // would honour instructions such as WaitForSeconds or a nested coroutine.
                foreach (var r in routines.ToList())
                    if (!r.owner || !Catch(() => r.routine.MoveNext()))
                        routines.Remove(r);
                foreach (var update in updates.ToList())
                    if (!Catch(update))
                        updates.Remove(update);
            }
        }

        /// <summary>Runs a callback as Unity does: an exception is logged, not thrown; false then.</summary>
        public static bool Catch(Func<bool> callback)
        {
            try
            {
                return callback();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error  :     Unity] {(ex is TargetInvocationException t ? t.InnerException : ex)}");
                return false;
            }
        }

        internal static void AddUpdate(Func<bool> update) => updates.Add(update);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (Catch(routine.MoveNext))
                routines.Add((owner, routine));
            return new Coroutine();
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour b || b.awoken)
                return;
            b.awoken = true;
            Call(b, "Awake");
            starting.Add(b);
        }

        private static void Call(MonoBehaviour b, string message)
        {
            for (var t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var method = t.GetMethod(message, Members, Type.EmptyTypes);
                if (method != null)
                {
                    Catch(() => { method.Invoke(b, null); return true; });
                    return;
                }
            }
        }

        /// <summary>What the engine's deserializer leaves: serialized strings "" and arrays empty, never null.</summary>
        internal static void Deserialized(Component c)
        {
            // Only strings and arrays are filled; Unity's deserializer also creates empty List<T>
            // fields and instances of serializable classes.
            for (var t = c.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(Members).Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && f.GetValue(c) == null))
                {
                    if (f.FieldType == typeof(string))
                        f.SetValue(c, "");
                    else if (f.FieldType.IsArray)
                        f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                }
        }
    }
}
