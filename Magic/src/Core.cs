/*
 * Turns spoken phrases into spell stats and keeps each run's secret words in step between host and
 * clients. Bind reads every shape and modifier from the config into Roles. RollWords picks one
 * active word per role. Parse matches a phrase against those words: it fizzles on a wrong, locked
 * or misplaced word, and otherwise scales the shape's stats by its modifiers and clamps them. The
 * host publishes its active words as a room property. Sync reads that property on clients, adopts
 * it when a client becomes host, and rebuilds the listen set, bumping ListenVersion whenever what
 * should be heard changes. TtsHook speaks phrases made only of spell words at a set speed, and Ui
 * draws up to three short messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Magic;

/// <summary>Spell words, their config, and how a phrase becomes a spell.</summary>
public static class SpellBook
{
    /// <summary>
    /// Role ids appear in the shared room string and in fizzle details (id * 100 + word index), so
    /// changing one changes both.
    /// </summary>
    public const int Fireball = 0;
    public const int Bolt = 1;
    public const int Nova = 2;
    public const int Speed = 3;
    public const int Power = 4;
    public const int Wide = 5;
    public const int Heavy = 6;
    public const int Rapid = 7;
    public const int Doom = 8;
    /// <summary>
    /// Used as the ShapeId of every fizzled spell; its role is kept out of Roles, so no heard word
    /// ever maps to it.
    /// </summary>
    public const int FizzleShape = 99;

    public static volatile int WordsVersion;

    public static Role FizzleRole;

    /// <summary>
    /// Parse stops collecting spell words after this many, so later words in the phrase are
    /// ignored, a later shape included.
    /// </summary>
    public static ConfigEntry<int> MaxWords;

    /// <summary>How much heavier the second word's costs are.</summary>
    public static ConfigEntry<float> SecondWordCostMult;

    /// <summary>
    /// These minimums are applied after the per-stat range clamp, so they win over a lower range
    /// minimum.
    /// </summary>
    public static ConfigEntry<float> MinCharge, MinReload;

    public const float MaxSplashRadius = 5f;

    /// <summary>
    /// Room property holding the host's words as "id:word" pairs joined by commas, for example
    /// "0:fireball,1:spark".
    /// </summary>
    const string RoomKey = "ew.words";
    /// <summary>
    /// Raised whenever active words, host words or the listen set change, so a reader can compare
    /// it with a saved value to know when to refresh.
    /// </summary>
    public static volatile int ListenVersion;
    /// <summary>
    /// lastHostString is the room text a client last applied, so unchanged text is not parsed
    /// again; lastSent and sentAt hold back repeat publishes.
    /// </summary>
    static string lastHostString, lastSent;
    static float sentAt;
    /// <summary>
    /// Lets Sync notice the moment this client becomes host.
    /// </summary>
    static bool wasHost;

    /// <summary>
    /// Order matters: shapes are added before modifiers, and both Parse and ListenSet give a word
    /// to the first role that lists it.
    /// </summary>
    public static readonly List<Role> Roles = new();

    // Charge time, reload time and energy cost are costs: lower is better.
    static readonly bool[] HigherIsBetter = { true, true, true, true, true, true, false, false, false, true };

    /// <summary>
    /// One (min, max) per stat, indexed by Stat value; it serves both as the config limit and as
    /// the clamp after parsing.
    /// </summary>
    static readonly (float min, float max)[] StatRange =
    {
        (0f, 1000f), (0f, 1000f), (0f, MaxSplashRadius), (0.1f, 100f), (0.05f, 30f),
        (0f, 200f), (0f, 10f), (0f, 20f), (1f, 30f), (0.1f, 10f),
    };

    /// <summary>
    /// Doom's wider limits, used for both its config entries and its clamp.
    /// </summary>
    static readonly (float min, float max)[] DoomRange =
    {
        (0f, 1000f), (0f, 1000f), (5f, 150f), (0.1f, 100f), (0.05f, 30f),
        (0f, 200f), (0f, 30f), (0f, 30f), (1f, 30f), (0.1f, 10f),
    };

    static readonly (float min, float max) MultRange = (0f, 10f);

    /// <summary>
    /// This machine's chosen word per role id; RollWords fills it for every role that has words.
    /// </summary>
    static readonly Dictionary<int, string> active = new();
    static readonly System.Random rng = new();
    /// <summary>
    /// A client's copy of the host's words; it is always replaced whole, never changed in place.
    /// </summary>
    static Dictionary<int, string> hostActive = new();
    /// <summary>
    /// The set is built fully before it is stored and never changed afterwards, so a reader sees
    /// either the old set or the new one, never a half-built set.
    /// </summary>
    static volatile ListenSet listenSet = new(new Dictionary<int, string>());

    /// <summary>
    /// Only the three cost stats take an added amount; their order in Stat decides which trailing
    /// Modifier values they receive.
    /// </summary>
    static bool HasAdd(int stat) => stat == (int)Stat.ChargeSeconds || stat == (int)Stat.ReloadSeconds || stat == (int)Stat.EnergyCost;

    static (float, float) RangeOf(int shape, int stat) => shape == SpellBook.Doom ? DoomRange[stat] : StatRange[stat];
    /// <summary>
    /// The charge add is limited to ±5 seconds, and the other costs to ±10.
    /// </summary>
    static (float min, float max) AddRange(int stat) => stat == (int)Stat.ChargeSeconds ? (-5, 5) : (-10, 10);

    static ConfigDescription Range(string text, float min, float max) =>
        new(text, new AcceptableValueRange<float>(min, max));

    /// <summary>
    /// Roles is cleared first so binding again does not duplicate roles; FizzleRole is built
    /// separately and never joins Roles.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        MaxWords = cfg.Bind("Rules", "MaxWords", 3,
            new ConfigDescription("Most words counted in one phrase.", new AcceptableValueRange<int>(1, 5)));
        SecondWordCostMult = cfg.Bind("Rules", "SecondWordCostMult", 1.5f,
            Range("How much heavier the second modifier's costs are (1.5 = 50% more).", 1, 5));
        MinCharge = cfg.Bind("Rules", "MinChargeSeconds", 0.2f, Range("Shortest possible charge.", 0, 5));
        MinReload = cfg.Bind("Rules", "MinReloadSeconds", 0.3f, Range("Shortest possible reload.", 0, 5));

        Roles.Clear();

        // The ten numbers after the words are the stats in Stat order.
        Shape(cfg, Fireball, "Fireball",
            "fireball",             120, 30, 0.8f, 15, 5, 10, 1.5f, 1.01f, 2, 1);
        Shape(cfg, Bolt, "Bolt",
            "bolt, spark, needle, arrow, sting",  90, 0, 0, 40, 3, 0, 0, 1.5f, 1, 0.2f);
        Shape(cfg, Nova, "Nova",
            "supernova, sun, comet, meteor, eclipse",        250, 120, 4, 12, 12, 50, 4, 6, 6, 5);

        Shape(cfg, Doom, "Doom",
            "doom",                                       1000,  1000,  60,  8,   15, 100, 30, 10, 1, 10);

        // Ten multipliers in Stat order, then three added amounts for the cost stats in the same
        // order.
        Modifier(cfg, Speed, "Haste",
            "haste, swift, fleet",        0.8f, 0.8f, 1,   2,   0.8f, 0.7f, 0.5f, 1, 1, 0.8f,   0, 0, 0);
        Modifier(cfg, Power, "Scorch",
            "scorch, blaze, burn, char, sizzle, ignite, singe",
                      1.6f, 1.6f, 1.1f, 1.1f, 1.2f, 1.1f, 1.1f,  1.1f, 1, 1.2f,   0, 0, 1);
        Modifier(cfg, Wide, "Blast",
            "blast, boom, erupt, shatter, bloom, detonate",
                          1,  1.7f, 1.7f, 1,   1.3f, 1.1f, 1.1f,  1,   1, 1.5f,   0, 1, 1);
        Modifier(cfg, Heavy, "Crush",
            "crush, smash, heavy",
                      1.3f, 1,   1,   1,   1,   3,   1,     1.1f,   1, 1.2f, 1.5f, 0, 0);
        Modifier(cfg, Rapid, "Rapid",
            "rapid, flurry, frenzy, swarm, volley, barrage, torrent",
                      0.85f, 0.85f, 1,   1,   0.8f, 1,   0.9f,  0.5f, 1, 0.95f,   0, 0, 0);

        // Fizzle has no Words entry, so it can only come from MakeFizzle.
        FizzleRole = new Role { Id = FizzleShape, Name = "Fizzle", IsShape = true };
        BindShapeStats(cfg, "Shape.Fizzle",
                       FizzleRole, 10, 20, 5, 2, 0.05f, 30, 0.2f, 1, 1, 2);
    }

    // One shape: its words and its listed stats.
    static void Shape(ConfigFile cfg, int id, string name, string words, params float[] stats)
    {
        string sec = "Shape." + name;
        var r = new Role { Id = id, Name = name, IsShape = true };
        r.WordsEntry = cfg.Bind(sec, "Words", words, id == Doom ?
            "The doom word. It only works after a valuable has whispered it this run. Drains the whole wand and ignores modifiers."
            : "Words for this shape, separated by commas. One is picked each run. A single word always works.");
        BindShapeStats(cfg, sec, r, stats);
        Roles.Add(r);
    }

    static void BindShapeStats(ConfigFile cfg, string sec, Role role, params float[] stats)
    {
        // i is the Stat index; only size, splash radius and energy cost get a description, and the
        // others get an empty one.
        for (int i = 0; i < Spell.StatCount; i++)
        {
            string desc =
                        i == (int)Stat.Size ? "Fireball size: 1 = normal. Changes both how big it looks and how big a target it hits." :
                        i == (int)Stat.SplashRadius && role.Id == Doom ? "Blast radius in metres. Hits everyone inside, the caster included." :
                        i == (int)Stat.SplashRadius ? "Blast radius in metres. Hits everyone inside, the caster included. Capped at the largest blast the explosion can show." :
                        i == (int)Stat.EnergyCost && role.Id == Doom ? "Not used: doom drains the whole wand." :
                        i == (int)Stat.EnergyCost ? "Battery bars this spell uses. The wand's total is Hatter's Ember Wand FireballsPerCharge setting." :
                        "";
            (float min, float max) = RangeOf(role.Id, i);
            // The config key is the stat's name, and RangeOf lets Doom's entries accept larger
            // values.
            role.Values[i] = cfg.Bind(sec, ((Stat)i).ToString(), stats[i], Range(desc, min, max));
        }
    }

    /// <summary>A modifier word: a multiplier per stat, plus an added amount
    /// for the costs.</summary>
    static void Modifier(ConfigFile cfg, int id, string name, string words, params float[] values)
    {
        string sec = "Modifier." + name;
        var r = new Role { Id = id, Name = name, IsShape = false };
        r.WordsEntry = cfg.Bind(sec, "Words", words, "Words for this modifier, separated by commas. One is picked each run. Without a shape word in the phrase it fizzles.");
        // a walks the values after the ten multipliers: the first cost stat in Stat order takes
        // values[10], the next values[11], and so on.
        int a = Spell.StatCount;
        for (int i = 0; i < Spell.StatCount; i++)
        {
            var stat = (Stat)i;
            r.Values[i] = cfg.Bind(sec, stat + "Mult", values[i], Range("", MultRange.min, MultRange.max));
            if (HasAdd(i)) r.Adds[i] = cfg.Bind(sec, stat + "Add", values[a++], Range("", AddRange(i).min, AddRange(i).max));
        }
        Roles.Add(r);
    }

    /// <summary>
    /// Returns null for an id no role has.
    /// </summary>
    public static Role RoleById(int id) => id == FizzleShape ? FizzleRole : Roles.FirstOrDefault(r => r.Id == id);

    /// <summary>Every word of every role.</summary>
    public static string[] AllWords() =>
        Roles.SelectMany(r => r.Words).Distinct().ToArray();

    /// <summary>The spell words in a phrase, longest match first. allMatched
    /// is false when any word of the phrase is not a spell word.</summary>
    public static List<string> SpellWords(string phrase, out bool allMatched)
    {
        // Lowercases the phrase and splits on spaces and punctuation, so "Fire-ball!" gives "fire"
        // and "ball".
        string[] words = (phrase ?? "").ToLowerInvariant().Split(new[] { ' ', ',', '.', '!', '?', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var known = new HashSet<string>(AllWords());
        // The most tokens any spell word has, so multi-word spell words can match; 1 when there
        // are no words.
        int longest = known.Count == 0 ? 1 : known.Max(w => w.Split(' ').Length);
        var found = new List<string>();
        // An empty phrase never counts as all matched.
        allMatched = words.Length != 0;
        int at = 0;
        while (at < words.Length)
        {
            // Tries the longest span first and shrinks it to one token; with "ice storm" and "ice"
            // known, "ice storm now" matches "ice storm", then "now" fails and allMatched becomes
            // false.
            int n = Math.Min(longest, words.Length - at);
            for (; n > 0; n--)
                if (known.Contains(string.Join(" ", words, at, n))) break;
            if (n == 0)
            {
                allMatched = false;
                at++;
            }
            else
            {
                found.Add(string.Join(" ", words, at, n));
                at += n;
            }
        }
        return found;
    }

    /// <summary>Every shape word.</summary>
    public static string[] ShapeWords() => Roles.Where(r => r.IsShape).SelectMany(r => r.Words).Distinct().ToArray();

    /// <summary>
    /// False at the start of every run, since RollWords resets it.
    /// </summary>
    public static bool DoomUnlocked { get; private set; }

    public static void UnlockDoom()
    {
        if (DoomUnlocked) return;
        DoomUnlocked = true;
        // Bumping the version and publishing lets Doom's word join the shared string and the
        // host's listen set, which both filter on Usable.
        ListenVersion++;
        PublishActive();
        Plugin.Log.LogInfo("doom unlocked for this run");
    }

    static bool Usable(int roleId) => roleId != Doom || DoomUnlocked;

    /// <summary>Picks a fresh word for every role at the start of a run.</summary>
    public static void RollWords()
    {
        // Doom is locked again before new words are picked.
        DoomUnlocked = false;
        active.Clear();
        foreach (var role in Roles)
        {
            string[] words = role.Words;
            if (words.Length != 0) active[role.Id] = words[rng.Next(words.Length)];
        }
        Lore.ResetRun();
        ListenVersion++;
        PublishActive();
    }

    /// <summary>
    /// A role with zero or one word needs no roll: it returns its only word, or "" when it has
    /// none.
    /// </summary>
    public static string ActiveWord(Role r)
    {
        string[] words = r.Words;
        if (words.Length <= 1) return words.FirstOrDefault() ?? "";
        // A new word is picked when none is stored or the stored one has left the list, for
        // example after a config edit.
        if (!active.TryGetValue(r.Id, out string word) || Array.IndexOf(words, word) < 0)
        {
            active[r.Id] = word = words[rng.Next(words.Length)];
            ListenVersion++;
            PublishActive();
        }
        return word;
    }

    /// <summary>The host shares its active words with the room.</summary>
    public static void PublishActive()
    {
        try
        {
            // Only the master client in a room writes the property.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // Words holding ',' or ':' would break the "id:word" format, so they are left out, as
            // is Doom while locked.
            string text = string.Join(",", Roles
                .Where(r => Usable(r.Id) && active.ContainsKey(r.Id) && active[r.Id].IndexOfAny(new[] { ',', ':' }) < 0)
                .Select(r => r.Id + ":" + active[r.Id]));
            // Nothing is sent when the room already holds this text, and the same text is not sent
            // again within 3 seconds while the room property has not yet changed.
            if (text == RoomText()) return;
            if (text == lastSent && Time.unscaledTime < sentAt + 3f) return;
            lastSent = text;
            sentAt = Time.unscaledTime;
            var room = PhotonNetwork.CurrentRoom;
            var props = new ExitGames.Client.Photon.Hashtable();
            props.Add(RoomKey, text);
            room.SetCustomProperties(props);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("could not share the active words: " + e.Message);
        }
    }

    /// <summary>
    /// Pairs without an id before the colon, or with an id that does not parse, are skipped; a
    /// later pair for the same id wins.
    /// </summary>
    public static void SetActiveFromHost(string text)
    {
        var words = new Dictionary<int, string>();
        foreach (string pair in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = pair.IndexOf(':');
            if (colon > 0 && int.TryParse(pair.Substring(0, colon), out int id))
                words[id] = pair.Substring(colon + 1).Trim().ToLowerInvariant();
        }
        // A fresh dictionary replaces the old one, so a ListenSet built from the previous one
        // keeps its own contents.
        hostActive = words;
        lastHostString = text;
        ListenVersion++;
    }

    static string RoomText()
    {
        var props = PhotonNetwork.CurrentRoom?.CustomProperties;
        if (props == null || !props.TryGetValue(RoomKey, out object value)) return null;
        return value as string;
    }

    public static void Sync()
    {
        try
        {
            // Singleplayer counts as host.
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            string room = PhotonNetwork.InRoom ? RoomText() : null;
            // A client that has just become host takes over the words the room already shares
            // instead of its own roll.
            if (host && !wasHost && room != null) AdoptRoomWords(room);
            wasHost = host;
            if (host)
            {
                PublishActive();
            }
            else if (room == null)
            {
                // When the room's words disappear, the client copy is cleared once, and the
                // version is bumped only if there was something to clear.
                if (hostActive.Count > 0)
                {
                    hostActive = new Dictionary<int, string>();
                    lastHostString = null;
                    ListenVersion++;
                }
            }
            else if (room != lastHostString)
            {
                SetActiveFromHost(room);
            }

            // The host listens for its own usable active words; a client listens for the host's
            // words, or for only Fireball's first word until they arrive.
            var set = new ListenSet(host
                ? Roles.Where(r => r.Words.Length != 0 && Usable(r.Id)).ToDictionary(r => r.Id, r => ActiveWord(r))
                : hostActive.Count > 0
                    ? hostActive
                    : Roles.Where(r => r.Id == Fireball && r.Words.Length != 0).ToDictionary(r => r.Id, r => r.Words[0]));
            // Keys are compared so that a rebuilt set with the same content does not bump the
            // version.
            if (set.Key != listenSet.Key)
            {
                listenSet = set;
                ListenVersion++;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("word sync failed: " + e.Message);
        }
    }

    // A new host keeps the words the room already uses.
    static void AdoptRoomWords(string text)
    {
        // Reuses SetActiveFromHost's parsing, keeps only words this host's config still lists,
        // then clears the client-side state so it does not linger. The room lists Doom only once
        // it is unlocked, so it stays unlocked.
        SetActiveFromHost(text);
        foreach (var pair in hostActive)
        {
            var role = RoleById(pair.Key);
            if (role != null && Array.IndexOf(role.Words, pair.Value) >= 0) active[pair.Key] = pair.Value;
        }
        if (hostActive.ContainsKey(Doom)) DoomUnlocked = true;
        hostActive = new Dictionary<int, string>();
        lastHostString = null;
    }

    /// <summary>The active words being listened for.</summary>
    public static string[] ListenWords() => listenSet.Words;

    /// <summary>The role a heard word belongs to.</summary>
    public static Role ListenRole(string word) =>
        word != null && listenSet.ByWord.TryGetValue(word, out var role) ? role : null;

    /// <summary>
    /// Returns null when the phrase holds no spell word; otherwise returns a spell or a fizzle.
    /// </summary>
    public static Spell Parse(string phrase)
    {
        var found = new List<(Role role, string word)>();
        foreach (string raw in SpellWords(phrase, out _))
        {
            // The first role listing the word wins, which means a shape before a modifier.
            var role = Roles.FirstOrDefault(x => x.Words.Contains(raw));
            if (role != null) found.Add((role, raw));
            if (found.Count >= MaxWords.Value) break;
        }
        if (found.Count == 0) return null;

        var spell = new Spell();
        spell.Roles.AddRange(found.Select(s => s.role.Id));

        // A word that is not its role's active word, or Doom while locked, fizzles with detail
        // role id * 100 + word index; a Bolt word at index 2 gives 102.
        var wrong = found.FirstOrDefault(s => s.word != ActiveWord(s.role) || !Usable(s.role.Id));
        if (wrong.role != null)
            return MakeFizzle(spell, Fizzle.UnknownWord, wrong.role.Id * 100 + Array.IndexOf(wrong.role.Words, wrong.word));

        // Distinct means repeating the same shape word is not TwoShapes.
        var shapes = found.Select(s => s.role).Where(r => r.IsShape).Distinct().ToList();
        if (shapes.Count == 0) return MakeFizzle(spell, Fizzle.NoShape);
        if (shapes.Count > 1) return MakeFizzle(spell, Fizzle.TwoShapes);

        var shape = shapes[0];
        spell.ShapeId = shape.Id;
        for (int i = 0; i < Spell.StatCount; i++) spell.Stats[i] = shape.Value(i);

        // Doom ignores modifiers.
        var mods = shape.Id == Doom
            ? new List<Role>()
            : found.Select(s => s.role).Where(r => !r.IsShape).Distinct().ToList();
        // The first modifier applies at full weight and every later one at SecondWordCostMult; a
        // repeated modifier counts once because of Distinct.
        for (int i = 0; i < mods.Count; i++)
            Apply(spell, mods[i], i == 0 ? 1f : SecondWordCostMult.Value);
        Clamp(spell);
        return spell;
    }

    // Only the parts of a modifier that make the spell worse are scaled.
    static void Apply(Spell s, Role mod, float weight)
    {
        // With weight 1.5, a 0.8 multiplier on a higher-is-better stat becomes 1 + (−0.2 × 1.5) =
        // 0.7, a 1.2 multiplier on a cost becomes 1.3, and an add of +1 on a cost becomes 1.5;
        // helpful parts stay as they are, and Size is never scaled.
        for (int i = 0; i < Spell.StatCount; i++)
        {
            float mult = mod.Value(i);
            float add = mod.AddOf(i);
            bool higher = HigherIsBetter[i];
            bool worseMult = i != (int)Stat.Size && (higher ? mult < 1f : mult > 1f);
            bool worseAdd = i != (int)Stat.Size && (higher ? add < 0f : add > 0f);
            if (worseMult) mult = 1f + (mult - 1f) * weight;
            if (worseAdd) add *= weight;
            // Each modifier works on the result of the one before, so phrase order changes the
            // stats.
            s.Stats[i] = s.Stats[i] * mult + add;
        }
    }

    static void Clamp(Spell s)
    {
        for (int i = 0; i < Spell.StatCount; i++)
        {
            (float min, float max) = RangeOf(s.ShapeId, i);
            s.Stats[i] = Math.Min(max, Math.Max(min, s.Stats[i]));
        }
        s[Stat.ChargeSeconds] = Math.Max(MinCharge.Value, s[Stat.ChargeSeconds]);
        s[Stat.ReloadSeconds] = Math.Max(MinReload.Value, s[Stat.ReloadSeconds]);
        // Rounds the cost up to whole bars, with 0.001 slack so 2.0004 stays 2 while 2.3 becomes
        // 3, then caps it at the StatRange maximum.
        s[Stat.EnergyCost] = Math.Min(StatRange[(int)Stat.EnergyCost].max, (float)Math.Ceiling(s[Stat.EnergyCost] - 0.001f));
    }

    /// <summary>
    /// Keeps the roles that were heard, but takes every stat from FizzleRole; detail adds context
    /// for some reasons.
    /// </summary>
    public static Spell MakeFizzle(Spell from, Fizzle why, int detail = 0)
    {
        var spell = new Spell { ShapeId = FizzleShape, Fizzle = why, Detail = detail };
        spell.Roles.AddRange(from.Roles);
        for (int i = 0; i < Spell.StatCount; i++) spell.Stats[i] = FizzleRole.Value(i);
        Clamp(spell);
        return spell;
    }

    /// <summary>
    /// An unmodified fireball built from its configured stats, clamped like a parsed spell.
    /// </summary>
    public static Spell PlainFireball()
    {
        var spell = new Spell { ShapeId = Fireball };
        var role = RoleById(Fireball);
        for (int i = 0; i < Spell.StatCount; i++) spell.Stats[i] = role.Value(i);
        Clamp(spell);
        return spell;
    }

    /// <summary>
    /// Maps each listened word to its role; the first role in Roles order claims a shared word, and
    /// empty words are skipped.
    /// </summary>
    sealed class ListenSet
    {
        public readonly string[] Words;
        public readonly string Key;
        public readonly Dictionary<string, Role> ByWord = new();

        public ListenSet(Dictionary<int, string> byRole)
        {
            foreach (var role in SpellBook.Roles)
            {
                if (byRole.TryGetValue(role.Id, out string word) && word.Length > 0 && !ByWord.ContainsKey(word))
                    ByWord[word] = role;
            }
            Words = ByWord.Keys.ToArray();
            // Key lists the pairs in Roles order, so equal content gives an equal key.
            Key = string.Join(",", ByWord.Select(p => p.Value.Id + ":" + p.Key));
        }
    }
}

/// <summary>Speaks spell phrases at the configured speech speed.</summary>
[HarmonyPatch(typeof(TTSVoice), "StartSpeakingWithHighlight")]
internal static class TtsHook
{
    /// <summary>
    /// Looked up once, from the first voice type seen, then reused.
    /// </summary>
    static MethodInfo schedule;
    static FieldInfo frameMs;
    static bool looked;

    static readonly MethodInfo StopAndClear = AccessTools.Method(typeof(TTSVoice), "StopAndClearVoice");
    static readonly MethodInfo SetVoice = AccessTools.Method(typeof(TTSVoice), "setVoice");
    static readonly MethodInfo Translate = AccessTools.Method(typeof(TTSVoice), "TranslateSpecialLetters");
    static readonly FieldInfo VoicingSource = AccessTools.Field(typeof(TTSVoice), "voicingSource");
    static readonly FieldInfo ActiveVoice = AccessTools.Field(typeof(TTSVoice), "activeVoice");

    /// <summary>
    /// Returning true runs the game's own method and false skips it; for spell phrases this repeats
    /// its start steps and then schedules the speech at the set speed.
    /// </summary>
    static bool Prefix(TTSVoice __instance, string __0, bool __1)
    {
        if (!IsSpellPhrase(__0)) return true;
        try
        {
            StopAndClear?.Invoke(__instance, null);
            // The bool argument picks voicing source and voice 1 or 0.
            VoicingSource?.SetValue(__instance, Enum.ToObject(VoicingSource.FieldType, __1 ? 1 : 0));
            SetVoice?.Invoke(__instance, new object[] { __1 ? 1 : 0 });
            object voice = ActiveVoice?.GetValue(__instance);
            // When there is no voice or no schedule method, the game's own method runs instead.
            if (voice == null || !Find(voice.GetType())) return true;

            string text = Translate != null ? (string)Translate.Invoke(__instance, new object[] { __0 }) : __0;
            object saved = frameMs?.GetValue(voice);
            // 60 ms per frame at speed 2 gives 30; Math.Max keeps the value at least 1 for very
            // high speeds.
            if (saved is int ms)
                frameMs.SetValue(voice, Math.Max(1, (int)Math.Round(ms / Plugin.TtsSpeed.Value)));
            schedule.Invoke(voice, new object[] { text, true, __0 });
            // The saved frame time is put back so other speech keeps its normal rate.
            if (saved != null) frameMs.SetValue(voice, saved);
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("quick spell speech failed, using normal speech: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// True only when every token is a configured spell word of any role, not just an active one.
    /// </summary>
    static bool IsSpellPhrase(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        SpellBook.SpellWords(message, out bool all);
        return all;
    }

    /// <summary>
    /// Looks the members up only once; later calls return the cached result whatever type they are
    /// given. A missing frame field is warned about once, listing the fields the type has.
    /// </summary>
    static bool Find(Type speechType)
    {
        if (!looked)
        {
            looked = true;
            schedule = AccessTools.Method(speechType, "schedule", new[] { typeof(string), typeof(bool), typeof(string) });
            frameMs = AccessTools.Field(speechType, "msPerSpeechFrame");
            if (frameMs == null)
                Plugin.Log.LogWarning("TTS speed setting not found; spell phrases play at normal speed. Speech fields: "
                    + string.Join(", ", speechType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Select(f => f.Name)));
        }
        return schedule != null;
    }
}

/// <summary>A few short lines of text on screen.</summary>
internal static class Ui
{
    static GUIStyle style;
    static GUIStyle shadow;
    static readonly List<(string text, float until)> lines = new();

    /// <summary>
    /// Blank text is ignored, and only the three newest lines are kept.
    /// </summary>
    public static void Show(string text, float seconds = 5f)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        lines.Add((text, Time.unscaledTime + seconds));
        if (lines.Count > 3) lines.RemoveAt(0);
    }

    /// <summary>
    /// Expired lines are removed first; the styles are made on the first draw, since GUI.skin can
    /// only be read during OnGUI.
    /// </summary>
    public static void Draw()
    {
        lines.RemoveAll(l => Time.unscaledTime > l.until);
        if (lines.Count == 0) return;
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            style.normal.textColor = new Color(1f, 0.85f, 0.55f);
            shadow = new GUIStyle(style);
            shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }
        // Lines are at most 900 px wide with 20 px left on each side, stacked 34 px apart from 72%
        // of the screen height down.
        float width = Mathf.Min(900f, Screen.width - 40f);
        float y = Screen.height * 0.72f;
        foreach (var line in lines)
        {
            var rect = new Rect((Screen.width - width) / 2f, y, width, 34f);
            // The shadow is drawn 2 px down and right before the text, so the text sits on top of
            // it.
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), line.text, shadow);
            GUI.Label(rect, line.text, style);
            y += 34f;
        }
    }
}
