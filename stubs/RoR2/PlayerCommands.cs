// Stand-in for the player at the keyboard (no part of the game): the host's console lines that play (spawn, aim, move, hold, press, wait, wall) or look (bodies, screen); other lines go to the game's console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RoR2;
using UnityEngine;

namespace StandIn
{
    public static class PlayerCommands
    {
        private static readonly List<GameObject> walls = new List<GameObject>();

        /// <summary>
        /// Runs one typed line: a player command of this class, else the game's console (whose output goes to the log).
        /// Returns the reply to print (empty for the game's console); errors come back as "error: ...".
        /// </summary>
        public static string Run(string line)
        {
            try
            {
                if (TryRun(line, out string reply)) return reply;
                RoR2.Console.Run(line);
                return "";
            }
            catch (ArgumentException e)
            {
                return "error: " + e.Message;
            }
            catch (InvalidOperationException e)
            {
                return "error: " + e.Message;
            }
        }

        /// <summary>Runs the line if it is a player command (spawn, aim, move, hold, press, wait, wall, bodies, screen); false otherwise.</summary>
        public static bool TryRun(string line, out string reply)
        {
            reply = null;
            var words = new List<string>((line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            if (words.Count == 0) { reply = ""; return true; }
            string command = words[0].ToLowerInvariant();
            words.RemoveAt(0);
            switch (command)
            {
                case "spawn": reply = Spawn(words); return true;
                case "aim": reply = Aim(words); return true;
                case "move": reply = Move(words); return true;
                case "hold": reply = Hold(words); return true;
                case "press": reply = Press(words); return true;
                case "wall": reply = Wall(words); return true;
                case "wait":
                    float seconds = Number(words, 0, 1f);
                    Loop.Run(seconds);
                    reply = "waited " + F(seconds) + " s (t=" + F(Time.time) + ")";
                    return true;
                case "bodies": reply = Bodies(); return true;
                case "screen": reply = Gui.Dump().TrimEnd('\n'); return true;
                default: return false;
            }
        }

        // spawn <body> [distance] [elite] [boss]
        private static string Spawn(List<string> words)
        {
            if (words.Count == 0) throw new ArgumentException("usage: spawn <body> [distance] [elite] [boss]");
            float distance = 10f;
            bool elite = false, boss = false;
            for (int i = 1; i < words.Count; i++)
            {
                string w = words[i].ToLowerInvariant();
                if (w == "elite") elite = true;
                else if (w == "boss") boss = true;
                else distance = Number(words, i, distance);
            }
            var body = Game.SpawnEnemy(words[0], distance, elite, boss);
            Loop.Step();
            return "spawned " + Describe(body);
        }

        // aim <body> | aim <x> <y> <z>: the player's aim, towards the nearest such body or along the direction.
        private static string Aim(List<string> words)
        {
            var player = Game.playerBody;
            if (words.Count == 3)
            {
                PlayerInput.aimDirection = new Vector3(Number(words, 0, 0f), Number(words, 1, 0f), Number(words, 2, 1f)).normalized;
                Loop.Step();
                return "aim " + V(PlayerInput.aimDirection);
            }
            if (words.Count != 1) throw new ArgumentException("usage: aim <body> | aim <x> <y> <z>");
            if (!player) throw new InvalidOperationException("The player has no body.");
            Vector3 from = player.inputBank ? player.inputBank.aimOrigin : player.corePosition;
            CharacterBody best = null;
            float bestDistance = float.MaxValue;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == player || body.name.IndexOf(words[0], StringComparison.OrdinalIgnoreCase) < 0) continue;
                float d = (body.corePosition - from).sqrMagnitude;
                if (d < bestDistance) { best = body; bestDistance = d; }
            }
            if (!best) throw new ArgumentException("No body named like '" + words[0] + "'.");
            Vector3 target = best.corePosition;
            var hurtBox = best.GetComponentInChildren<HurtBox>();
            if (hurtBox) target = hurtBox.transform.position;
            PlayerInput.aimDirection = (target - from).normalized;
            Loop.Step();
            return "aim " + V(PlayerInput.aimDirection) + " at " + best.name + " (" + F(Mathf.Sqrt(bestDistance)) + " m)";
        }

        // move <x> <z> | move stop: the stick held toward that world direction (length up to 1) until changed.
        private static string Move(List<string> words)
        {
            if (words.Count == 1 && words[0].ToLowerInvariant() == "stop") PlayerInput.moveVector = Vector3.zero;
            else if (words.Count == 2)
            {
                var move = new Vector3(Number(words, 0, 0f), 0f, Number(words, 1, 0f));
                PlayerInput.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            }
            else throw new ArgumentException("usage: move <x> <z> | move stop");
            return "move " + V(PlayerInput.moveVector);
        }

        // hold <skill1|skill2|skill3|skill4|jump|sprint> [seconds]: down while the game runs; the release
        // reaches the game with the next frame that runs.
        private static string Hold(List<string> words)
        {
            if (words.Count == 0) throw new ArgumentException("usage: hold <skill1|skill2|skill3|skill4|jump|sprint> [seconds]");
            float seconds = Number(words, 1, 0.1f);
            PlayerInput.Hold(words[0], true);
            try { Loop.Run(seconds); }
            finally { PlayerInput.Hold(words[0], false); }
            return "held " + words[0] + " for " + F(seconds) + " s";
        }

