/*
 * Casting. A chat message, typed or sent by voice, from a player holding an Ember Wand is parsed on
 * the host into that wand's plan (Current), which goes to every other player. The holder's client
 * then casts it at once: the wand's next shot takes the plan's stats, a fizzle says why on screen,
 * and Doom drains the wand, charges with its warning, trails its light and explodes at its radius.
 * A plain trigger pull casts a plain fireball only when TriggerCasts is on. The host notes each
 * cast for Lore.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using HatterWeaponsPack;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Magic;

internal static class Casts
{
    /// <summary>Carries a plan to the other players: the wand's view id and the encoded spell.</summary>
    const byte PlanEvent = 178;

    /// <summary>The current plan of each wand, keyed by the wand's instance id.</summary>
    public static readonly Dictionary<int, Spell> Current = new();

    /// <summary>Doom fireballs in flight, by the fireball's instance id, with the plan they carry.</summary>
    static readonly Dictionary<int, Spell> dooms = new();

    /// <summary>Set while a plan pulls the wand's trigger, so the trigger hook lets it through.</summary>
    static bool casting;

    /// <summary>Every Ember Wand in the scene.</summary>
    public static IEnumerable<EmberWand> Wands => Object.FindObjectsByType<EmberWand>(FindObjectsSortMode.None);

    public static void Listen()
    {
        PhotonNetwork.NetworkingClient.EventReceived += ev =>
        {
            if (ev.Code == PlanEvent && ev.CustomData is object[] { Length: 2 } data && data[0] is int view && data[1] is float[] plan)
                Receive(PhotonView.Find(view)?.GetComponent<EmberWand>(), Spell.Decode(plan));
        };
    }

    /// <summary>On the host: a chat message from a wand's holder becomes that wand's plan, for everyone.</summary>
    internal static void Chat(PlayerAvatar who, string message)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || who == null) return;
        EmberWand wand = Wands.FirstOrDefault(w => w != null && R.HolderOf(w) == who);
        Spell spell = wand != null ? SpellBook.Parse(message) : null;
        if (spell == null) return;
        if (spell.Fizzle == Fizzle.None) Lore.NoteCast(spell);
        PhotonView view = wand.GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view != null)
            PhotonNetwork.RaiseEvent(PlanEvent, new object[] { view.ViewID, spell.Encode() }, new RaiseEventOptions(), SendOptions.SendReliable);
        Receive(wand, spell);
    }

    /// <summary>Keeps the plan; the client whose player holds the wand casts it. A plan that comes while the wand charges is dropped, as heard words are.</summary>
    static void Receive(EmberWand wand, Spell spell)
    {
        if (wand == null || spell == null || R.IsCharging(wand)) return;
        Current[wand.GetInstanceID()] = spell;
        if (!R.IsInLocalHands(wand)) return;
        if (spell.Fizzle != Fizzle.None) Ui.Show(Why(spell));
        casting = true;
        try { wand.TriggerPull(); }
        finally { casting = false; }
    }

    static string Why(Spell spell)
    {
        Role role = SpellBook.RoleById(spell.Detail / 100);
        string word = role?.Words.ElementAtOrDefault(spell.Detail % 100);
        return spell.Fizzle switch
        {
            Fizzle.UnknownWord when role?.Id == SpellBook.Doom => "fizzle: doom has not been whispered this run",
            Fizzle.UnknownWord => $"fizzle: \"{word}\" is not this run's {role?.Name} word",
            Fizzle.NoShape => "fizzle: no shape word (the Writing Charm wrote it down)",
            Fizzle.TwoShapes => "fizzle: two shape words",
            _ => "fizzle",
        };
    }

    /// <summary>The wand's next shot takes the plan's stats; Doom uses every bar the wand has.</summary>
    static void Apply(EmberWand wand, Spell s)
    {
        wand.damage = s[Stat.Damage];
        wand.splashDamage = s[Stat.SplashDamage];
        wand.splashRadius = s[Stat.SplashRadius];
        wand.speed = s[Stat.Speed];
        wand.lifetime = s[Stat.Lifetime];
        wand.knockback = s[Stat.Knockback];
        wand.size = s[Stat.Size];
        wand.chargeSeconds = s[Stat.ChargeSeconds];
        wand.reloadSeconds = s[Stat.ReloadSeconds];
        wand.energyCost = s.ShapeId == SpellBook.Doom ? Mathf.Max(1, wand.energy) : Mathf.RoundToInt(s[Stat.EnergyCost]);
    }

    /// <summary>A trigger pull: a plan's cast goes through; a plain pull casts a plain fireball only when TriggerCasts is on and the wand is not charging.</summary>
    [HarmonyPatch(typeof(ChargedWand), "TriggerPull")]
    static class TriggerHook
    {
        static bool Prefix(ChargedWand __instance, out bool __state)
        {
            __state = R.IsCharging(__instance);
            if (__instance is not EmberWand wand) return true;
            if (!casting)
            {
                if (!Plugin.TriggerCasts.Value || __state) return false;
                Current[wand.GetInstanceID()] = SpellBook.PlainFireball();
            }
            Apply(wand, Current[wand.GetInstanceID()]);
            return true;
        }

        /// <summary>Doom's charge-up starts with the charge itself.</summary>
        static void Postfix(ChargedWand __instance, bool __state)
        {
            if (!__state && R.IsCharging(__instance) && Current.TryGetValue(__instance.GetInstanceID(), out Spell plan) && plan.ShapeId == SpellBook.Doom)
                DoomFx.Charge(__instance, plan[Stat.ChargeSeconds]);
        }
    }

    /// <summary>A Doom fireball leaves the tip with its red light.</summary>
    [HarmonyPatch(typeof(EmberFireball), "Launch")]
    static class LaunchHook
    {
        static void Postfix(EmberFireball __instance, EmberWand __0)
        {
            if (__0 != null && Current.TryGetValue(__0.GetInstanceID(), out Spell plan) && plan.ShapeId == SpellBook.Doom)
            {
                dooms[__instance.GetInstanceID()] = plan;
                DoomFx.Trail(__instance.transform);
            }
        }
    }

    /// <summary>A Doom fireball explodes as Doom instead of as a fireball.</summary>
    [HarmonyPatch(typeof(EmberFireball), "Explode")]
    static class ExplodeHook
    {
        static bool Prefix(EmberFireball __instance)
        {
            if (!dooms.Remove(__instance.GetInstanceID(), out Spell plan)) return true;
            DoomFx.Explode(__instance.transform.position, plan);
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    /// <summary>Every chat message, on every client; only the host acts on it.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    static class ChatHook
    {
        static void Postfix(PlayerAvatar __instance, string __0) => Chat(__instance, __0);
    }
}
