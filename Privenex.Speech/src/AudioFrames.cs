/*
 * Declares immutable positional records, each deriving from SpeechFrame and carrying a RequestId
 * that ties it to one request: stream end and completion, plus keyword-spotting start, started,
 * arm, hit, speech, command and stop messages.
 */
using System.Collections.Generic;

namespace Privenex.Speech;

public sealed record StreamEndFrame(string RequestId, bool Discard = false) : SpeechFrame;

public sealed record StreamDoneFrame(string RequestId, string Reason, int Segments, long DurationMs) : SpeechFrame;

public sealed record KwsStartFrame(string RequestId, int SampleRate, string Mode = "wake") : SpeechFrame;

public sealed record KwsStartedFrame(
    string RequestId,
    string Mode,
    IReadOnlyList<string> Keywords) : SpeechFrame;

public sealed record KwsArmFrame(string RequestId, int TimeoutMs) : SpeechFrame;

public sealed record KwsHitFrame(string RequestId, string Keyword, long AtMs) : SpeechFrame;

public sealed record KwsSpeechFrame(string RequestId, long AtMs) : SpeechFrame;

public sealed record KwsCommandFrame(
    string RequestId,
    string Text,
    long SpeechMs,
    string Reason,
    string Cause,
    long AtMs) : SpeechFrame
{
    /// <summary>
    /// Replaces the default record ToString so that Text appears only as its character count, and
    /// printing or logging the frame never shows the command text itself.
    /// </summary>
    public override string ToString() =>
        $"KwsCommandFrame {{ RequestId = {RequestId}, TextChars = {Text.Length}, SpeechMs = {SpeechMs}, Reason = {Reason}, Cause = {Cause}, AtMs = {AtMs} }}";
}

public sealed record KwsStopFrame(string RequestId) : SpeechFrame;
