/*
 * Casting: which Ember Wands there are, and the spell each one's next shot carries.
 */
using System.Collections.Generic;
using HatterWeaponsPack;
using UnityEngine;

namespace Magic;

internal static class Casts
{
    /// <summary>The current plan of each wand, keyed by the wand's instance id.</summary>
    public static readonly Dictionary<int, Spell> Current = new();

    /// <summary>Every Ember Wand in the scene.</summary>
    public static IEnumerable<EmberWand> Wands => Object.FindObjectsByType<EmberWand>(FindObjectsSortMode.None);
}
