// Stand-in for the engine's player loop: one frame loop at a fixed step drives every MonoBehaviour, coroutine and deferred Destroy.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Loop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();

        /// <summary>Raised in each fixed step after the behaviours' FixedUpdate (movement, projectiles, timers).</summary>
        public static event Action onFixedStep;
        /// <summary>Raised before and after the OnGUI pass of each frame.</summary>
        public static event Action onGuiBegin, onGuiEnd;
        /// <summary>Raised at the start of each frame, before any message.</summary>
        public static event Action onFrameStart;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Unregister(GameObject go) => objects.Remove(go);

        internal static void AddBehaviour(MonoBehaviour mb) => behaviours.Add(mb);

        /// <summary>Objects in the scene: not prefabs and not destroyed.</summary>
        public static IEnumerable<GameObject> SceneObjects()
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed) continue;
                var root = go.transform.root.gameObjectRef;
                if (!root.isPrefab) yield return go;
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add((obj, Time.time + Mathf.Max(0f, delay)));
        }

        /// <summary>Runs frames of one fixed step each until the given game time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>One frame: Start, FixedUpdate, the fixed step, Update and coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Step()
        {
            float dt = Time.fixedDeltaTime;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            onFrameStart?.Invoke();

            RunStarts();
            if (Time.timeScale > 0f)
            {
                Time.inFixedStep = true;
                Time.time += dt * Time.timeScale;
                Time.fixedTime = Time.time;
                Time.deltaTime = dt * Time.timeScale;
                Broadcast("FixedUpdate");
                onFixedStep?.Invoke();
                Coroutines.Tick(Coroutines.Phase.Fixed);
                Time.inFixedStep = false;
            }
            else Time.deltaTime = 0f;

            RunStarts();
            Broadcast("Update");
            Coroutines.Tick(Coroutines.Phase.Update);
            Broadcast("LateUpdate");
            onGuiBegin?.Invoke();
            Broadcast("OnGUI");
            onGuiEnd?.Invoke();
            Coroutines.Tick(Coroutines.Phase.EndOfFrame);
            FlushDestroys();
        }

        private static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb || started.Contains(mb) || !mb.isActiveAndEnabled) continue;
                started.Add(mb);
                Messages.Send(mb, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb || !started.Contains(mb) || !mb.isActiveAndEnabled) continue;
                Messages.Send(mb, message);
            }
            behaviours.RemoveAll(b => !b);
            started.RemoveWhere(b => !b);
        }

        private static void FlushDestroys()
        {
            if (pendingDestroy.Count == 0) return;
            var due = pendingDestroy.FindAll(p => p.at <= Time.time);
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due)
                if (obj) obj.DestroyNow();
        }

        /// <summary>Destroys every object and clears the clock, for a fresh start (tests).</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (go && go.transform.parentRef == null) go.DestroyNow();
            objects.Clear();
            behaviours.Clear();
            started.Clear();
            pendingDestroy.Clear();
            Coroutines.Reset();
            Time.ResetClock();
        }
    }
}
