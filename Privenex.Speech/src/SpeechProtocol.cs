using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privenex.Speech;

/// <summary>
/// The speech service's wire contract. Constants are a fixed local contract with no runtime
/// negotiation step.
/// </summary>
public static class SpeechProtocol
{
    /// <summary>
    /// Both strings carry the version; changing the wire format means changing them together on
    /// both sides.
    /// </summary>
    public const string Protocol = "privenex-speech/1";
    public const string PipeNamePrefix = "privenex-speech-v1";

    /// <summary>8 MiB — the shared ceiling for any frame.</summary>
    public const int MaxFrameBytes = 8 * 1024 * 1024;

    /// <summary>Both the STT input rate and the default TTS output rate.</summary>
    public const int SampleRate = 16_000;

    /// <summary>30 s clip cap for one-shot calls.</summary>
    public const int MaxAudioSeconds = 30;
    /// <summary>
    /// 16000 × 30 = 480000 samples.
    /// </summary>
    public const int MaxAudioSamples = SampleRate * MaxAudioSeconds;

    /// <summary>1000-char text cap.</summary>
    public const int MaxTextChars = 1000;

    /// <summary>20 min dictation (STT) stream cap.</summary>
    public const int MaxStreamSeconds = 1200;
    /// <summary>
    /// 16000 × 2 = 32000 samples, two seconds per streamed chunk.
    /// </summary>
    public const int MaxChunkSamples = SampleRate * 2;

    /// <summary>Speech-rate clamp range.</summary>
    public const float MinSpeed = 0.8f;
    /// <summary>
    /// Requested speeds outside 0.8–1.3 are refused (BAD_REQUEST), not clamped.
    /// </summary>
    public const float MaxSpeed = 1.3f;

    /// <summary>5 s handshake window.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Strict reader (<see cref="JsonUnmappedMemberHandling.Disallow"/>),
    /// <see cref="JsonSerializerOptions.AllowOutOfOrderMetadataProperties"/> so either side may write
    /// fields in a different order, duplicate properties rejected.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        AllowOutOfOrderMetadataProperties = true,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
}
