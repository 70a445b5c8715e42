using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Burst fire with a recovery pause: fires up to a number of rounds at an interval, then
    /// cools down. A burst left unfinished for long enough cools down in proportion to the
    /// rounds it used.
    /// </summary>
    public struct TurretBurst
    {
        public int fired;
        public float shotTimer;
        public float cooling;
        public float idle;

        public bool Cooling => cooling > 0f;
        public bool Firing => fired > 0;

        /// <summary>Advances the burst by dt and returns the number of shots to fire this tick.</summary>
        public int Step(float dt, bool canFire, float interval, int rounds, float recovery, float abandonSeconds = 0.4f)
        {
            // While cooling, the shot timer is frozen. The overshoot below zero is kept, so the
            // next recovery can start slightly short.
            if (cooling > 0f)
            {
                cooling -= dt;
                return 0;
            }
            if (!canFire)
            {
                // The timer never goes negative while holding fire, so there is no backlog of
                // shots to release on resume.
                shotTimer = Math.Max(0f, shotTimer - dt);
                if (fired > 0)
                {
                    idle += dt;
                    if (idle >= abandonSeconds)
                    {
                        // Partial recovery: 3 of 6 rounds with a recovery of 2 s gives a 1 s
                        // cool-down.
                        cooling = recovery * fired / Math.Max(1, rounds);
                        fired = 0;
                        idle = 0f;
                    }
                }
                return 0;
            }
            idle = 0f;
            shotTimer -= dt;
            int shots = 0;
            // Several shots can fire in one long tick. The Max on the interval stops the loop
            // running forever at a zero interval.
            while (shotTimer <= 0f && fired < rounds)
            {
                shots++;
                fired++;
                shotTimer += Math.Max(0.01f, interval);
            }
            // A completed burst always pays the full recovery, and its timer restarts at zero.
            if (fired >= rounds)
            {
                cooling = recovery;
                fired = 0;
                shotTimer = 0f;
            }
            return shots;
        }

        /// <summary>Average shots per second over a full burst and its recovery.</summary>
        public static float SustainedRate(float interval, int rounds, float recovery)
        {
            // Counts one burst as rounds−1 gaps plus the recovery. With interval 0.1, 5 rounds and
            // recovery 1, that is 5/1.4 ≈ 3.57 shots per second. One round with zero recovery
            // divides by zero.
            float cycle = (rounds - 1) * interval + recovery;
            return rounds / cycle;
        }
    }
}
