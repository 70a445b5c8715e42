// Stand-in for the game's On.* hook events (MonoMod HookGen, which can't be had here): each event wraps one game method.
using System;
using System.Collections.Generic;

namespace On
{
    // The game's own method calls Invoke..., which runs the hooks as a chain: the hook added last runs first, each gets an
    // orig that runs the rest of the chain, and the innermost orig is the method's real body.
    internal static class HookChain
    {
        internal static TOrig Build<THook, TOrig>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap)
        {
            TOrig call = body;
            foreach (var hook in hooks.ToArray()) call = wrap(hook, call);
            return call;
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly List<hook_TakeDamageProcess> takeDamageProcess = new List<hook_TakeDamageProcess>();

        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            // Adding only stores the hook. HookGen detours the game method itself, but here
            // nothing runs until the game's code calls the Invoke method below.
            add { if (value != null) takeDamageProcess.Add(value); }
            remove { takeDamageProcess.Remove(value); }
        }

        internal static void InvokeTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamageProcess body)
        {
            HookChain.Build(takeDamageProcess, body, (hook, inner) => (s, d) => hook(inner, s, d))(self, damageInfo);
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        private static readonly List<hook_RecalculateStats> recalculateStats = new List<hook_RecalculateStats>();

        public static event hook_RecalculateStats RecalculateStats
        {
            add { if (value != null) recalculateStats.Add(value); }
            remove { recalculateStats.Remove(value); }
        }

        internal static void InvokeRecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats body)
        {
            HookChain.Build(recalculateStats, body, (hook, inner) => s => hook(inner, s))(self);
        }
    }

    public static class PauseManager
    {
        public delegate void orig_CCTogglePause(global::RoR2.ConCommandArgs args);
        public delegate void hook_CCTogglePause(orig_CCTogglePause orig, global::RoR2.ConCommandArgs args);

        private static readonly List<hook_CCTogglePause> ccTogglePause = new List<hook_CCTogglePause>();

        public static event hook_CCTogglePause CCTogglePause
        {
            add { if (value != null) ccTogglePause.Add(value); }
            remove { ccTogglePause.Remove(value); }
        }

        internal static void InvokeCCTogglePause(global::RoR2.ConCommandArgs args, orig_CCTogglePause body)
        {
            HookChain.Build(ccTogglePause, body, (hook, inner) => a => hook(inner, a))(args);
        }
    }
}

namespace On.RoR2.UI
{
    public static class ChatBox
    {
        public delegate void orig_Update(global::RoR2.UI.ChatBox self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ChatBox self);

        private static readonly List<hook_Update> update = new List<hook_Update>();

        public static event hook_Update Update
        {
            add { if (value != null) update.Add(value); }
            remove { update.Remove(value); }
        }

        internal static void InvokeUpdate(global::RoR2.UI.ChatBox self, orig_Update body)
        {
            HookChain.Build(update, body, (hook, inner) => s => hook(inner, s))(self);
        }
    }
}
