// Stand-in for the engine's coroutine scheduler: nested routines, WaitForSeconds, end of frame, fixed update, custom yields.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    internal static class Coroutines
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        private enum Wait { Frame, Seconds, EndOfFrame, Fixed, Routine }

        private sealed class Entry
        {
            public Coroutine co;
            public Wait wait;
            public float until;
            public int frame;
            public Coroutine other;
        }

        private static readonly List<Entry> entries = new List<Entry>();

        internal static void Start(Coroutine co)
        {
            var e = new Entry { co = co };
            Advance(e);
            if (!co.finished) entries.Add(e);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var e in entries)
                if (ReferenceEquals(e.co.owner, owner) && (routine == null || ReferenceEquals(e.co.root, routine)))
                    e.co.stopped = true;
        }

        internal static void Reset() => entries.Clear();

        internal static void Tick(Phase phase)
        {
            foreach (var e in entries.ToArray())
            {
                var owner = e.co.owner;
                if (e.co.stopped || e.co.finished || !owner || !owner.gameObjectRef.activeInHierarchy)
                {
                    e.co.finished = true;
                    entries.Remove(e);
                    continue;
                }
                if (!Ready(e, phase)) continue;
                Advance(e);
                if (e.co.finished) entries.Remove(e);
            }
        }

        private static bool Ready(Entry e, Phase phase)
        {
            switch (e.wait)
            {
                case Wait.Frame: return phase == Phase.Update && Time.frameCount > e.frame;
                case Wait.Seconds: return phase == Phase.Update && Time.time >= e.until;
                case Wait.EndOfFrame: return phase == Phase.EndOfFrame;
                case Wait.Fixed: return phase == Phase.Fixed;
                default: return phase == Phase.Update && (e.other == null || e.other.finished);
            }
        }

        private static void Advance(Entry e)
        {
            var co = e.co;
            while (true)
            {
                if (co.stack.Count == 0) { co.finished = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.finished = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        e.wait = Wait.Frame; e.frame = Time.frameCount; return;
                    case WaitForSeconds w:
                        e.wait = Wait.Seconds; e.until = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _:
                        e.wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _:
                        e.wait = Wait.Fixed; return;
                    case Coroutine other:
                        if (other.finished) continue;
                        e.wait = Wait.Routine; e.other = other; return;
                    case IEnumerator nested:
                        co.stack.Push(nested); continue;
                    // Any other yielded value only waits one frame here. Unity waits on an
                    // AsyncOperation until the operation is done.
                    default:
                        e.wait = Wait.Frame; e.frame = Time.frameCount; return;
                }
            }
        }
    }
}
