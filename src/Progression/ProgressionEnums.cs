namespace SalvagerMod.Progression
{
    /// <summary>
    /// Byte codes sent with a pick result. Keep the values stable.
    /// </summary>
    public enum ChoiceResult : byte
    {
        Accepted = 0,
        InvalidTier = 1,
        TierNotReached = 2,
        AlreadyChosen = 3,
        NotOldestPending = 4,
        InvalidOption = 5,
        ManualPickDisabled = 6,
    }

    public enum GrappleInputEvent : byte
    {
        None = 0,
        Pressed = 1,
        Released = 2,
        AutoPullEnded = 3,
    }

    public enum HarpoonOutcome : byte
    {
        Miss = 0,
        Enemy = 1,
        Terrain = 2,
        InvalidTarget = 3,
    }

    /// <summary>
    /// The values line up with the core index used for the shoulder heads: 0 rotary, 1 missile, 2
    /// tesla.
    /// </summary>
    public enum MountKind
    {
        Rotary = 0,
        Missile = 1,
        Tesla = 2,
        RotaryWeaponsFree = 3,
    }

    /// <summary>
    /// The tier 3 shoulder choice: 0 rotary turrets, 1 missile pods, 2 tesla coils.
    /// </summary>
    public enum ShoulderWeapon
    {
        Rotary = 0,
        MissilePods = 1,
        Tesla = 2,
    }

    /// <summary>
    /// The tier 4 choice that keeps the arm weapons carried: 0 Weapons Free.
    /// </summary>
    public enum ArmWeapon
    {
        Claws = 0,
    }

    /// <summary>
    /// -1 means no core picked yet; the other values match the choice stored for tier 3.
    /// </summary>
    public enum PrimaryCore
    {
        None = -1,
        Shredder = 0,
        Siege = 1,
        Arc = 2,
    }

    public enum SalvageCategory : byte
    {
        Normal = 0,
        Elite = 1,
        Large = 2,
        Boss = 3,
    }
}
