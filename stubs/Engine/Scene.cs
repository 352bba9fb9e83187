// Stand-in for Unity's scene graph: objects with fake-null after Destroy, GameObjects with components and a
// transform tree, behaviours that get Awake/Start/Update/LateUpdate/OnDestroy, and the frame loop a host runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            s_live.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xd = Dead(x), yd = Dead(y);
            if (xd || yd) return xd && yd;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);

        private static readonly List<Object> s_pending = new List<Object>();

        /// <summary>Destroyed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            if (!Dead(obj) && !s_pending.Contains(obj)) s_pending.Add(obj);
        }

        /// <summary>
        /// Does nothing, unlike Unity, which moves the object's root into a scene kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Host side: destroys what was queued this frame.</summary>
        public static void FlushDestroyed()
        {
            while (s_pending.Count > 0)
            {
                Object obj = s_pending[0];
                s_pending.RemoveAt(0);
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return GameObject.CloneTree(go, parent) as T;
            if (original is Component c) return GameObject.CloneTree(c.gameObject, parent).GetComponent(c.GetType()) as T;
            // Anything that is not a GameObject or Component, such as a ScriptableObject, throws
            // here, unlike Unity, which can clone it.
            throw new NotSupportedException("Instantiate of " + original.GetType().Name);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            s_live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            // Wakes every not-yet-awoken MonoBehaviour below, including those on children that are
            // themselves inactive, unlike Unity, which wakes only those active in the hierarchy;
            // no OnEnable or OnDisable is called, unlike Unity.
            if (value)
                foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.AwakeOnce();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = this };
                rect.TakeOver(transform);
                m_components[0] = rect;
                transform.DestroyNow();
                transform = rect;
                return rect;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour b && activeInHierarchy) b.AwakeOnce();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        internal IEnumerable<Component> Components => m_components.Where(c => !c.m_destroyed);
        internal void RemoveComponent(Component c) => m_components.Remove(c);

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        internal static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.Components)
                if (c is T t) result.Add(t);
            foreach (Transform child in go.transform.Children)
                Collect(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// Inactive GameObjects are searched too, unlike Unity, whose
        /// GetComponentInParent&lt;T&gt;() returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToList()) c.DestroyNow();
            transform.DetachFromParent();
            base.DestroyNow();
        }

        /// <summary>Deep copy of a hierarchy; references into the copied tree point at the copies.</summary>
        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (Object clone in map.Values)
                if (clone is Component c && !(c is Transform)) Remap(c, map);
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>(false)) b.AwakeOnce();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_active = source.m_active;
            go.layer = source.layer;
            go.transform.CopyLayout(source.transform);
            go.transform.SetParent(parent, false);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.Components.ToList())
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, including private unserialized ones, and
                // plain nested objects stay shared with the source, unlike Unity's Instantiate,
                // which copies only serialized data and deep-copies serializable classes.
                var clone = (Component)c.CloneShallow();
                clone.gameObject = go;
                if (clone is MonoBehaviour b) b.ResetLifecycle();
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.Children.ToList())
                CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // As the engine copies what it serializes: references into the copied tree point at the copies,
                    // arrays and lists are copied, runtime-only state (delegates, dictionaries) starts empty.
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Delegate) f.SetValue(c, null);
                    else if (value is Events.UnityEventBase e) f.SetValue(c, Activator.CreateInstance(e.GetType()));
                    else if (value is IDictionary) f.SetValue(c, Activator.CreateInstance(value.GetType()));
                    else if (value is IList list)
                    {
                        IList copy = value is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(value.GetType());
                        for (int i = 0; i < list.Count; i++)
                        {
                            object item = list[i] is Object io && map.TryGetValue(io, out Object m) ? m : list[i];
                            if (copy.IsFixedSize) copy[i] = item; else copy.Add(item);
                        }
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            GameObject.Collect(gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            base.DestroyNow();
            gameObject?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        private bool m_awoken, m_started;

        internal void ResetLifecycle() { m_awoken = false; m_started = false; }

        internal void AwakeOnce()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            s_all.Add(this);
            Call("Awake");
        }

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!s_methods.TryGetValue(key, out MethodInfo info))
            {
                for (Type t = GetType(); t != null && info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = info;
            }
            try { info?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal void Tick(string method)
        {
            if (m_destroyed || !isActiveAndEnabled) return;
            if (!m_started) { m_started = true; Call("Start"); }
            Call(method);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (m_awoken) Call("OnDestroy");
            s_all.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>Host side: one engine frame (time, Update, LateUpdate, end-of-frame destroys and input).</summary>
    public static class Frames
    {
        public static void Run()
        {
            Time.Advance();
            // No FixedUpdate step runs, unlike Unity's frame loop.
            foreach (MonoBehaviour b in MonoBehaviour.s_all.ToList()) b.Tick("Update");
            foreach (MonoBehaviour b in MonoBehaviour.s_all.ToList()) b.Tick("LateUpdate");
            Object.FlushDestroyed();
            Input.EndFrame();
        }

        public static void Run(int count)
        {
            for (int i = 0; i < count; i++) Run();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly 0.05 s, so after 20 frames time is 1; Unity measures real
        /// frame time and scales it by timeScale, which is absent here, so unscaledTime always
        /// equals time.
        /// </summary>
        public const float FrameLength = 0.05f;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime => FrameLength;
        public static int frameCount { get; private set; }
        internal static void Advance() { frameCount++; time += FrameLength; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error, not to Unity's console and log file.
        /// </summary>
        public static void Log(object message) => System.Console.Error.WriteLine(message);
        public static void LogException(Exception ex) => Log("[Error] " + ex);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
    }
}
