using Privenex.Broker.Sdk;

namespace Privenex.Speech;

/// <summary>The speech pipe's framing and handshake, on the shared <see cref="PipeKit"/>.</summary>
public static class SpeechWire
{
    public static Task<HandshakeOutcome> ServerHandshakeAsync(Stream stream, byte[] key, string version,
        TimeSpan timeout, CancellationToken cancellationToken) =>
        PipeKit.ServerHandshakeAsync(stream, key, SpeechProtocol.Protocol, version, timeout, cancellationToken);

    public static async Task<HandshakeOutcome> ClientHandshakeAsync(Stream stream, byte[] key,
        CancellationToken cancellationToken) =>
        (await PipeKit.ClientHandshakeAsync(stream, key, SpeechProtocol.Protocol, SpeechProtocol.HandshakeTimeout,
            cancellationToken).ConfigureAwait(false)).Outcome;

    /// <summary>Null on a clean end of stream; <see cref="FramingException"/> for a bad frame.</summary>
    public static Task<SpeechFrame?> ReadAsync(Stream stream, CancellationToken cancellationToken) =>
        PipeKit.ReadFrameAsync<SpeechFrame>(stream, SpeechProtocol.Json, SpeechProtocol.MaxFrameBytes, cancellationToken);

    public static Task WriteAsync(Stream stream, SpeechFrame frame, CancellationToken cancellationToken) =>
        PipeKit.WriteFrameAsync(stream, frame, SpeechProtocol.Json, SpeechProtocol.MaxFrameBytes, cancellationToken);
}
