/*
 * Computes lowercase hex SHA-256 digests of tables, block lists and text, each serialized to UTF-8
 * first, with 0x1F between cells and 0x1E ending rows or joining blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Privenex.Adapters.Documents;

/// <summary>Canonical content hashing shared by the docx and pdf structured-document producers.</summary>
public static class Hashing
{
    public static string Table(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendJoin('\x1F', columns).Append('\x1E');
        foreach (IReadOnlyList<string> row in rows)
        {
            List<string> cells = row.ToList();
            while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
            sb.AppendJoin('\x1F', cells).Append('\x1E');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    public static string Blocks(IEnumerable<string> blocks) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\x1E', blocks))));

    public static string Text(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n", StringComparison.Ordinal))));
}
