namespace Privenex.Speech;

/// <summary>Tunables for the always-listen dictation loop. Durations are
/// counted in audio windows, except <see cref="MaxArmMs"/>, which is in
/// milliseconds. <see cref="Verify"/> selects whether captured segments are
/// re-transcribed and checked before being used (true) or passed on as
/// decoded while streaming (false).</summary>
public sealed record HandsFreeOptions
{
    public int WakeTimeoutWindows { get; init; } = 188;
    public int EndSilenceWindows { get; init; } = 22;
    public int MinSpeechWindows { get; init; } = 8;
    public int MaxCommandWindows { get; init; } = 469;
    public int PrerollWindows { get; init; } = 20;
    public int LookbackWindows { get; init; } = 125;
    public int RunGapWindows { get; init; } = 12;
    /// <summary>
    /// Unlike the window counts above, this is wall-clock time: 60000 ms is one minute, independent
    /// of the window size.
    /// </summary>
    public int MaxArmMs { get; init; } = 60000;
    public bool Verify { get; init; } = true;
}
