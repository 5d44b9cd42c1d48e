using System.IO.Pipes;
using System.Text.Json;

namespace Privenex.Speech;

/// <summary>The pipe and the session file are for the current user only.</summary>
public static class SpeechSecurity
{
    public static NamedPipeServerStream CreatePipeInstance(string pipeName, int maxInstances, bool firstInstance) =>
        new(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | (firstInstance ? PipeOptions.FirstPipeInstance : 0));

    /// <summary>Writes the session file (owner read/write only off Windows) and returns its path.</summary>
    public static string WriteSessionFile(string directory, SpeechSessionInfo session)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        string path = Path.Combine(directory, SpeechSessionInfo.FileName);
        string temp = path + ".tmp";
        File.Delete(temp);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(temp, options))
        {
            JsonSerializer.Serialize(stream, session, SpeechProtocol.Json);
        }
        File.Move(temp, path, overwrite: true);
        return path;
    }

    public static SpeechSessionInfo? ReadSessionFile(string directory) =>
        JsonSerializer.Deserialize<SpeechSessionInfo>(File.ReadAllText(Path.Combine(directory, SpeechSessionInfo.FileName)),
            SpeechProtocol.Json);

    public static void DeleteSessionFileIfOwned(string? path, SpeechSessionInfo session)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            if (JsonSerializer.Deserialize<SpeechSessionInfo>(File.ReadAllText(path), SpeechProtocol.Json) == session)
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Gone already, or replaced by something that is not ours: leave it.
        }
    }
}
