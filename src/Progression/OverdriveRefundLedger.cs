using System;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Per-cycle ledger enforcing the Weapons Free refund cap: the sum of refunds in
    /// one cooldown cycle may never exceed <c>refundCapFractionPerCycle</c> of that
    /// cycle's base seconds. Pure.
    /// </summary>
    public sealed class OverdriveRefundLedger
    {
        public float GrantedThisCycle { get; private set; }

        /// <summary>Called when a special's cooldown window is reset to its base.</summary>
        public void BeginCycle()
        {
            GrantedThisCycle = 0f;
        }

        /// <summary>
        /// Returns the seconds to subtract from the new window: the natural share,
        /// limited by whatever this cycle has left under the cap.
        /// </summary>
        public float Grant(int points, float baseCooldownSeconds, EvolutionSettings s)
        {
            if (points <= 0 || baseCooldownSeconds <= 0f)
            {
                return 0f;
            }

            float allowance = baseCooldownSeconds * s.refundCapFractionPerCycle;
            // The remaining share never goes negative, so once the cap is reached later grants
            // return 0.
            float remaining = Math.Max(0f, allowance - GrantedThisCycle);
            // With defaults, 4 points refund 0.6 s, but a 2 s base cooldown caps the cycle at 1 s
            // total.
            float grant = Math.Min(points * s.refundSecondsPerPoint, remaining);

            GrantedThisCycle += grant;
            return grant;
        }
    }
}
