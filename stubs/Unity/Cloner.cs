// Stand-in for the Unity engine's Instantiate: clones a whole object tree with its components and their
// serialized field values (public or [SerializeField], not [NonSerialized]), remapping references inside the tree;
// fields Unity does not serialize keep the values the new component's constructor gave them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Host;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            EngineLoop.BeginLoad();
            GameObject copy;
            try
            {
                copy = CloneTree(source, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component c) CopyFields(c, pair.Value, map, 0);
                if (parent != null) copy.transform.SetParent(parent, worldSpace);
            }
            finally { EngineLoop.EndLoad(); }
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { layer = source.layer, tag = source.tag };
            go.activeSelfValue = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = go;
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentValue = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) f.SetValue(target, CloneValue(f.GetValue(source), f.FieldType, map, depth));
        }

        /// <summary>
        /// Auto-property backing fields are skipped here even under [field: SerializeField], which
        /// Unity does serialize.
        /// </summary>
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsNotSerialized && !f.IsInitOnly && !f.IsLiteral && !f.Name.Contains('<')
            && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializableType(f.FieldType);

        internal static bool IsSerializableType(Type t)
        {
            // Nested containers such as int[][] or List<List<int>> pass this check and are copied,
            // unlike Unity, which does not serialize an array or list of arrays or lists.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsDefined(typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType);
        }

        private static object CloneValue(object value, Type type, Dictionary<object, object> map, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return value != null && map.TryGetValue(value, out object mapped) ? mapped : value;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return value;
            if (depth > 10) return null;
            if (value == null)
                return type.IsArray || !type.IsClass ? null : type.IsGenericType ? Activator.CreateInstance(type) : New(type);
            if (type.IsArray)
            {
                var src = (Array)value;
                Array dst = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(CloneValue(src.GetValue(i), type.GetElementType(), map, depth + 1), i);
                return dst;
            }
            if (value is IList list && type.IsGenericType)
            {
                var dst = (IList)Activator.CreateInstance(type);
                Type e = type.GetGenericArguments()[0];
                foreach (object item in list) dst.Add(CloneValue(item, e, map, depth + 1));
                return dst;
            }
            object copy = type.IsValueType ? value : New(type);
            if (type.IsValueType) copy = CopyBoxedValue(value);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }

        private static object CopyBoxedValue(object value) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);

        internal static object New(Type type) => Activator.CreateInstance(type, true);
    }
}
