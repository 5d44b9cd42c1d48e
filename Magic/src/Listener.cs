/*
 * Converts microphone frames to mono floats on Photon's thread and queues them, bounded, for a
 * dedicated thread that runs the keyword spotter. That thread rebuilds its stream whenever the
 * active word list, the threshold, the boost or test mode changes. It turns each spotted word into
 * a verdict. Modifier words are held until a shape word finishes the phrase, or until a pause
 * flushes them. Only the most recent Listener stays alive, because Create completes the old one's
 * queue and its loop then exits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SherpaOnnx;
using UnityEngine;

namespace Magic
{
    // The plugin's microphone listener. Photon's worker pushes audio in and nothing
    // waits on it: it's dropped if the queue backs up, and a decoding stall (a new
    // stream when the words change) parks only the listener.
    sealed class Listener
    {
        readonly int channels;
        readonly int rate;
        /// <summary>
        /// Capacity of 200 frames. Push uses TryAdd with no timeout, so a full queue drops the new
        /// frame and never blocks the audio thread.
        /// </summary>
        readonly BlockingCollection<float[]> queue = new BlockingCollection<float[]>(200);

        OnlineStream stream;
        /// <summary>
        /// Starts at -1, before any build. The loop rebuilds whenever this differs from
        /// SpellBook.ListenVersion.
        /// </summary>
        int builtVersion = -1;

        /// <summary>
        /// Completing the old queue makes its IsCompleted true once it is drained, which ends that
        /// listener's Run loop and disposes its stream.
        /// </summary>
        public static Listener Create(int rate, int channels)
        {
            if (current != null) current.queue.CompleteAdding();
            current = new Listener(rate, channels);
            return current;
        }

        // Root-mean-square level of a frame.
        static float Loudness(float[] s)
        {
            double sum = 0;
            for (int i = 0; i < s.Length; i++) sum += (double)s[i] * s[i];
            return s.Length == 0 ? 0 : (float)Math.Sqrt(sum / s.Length);
        }

        private Listener(int rate, int channels)
        {
            this.rate = rate;
            this.channels = channels;
            new Thread(Run) { IsBackground = true, Name = "Ember Words speech" }.Start();
        }

        /// <summary>
        /// Keeps only the first channel of each interleaved frame. For example, 960 stereo samples
        /// become 480 mono ones taken from indices 0, 2, 4 and so on. A trailing partial frame is
        /// dropped by the integer division.
        /// </summary>
        public void Push(float[] buf)
        {
            int frames = buf.Length / channels;
            float[] mono = new float[frames];
            for (int i = 0; i < frames; i++) mono[i] = Mathf.Clamp(buf[i * channels], -1f, 1f);
            queue.TryAdd(mono);
        }

        public void Push(short[] buf)
        {
            int frames = buf.Length / channels;
            float[] mono = new float[frames];
            // Scales 16-bit samples into [-1, 1): -32768 becomes -1.0 and 32767 becomes about
            // 0.99997.
            for (int i = 0; i < frames; i++) mono[i] = buf[i * channels] / 32768f;
            queue.TryAdd(mono);
        }

        // watch the word list; changing anything means building it again
        private void BuildStream()
        {
            // Settings are recorded before building so the next loop comparison matches them. Test
            // mode compiles every word, and otherwise only the active ones. A word the encoder
            // can't tokenise is warned about once per listener and skipped. With no encodable
            // words the stream is null, and Run then takes frames off the queue and discards them.
            builtVersion = SpellBook.ListenVersion;
            builtThreshold = Plugin.VoiceThreshold.Value;
            builtBoost = Plugin.VoiceBoost.Value;
            builtTest = Plugin.VoiceTestWords.Value;

            string[] words = builtTest ? SpellBook.AllWords() : SpellBook.ListenWords();
            var lines = new System.Collections.Generic.List<string>();
            foreach (string word in words)
            {
                string tokens = Engine.Encoder.Encode(word);
                if (tokens != null) lines.Add(KeywordEncoder.Line(tokens, word, builtBoost, builtThreshold));
                else if (warned.Add(word))
                    Plugin.Log.LogWarning("voice can't listen for \"" + word +
                        "\": the recogniser has no way to write it");
            }

            // the old stream (and its compiled keywords) are thrown away
            stream?.Dispose();
            stream = lines.Count > 0
                ? Engine.Spotter.CreateStream(string.Join("\n", lines))
                : null;
            // Held modifiers and loudness belong to the old word list, so they are dropped with
            // it.
            ForgetHeard();

            if (builtTest)
                Plugin.Log.LogInfo(string.Format(
                    "voice word test on: listening for all {0} words, casting nothing", lines.Count));
            else if (Plugin.LogVoice.Value)
                Plugin.Log.LogInfo("voice listening for: " + string.Join(", ", words));
        }

        readonly System.Collections.Generic.HashSet<string> warned = new System.Collections.Generic.HashSet<string>();
        bool dirty;

        /// <summary>
        /// Pairs of (clock time, duration in seconds) for frames at or above VoiceMinLoudness. For
        /// example, 480 samples at 48000 Hz add 0.01 s.
        /// </summary>
        readonly System.Collections.Generic.List<ValueTuple<double, double>> loud = new System.Collections.Generic.List<ValueTuple<double, double>>();

        // ---- hearing a phrase, the way a player casts one ----

        // modifiers sit here until the shape that finishes the phrase is spoken;
        // a pause gives up and writes them down as they came, for the Writing Charm
        readonly System.Collections.Generic.List<ValueTuple<int, string>> held = new System.Collections.Generic.List<ValueTuple<int, string>>();

        /// <summary>
        /// Clock time of the last held modifier, which starts the no-shape timeout. heldLoud is the
        /// speech total measured at that modifier.
        /// </summary>
        double lastHit;
        double heldLoud;

        /// <summary>
        /// Strips spaces and ▁ marks, turns underscores into spaces, then trims and lowercases. For
        /// example, "Fire_Ball" becomes "fire ball".
        /// </summary>
        static string Word(string keyword)
        { return (keyword ?? "").Replace(" ", "").Replace("▁", "").Replace("_", " ").Trim().ToLowerInvariant(); }

        /// <summary>
        /// Test mode only reports the word. Otherwise speech is the summed duration of loud frames
        /// in the last LoudWindow seconds, and the checks run in order: unknown word, too quiet,
        /// shape, duplicate modifier role, no room. A shape sends the held modifiers in spoken
        /// order with itself appended.
        /// </summary>
        private void Hit(string word, double now)
        {
            if (builtTest)
            {
                Plugin.Log.LogInfo("word test heard \"" + word + "\"");
                Speech.TestHeard.Enqueue(word);
                return;
            }
            Role role = SpellBook.ListenRole(word);
            double speech = loud.Where(x => now - x.Item1 <= LoudWindow).Sum(x => x.Item2);

            string verdict;
            if (role == null) verdict = "ignored, not an active word";
            else if (speech < Plugin.VoiceMinSpeechSeconds.Value) verdict = "ignored, too quiet";
            else if (role.IsShape)
            {
                verdict = "shape, cast";
                var phrase = held.Select(h => h.Item2).ToList();
                phrase.Add(word);
                held.Clear();
                Finish(string.Join(" ", phrase), speech, "shape heard");
            }
            else if (held.Any(h => h.Item1 == role.Id)) verdict = "ignored, that modifier is already held";
            else if (held.Count >= Math.Max(0, SpellBook.MaxWords.Value - 1)) verdict = "ignored, no room for more modifiers";
            else
            {
                verdict = "modifier, waiting for a shape";
                held.Add(new ValueTuple<int, string>(role.Id, word));
                // Each newly held modifier restarts the no-shape timer.
                lastHit = now;
                heldLoud = speech;
            }

            if (Plugin.LogVoice.Value)
                Plugin.Log.LogInfo(string.Format("heard word \"{0}\" ({1:0.00}s of speech) -> {2}",
                    word, speech, verdict));
        }

        // how far back, in seconds, loud frames count toward a heard word
        const double LoudWindow = 1.5;
        static Listener current;

        /// <summary>
        /// Runs until the queue is completed and drained. now is the loop's clock time, so a hit is
        /// stamped with the time its frame was taken, not the exact moment of speech.
        /// </summary>
        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                while (!queue.IsCompleted)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    if (!Speech.Listening)
                    {
                        // listening turned off: end the phrase and let nothing hang on
                        if (dirty)
                        {
                            if (stream != null) Engine.Spotter.Reset(stream);
                            ForgetHeard();
                        }
                        // Taking with a 100 ms timeout both paces the idle loop and empties frames
                        // queued before listening stopped.
                        queue.TryTake(out _, 100);
                        continue;
                    }

                    // new words are built on this thread, the one that holds the
                    // recogniser, so nothing else has to touch it between phrases
                    if (builtVersion != SpellBook.ListenVersion ||
                        builtThreshold != Plugin.VoiceThreshold.Value ||
                        builtBoost != Plugin.VoiceBoost.Value || builtTest != Plugin.VoiceTestWords.Value)
                        BuildStream();

                    // The 50 ms timeout lets the no-shape check below run even when no audio
                    // arrives.
                    if (queue.TryTake(out float[] frame, 50) && stream != null)
                    {
                        dirty = true;
                        if (Loudness(frame) >= Plugin.VoiceMinLoudness.Value)
                            loud.Add(new ValueTuple<double, double>(now, (double)(frame.Length) / rate));
                        loud.RemoveAll(x => now - x.Item1 > LoudWindow);
                        stream.AcceptWaveform(rate, frame);
                        // Decodes every chunk the spotter has ready. The stream is reset right
                        // after a spotted word so decoding starts fresh from that point.
                        while (Engine.Spotter.IsReady(stream))
                        {
                            Engine.Spotter.Decode(stream);
                            string word = Word(Engine.Spotter.GetResult(stream).Keyword);
                            if (word.Length == 0) continue;
                            Engine.Spotter.Reset(stream);
                            Hit(word, now);
                        }
                    }

                    // no shape came in time: write the modifiers down (Writing Charm)
                    if (held.Count > 0 && now - lastHit >= Plugin.VoiceNoShapeSeconds.Value)
                    {
                        Finish(string.Join(" ", held.Select(h => h.Item2)), heldLoud, "no shape");
                        held.Clear();
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("speech recognition stopped: " + e); }
            finally { stream?.Dispose(); }
        }

        private void ForgetHeard()
        {
            held.Clear();
            loud.Clear();
            heldLoud = 0;
            dirty = false;
        }

        /// <summary>
        /// Empty phrases are dropped. A phrase is cast only if its loud seconds reach
        /// VoiceMinSpeechSeconds, and a cast phrase is enqueued on Speech.Heard for the game to act
        /// on.
        /// </summary>
        private static void Finish(string phrase, double loudSeconds, string why)
        {
            if (string.IsNullOrEmpty(phrase)) return;
            bool cast = loudSeconds >= Plugin.VoiceMinSpeechSeconds.Value;
            if (Plugin.LogVoice.Value)
                Plugin.Log.LogInfo(string.Format("heard \"{0}\" ({1}, {2:0.00}s of speech) -> {3}",
                    phrase, why, loudSeconds, cast ? "cast" : "ignored, too quiet"));
            if (cast) Speech.Heard.Enqueue(phrase);
        }

        /// <summary>
        /// Settings the current stream was built with, compared on every pass of Run.
        /// </summary>
        float builtThreshold;
        float builtBoost;
        bool builtTest;
    }
}
