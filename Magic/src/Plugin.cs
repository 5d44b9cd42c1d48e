/*
 * Entry point. Awake binds the config, applies every Harmony-attributed class in the assembly one
 * by one, rolls the spell words and loads speech recognition if voice is on. Update subscribes
 * Lore's event handler once, restores whisper volume, rolls words on the host at a run's first
 * level, syncs words every 0.5 s and checks every 0.1 s which wand is in hand, which also turns
 * voice listening on and off. Each heard word is then sent as a chat message from the local
 * avatar. ReloadSparks separately adds a particle system at the wand's muzzle and shows it while
 * the wand reloads.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Magic
{
    /// <summary>
    /// Talking spells for the Ember Wand: speak or type spell words while
    /// holding it to cast. The host rolls the run's words; heard words are
    /// sent as chat.
    /// </summary>
    [BepInPlugin(Guid, "Ember Words", "0.6.0")]
    [BepInDependency("HatterWeaponsPack")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string Guid = "cam.magic";
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> TriggerCasts;

        internal static ConfigEntry<bool> VoiceEnabled;
        internal static ConfigEntry<bool> LogVoice;
        internal static ConfigEntry<bool> VoiceTestWords;
        internal static ConfigEntry<float> TtsSpeed;
        internal static ConfigEntry<float> VoiceNoShapeSeconds;
        internal static ConfigEntry<float> VoiceMinLoudness;
        internal static ConfigEntry<float> VoiceMinSpeechSeconds;
        internal static ConfigEntry<float> VoiceThreshold;
        internal static ConfigEntry<float> VoiceBoost;

        /// <summary>
        /// Both timers are deadlines in unscaled time, compared in Update.
        /// </summary>
        private float nextHandCheck;
        private float nextWordSync;
        private HatterWeaponsPack.EmberWand inHand;
        private bool rolledThisRun;
        private bool listening;

        private static ConfigDescription Range(string text, float min, float max)
        {
            return new ConfigDescription(text, new AcceptableValueRange<float>(min, max));
        }

        private void Awake()
        {
            Log = Logger;

            TriggerCasts = Config.Bind("General", "TriggerCasts", false,
                "Let a normal trigger pull cast a plain fireball. Off = words only.");
            TtsSpeed = Config.Bind("General", "TTSSpeed", 1.6f,
                Range("How fast characters speak spell phrases, in one line (1 = the game's normal speed). Each player's own setting.", 0.5f, 3f));

            VoiceEnabled = Config.Bind("Voice", "Enabled", true,
                "Cast by speaking (each player's own setting). Typing in chat always works.");
            VoiceNoShapeSeconds = Config.Bind("Voice", "NoShapeSeconds", 2.5f,
                Range("A shape word casts at once. Modifiers heard without one wait this long for a shape, then fizzle.", 0.2f, 5f));
            VoiceMinLoudness = Config.Bind("Voice", "MinLoudness", 0.02f,
                Range("How loud audio must be to count as speech (0 to 1). Raise if background noise casts spells.", 0f, 1f));
            VoiceMinSpeechSeconds = Config.Bind("Voice", "MinSpeechSeconds", 0.15f,
                Range("How much speech a phrase needs before it can cast.", 0f, 2f));
            VoiceThreshold = Config.Bind("Voice", "Threshold", 0.06f,
                Range("How sure the recogniser must be before a word counts. Raise if words cast that you didn't say; lower if real words are missed.", 0.05f, 0.95f));
            VoiceBoost = Config.Bind("Voice", "Boost", 1f,
                Range("How strongly the recogniser leans toward spell words.", 0f, 5f));
            VoiceTestWords = Config.Bind("Voice", "TestWords", false,
                "Testing only: while the Ember Wand is in hand, voice listens for every word in every pool, shows and logs each one it hears, and casts nothing. Turns itself off each time the game starts.");
            // Forced off on every start, after Bind has read the stored value; the Save below
            // writes the false back.
            VoiceTestWords.Value = false;
            LogVoice = Config.Bind("Voice", "Log", false,
                "Write every heard spell word, how loud it was and whether it was used, to the log. For tuning.");

            SpellBook.Bind(Config);
            Lore.Bind(Config);

            // Has to come before Save, because Save writes only the entries still held.
            RemoveOldEntries();
            Config.Save();
            // Any setting change or reload, not only word or voice settings, bumps both SpellBook
            // counters.
            Config.SettingChanged += (_, __) => { SpellBook.WordsVersion++; SpellBook.ListenVersion++; };
            Config.ConfigReloaded += (_, __) => { SpellBook.WordsVersion++; SpellBook.ListenVersion++; };

            Harmony harmony = new Harmony(Guid);
            // Each class is patched separately, so one failed hook is logged and the rest still
            // apply.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                {
                    try { harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception e) { Log.LogError("hook " + type.Name + " failed: " + e.Message); }
                }
            }

            R.Check();
            // Words are rolled once at startup, in addition to the host's roll at each run's first
            // level.
            SpellBook.RollWords();
            if (VoiceEnabled.Value)
            {
                // Voice is loaded here only if the setting is on at startup, and only when a voice
                // folder is found.
                string voiceDir = Speech.FindVoiceDir(Info.Location);
                if (voiceDir != null)
                {
                    Speech.ResolveFrom(voiceDir);
                    Speech.Load(voiceDir);
                }
            }
        }

        /// <summary>
        /// Drop settings left from older versions: the orphaned entries, which
        /// the next save then leaves out.
        /// </summary>
        private void RemoveOldEntries()
        {
            // OrphanedEntries is read by reflection. If the property is absent or the cast fails,
            // nothing is removed.
            var orphans = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            if (orphans == null || orphans.Count == 0)
            {
                return;
            }
            Log.LogInfo($"removed {orphans.Count} old settings from the config");
            orphans.Clear();
        }

        private void Update()
        {
            // The flag makes sure Lore's Photon handler is added exactly once.
            if (!listening)
            {
                listening = true;
                Lore.Listen();
                Casts.Listen();
            }
            Whisper.Tick();

            //the host rolls the run's words once, at its first level; a client marks that level
            // too, so if it becomes host there it keeps the room's words
            if (RunManager.instance != null)
            {
                // Any completed level clears the flag, so the next run's first level (completed
                // count 0, inside a level) rolls again. Level 2 of run one clears it, and level 1
                // of run two rolls again.
                if (RunManager.instance.levelsCompleted > 0)
                {
                    rolledThisRun = false;
                }
                else if (!rolledThisRun && SemiFunc.RunIsLevel())
                {
                    rolledThisRun = true;
                    if (SemiFunc.IsMasterClientOrSingleplayer()) SpellBook.RollWords();
                }
            }

            if (Time.unscaledTime >= nextWordSync)
            {
                nextWordSync = Time.unscaledTime + 0.5f;
                SpellBook.Sync();
            }

            if (Time.unscaledTime >= nextHandCheck)
            {
                // inHand is cleared and then set to the first wand that passes R.IsInLocalHands,
                // and listening follows it. With no wand, or with voice off, recognition stops.
                nextHandCheck = Time.unscaledTime + 0.1f;
                inHand = null;
                foreach (HatterWeaponsPack.EmberWand wand in Casts.Wands)
                {
                    if (wand != null && R.IsInLocalHands(wand))
                    {
                        inHand = wand;
                        break;
                    }
                }

                Speech.Listening = VoiceEnabled.Value && inHand != null;
            }

            Speech.Tick();
            // Test words are only shown, never cast.
            while (Speech.TestHeard.TryDequeue(out string word))
            {
                Ui.Show("word test heard: " + word, 3f);
            }
            // Words are dequeued and discarded, not kept for later, while no wand is in hand or
            // while R.IsCharging reports true for it.
            while (Speech.Heard.TryDequeue(out string word))
            {
                if (inHand == null || R.IsCharging(inHand))
                {
                    continue;
                }
                if (LogVoice.Value)
                {
                    Log.LogInfo("voice cast: \"" + word + "\"");
                }
                // The heard word is sent as a chat message from the local avatar; nothing is cast
                // here.
                R.SendChat(SemiFunc.PlayerAvatarLocal(), word);
            }
        }

        private void OnGUI()
        {
            Ui.Draw();
        }
    }

    /// <summary>
    /// Sparks at the tip while the Ember Wand reloads. One particle system is
    /// made per wand, the first time it is needed, and kept.
    /// </summary>
    [HarmonyPatch(typeof(HatterWeaponsPack.ChargedWand), "LateUpdate")]
    internal static class ReloadSparks
    {
        /// <summary>
        /// If this lookup fails, the postfix returns on every frame.
        /// </summary>
        private static readonly System.Reflection.FieldInfo State =
            HarmonyLib.AccessTools.Field(typeof(ItemGun), "stateCurrent");
        /// <summary>
        /// Keyed by wand instance id, and entries are never removed. A destroyed system compares
        /// equal to null under Unity's == check, so it is created again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, ParticleSystem> Sparks =
            new System.Collections.Generic.Dictionary<int, ParticleSystem>();
        private static readonly Color Hot = new Color(1f, 0.85f, 0.4f, 1f);
        private static readonly Color Cool = new Color(1f, 0.3f, 0.05f, 1f);
        private static Material material;
        /// <summary>
        /// Set after the first exception and never cleared, so the sparks stay off for the rest of
        /// the session.
        /// </summary>
        private static bool failed;

        private static void Postfix(HatterWeaponsPack.ChargedWand __instance)
        {
            if (failed || !(__instance is HatterWeaponsPack.EmberWand))
            {
                return;
            }
            try
            {
                ItemGun gun = R.Gun?.GetValue(__instance) as ItemGun;
                if (gun == null || gun.gunMuzzle == null || State == null)
                {
                    return;
                }
                // Sparks show while the gun's state is nonzero and R.IsCharging is false.
                bool emitting = Convert.ToInt32(State.GetValue(gun)) != 0
                    && !R.IsCharging(__instance);
                int id = __instance.GetInstanceID();
                Sparks.TryGetValue(id, out ParticleSystem system);
                // A system is created only the first time a wand has to emit, so wands that never
                // reload get none.
                if (system == null)
                {
                    if (!emitting)
                    {
                        return;
                    }
                    system = Sparks[id] = Create(gun.gunMuzzle);
                }
                // Play and Stop are called only when the state changes, so an active effect isn't
                // restarted every frame.
                if (emitting && !system.isEmitting)
                {
                    system.Play();
                }
                else if (!emitting && system.isEmitting)
                {
                    // StopEmitting lets sparks already in the air finish their fade.
                    system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError("reload sparks failed, turned off: " + e);
            }
        }

        private static ParticleSystem Create(Transform tip)
        {
            GameObject node = new GameObject("Ember Words reload sparks");
            // worldPositionStays false puts the node at the muzzle's own origin.
            node.transform.SetParent(tip, false);
            ParticleSystem system = node.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so nothing shows until the postfix calls Play.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            // At 30 per second and at most 0.45 s of life, about 14 sparks are alive at once,
            // under the 40 cap.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.02f);
            main.startColor = Hot;
            // World space leaves sparks behind when the wand moves, instead of carrying them along
            // with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            main.gravityModifier = 0.4f;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 30f;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.02f;

            ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Colour goes from Hot to Cool while alpha drops from 1 to 0 over each spark's life.
            gradient.SetKeys(
                new[] { new GradientColorKey(Hot, 0f), new GradientColorKey(Cool, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            ParticleSystemRenderer renderer = node.GetComponent<ParticleSystemRenderer>();
            // One material is shared by every wand's system. If the shader isn't found, the
            // renderer keeps its default material.
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    material = new Material(shader);
                }
            }
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return system;
        }
    }
}
