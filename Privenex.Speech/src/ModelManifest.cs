using System.Text.Json;

namespace Privenex.Speech;

/// <summary>
/// The list of downloadable speech models, one archive per entry.
/// </summary>
public sealed record ModelManifest(int SchemaVersion, IReadOnlyList<ModelEntry> Models)
{
    public const string FileName = "models.manifest.json";

    /// <summary>Dev-only overlay, loaded on top of the main manifest when this build ships GPL (<see cref="Tts.TtsEngineSelector.DevGplCompiled"/>).</summary>
    public const string DevFileName = "models.dev.manifest.json";

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// A manifest whose JSON is the literal null throws here rather than returning null.
    /// </summary>
    public static ModelManifest Load(string path)
        => JsonSerializer.Deserialize<ModelManifest>(File.ReadAllText(path), Options)
           ?? throw new InvalidDataException("Empty model manifest.");

    /// <summary>
    /// The main manifest, plus — when this build ships GPL and the dev-only overlay file sits beside it —
    /// the overlay's models appended after the main ones.
    /// </summary>
    public static ModelManifest LoadForThisBuild(string path)
    {
        var main = Load(path);
        // The overlay is looked up in the main manifest's own directory. The full path lets a bare
        // file name still yield a directory.
        var devPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", DevFileName);
        if (!Tts.TtsEngineSelector.DevGplCompiled || !File.Exists(devPath)) return main;
        // Overlay models go after the main ones, so when both define a role, Find returns the main
        // manifest's entry.
        return main with { Models = [.. main.Models, .. Load(devPath).Models] };
    }

    /// <summary>First entry with this role, or null.</summary>
    public ModelEntry? Find(string role)
        => Models.FirstOrDefault(m => string.Equals(m.Role, role, StringComparison.Ordinal));

    public static string DefaultModelsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVENEX", "models");

    /// <summary>
    /// Web defaults match camelCase property names case-insensitively. A property repeated in one
    /// JSON object fails the load instead of the last value silently winning.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false
    };
}

/// <summary>One archive to fetch and extract.</summary>
/// <param name="Attribution">Credits the original model author(s) are owed under their licence.</param>
public sealed record ModelEntry(
    string Name,
    string Role,
    string Url,
    string Licence,
    IReadOnlyList<ModelFile> Files,
    string? Attribution = null);

/// <summary>
/// One file inside an extracted archive that the model needs, with its expected size and hash.
/// </summary>
public sealed record ModelFile(string Path, long SizeBytes, string Sha256);

public sealed record ModelVerification(string Name, bool Ok, string? Problem, long Bytes);
