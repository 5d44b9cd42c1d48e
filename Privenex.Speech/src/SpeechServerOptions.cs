using Privenex.Broker.Sdk;

namespace Privenex.Speech;

/// <summary>
/// Configures the speech server.
/// </summary>
public sealed record SpeechServerOptions(string SessionDirectory, int MaxInstances = 4)
{
    /// <summary>Directory where the rendezvous file is written.</summary>
    public string SessionDirectory { get; init; } = SessionDirectory;

    /// <summary>Maximum concurrent pipe instances (connections).</summary>
    public int MaxInstances { get; init; } = MaxInstances;

    /// <summary>Maximum time for the handshake at initialise.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = SpeechProtocol.HandshakeTimeout;

    /// <summary>Dictation-engine options.</summary>
    public DictationOptions Dictation { get; init; } = new();

    /// <summary>Hands-free engine options.</summary>
    public HandsFreeOptions HandsFree { get; init; } = new();
}
