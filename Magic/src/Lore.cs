/*
 * Decides which valuables carry a spell word in each level, picks a word for each first grab and
 * gets it spoken to the player who grabbed the item. On the host, the grab hook calls OnGrab,
 * which rebuilds the carrier set whenever the level key changes, consumes the item's carrier
 * entry, and asks PickWord for a word weighted toward the roles said least. Send then either
 * speaks the word locally or raises a targeted Photon event, which Listen turns into Whisper.Speak
 * on the receiving client. Whisper lowers the voice source's volume, the lowpass hook lowers it
 * again each time the game rewrites it, and Tick puts it back. timesSaid lasts for the whole run
 * until ResetRun, while carriers last only for one level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Magic
{
    /// <summary>
    /// Lore items: valuables that whisper a spell word to whoever first picks
    /// them up. Carriers are the magic items named in the config, plus a few
    /// others at random each level. The whisper is the local player's own
    /// text-to-speech voice, made quieter while it speaks.
    /// </summary>
    internal static class Lore
    {
        /// <summary>
        /// Event code used in both directions: Send raises it and Listen's handler filters on it,
        /// so the two must agree and no other event may reuse it.
        /// </summary>
        private const byte WhisperEvent = 177;

        /// <summary>
        /// Filled by Bind. OnGrab, PickWord and Whisper read their values, so Bind must run before
        /// any grab or whisper.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> MagicItems;
        public static ConfigEntry<int> RandomCarriers;
        public static ConfigEntry<int> MaxTimesSaid;
        public static ConfigEntry<float> WhisperVolume;
        public static ConfigEntry<float> DoomChance;

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Lore", "Enabled", true, "Valuables whisper this run's spell words when first picked up.");
            // Each entry is compared after Normalize and by substring, so case, spaces and
            // punctuation don't matter: "Snow Globe" becomes "snowglobe", which is found inside
            // "valuablesnowglobeclone".
            MagicItems = cfg.Bind("Lore", "MagicItems", "Cube of Knowledge, Crystal Ball, Fortune Card, Chomp Book, Star Wand, Time Glass, Eye of Orpigox, Power Crystal, Ocarina, Music Box, Manor Map, Energy Crystal Chunk, Zero Grav Crystal, Snow Globe, Big Sample, Cool Brain",
                "Valuables that always carry a word, by name, separated by commas.");
            RandomCarriers = cfg.Bind("Lore", "RandomCarriersPerLevel", 1,
                new ConfigDescription("Other valuables per level that also carry a word, picked at random.", new AcceptableValueRange<int>(0, 20)));
            MaxTimesSaid = cfg.Bind("Lore", "MaxTimesSaid", 5, new ConfigDescription("After a word has been whispered or cast this many times in a run, items stop whispering it.", new AcceptableValueRange<int>(1, 20)));
            DoomChance = cfg.Bind("Lore", "DoomChance", 0.05f,
                new ConfigDescription("Chance that a whisper is \"doom\" instead, until doom has been whispered once this run (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            WhisperVolume = cfg.Bind("Lore", "WhisperVolume", 0.4f,
                new ConfigDescription("How loud a whisper is, compared with normal text-to-speech (each player's own setting).", new AcceptableValueRange<float>(0.05f, 1f)));
        }

        /// <summary>
        /// From the loading screen of a fresh run.
        /// </summary>
        public static void ResetRun()
        {
            // Clearing levelKey makes the next grab rebuild the carriers even when the new run's
            // first level has the same name and completed count as the last key seen.
            timesSaid.Clear();
            carriers.Clear();
            levelKey = "";
        }

        /// <summary>
        /// A cast counts once for each rotating word it was made of, so those
        /// words are whispered less.
        /// </summary>
        public static void NoteCast(Spell spell)
        {
            // Distinct makes a role that appears twice in one spell count only once. Ids that are
            // unknown (RoleById gives null) or that don't rotate are skipped, which matches the
            // roles PickWord draws from.
            foreach (int id in spell.Roles.Distinct())
            {
                if (SpellBook.RoleById(id)?.Rotates == true)
                {
                    // This is the same count PickWord uses for its weights. Once it reaches
                    // MaxTimesSaid, the role drops out of the whisper pool.
                    timesSaid[id] = Said(id) + 1;
                }
            }
        }

        /// <summary>
        /// A role that has never been said or cast counts as 0.
        /// </summary>
        private static int Said(int id)
        {
            return timesSaid.TryGetValue(id, out int n) ? n : 0;
        }

        /// <summary>
        /// A valuable just came into a player's hands. If it carries a word,
        /// it whispers it once to whoever grabbed it; later grabs stay silent.
        /// </summary>
        public static void OnGrab(ValuableObject valuable, PlayerAvatar who)
        {
            if (!Enabled.Value || valuable == null || who == null)
            {
                return;
            }

            // Must come before the lookup, so that instance ids are checked against the carriers
            // chosen for the current level.
            RefreshLevel();
            // Remove both tests and consumes the entry, so only the first grab by anyone whispers.
            // The entry is used up even if PickWord then returns null.
            if (!carriers.Remove(valuable.GetInstanceID()))
            {
                return;
            }

            string word = PickWord();
            Plugin.Log.LogInfo(word != null
                ? "lore: " + Name(valuable) + " whispered \"" + word + "\" to " + SemiFunc.PlayerGetName(who)
                : "lore: " + Name(valuable) + " stayed silent: every word has been heard enough");
            if (word != null)
            {
                Send(who, word);
            }
        }

        /// <summary>
        /// The whisper: once a run (after a chance, until then) doom; else a
        /// word picked at random, leaning toward those said least this run.
        /// </summary>
        private static string PickWord()
        {
            // The Doom role. If it is missing or has no words, the doom branch
            // is skipped.
            Role doom = SpellBook.RoleById(SpellBook.Doom);

            // The chance is rolled on every whisper until UnlockDoom marks doom as unlocked, so
            // doom is whispered at most once. A doom whisper never adds to timesSaid.
            if (!SpellBook.DoomUnlocked && doom != null && doom.Words.Length > 0
                && rng.NextDouble() < DoomChance.Value)
            {
                SpellBook.UnlockDoom();
                return doom.Words[0];
            }

            // The pool holds only rotating roles below the cap. If every role is at the cap, the
            // item stays silent.
            List<Role> pool = SpellBook.Roles.Where(r => r.Rotates && Said(r.Id) < MaxTimesSaid.Value).ToList();
            if (pool.Count == 0)
            {
                return null;
            }

            // Each role is weighted 1/(1+said). For two roles said 0 and 1 times, the weights are
            // 1 and 0.5 and the total is 1.5. A roll of 0.9 drops to -0.1 at the first role and
            // picks it; a roll of 1.2 goes 0.2, then -0.3, and picks the second. The first role
            // therefore wins two times in three.
            double total = pool.Sum(r => 1.0 / (1 + Said(r.Id)));
            double roll = rng.NextDouble() * total;
            foreach (Role r in pool)
            {
                roll -= 1.0 / (1 + Said(r.Id));
                if (roll <= 0)
                {
                    timesSaid[r.Id] = Said(r.Id) + 1;
                    return SpellBook.ActiveWord(r);
                }
            }

            // Reached only if floating-point rounding leaves roll just above zero after every
            // weight has been taken off. The last role is used, and counted the same way.
            Role last = pool[pool.Count - 1];
            timesSaid[last.Id] = Said(last.Id) + 1;
            return SpellBook.ActiveWord(last);
        }

        /// <summary>
        /// Once per level: pick which valuables carry a word - every one whose
        /// name matches a magic item, plus a few others at random. Candidates
        /// come from the game's valuable list, or from the scene if that list
        /// is empty.
        /// </summary>
        private static void RefreshLevel()
        {
            RunManager run = RunManager.instance;
            // The key is the level name plus the completed count, for example "Foo#2", so a
            // level's carriers stay fixed across grabs. With no RunManager, every call shares the
            // key "".
            string key = run == null ? ""
                : (run.levelCurrent != null ? run.levelCurrent.name : "") + "#" + run.levelsCompleted;

            if (key == levelKey)
            {
                return;
            }
            levelKey = key;
            carriers.Clear();

            // Empty entries, such as one after a trailing comma, are dropped. Contains("") is
            // always true, so an empty entry would make every valuable a carrier.
            string[] magic = MagicItems.Value
                .Split(',')
                .Select(Normalize)
                .Where(n => n.Length > 0)
                .ToArray();

            List<string> named = new List<string>();
            List<ValuableObject> rest = new List<ValuableObject>();

            // Nulls are filtered out of the director's list. The scene search also finds inactive
            // valuables.
            List<ValuableObject> all = ValuableDirector.instance != null && ValuableDirector.instance.valuableList.Count > 0
                ? ValuableDirector.instance.valuableList.Where(v => v != null).ToList()
                : UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList();

            foreach (ValuableObject v in all)
            {
                string name = Normalize(v.gameObject.name);
                if (magic.Any(m => name.Contains(m)))
                {
                    carriers.Add(v.GetInstanceID());
                    named.Add(Name(v));
                }
                else
                {
                    rest.Add(v);
                }
            }

            // Sorting by a random key shuffles the non-magic valuables. Take returns fewer items
            // when there aren't enough, and none when the setting is 0.
            List<ValuableObject> chosen = rest
                .OrderBy(_ => rng.Next())
                .Take(RandomCarriers.Value)
                .ToList();
            foreach (ValuableObject v in chosen)
            {
                carriers.Add(v.GetInstanceID());
            }
            Plugin.Log.LogInfo(string.Format("lore: level {0}: {1} valuables; magic items carrying a word: ", key, all.Count)
                + (named.Count > 0 ? string.Join(", ", named) : "none in this level")
                + "; random carriers: " + (chosen.Count > 0 ? string.Join(", ", chosen.Select(Name)) : "none"));
        }

        /// <summary>
        /// Used for log text only; matching always goes through Normalize.
        /// </summary>
        private static string Name(ValuableObject v)
        {
            return v.gameObject.name.Replace("(Clone)", "").Replace("Valuable ", "").Trim();
        }

        /// <summary>
        /// Lowercase letters only, for name-to-MagicItems matching.
        /// </summary>
        private static string Normalize(string s)
        {
            // For example, "Crystal Ball (Clone)" becomes "crystalballclone". Null becomes "".
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());
        }

        /// <summary>
        /// To the one player who grabbed the item.
        /// </summary>
        private static void Send(PlayerAvatar who, string word)
        {
            // Speaks directly when the grabber is this client (the host grabbed it), when the
            // grabber has no view, or when not in a room. Only a remote grabber gets the event.
            PhotonView view = who.photonView;
            if (view == null || view.IsMine || !PhotonNetwork.InRoom)
            {
                Whisper.Speak(word);
                return;
            }

            // Targets only the grabber's actor, sent reliably so the one whisper isn't lost.
            RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { view.OwnerActorNr } };
            PhotonNetwork.RaiseEvent(WhisperEvent, word, options, SendOptions.SendReliable);
        }

        public static void Listen()
        {
            // Each call adds another handler, so Plugin calls this once. Events with other codes,
            // and payloads that aren't strings, are ignored.
            PhotonNetwork.NetworkingClient.EventReceived += (ExitGames.Client.Photon.EventData ev) =>
            {
                if (ev.Code == WhisperEvent)
                {
                    string word = ev.CustomData as string;
                    if (word != null)
                    {
                        Whisper.Speak(word);
                    }
                }
            };
        }

        private static readonly Dictionary<int, int> timesSaid = new Dictionary<int, int>();
        private static readonly HashSet<int> carriers = new HashSet<int>();
        private static string levelKey = "";
        private static readonly System.Random rng = new System.Random();
    }

    /// <summary>
    /// Whispering a word through the local player's text-to-speech voice,
    /// with its audio source turned down while it speaks.
    /// </summary>
    internal static class Whisper
    {
        /// <summary>
        /// These fields and the method are looked up by name. If any lookup gives null, Speak logs
        /// a warning and does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo VoiceChatField =
            HarmonyLib.AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly System.Reflection.FieldInfo TtsVoiceField =
            HarmonyLib.AccessTools.Field(typeof(PlayerVoiceChat), "ttsVoice");
        private static readonly System.Reflection.FieldInfo TtsSourceField =
            HarmonyLib.AccessTools.Field(typeof(PlayerVoiceChat), "ttsAudioSource");
        private static readonly System.Reflection.MethodInfo SpeakNow =
            HarmonyLib.AccessTools.Method(typeof(TTSVoice), "StartSpeakingWithHighlight");

        /// <summary>
        /// Non-null only while a whisper is active. Tick, Requiet and the lowpass hook all use it
        /// as the sign that a whisper is in progress.
        /// </summary>
        internal static AudioSource Source;
        private static float normalVolume;
        private static float started;

        /// <summary>
        /// Say the pickup whisper out loud.
        /// </summary>
        public static void Speak(string word)
        {
            try
            {
                PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
                PlayerVoiceChat voice = me != null ? VoiceChatField?.GetValue(me) as PlayerVoiceChat : null;
                TTSVoice tts = voice != null ? TtsVoiceField?.GetValue(voice) as TTSVoice : null;
                AudioSource source = voice != null ? TtsSourceField?.GetValue(voice) as AudioSource : null;
                if (tts == null || source == null || SpeakNow == null)
                {
                    Plugin.Log.LogWarning("whisper: no voice to speak with");
                    return;
                }

                // Restoring first stops an overlapping whisper from saving the already-lowered
                // volume as normal. With volume 1 and factor 0.4, a second Speak would otherwise
                // save 0.4 and set 0.16.
                Restore();
                Source = source;
                normalVolume = source.volume;
                source.volume = normalVolume * Lore.WhisperVolume.Value;
                started = Time.unscaledTime;
                SpeakNow.Invoke(tts, new object[] { word, false, word });
            }
            catch (Exception e)
            {
                // Restoring here keeps a failed call from leaving the voice turned down.
                Plugin.Log.LogError("whisper failed: " + e);
                Restore();
            }
        }

        /// <summary>
        /// Restore the volume once the voice stops, or after a few seconds,
        /// whichever is first.
        /// </summary>
        public static void Tick()
        {
            if (Source == null)
            {
                return;
            }
            // Unscaled time so that pausing or a changed timescale doesn't stretch the timer. The
            // 0.5 s grace covers the source not playing yet just after the call; the 8 s cap
            // covers a source that never reports stopped.
            float age = Time.unscaledTime - started;
            if ((age > 0.5f && !Source.isPlaying) || age > 8f)
            {
                Restore();
            }
        }

        /// <summary>
        /// The game just set the voice source's volume for this frame: take it
        /// as the normal volume to restore later, and keep the whisper quiet.
        /// </summary>
        internal static void Requiet(AudioSource source)
        {
            if (source == null || source != Source)
            {
                return;
            }
            // The game has just overwritten the volume, so the new value becomes the one to
            // restore before it is scaled down again.
            normalVolume = source.volume;
            source.volume = normalVolume * Lore.WhisperVolume.Value;
        }

        private static void Restore()
        {
            if (Source != null)
            {
                // Afterwards Source is null, which ends Tick and Requiet until the next Speak.
                Source.volume = normalVolume;
            }
            Source = null;
        }
    }

    /// <summary>
    /// The game's lowpass logic rewrites the voice source's volume; after it
    /// does, a whisper in progress lowers it again. Does nothing when no
    /// whisper is playing.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(AudioLowPassLogic), "LowPassValuesApply")]
    internal static class WhisperVolumeHook
    {
        private static readonly System.Reflection.FieldInfo SourceField =
            HarmonyLib.AccessTools.Field(typeof(AudioLowPassLogic), "AudioSource");

        /// <summary>
        /// The early return skips the reflection read when nothing is whispering. If the field
        /// lookup failed, Requiet gets null and returns.
        /// </summary>
        private static void Postfix(AudioLowPassLogic __instance)
        {
            if (Whisper.Source == null)
            {
                return;
            }
            Whisper.Requiet(SourceField?.GetValue(__instance) as AudioSource);
        }
    }

    /// <summary>
    /// A valuable comes into a player's hands: if it carries a spell word,
    /// it whispers it to that player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
    internal static class GrabHook
    {
        /// <summary>
        /// __0 is the RPC's first argument, used as a PhotonView id to find the grabber. Running
        /// only on the host keeps carriers and counts in one place, so each item whispers once
        /// across all clients. Exceptions are caught so the game's grab RPC still completes.
        /// </summary>
        private static void Postfix(PhysGrabObject __instance, int __0)
        {
            //host or singleplayer only
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            try
            {
                ValuableObject valuable = __instance.GetComponent<ValuableObject>();
                if (valuable == null)
                {
                    return;
                }
                PhysGrabber grabber = PhotonView.Find(__0)?.GetComponent<PhysGrabber>();
                Lore.OnGrab(valuable, grabber != null ? grabber.playerAvatar : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("whisper failed: " + e);
            }
        }
    }
}
