/*
 * Implements IExcelFiles on the real disk: it checks paths, claims a path by creating an empty
 * file, deletes only claims that are still empty, detects xlsx packages, and hashes file contents
 * with SHA-256.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>The outermost port: wraps file-system primitives for real.</summary>
public sealed class DiskExcelFiles : IExcelFiles
{
    public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public bool TryReserve(string path)
    {
        try
        {
            // CreateNew fails if anything already exists at the path, so creating the file is an
            // atomic claim; the handle closes at once, leaving a zero-length file.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return true;
        }
        catch (IOException) when (Exists(path))
        {
            // Reached only when the path exists after the failure, meaning it is already taken;
            // other IO errors propagate.
            return false;
        }
    }

    public void ReleaseReservation(string path)
    {
        try
        {
            // The zero-length check removes only a claim nothing has written to, so a finished
            // file stays.
            if (File.Exists(path) && new FileInfo(path).Length == 0)
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a stranded empty file is not worth failing the request.
        }
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public bool IsXlsx(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            // A zip counts as a workbook only if it has the content-types part and at least one
            // xl/ entry.
            return zip.GetEntry("[Content_Types].xml") is not null
                && zip.Entries.Any(e => e.FullName.StartsWith("xl/", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string HashOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
