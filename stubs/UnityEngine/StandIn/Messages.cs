// Stand-in for the engine's message dispatch (Awake, OnEnable, Start, Update, ...): found by name, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    public static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            cache[(type, message)] = m;
            return m;
        }

        // Runs the message if the target declares it; an exception is logged and play goes on.
        public static void Send(object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return;
            // A message method that returns IEnumerator, such as a coroutine Start, is only
            // invoked here, so its iterator body never runs; Unity starts such a method as a
            // coroutine.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (!(c is MonoBehaviour mb)) return;
            Loop.AddBehaviour(mb);
            Send(mb, "Awake");
            if (mb && mb.enabledFlag && mb.gameObjectRef.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (active)
                {
                    if (!c.awoken) Awaken(c);
                    else if (c is Behaviour b && b.enabledFlag) Send(b, "OnEnable");
                }
                else Disable(c);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObjectRef.activeSelfFlag) ActivationChanged(child.gameObjectRef, active);
        }

        internal static void Disable(Component c)
        {
            if (c.awoken && c is Behaviour b && b.enabledFlag) Send(b, "OnDisable");
        }

        internal static void DestroyComponent(Component c, bool wasActive)
        {
            if (c.destroyed) return;
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            c.gameObjectRef?.components.Remove(c);
            if (c is MonoBehaviour mb) Coroutines.Stop(mb, null);
        }
    }
}
