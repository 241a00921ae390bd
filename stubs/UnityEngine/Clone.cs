// Stand-in for Unity's Object.Instantiate: deep-clones a GameObject hierarchy, copying component fields and remapping references into the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Builds the copy in two passes: CreateTree makes every GameObject and an empty component of
    /// each type, and records each original-to-copy pair in a map keyed by reference. Fields are
    /// copied only afterwards, so a reference into the source tree lands on its copy, while one
    /// outside it stays shared. Unlike Unity's Instantiate, which carries over only serialized
    /// fields, this stub copies every instance field, including private unserialized ones, except
    /// those marked NoClone. Delegates become null.
    /// </summary>
    internal static class Clone
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Instance fields of the type and its bases, without engine bookkeeping.
        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out FieldInfo[] f)) return f;
            var l = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (fi.GetCustomAttribute<NoCloneAttribute>() == null) l.Add(fi);
            return s_fields[t] = l.ToArray();
        }

        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(new RefEq());
            GameObject root = CreateTree(srcRoot, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src) CopyFields(src, pair.Value, map);
            root.m_name = srcRoot.m_name + "(Clone)";

            // Under a parent the clone keeps the original's local placement; without one it stands where the original stands in the world.
            Transform rt = root.m_transform, st = srcRoot.m_transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            else
            {
                rt.position = st.position; rt.rotation = st.rotation;
                rt.m_localScale = st.lossyScale;
            }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            Engine.Refresh(root);
            return (Object)map[original];
        }

        static GameObject CreateTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_name, false)
            {
                m_activeSelf = src.m_activeSelf, m_layer = src.m_layer, m_tag = src.m_tag,
            };
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var copy = (Component)New(c.GetType());
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                if (copy is Transform t) go.m_transform = t;
                map[c] = copy;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject cc = CreateTree(child.m_gameObject, map);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            // Registered after the children so the whole tree exists before anything runs.
            foreach (Component c in go.m_components) Engine.Register(c);
            return go;
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type) return v;
            if (v is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            if (v is Delegate) return null;
            if (t.IsValueType) return NeedsDeepCopy(t) ? CopyStruct(v, map) : v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = copy;
                foreach (object item in src) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // Unity would not serialize these; a shallow copy keeps clones from sharing one collection.
                object comparer = t.GetProperty("Comparer").GetValue(v);
                object copy = Activator.CreateInstance(t, v, comparer);
                map[v] = copy;
                return copy;
            }
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"))
            {
                object copy = New(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        static readonly Dictionary<Type, bool> s_deep = new Dictionary<Type, bool>();
        // Whether a struct holds references that may need remapping.
        static bool NeedsDeepCopy(Type t)
        {
            if (s_deep.TryGetValue(t, out bool d)) return d;
            s_deep[t] = false;
            d = Fields(t).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string) && (!f.FieldType.IsValueType || NeedsDeepCopy(f.FieldType)));
            return s_deep[t] = d;
        }
        static object CopyStruct(object v, Dictionary<object, object> map)
        {
            object boxed = RuntimeHelpers.GetUninitializedObject(v.GetType());
            foreach (FieldInfo f in Fields(v.GetType())) f.SetValue(boxed, CopyValue(f.GetValue(v), map));
            return boxed;
        }

        // Assets (materials, meshes, scriptable objects...): a field-by-field copy.
        static Object CloneAsset(Object original)
        {
            var copy = (Object)New(original.GetType());
            var map = new Dictionary<object, object>(new RefEq()) { [original] = copy };
            CopyFields(original, copy, map);
            copy.m_name = original.m_name + "(Clone)";
            return copy;
        }
    }
}
