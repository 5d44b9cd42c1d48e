// One player's game, as the game would run it: BepInEx's folders and plug-in loading, a level of
// the run with both players, a wand and valuables, Photon voice fed from a microphone file, and a
// frame loop. Commands come as text from Program; everything this client logs, sends and shows is
// printed with the player's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using HatterWeaponsPack;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;

namespace MagicExampleHost;

public sealed class Client
{
    const int MicRate = 16000, MicFrame = MicRate / 50;

    readonly string name, root;
    readonly Action<string> output;
    readonly Queue<float> mic = new();
    readonly HashSet<string> shown = new();
    BaseUnityPlugin plugin;
    PlayerAvatar me;
    EmberWand wand;
    LocalVoiceFramed<float> voice;
    int micFiles;

    Client(string name, string root, Action<string> output) { this.name = name; this.root = root; this.output = output; }

    void Print(string text) => output($"[{name}] {text}");

    /// <summary>Starts this player's game in the named Photon room; the result runs commands.</summary>
    public static Func<string, string> Start(string room, string name, string root, string hostDir, Action<string> output)
    {
        var client = new Client(name, root, output);
        client.Load(room, hostDir);
        return client.Run;
    }

    void Load(string room, string hostDir)
    {
        ManualLogSource.Listener = line => Print(line);
        PhotonNetwork.Trace = line => Print(line);
        PlayerAvatar.ChatShown += (who, text) => Print($"chat {who.playerName}: \"{text}\"");
        TTSVoice.Spoken += (text, ms) => Print($"tts speaks \"{text}\" at {ms} ms per speech frame");
        Explosions.Happened += line => Print(line);
        EmberWand.Launched += (w, ball) => Print($"fireball launched: size {ball.Size:0.##}, damage {ball.damage:0.##}, splash {ball.splashDamage:0.##} "
            + $"within {ball.splashRadius:0.##} m, speed {ball.speed:0.##}, lifetime {ball.lifetime:0.##} s, knockback {ball.knockback:0.##}; "
            + $"charged {w.chargeSeconds:0.##} s, reload {w.reloadSeconds:0.##} s, {w.energy} energy bars left");

        // BepInEx's folders, with the separate voice package among the plug-ins, and the player's
        // settings: voice logs what it hears, no whisper is doom until asked, no random carriers,
        // and a short Doom.
        Paths.SetRoot(root);
        CopyFolder(Path.Combine(hostDir, "voice", "ember-words"), Path.Combine(Paths.PluginPath, "EmberWordsVoice"));
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "cam.magic.cfg"), "[Voice]\nLog = true\n\n[Lore]\nDoomChance = 0\nRandomCarriersPerLevel = 0\n\n[Shape.Doom]\nChargeSeconds = 3\nLifetime = 2\n");

        // The Chainloader finds the plug-in class and adds it to its manager object; Unity calls Awake.
        Type type = typeof(Magic.Plugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // BepInEx's Chainloader scans the assemblies in the plug-in folder and adds a component
        // for each type marked with the plug-in attribute. Here only the first such type in the
        // assembly that already holds Magic.Plugin is added.
        plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
        Print("config sections: " + string.Join(", ", cfg.Split('\n').Where(l => l.StartsWith("[")).Select(l => l.Trim('[', ']'))));
        Print("patched: " + string.Join(", ", Harmony.GetAllPatchedMethods()
            .Where(m => m.DeclaringType.Assembly == typeof(PlayerAvatar).Assembly || m.DeclaringType.Assembly == typeof(EmberWand).Assembly).Select(m => m.DeclaringType.Name + "." + m.Name)));

        // The player then joins the room and the run's first level, where Photon creates the local voice.
        PhotonNetwork.JoinRoom(room);
        // Photon's JoinRoom above only sends a request: the local actor number is set once the
        // join completes, and joining a room that does not exist fails. In this stub, JoinRoom
        // creates the room if needed and joins it at once, so the actor number can be read on this
        // line.
        BuildLevel(PhotonNetwork.LocalPlayer.ActorNumber);
        // In the game, Photon Voice creates the local voice from its recorder and passes it to the
        // object's components. Here the voice is built by hand with a fixed rate of 16000 Hz and
        // one channel, and the player's voice chat handler is called directly.
        voice = new LocalVoiceFramed<float>(new VoiceInfo { SamplingRate = MicRate, Channels = 1 });
        me.GetComponent<PlayerVoiceChat>().PhotonVoiceCreated(voice);
    }

    void BuildLevel(int actor)
    {
        RunManager.instance = new GameObject("Run Manager").AddComponent<RunManager>();
        RunManager.instance.levelCurrent = new Level { name = "Level - Manor", isRunLevel = true };
        ValuableDirector.instance = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        AudioManager.instance = new GameObject("Audio Manager").AddComponent<AudioManager>();
        GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
        GameDirector.instance.CameraShake = GameDirector.instance.gameObject.AddComponent<CameraShake>();
        GameDirector.instance.CameraImpact = GameDirector.instance.gameObject.AddComponent<CameraShake>();

        PlayerAvatar alice = Player(1001, 1, "Alice", new Vector3(0, 0, 0));
        PlayerAvatar bob = Player(2001, 2, "Bob", new Vector3(3, 0, 0));
        me = actor == 1 ? alice : bob;

        var item = new GameObject("Item Ember Wand");
        View(item, 3001, 1);
        item.AddComponent<PhysGrabObject>().photonView = item.GetComponent<PhotonView>();
        var muzzle = new GameObject("Muzzle");
        muzzle.transform.SetParent(item.transform, false);
        item.AddComponent<ItemGun>().gunMuzzle = muzzle.transform;
        wand = item.AddComponent<EmberWand>();

        int id = 4001;
        foreach (string valuable in new[] { "Crystal Ball", "Snow Globe", "Music Box", "Vase", "Toaster" })
        {
            var go = new GameObject("Valuable " + valuable + "(Clone)");
            View(go, id++, 1);
            go.AddComponent<PhysGrabObject>().photonView = go.GetComponent<PhotonView>();
            ValuableDirector.instance.valuableList.Add(go.AddComponent<ValuableObject>());
        }
    }

    static PhotonView View(GameObject go, int id, int owner)
    {
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = id;
        view.OwnerActorNr = owner;
        return view;
    }

    static PlayerAvatar Player(int viewId, int actor, string playerName, Vector3 at)
    {
        var go = new GameObject("Player " + playerName);
        go.transform.position = at;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = View(go, viewId, actor);
        avatar.playerName = playerName;
        go.AddComponent<PhysGrabber>().playerAvatar = avatar;
        var tts = go.AddComponent<TTSVoice>();
        tts.source = go.AddComponent<AudioSource>();
        go.AddComponent<AudioLowPassLogic>().AudioSource = tts.source;
        var chat = go.AddComponent<PlayerVoiceChat>();
        chat.Setup(avatar, tts, tts.source);
        return avatar;
    }

    string Run(string command)
    {
        string[] words = command.Split(' ');
        string rest = string.Join(" ", words.Skip(1));
        switch (words[0])
        {
            case "frame":
                Frame();
                return "";
            case "mic":
                return mic.Count.ToString();
            case "say":
                Say(rest);
                return "";
            case "type":
                Print($"types \"{rest}\"");
                me.ChatMessageSend(rest);
                return "";
            case "grab":
                Grab(rest);
                return "";
            case "pull":
                Print("pulls the trigger");
                wand.TriggerPull();
                return "";
            case "sparks":
                ParticleSystem sparks = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).FirstOrDefault();
                return sparks == null ? "none" : sparks.isEmitting ? "emitting" : "stopped";
            case "volume":
                return me.GetComponent<AudioSource>().volume.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case "leave":
                Print("leaves the room");
                PhotonNetwork.LeaveRoom();
                return "";
            case "set":
                // As a settings menu does: the plug-in's own entry, found by binding it again.
                if (bool.TryParse(words[3], out bool on)) plugin.Config.Bind(words[1], words[2], false, "").Value = on;
                else plugin.Config.Bind(words[1], words[2], 0f, "").Value = float.Parse(words[3], System.Globalization.CultureInfo.InvariantCulture);
                Print($"setting {words[1]}.{words[2]} = {words[3]}");
                return "";
            case "room":
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("ew.words", out object text) ? (string)text : "";
            case "word":
                return Run("room").Split(',').Select(p => p.Split(':')).FirstOrDefault(p => p[0] == words[1])?[1] ?? "";
            case "other":
                return Magic.SpellBook.RoleById(int.Parse(words[1])).Words.First(w => w != Run("word " + words[1]));
            case "plan":
                return Magic.Casts.Current.TryGetValue(wand.GetInstanceID(), out Magic.Spell plan)
                    ? $"shape {plan.ShapeId}, fizzle {plan.Fizzle}, stats " + string.Join(" ", plan.Stats.Select(v => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))
                    : "none";
            case "listening":
                return string.Join(", ", Magic.SpellBook.ListenWords());
        }
        throw new ArgumentException("unknown command " + command);
    }

    void Frame()
    {
        // In PUN, the handler component dispatches incoming messages every frame without being
        // asked. Here the frame loop makes the call itself, at the start of each frame, so
        // anything sent during a frame reaches this client only on its next frame.
        PhotonNetwork.DispatchIncomingMessages();
        float[] frame = new float[MicFrame];
        for (int i = 0; i < frame.Length && mic.Count > 0; i++) frame[i] = mic.Dequeue();
        voice.PushData(frame);
        UnityEngine.Frames.Step(0.02f);
        var lines = UnityEngine.Frames.Gui().ToHashSet();
        foreach (string line in lines.Where(l => !shown.Contains(l))) Print("screen: " + line.Replace("\n", " "));
        shown.Clear();
        shown.UnionWith(lines);
    }

    /// <summary>The stand-in TTS writes the words to a microphone file, which then plays into the voice chat.</summary>
    void Say(string words)
    {
        string file = Path.Combine(root, $"mic-{++micFiles}.f32");
        float[] samples = SherpaOnnx.ToneCode.Encode(words, 1f, MicRate);
        File.WriteAllBytes(file, System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples.AsSpan()).ToArray());
        Print($"says \"{words}\" ({file})");
        byte[] bytes = File.ReadAllBytes(file);
        for (int i = 0; i + 4 <= bytes.Length; i += 4) mic.Enqueue(BitConverter.ToSingle(bytes, i));
    }

    void Grab(string what)
    {
        PhysGrabObject target = what == "wand"
            ? wand.GetComponent<PhysGrabObject>()
            : ValuableDirector.instance.valuableList.First(v => v.name.Contains(what)).GetComponent<PhysGrabObject>();
        Print("grabs " + target.name);
        me.GetComponent<PhysGrabber>().Grab(target);
    }

    static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}
