namespace Magic;

/// <summary>
/// A spell's ten stats, in the order of Spell.Stats and of every config row; each name is also
/// its config key.
/// </summary>
public enum Stat
{
    Damage,
    SplashDamage,
    SplashRadius,
    Speed,
    Lifetime,
    Knockback,
    ChargeSeconds,
    ReloadSeconds,
    EnergyCost,
    Size,
}

/// <summary>Why a phrase fizzled; None for a spell that works.</summary>
public enum Fizzle
{
    None,
    UnknownWord,
    NoShape,
    TwoShapes,
}