        // press <KeyCode>: down for one frame.
        private static string Press(List<string> words)
        {
            if (words.Count == 0 || !Enum.TryParse(words[0], true, out KeyCode key))
                throw new ArgumentException("usage: press <KeyCode> (V, Alpha1, Return, Escape, ...)");
            Keys.Press(key);
            Loop.Step();
            return "pressed " + key;
        }

        // wall <distance> | wall clear: a wall on the world layer (40 m wide, 20 m high, 1 m thick) standing across the
        // player's level aim, its near face that far from the player; clear takes every such wall away.
        private static string Wall(List<string> words)
        {
            if (words.Count == 1 && words[0].ToLowerInvariant() == "clear")
            {
                int count = 0;
                foreach (var w in walls)
                    if (w) { UnityEngine.Object.DestroyImmediate(w); count++; }
                walls.Clear();
                return "cleared " + count + " wall" + (count == 1 ? "" : "s");
            }
            if (words.Count != 1) throw new ArgumentException("usage: wall <distance> | wall clear");
            float distance = Number(words, 0, 10f);
            var player = Game.playerBody;
            if (!player) throw new InvalidOperationException("The player has no body.");
            Vector3 forward = PlayerInput.aimDirection;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            Vector3 feet = player.transform.position;
            var wall = new GameObject("StandIn Wall") { layer = PhysicsWorld.groundLayer };
            wall.transform.position = new Vector3(feet.x, 10f, feet.z) + forward * (distance + 0.5f);
            wall.transform.rotation = Quaternion.LookRotation(forward);
            wall.AddComponent<BoxCollider>().size = new Vector3(40f, 20f, 1f);
            walls.Add(wall);
            return "wall " + F(distance) + " m ahead along " + V(forward);
        }

        private static string Bodies()
        {
            var sb = new StringBuilder();
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body) sb.Append(Describe(body)).Append('\n');
            return sb.Length > 0 ? sb.ToString().TrimEnd('\n') : "no bodies";
        }

        // One body: name, team, health/full, barrier, armor, move speed, position, velocity, buffs, skill stocks and cooldowns, and each machine's state.
        private static string Describe(CharacterBody body)
        {
            if (!body) return "nothing";
            var sb = new StringBuilder(body.name);
            var team = body.teamComponent;
            sb.Append(" team ").Append(team ? team.teamIndex.ToString() : "none");
            var health = body.healthComponent;
            if (health) sb.Append(" health ").Append(F(health.health)).Append('/').Append(F(health.fullHealth)).Append(" barrier ").Append(F(health.barrier));
            sb.Append(" armor ").Append(F(body.armor)).Append(" speed ").Append(F(body.moveSpeed));
            if (body.isElite) sb.Append(" elite");
            if (body.isBoss) sb.Append(" boss");
            if (body.isChampion) sb.Append(" champion");
            sb.Append(" pos ").Append(V(body.transform.position));
            sb.Append(" vel ").Append(V(Velocity(body)));

            var buffs = new List<string>();
            var seen = new Dictionary<BuffDef, (int count, float time)>();
            foreach (var b in body.timedBuffs)
            {
                seen.TryGetValue(b.buffDef, out var entry);
                seen[b.buffDef] = (entry.count + 1, Mathf.Max(entry.time, b.timer));
            }
            foreach (var kv in seen)
                buffs.Add(kv.Key.name + (kv.Value.count > 1 ? " x" + kv.Value.count : "") + " " + F(kv.Value.time) + "s");
            sb.Append(" buffs [").Append(string.Join(", ", buffs)).Append(']');

            // The four skill buttons: stock, and the cooldown while it recharges.
            var locator = body.skillLocator;
            var skills = new List<string>();
            var slots = locator ? new[] { locator.primary, locator.secondary, locator.utility, locator.special } : new GenericSkill[0];
            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i] || !slots[i].skillDef) continue;
                float cooldown = slots[i].cooldownRemaining;
                skills.Add("skill" + (i + 1) + " " + slots[i].stock + (cooldown > 0f ? " " + F(cooldown) + "s" : ""));
            }
            if (skills.Count > 0) sb.Append(" skills [").Append(string.Join(", ", skills)).Append(']');

            foreach (var machine in body.GetComponents<EntityStateMachine>())
                sb.Append(' ').Append(machine.customName).Append('=').Append(machine.state != null ? machine.state.GetType().Name : "none");
            return sb.ToString();
        }

        private static Vector3 Velocity(CharacterBody body)
        {
            var motor = body.characterMotor;
            if (motor) return motor.velocity;
            var rigidMotor = body.GetComponent<RigidbodyMotor>();
            if (rigidMotor && rigidMotor.rigid) return rigidMotor.rigid.velocity;
            var rb = body.GetComponent<Rigidbody>();
            return rb ? rb.velocity : Vector3.zero;
        }

        private static float Number(List<string> words, int index, float fallback)
        {
            if (index >= words.Count) return fallback;
            if (!float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new ArgumentException("'" + words[index] + "' is not a number.");
            return value;
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }
}
