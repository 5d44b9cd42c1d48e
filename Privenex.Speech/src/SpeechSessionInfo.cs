namespace Privenex.Speech;

/// <summary>What a client needs to reach this run of the service: the pipe and the base64url wire key.</summary>
public sealed record SpeechSessionInfo(string PipeName, string Key, int ProcessId, DateTimeOffset StartedAt)
{
    public const string FileName = "session.json";

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVENEX", "speech");
}
