/*
 * Checks that a model's files on disk match its manifest entry, walking the declared files in
 * order and stopping at the first one that resolves outside the model folder, is absent, has the
 * wrong length or has a different SHA-256. The result carries the entry name, a pass flag, a
 * reason naming the failing file, and the bytes hashed before stopping. PathOf joins the same path
 * pieces without any checks.
 */
using System.Security.Cryptography;

namespace Privenex.Speech;

/// <summary>Verifies an on-disk model directory against its manifest entry — every declared
/// file present, the right size, and SHA-256 equal (case-insensitive hex, either case on the
/// manifest side).</summary>
public static class ModelVerifier
{
    public static ModelVerification Verify(string modelsDir, ModelEntry entry)
    {
        string root = Path.GetFullPath(Path.Combine(modelsDir, entry.Name));
        long bytesHashed = 0;
        foreach (ModelFile file in entry.Files)
        {
            string path = Path.GetFullPath(Path.Combine(root, file.Path));
            // The trailing separator keeps a sibling folder such as "abc2" from passing as inside
            // "abc", and a path that resolves to the root itself also fails; case is ignored.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return new ModelVerification(entry.Name, false, $"path escapes model dir: {file.Path}", bytesHashed);
            }

            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return new ModelVerification(entry.Name, false, $"missing: {file.Path}", bytesHashed);
            }
            // Checking the length first rejects a wrong-sized file without reading it.
            if (info.Length != file.SizeBytes)
            {
                return new ModelVerification(entry.Name, false, $"size mismatch: {file.Path}", bytesHashed);
            }

            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan);
            string sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            if (!string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new ModelVerification(entry.Name, false, $"sha256 mismatch: {file.Path}", bytesHashed);
            }

            // Only files that fully passed are counted: with two 100-byte files where the second
            // fails its hash, the result reports 100.
            bytesHashed += info.Length;
        }

        return new ModelVerification(entry.Name, true, null, bytesHashed);
    }

    public static string PathOf(string modelsDir, ModelEntry entry, string relative) =>
        Path.Combine(modelsDir, entry.Name, relative);
}
