namespace Privenex.Speech;

/// <summary>The text recognised from a speech segment, with the speech duration in milliseconds.</summary>
public sealed record TranscriptionResult(string Text, long SpeechMs);
