// Stands in for the game's player side (global namespace, as in the game): avatars, their chat,
// voice chat and text-to-speech, grabbing, and the SemiFunc helpers the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>Every chat message as a client shows it: who said it and the text.</summary>
    public static event Action<PlayerAvatar, string> ChatShown;

    public PhotonView photonView;
    public string playerName = "";
    internal PlayerVoiceChat voiceChat;

    public void ChatMessageSend(string message) => photonView.RPC(nameof(ChatMessageSendRPC), RpcTarget.All, message);

    /// <summary>Each client shows the message and speaks it with the sender's voice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string message)
    {
        ChatShown?.Invoke(this, message);
        if (voiceChat != null && voiceChat.ttsVoice != null) voiceChat.ttsVoice.StartSpeakingWithHighlight(message, false, message);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    /// <summary>The player takes hold of an object; every client is told who grabbed it.</summary>
    public void Grab(PhysGrabObject target) =>
        target.photonView.RPC(nameof(PhysGrabObject.GrabPlayerAddRPC), RpcTarget.All, playerAvatar.photonView.ViewID);
}

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        PhysGrabber grabber = PhotonView.Find(photonViewID)?.GetComponent<PhysGrabber>();
        if (grabber != null && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    LocalVoice localVoice;
    PhotonView photonView;
    internal TTSVoice ttsVoice;
    internal AudioSource ttsAudioSource;

    /// <summary>Sets the voice chat up for a player; Photon calls PhotonVoiceCreated once the voice exists.</summary>
    public void Setup(PlayerAvatar avatar, TTSVoice tts, AudioSource ttsSource)
    {
        avatar.voiceChat = this;
        photonView = avatar.photonView;
        ttsVoice = tts;
        ttsAudioSource = ttsSource;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhotonVoiceCreated(LocalVoice voice)
    {
        localVoice = voice;
    }
}

/// <summary>The game's text-to-speech: a message is spoken into the voice's audio source, a few frames per character.</summary>
public class TTSVoice : MonoBehaviour
{
    public enum VoicingSource { Normal, Whisper }

    /// <summary>Every scheduled speech: the text and the milliseconds per speech frame it was given.</summary>
    public static event Action<string, int> Spoken;

    public AudioSource source;
    VoicingSource voicingSource;
    Speaker activeVoice = new();
    int voice;

    public sealed class Speaker
    {
        int msPerSpeechFrame = 60;
        internal TTSVoice owner;

        void schedule(string text, bool highlight, string original)
        {
            Spoken?.Invoke(text, msPerSpeechFrame);
            AudioSource s = owner.source;
            if (s == null) return;
            // Two speech frames per character.
            int samples = Math.Max(1, text.Length * 2 * msPerSpeechFrame * 16);
            s.clip = AudioClip.Create("tts", samples, 1, 16000, false);
            s.Play();
        }
    }

    void Awake() => activeVoice.owner = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSpeakingWithHighlight(string text, bool crouching, string original)
    {
        StopAndClearVoice();
        voicingSource = crouching ? VoicingSource.Whisper : VoicingSource.Normal;
        setVoice(crouching ? 1 : 0);
        typeof(Speaker).GetMethod("schedule", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(activeVoice, new object[] { TranslateSpecialLetters(text), false, original });
    }

    void StopAndClearVoice() => source?.Stop();
    void setVoice(int index) => voice = index;
    string TranslateSpecialLetters(string text) => text.Replace("&", " and ");
}

/// <summary>Sets the voice's volume each frame, as the game's muffling does.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public AudioSource AudioSource;
    public float Volume = 1f;

    void Update() => LowPassValuesApply();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowPassValuesApply()
    {
        if (AudioSource != null) AudioSource.volume = Volume;
    }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => RunManager.instance?.levelCurrent != null && RunManager.instance.levelCurrent.isRunLevel;

    public static PlayerAvatar PlayerAvatarLocal() =>
        UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).FirstOrDefault(p => p.photonView != null && p.photonView.IsMine);

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
}
