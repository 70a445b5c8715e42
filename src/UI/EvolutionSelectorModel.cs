namespace SalvagerMod.UI
{
    /// <summary>
    /// Pure state machine behind the evolution selector window, split out of the Unity
    /// render code. No Unity/R2API dependencies: the view reads Is*/Highlight and calls
    /// the methods below from its input/GUI code.
    /// The only clock input is the Now passed to Confirm/Tick.
    /// </summary>
    public sealed class EvolutionSelectorModel
    {
        private float awaitStartedAt;

        public bool IsOpen { get; private set; }
        public int ShownTier { get; private set; }
        /// <summary>-1 = no highlight.</summary>
        public int Highlight { get; private set; } = -1;
        public bool AwaitingServer { get; private set; }
        public int AwaitTier { get; private set; }
        public int AwaitOption { get; private set; } = -1;

        public SelectorEvent Toggle(int oldestPendingTier)
        {
            // Toggling while open closes the window even while awaiting. Closing never clears
            // AwaitingServer, so the reply can still arrive through OnSnapshot.
            if (IsOpen) return Close();
            // A tier of 0 or less means nothing is pending.
            if (oldestPendingTier <= 0) return SelectorEvent.NothingPending;
            IsOpen = true;
            ShownTier = oldestPendingTier;
            Highlight = -1;
            return SelectorEvent.Opened;
        }

        public SelectorEvent Close()
        {
            if (!IsOpen) return SelectorEvent.None;
            IsOpen = false;
            Highlight = -1;
            return SelectorEvent.Closed;
        }

        /// <param name="option">0/1/2; anything else is ignored.</param>
        public SelectorEvent SetHighlight(int option)
        {
            // The highlight is locked while awaiting, so the shown choice stays the one that was
            // sent.
            if (!IsOpen || AwaitingServer || option < 0 || option > 2) return SelectorEvent.None;
            Highlight = option;
            return SelectorEvent.Highlighted;
        }

        public SelectorEvent Confirm(float now)
        {
            if (!IsOpen) return SelectorEvent.None;
            if (AwaitingServer) return SelectorEvent.Busy;
            if (Highlight < 0) return SelectorEvent.NeedHighlight;
            AwaitingServer = true;
            // The tier and option are copied at confirm time, so later ShownTier changes from
            // snapshots don't change which request is awaited.
            AwaitTier = ShownTier;
            AwaitOption = Highlight;
            awaitStartedAt = now;
            return SelectorEvent.RequestSent;
        }

        /// <summary>Stop expecting an authoritative install.</summary>
        public void CancelAwait()
        {
            // Only the flag is cleared. AwaitTier and AwaitOption keep their values, and Tick then
            // returns None.
            AwaitingServer = false;
        }

        /// <summary>
        /// React to a snapshot that arrived while the window exists.
        /// chosenForAwaitTier = the choice for AwaitTier read after applying the snapshot (-1 if none).
        /// </summary>
        public SelectorEvent OnSnapshot(int oldestPendingTier, int chosenForAwaitTier)
        {
            SelectorEvent r = SelectorEvent.None;

            // Any recorded choice for AwaitTier counts as installed, even if it differs from
            // AwaitOption.
            if (AwaitingServer && chosenForAwaitTier >= 0)
            {
                AwaitingServer = false;
                r = SelectorEvent.Installed;
            }

            if (oldestPendingTier <= 0)
            {
                if (IsOpen)
                {
                    IsOpen = false;
                    Highlight = -1;
                    ShownTier = 0;
                }
                // r can only be None or Installed here, so this returns Installed or AllResolved.
                return r != SelectorEvent.Installed ? (r != SelectorEvent.None ? r : SelectorEvent.AllResolved) : SelectorEvent.Installed;
            }

            // Changing tier clears the highlight so a choice never carries over to another tier.
            // ShownTier is tracked even while closed, but Advanced is reported only when open and
            // nothing was installed.
            if (ShownTier != oldestPendingTier)
            {
                ShownTier = oldestPendingTier;
                Highlight = -1;
                if (r == SelectorEvent.None && IsOpen) r = SelectorEvent.Advanced;
            }
            return r;
        }

        /// <summary>Drops an outstanding confirm request once it has waited longer than confirmTimeout.</summary>
        public SelectorEvent Tick(float now, float confirmTimeout)
        {
            // The comparison is strict. With a start of 10 and a timeout of 5, NoConfirmation
            // fires only once now is past 15.
            if (AwaitingServer && now - awaitStartedAt > confirmTimeout)
            {
                AwaitingServer = false;
                return SelectorEvent.NoConfirmation;
            }
            return SelectorEvent.None;
        }
    }
}
