/*
 * Attaches an audio post-processor to the local Photon voice so the microphone samples also reach
 * a Listener. Attaching starts from two places: a Harmony postfix that runs when
 * PlayerVoiceChat.PhotonVoiceCreated runs, and Speech.Tick's once-a-second poll. Both call Tap.
 * Tap remembers the voice it last tapped and skips it, and a different voice gets a new Listener,
 * which shuts the previous one down. The taps return each buffer unchanged, so outgoing voice chat
 * is untouched, and they push only while Speech.Listening is set.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Voice;
using UnityEngine;

namespace Magic
{
    // Attaching to the microphone: Photon calls this once the voice chat exists.
    [HarmonyPatch(typeof(PlayerVoiceChat), "PhotonVoiceCreated")]
    static class VoiceHook
    {
        static LocalVoice tapped;

        /// <summary>
        /// Exceptions are caught so that a failure here never escapes into the game's voice setup.
        /// </summary>
        static void Postfix(PlayerVoiceChat __instance)
        {
            try
            {
                LocalVoice voice = Speech.VoiceOf(__instance);
                if (voice != null) Tap(voice);
            }
            catch (Exception e) { Plugin.Log.LogError("voice hook failed: " + e); }
        }

        internal static void Tap(LocalVoice voice)
        {
            // When speech isn't Ready or voice is disabled, nothing is recorded, so a later Tick
            // attaches once both hold.
            if (ReferenceEquals(voice, tapped) || !Speech.Ready || !Plugin.VoiceEnabled.Value)
                return;
            Connect(voice);
        }

        // The listener is built only once the caster may actually want it, and the
        // microphone already feeds the network: adding a tap is the whole cost.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Connect(LocalVoice voice)
        {
            try
            {
                // Channels is clamped to at least 1 because Listener.Push divides buffer lengths
                // by it.
                var listener = Listener.Create(voice.Info.SamplingRate,
                    Math.Max(1, voice.Info.Channels));

                // Only float and short sample formats are handled. For any other format the method
                // returns before tapped is set.
                if (voice is LocalVoiceFramed<float> framedF)
                    framedF.AddPostProcessor(new FloatTap(listener));
                else if (voice is LocalVoiceFramed<short> framedS)
                    framedS.AddPostProcessor(new ShortTap(listener));
                else
                {
                    Plugin.Log.LogError("unknown voice audio type " + voice.GetType().Name);
                    return;
                }

                // Set only after a processor has been attached, so a failed attach is tried again
                // on a later call.
                tapped = voice;
                Plugin.Log.LogInfo(string.Format(
                    "voice chat connected ({0} Hz)", voice.Info.SamplingRate));
            }
            catch (Exception e) { Plugin.Log.LogError("voice connect failed: " + e); }
        }
    }

    // Tapped copies of the microphone, sent on to recognition.
    sealed class FloatTap : IProcessor<float>
    {
        readonly Listener l;
        public FloatTap(Listener l) { this.l = l; }
        /// <summary>
        /// Push copies the first channel into a new array, so the network buffer is returned and
        /// not kept.
        /// </summary>
        public float[] Process(float[] buf) { if (Speech.Listening) l.Push(buf); return buf; }
        public void Dispose() { }
    }

    sealed class ShortTap : IProcessor<short>
    {
        readonly Listener l;
        public ShortTap(Listener l) { this.l = l; }
        public short[] Process(short[] buf) { if (Speech.Listening) l.Push(buf); return buf; }
        public void Dispose() { }
    }
}
