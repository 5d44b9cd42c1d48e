using System.Text;

namespace Privenex.Adapters.Windows;

/// <summary>The file names the adapters open or save, and where they may be.</summary>
public static class FileTargets
{
    /// <summary>Documents, spreadsheets, slides, PDFs, pictures and text files; lower case, with the dot.</summary>
    public static readonly IReadOnlySet<string> OpenableExtensions = new HashSet<string>(StringComparer.Ordinal)
    {
        ".doc", ".docx", ".odt", ".rtf", ".txt", ".md", ".csv", ".xls", ".xlsx", ".ods", ".ppt", ".pptx",
        ".odp", ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic",
    };

    private static readonly HashSet<string> DeviceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>A plain file name (no folder, no device, nothing Windows refuses) of a kind that can be opened.</summary>
    public static bool IsSafeOpenName(string name) =>
        IsPlainName(name) && OpenableExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>The same rules for a name to save under.</summary>
    public static bool IsSafeSaveName(string name) => IsSafeOpenName(name);

    private static bool IsPlainName(string name) =>
        name.Length is > 0 and <= 255 &&
        !name.Any(c => char.IsControl(c) || c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*') &&
        name.Trim() == name && !name.EndsWith('.') && name.Trim('.').Length > 0 &&
        !DeviceNames.Contains(name.Split('.')[0]);

    /// <summary>Whether the path lies below the root (not the root itself), by full path.</summary>
    public static bool IsInside(string path, string root)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.Length > dir.Length && full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The n-th name to try: the name itself first, then "name (2).ext" and on.</summary>
    public static string Numbered(string name, int n) =>
        n <= 1 ? name : $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";

    /// <summary>
    /// Writes the bytes to a new file in the directory, numbering the name when it is taken, and
    /// never overwriting. Throws IOException when no file could be created.
    /// </summary>
    public static (string Path, string DisplayName) CreateNew(string directory, string name, byte[] bytes)
    {
        for (var n = 1; n <= 99; n++)
        {
            var candidate = Numbered(name, n);
            var path = Path.Combine(directory, candidate);
            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(bytes);
                return (path, candidate);
            }
            catch (IOException) when (File.Exists(path)) { }
        }
        throw new IOException("No free file name.");
    }
}

/// <summary>Command lines for packaged and desktop apps.</summary>
public static class PackagedAppPaths
{
    /// <summary>One argument quoted as the Windows command-line parser reads it back.</summary>
    public static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes before a quote are doubled, and the quote escaped.
            sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Backslashes before the closing quote are doubled.
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
}
