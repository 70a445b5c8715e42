using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;

namespace SalvagerMod.Combat;

// Bookkeeping on the player's body of when the primary weapons last went off, so every module and effect script
// on it reads one value instead of each keeping its own.
public class SalvagerWeaponFx : MonoBehaviour
{
    public float lastShredderShotTime { get; private set; } = -100f;

    // Fixed time of the Shredder's latest firing frame; the spin winds down whenever it falls behind.
    public float lastShredderFiringTime { get; private set; } = -100f;

    // How far the Shredder has wound up, 0 at rest up to 1 at full speed.
    public float shredderSpin { get; set; }
    public float lastSiegeShotTime { get; private set; } = -100f;

    // And when the arc rifle last fired, plus whether that shot was charged to its Overdrive level.
    public float lastArcShotTime { get; private set; } = -100f;
    private float lastPrimaryShotTime = -100f;
    private float firingStartTime = -100f;
    // The longest interval remembered, and the one a fresh streak starts from.
    private const float LongestInterval = 1.5f;
    private float lastInterval = LongestInterval;
    public bool lastArcOverdrive { get; private set; }
    /// <summary>
    /// Gap allowed between shots before firing counts as stopped: the last interval, capped at 1.5
    /// s, plus the configured feed gap.
    /// </summary>
    private float Allowed => Mathf.Min(lastInterval, LongestInterval) + SalvagerConfig.Abilities.accelFeedGap;
    /// <summary>
    /// Reports seconds of unbroken firing, or 0 once the gap since the last shot exceeds the
    /// allowed gap.
    /// </summary>
    public float ContinuousFiringSeconds => Time.time - lastPrimaryShotTime <= Allowed ? Time.time - firingStartTime : 0f;
    private void NotePrimaryShot()
    {
        float interval = Time.time - lastPrimaryShotTime;
        // A gap too long restarts the streak and forgets the old rhythm; otherwise the interval is
        // remembered so the allowed gap follows the weapon's own rhythm.
        if (interval > Allowed) { firingStartTime = Time.time; lastInterval = LongestInterval; } else lastInterval = interval;
        lastPrimaryShotTime = Time.time;
    }
    /// <summary>
    /// Uses fixed time because FixedUpdate measures the wind-down against it.
    /// </summary>
    public void NoteShredderFiring() => lastShredderFiringTime = Time.fixedTime;
    public void NoteShredderShot() { lastShredderShotTime = Time.time; NotePrimaryShot(); }

    public void NoteSiegeShot() { lastSiegeShotTime = Time.time; NotePrimaryShot(); }
    public void NoteArcShot(bool overdrive) { lastArcShotTime = Time.time; lastArcOverdrive = overdrive; NotePrimaryShot(); }

    private void FixedUpdate()
    {
        float since = Time.fixedTime - lastShredderFiringTime;
        // Spin only winds down, and only while above zero, so it settles at rest without further
        // steps.
        if (since > 0f && shredderSpin > 0f) shredderSpin = WeaponRules.ShredderSpinStep(shredderSpin, false, since, Time.fixedDeltaTime, false, SalvagerConfig.Shredder);
    }
}
