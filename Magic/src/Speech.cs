/*
 * Finds the speech engine's folder, makes the managed sherpa-onnx wrapper resolvable from it,
 * loads the native libraries and the model on a background thread, and then polls for the local
 * player's voice chat so its microphone can be tapped. Speech.Load sets Ready only after
 * Engine.Start succeeds, and both Tick and VoiceHook.Tap do nothing until then. Listening gates
 * whether the taps push audio and whether the listener thread decodes it. The listener thread
 * fills Heard and TestHeard, and other code drains them. ResolveFrom has to be registered before
 * Engine.Start first runs, since that is the first code to need the wrapper assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;

namespace Magic
{
    internal static class Speech
    {
        /// <summary>
        /// File name searched for under the plugin tree when the engine isn't next to the plugin
        /// itself.
        /// </summary>
        private const string Marker = "ember-words-voice.txt";

        /// <summary>
        /// Written once, by the load thread, after the model is up. It is volatile so the Unity
        /// main thread sees the change without a lock.
        /// </summary>
        public static volatile bool Ready;

        // Phrases heard by the listener, for Plugin.Update to send as chat.
        public static readonly ConcurrentQueue<string> Heard = new ConcurrentQueue<string>();

        // The word test's current batch, separately, so it cannot fire a spell.
        public static readonly ConcurrentQueue<string> TestHeard = new ConcurrentQueue<string>();

        /// <summary>
        /// Read on Photon's audio thread by the taps and on the listener thread. When false, no
        /// frames are pushed and the listener drops any half-heard phrase.
        /// </summary>
        public static volatile bool Listening;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectoryW(string path);

        /// <summary>
        /// Returns the plugin's own folder only if it holds both model/tokens.txt and
        /// sherpa-onnx.dll. Otherwise it returns the folder of the first marker file found anywhere
        /// under the plugin path, without checking that folder's contents. Returns null, after
        /// logging, when neither is found or the search throws.
        /// </summary>
        public static string FindVoiceDir(string pluginFile)
        {
            try
            {
                string own = System.IO.Path.GetDirectoryName(pluginFile);
                if (System.IO.File.Exists(System.IO.Path.Combine(own, "model", "tokens.txt")) &&
                    System.IO.File.Exists(System.IO.Path.Combine(own, "sherpa-onnx.dll")))
                {
                    Plugin.Log.LogInfo("voice engine found in " + own);
                    return own;
                }

                // Directory.GetFiles gives no ordering guarantee, so with several marker copies
                // the folder returned is whichever comes first.
                foreach (string hit in System.IO.Directory.GetFiles(
                             Paths.PluginPath, Marker, System.IO.SearchOption.AllDirectories))
                {
                    string dir = System.IO.Path.GetDirectoryName(hit);
                    Plugin.Log.LogInfo("voice engine found in the separate EmberWordsVoice package at " + dir);
                    return dir;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("voice engine search failed: " + e.Message); }

            Plugin.Log.LogError(
                "voice engine missing (reinstall Ember Words): voice casting off, typing still works");
            return null;
        }

        // Answer requests for the engine's wrapper assembly with ours, from the same folder.
        public static void ResolveFrom(string dir)
        {
            // Each call adds another handler. Returning null for every other assembly name leaves
            // those requests to other resolvers.
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object _, ResolveEventArgs args)
            {
                if (new AssemblyName(args.Name).Name != "sherpa-onnx")
                    return null;
                string dll = System.IO.Path.Combine(dir, "sherpa-onnx.dll");
                return System.IO.File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
            };
        }

        public static void Load(string dir)
        {
            // IsBackground keeps this thread from holding the game open. Any failure is only
            // logged, so Ready stays false and voice stays off.
            new System.Threading.Thread(delegate ()
                {
                    try
                    {
                        // Adds the folder to the native DLL search path, so libraries that these
                        // DLLs load by name are found in the same place.
                        SetDllDirectoryW(dir);
                        // onnxruntime is loaded first so it is already in the process when the C
                        // API library is loaded. A zero handle aborts with the Win32 error code
                        // from GetLastWin32Error.
                        foreach (string name in new[] { "onnxruntime.dll", "sherpa-onnx-c-api.dll" })
                            if (LoadLibraryW(System.IO.Path.Combine(dir, name)) == IntPtr.Zero)
                                throw new Exception(string.Format("could not load {0} (Windows error {1})",
                                    name, Marshal.GetLastWin32Error()));

                        Engine.Start(System.IO.Path.Combine(dir, "model"));
                        Ready = true;
                        Plugin.Log.LogInfo("speech ready");
                    }
                    catch (Exception e) { Plugin.Log.LogError("speech failed to load: " + e); }
                })
            { IsBackground = true, Name = "Ember Words speech load" }.Start();
        }

        // ---- connecting to the microphone ----

        static PlayerVoiceChat localChat;

        /// <summary>
        /// Private fields read by reflection. AccessTools.Field gives null if a field is absent,
        /// hence the ?. at every use.
        /// </summary>
        static readonly FieldInfo LocalVoiceField =
            AccessTools.Field(typeof(PlayerVoiceChat), "localVoice");
        static readonly FieldInfo ViewField =
            AccessTools.Field(typeof(PlayerVoiceChat), "photonView");
        static float nextCheck;

        /// <summary>
        /// Uses Unity's FindObjectsByType, so it must run on the main thread, and it is throttled
        /// to one check per unscaled second. The local chat is the one whose PhotonView IsMine. It
        /// is cached, and Unity's overloaded null check makes a destroyed cached chat compare as
        /// null, so it is found again later. Tap ignores a voice it has already tapped, so calling
        /// it every second is cheap. After an exception, checks pause for 30 seconds.
        /// </summary>
        public static void Tick()
        {
            if (!Ready || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            try
            {
                if (localChat == null)
                    foreach (PlayerVoiceChat chat in UnityEngine.Object.FindObjectsByType<PlayerVoiceChat>(
                                 FindObjectsSortMode.None))
                    {
                        PhotonView view = ViewField?.GetValue(chat) as PhotonView;
                        if (view != null && view.IsMine)
                        {
                            localChat = chat;
                            break;
                        }
                    }
                if (localChat == null) return;
                LocalVoice voice = LocalVoiceField?.GetValue(localChat) as LocalVoice;
                if (voice != null) VoiceHook.Tap(voice);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("voice check failed: " + e);
                nextCheck = Time.unscaledTime + 30f;
            }
        }

        /// <summary>
        /// The same reflective read, used by VoiceHook's postfix.
        /// </summary>
        internal static LocalVoice VoiceOf(PlayerVoiceChat chat) =>
            LocalVoiceField?.GetValue(chat) as LocalVoice;
    }
}
