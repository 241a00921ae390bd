// Stand-in for UnityEngine's object model: Object (fake null, Destroy, Instantiate, FindObjectsByType), Component, Behaviour, MonoBehaviour, ScriptableObject, GameObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Engine bookkeeping fields that Instantiate must not copy.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCloneAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        [NoClone] internal int m_instanceID;
        [NoClone] internal bool m_destroyed;
        internal string m_name = "";

        public Object() { m_instanceID = ++s_nextId; Engine.Track(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceID;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => m_instanceID;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        // No scenes are unloaded in the stand-in, so this only notes nothing.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone.Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone.Instantiate(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone.Instantiate(original, null, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.GameObjects)
            {
                if (!go.IsLive) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_instanceID.CompareTo(b.m_instanceID));
            return found.ToArray();
        }
    }

    public static class Resources
    {
        // Every live object, prefabs and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
    }

    public class Component : Object
    {
        [NoClone] internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.m_name : m_name;
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.m_name = value ?? ""; else m_name = value ?? ""; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_gameObject != null) Engine.Refresh(mb);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NoClone] internal bool m_awoken, m_started, m_enableNotified;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        [NoClone] internal List<Component> m_components = new List<Component>();
        [NoClone] internal Transform m_transform;
        [NoClone] internal bool m_prefab;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            m_name = name ?? "";
            Engine.Register(this);
            if (withTransform) Attach(new Transform());
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored in this stub. Unity accepts only layers 0 to 31 and reports an error
        /// for any other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, and null becomes "Untagged". Unity throws
        /// when a tag is set that has not been defined in the project.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        // Active in the hierarchy and in the scene: the object gets messages.
        internal bool IsLive
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf || t.m_gameObject.m_prefab) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.Refresh(this);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Transform t) m_transform = t;
            Engine.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (type == typeof(Transform) && m_transform != null) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Refresh(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) l.Add(t);
            return l.ToArray();
        }

        // Like Unity, inactive objects are passed over.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) results.Add(t);
            foreach (Transform child in go.m_transform.m_children)
                if (includeInactive || child.m_gameObject.m_activeSelf) Collect(child.m_gameObject, includeInactive, results);
        }
    }
}
