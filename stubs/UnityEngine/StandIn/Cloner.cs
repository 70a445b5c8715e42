// Stand-in for the engine's Instantiate: a deep clone that copies the serialized fields and points references inside the clone at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Cloner
    {
        private static readonly Assembly standIn = typeof(Cloner).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObjectRef;
            if (sourceGo == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            var t = clone.transform;
            if (parent != null)
            {
                t.parentRef = parent;
                parent.children.Add(t);
                if (worldSpace && !position.HasValue)
                {
                    t.position = sourceGo.transform.localPosition;
                    t.rotation = sourceGo.transform.localRotation;
                }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            Activate(clone);
            return original is GameObject ? clone : map[original];
        }

        /// <summary>A copy kept out of the scene, for instantiating later (no messages run on it).</summary>
        public static GameObject ClonePrefab(GameObject original, string name)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, map);
            clone.isPrefab = true;
            clone.name = name;
            return clone;
        }

        /// <summary>Marks an object built in code as a prefab: out of the scene, no messages.</summary>
        public static void MakePrefab(GameObject go) => go.isPrefab = true;

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CreateShells(source, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return root;
        }

        private static GameObject CreateShells(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.activeSelfFlag = source.activeSelfFlag;
            // Built inactive, so no message runs until the whole tree is in place.
            go.isPrefab = parent == null;
            map[source] = go;
            var t = go.transform;
            map[source.transform] = t;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            if (parent != null)
            {
                t.parentRef = parent;
                parent.children.Add(t);
            }
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObjectRef = go;
                if (c is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.transform.children)
                CreateShells(child.gameObjectRef, t, map, pairs);
            return go;
        }

        private static void Activate(GameObject root)
        {
            root.isPrefab = false;
            if (root.activeInHierarchy) Messages.ActivationChanged(root, true);
        }

        private static Object CloneAsset(Object original)
        {
            // Every instance field below Object is copied as it is, private and non-serialized
            // ones included, and lists or arrays stay shared with the original. Unity's
            // Instantiate of an asset copies only serialized fields and gives the clone its own
            // lists and arrays.
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            foreach (var f in AllFields(original.GetType()))
                f.SetValue(copy, f.GetValue(original));
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.Name != "instanceId") yield return f;
        }

        // The fields that the engine's serializer keeps: public or [SerializeField], not [NonSerialized];
        // the stand-in's own types keep every field that isn't [NonSerialized].
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool ours = t.Assembly == standIn;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!ours && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                if (!Copyable(f.FieldType, f.GetValue(from))) continue;
                f.SetValue(to, CloneValue(f.GetValue(from), map));
            }
        }

        private static bool Copyable(Type declared, object value)
        {
            if (value == null) return !declared.IsValueType;
            var t = value.GetType();
            // Any struct and any Type value counts as copyable in this stub. Unity's serializer
            // keeps a custom struct only when it is marked [Serializable] and does not store Type
            // fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || value is Object || value is Type || t.IsArray || t.IsValueType) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return t.IsSerializable && !(value is IDictionary);
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Type _: return value;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map), i);
                    return arr;
            }
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)value) list.Add(CloneValue(item, map));
                return list;
            }
            if (t.IsValueType)
            {
                object boxed = value;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var fv = f.GetValue(value);
                    if (fv != null && !fv.GetType().IsPrimitive && !(fv is string) && Copyable(f.FieldType, fv))
                        f.SetValue(boxed, CloneValue(fv, map));
                }
                return boxed;
            }
            var copy = Activator.CreateInstance(t, true);
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
