namespace Privenex.Adapters.Windows;

/// <summary>
/// Sees the directory structure file tools normally cannot: a locked-down
/// containment boundary refuses subdirectory access, so the walk has to run with
/// the service's own rights instead of through the filesystem tool.
/// </summary>
public interface IDirectoryProbe
{
    /// <summary>Subdirectory names of <paramref name="directory"/> — not files, not recursive.</summary>
    IReadOnlyList<string> ListSubdirectoryNames(string directory);

    /// <summary>Whether <paramref name="path"/> is a directory the probe can see.</summary>
    bool DirectoryExists(string path);

    /// <summary>Whether <paramref name="path"/> is a filesystem link (junction, symlink) — followed or not.</summary>
    bool IsLink(string path) => LinkTarget(path) is not null;

    /// <summary>
    /// The link target <paramref name="path"/> points at — the link's own target
    /// when it is one — or <c>null</c> when it is not a link. A link can point
    /// outside the containment boundary, so a walk has to know.
    /// </summary>
    string? LinkTarget(string path);

    /// <summary>
    /// Direct entries of <paramref name="directory"/> — files and subdirectories
    /// both, ordinary ones only. The same sight a listing has, for the one listing
    /// whose containment boundary denies file tools: the Commercial share and the
    /// library behind it. Not recursive; links are reported as themselves, never followed.
    /// </summary>
    IReadOnlyList<DirectoryEntry> ListEntries(string directory);
}

/// <summary>A direct entry of a directory, seen through the probe.</summary>
/// <param name="Name">The entry's own name — not a path to it.</param>
/// <param name="IsDirectory">True for a directory; false for a file.</param>
/// <param name="SizeBytes">File size in bytes; <c>null</c> for a directory or one whose size could not be read.</param>
/// <param name="ModifiedAt">Last modification; <c>null</c> when the filesystem cannot say.</param>
public sealed record DirectoryEntry(string Name, bool IsDirectory, long? SizeBytes, DateTimeOffset? ModifiedAt);

/// <summary>
/// The direct <c>System.IO</c> implementation — the service's own process reads
/// the share the same way <see cref="ShellStartMenuApps"/> reads the Start
/// folder. Hidden and system entries are left out of every view, and
/// inaccessible ones are skipped.
/// </summary>
public sealed class FileSystemProbe : IDirectoryProbe
{
    public IReadOnlyList<string> ListSubdirectoryNames(string directory)
    {
        try
        {
            // Hidden and system subdirectories are skipped, and unreadable ones are left out
            // instead of failing the whole listing.
            return new DirectoryInfo(directory)
                .EnumerateDirectories("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                })
                .Select(d => d.Name)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable directory reads as having no subdirectories, so callers
            // cannot tell it apart from an empty one.
            return Array.Empty<string>();
        }
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// This overrides the interface default: a failure here reports true, while LinkTarget reports
    /// null on failure, so the two can disagree for the same path.
    /// </summary>
    public bool IsLink(string path)
    {
        try
        {
            // FileInfo also reads a link's target for a directory path, and the target is never
            // resolved or followed.
            return new FileInfo(path).LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true; // unsure → treated as a link: never descended, refuse on the safe side
        }
    }

    public IReadOnlyList<DirectoryEntry> ListEntries(string directory)
    {
        try
        {
            // Links come back as entries in their own right; the enumeration does not recurse into
            // them.
            return new DirectoryInfo(directory)
                .EnumerateFileSystemInfos("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                })
                .Select(i => i is FileInfo f
                    ? new DirectoryEntry(f.Name, false, SafeLength(f), new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero))
                    : new DirectoryEntry(i.Name, true, null, new DateTimeOffset(i.LastWriteTimeUtc, TimeSpan.Zero)))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable directory lists as empty, like ListSubdirectoryNames.
            return Array.Empty<DirectoryEntry>();
        }
    }

    /// <summary>
    /// A file that vanishes or locks between enumeration and the size read gets a null size instead
    /// of failing the listing.
    /// </summary>
    private static long? SafeLength(FileInfo f)
    {
        try { return f.Length; }
        catch (IOException) { return null; }
    }

    public string? LinkTarget(string path)
    {
        try
        {
            // Returns the link's stored target text as it stands, possibly relative; null means
            // the path is not a link.
            return new DirectoryInfo(path).LinkTarget;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable path reads as not a link here, unlike IsLink, which treats the same
            // failure as a link.
            return null;
        }
    }
}
