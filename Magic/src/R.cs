/*
 * The reflection bridge to the game and to HatterWeaponsPack: members that are not public, or that
 * may move between their versions, are looked up by name once. A lookup that fails gives null, and
 * the feature that needs it stays off; Check logs which ones are missing.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HatterWeaponsPack;

namespace Magic;

internal static class R
{
    /// <summary>The wand's ItemGun.</summary>
    public static readonly FieldInfo Gun = AccessTools.Field(typeof(ChargedWand), "gun");
    /// <summary>The size of the fireball growing at the tip.</summary>
    public static readonly FieldInfo FxSize = AccessTools.Field(typeof(EmberFireball), "size");
    /// <summary>The game's small explosion animation (position, size, shake, damage, force).</summary>
    public static readonly MethodInfo SpawnSmall = AccessTools.Method(typeof(Explosions), "SpawnSmall");
    /// <summary>The game's blast (position, radius, player damage, enemy damage, force, hurts the caster).</summary>
    public static readonly MethodInfo Blast = AccessTools.Method(typeof(Explosions), "Blast");
    static readonly FieldInfo Charging = AccessTools.Field(typeof(ChargedWand), "charging");
    static readonly MethodInfo Chat = AccessTools.Method(typeof(PlayerAvatar), "ChatMessageSend");

    /// <summary>Logs every lookup that failed, once, after patching.</summary>
    public static void Check()
    {
        var missing = new (string name, object found)[]
        {
            ("ChargedWand.gun", Gun), ("EmberFireball.size", FxSize), ("Explosions.SpawnSmall", SpawnSmall),
            ("Explosions.Blast", Blast), ("ChargedWand.charging", Charging), ("PlayerAvatar.ChatMessageSend", Chat),
        }.Where(m => m.found == null).Select(m => m.name).ToList();
        if (missing.Count == 0) Plugin.Log.LogInfo("game and wand members found");
        else Plugin.Log.LogWarning("game or wand members not found, their features are off: " + string.Join(", ", missing));
    }

    /// <summary>The player whose hands hold the wand, or null.</summary>
    public static PlayerAvatar HolderOf(ChargedWand wand)
    {
        PhysGrabObject grab = wand != null ? wand.GetComponent<PhysGrabObject>() : null;
        return grab?.playerGrabbing.Where(g => g != null).Select(g => g.playerAvatar).FirstOrDefault(p => p != null);
    }

    public static bool IsInLocalHands(EmberWand wand)
    {
        PlayerAvatar holder = HolderOf(wand);
        return holder != null && holder == SemiFunc.PlayerAvatarLocal();
    }

    public static bool IsCharging(ChargedWand wand) => wand != null && Charging?.GetValue(wand) is true;

    /// <summary>Says the text in chat as the given player.</summary>
    public static void SendChat(PlayerAvatar who, string text)
    {
        if (who != null) Chat?.Invoke(who, new object[] { text });
    }
}
