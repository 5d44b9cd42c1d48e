using System.Security.Cryptography;
using System.Text;

namespace Privenex.Broker.Sdk;

/// <summary>Hashes for evidence: SHA-256 as lowercase hex.</summary>
public static class Evidence
{
    public static string Sha256Hex(string text) => Sha256HexOf(Encoding.UTF8.GetBytes(text));

    public static string Sha256HexOf(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>CRLF and lone CR become LF, so text hashes the same whichever way it was typed.</summary>
    public static string NormalizeNewlines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
}
