/*
 * Calls Program.Main directly and checks its exit code for help, for bad arguments and for a
 * second instance. It also builds an engine on a copied models folder with one file corrupted, to
 * see that role reported as failing and left unusable.
 */
namespace Privenex.Speech.Tests;

/// <summary>Program.Main's exits before it serves; one class, so they never hold the instance lock at once.</summary>
public class StartTests
{
    [Theory]
    [InlineData(0, "--help")]
    [InlineData(2, "--bogus")]
    [InlineData(2, "--threads")]
    [InlineData(2, "--tts-engine", "loud")]
    [InlineData(2, "--tts-engine", "kokoro-espeak-dev")]
    [InlineData(2, "--manifest", "/nonexistent/models.manifest.json")]
    public async Task Main_exits_with_its_code(int code, params string[] args)
    {
        // Help exits with 0. Every rejected argument set exits with 2: an unknown flag, --threads
        // without a value, two refused engine names and a manifest that does not exist.
        Assert.Equal(code, await Program.Main(args));
    }

    [Fact]
    public async Task A_second_instance_exits_with_3()
    {
        // Holding the default instance lock here makes Main exit with 3 even with a valid
        // manifest. The using releases the lock afterwards.
        using var first = SingleInstance.TryAcquire(SingleInstance.DefaultName);
        Assert.True(first.Acquired);

        Assert.Equal(3, await Program.Main(["--manifest", SpeechHarness.ManifestPath]));
    }

    [Fact]
    public void A_model_that_fails_verification_is_logged_and_leaves_its_role_not_ready()
    {
        var dir = Directory.CreateTempSubdirectory("speech-models").FullName;
        foreach (var file in Directory.EnumerateFiles(SpeechHarness.ModelsDir, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(dir, Path.GetRelativePath(SpeechHarness.ModelsDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var tokens = Path.Combine(dir, "parakeet-tdt-standin", "tokens.txt");
        var bytes = File.ReadAllBytes(tokens);
        // Flipping one bit keeps the file's size, so verification fails on the hash and not on the
        // size.
        bytes[0] ^= 1;
        File.WriteAllBytes(tokens, bytes);
        var log = new Dictionary<string, string>();

        using var engine = SpeechHarness.NewEngine(dir, (role, status, _) => log[role] = status);

        Assert.Equal("sha256 mismatch: tokens.txt", log["stt"]);
        Assert.Equal("ok", log["tts"]);
        Assert.False(engine.SttReady);
        Assert.True(engine.TtsReady);
        // The stt role stays unavailable, so Transcribe throws instead of running, while tts
        // loaded normally.
        Assert.Throws<ModelMissingException>(() => engine.Transcribe(new float[16000]));
        Directory.Delete(dir, recursive: true);
    }
}
