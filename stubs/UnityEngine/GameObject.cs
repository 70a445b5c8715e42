// Stand-in for UnityEngine's GameObject (the engine can't be had here): components, activity, hierarchy search.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        // A prefab (an asset or a clone kept for instantiation) is outside the scene: no messages run on it.
        internal bool isPrefab;

        /// <summary>
        /// Any int is accepted here; Unity allows only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObjectRef = this;
            components.Add(t);
            StandIn.Loop.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parentRef)
                {
                    var go = t.gameObjectRef;
                    if (!go.activeSelfFlag || go.isPrefab) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) StandIn.Messages.ActivationChanged(this, nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !GetComponent(t)) AddComponent(t);
            }
            // A type marked DisallowMultipleComponent still gets a second copy here, while Unity
            // refuses that add and returns null.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObjectRef = this;
            components.Add(c);
            if (activeInHierarchy) StandIn.Messages.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in components)
                if (!c.destroyed && c is T t) results.Add(t);
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in EnumerateChildren(includeInactive))
                if (c is T t) return t;
            return default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (var c in EnumerateChildren(includeInactive))
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var c in EnumerateChildren(includeInactive))
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentRef)
            {
                var go = t.gameObjectRef;
                if (!includeInactive && !go.activeInHierarchy && !isPrefab) continue;
                foreach (var c in go.components)
                    if (!c.destroyed && c is T found) return found;
            }
            return default;
        }

        // Depth first, this object first; inactive children are skipped unless asked for
        // (prefabs count as active here, as the engine's search of a prefab asset does).
        internal IEnumerable<Component> EnumerateChildren(bool includeInactive)
        {
            if (!includeInactive && !activeSelfFlag) yield break;
            foreach (var c in components.ToArray())
                if (!c.destroyed) yield return c;
            foreach (var child in transform.children.ToArray())
                foreach (var c in child.gameObjectRef.EnumerateChildren(includeInactive))
                    yield return c;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObjectRef.DestroyNow();
            bool wasActive = activeInHierarchy;
            var t = transform;
            foreach (var c in components.ToArray())
            {
                if (c.destroyed || c == t) continue;
                if (wasActive) StandIn.Messages.Disable(c);
                StandIn.Messages.DestroyComponent(c, wasActive);
            }
            var parent = t.parentRef;
            if (parent != null) parent.children.Remove(t);
            t.parentRef = null;
            t.destroyed = true;
            base.DestroyNow();
            StandIn.Loop.Unregister(this);
        }
    }

}
