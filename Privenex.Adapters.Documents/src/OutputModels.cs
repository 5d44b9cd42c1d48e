/*
 * Defines two immutable output records: a table whose Hash delegates to Hashing.Table, leaving
 * Title and Notes outside it, and a note rendered either as one LF string or as a flat list of
 * block strings.
 */
using System.Text;

namespace Privenex.Adapters.Documents;

/// <summary>A table model.</summary>
public sealed record OutputTable(string Title, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, IReadOnlyList<string> Notes)
{
    /// <summary>The table hash over columns and rows.</summary>
    public string Hash() => Hashing.Table(Columns, Rows);
}

/// <summary>A note model.</summary>
public sealed record OutputNote(string Title, IReadOnlyList<(string SectionTitle, IReadOnlyList<string> Bullets)> Sections)
{
    /// <summary>LF text: the title, then each section title followed by its bullets.</summary>
    public string PlainText()
    {
        StringBuilder builder = new();
        _ = builder.Append(Title).Append("\n\n");

        foreach ((string sectionTitle, IReadOnlyList<string> bullets) in Sections)
        {
            // Null or empty section titles are skipped, so an untitled section contributes only
            // its bullets.
            if (!string.IsNullOrEmpty(sectionTitle))
            {
                _ = builder.Append(sectionTitle).Append('\n');
            }

            foreach (string bullet in bullets)
            {
                _ = builder.Append(bullet).Append('\n');
            }

            // A blank line closes each section, and the trailing run is trimmed below.
            _ = builder.Append('\n');
        }

        // Trimming every trailing LF and appending one leaves exactly one final newline; title "T"
        // with no sections gives "T\n\n", then "T\n".
        return builder.ToString().TrimEnd('\n') + "\n";
    }

    /// <summary>Flattened block texts.</summary>
    public IReadOnlyList<string> Blocks()
    {
        List<string> blocks = new() { Title };
        foreach ((string sectionTitle, IReadOnlyList<string> bullets) in Sections)
        {
            // This is the same skip rule as PlainText, so blocks follow its order without the
            // blank separators.
            if (!string.IsNullOrEmpty(sectionTitle))
            {
                blocks.Add(sectionTitle);
            }

            blocks.AddRange(bullets);
        }

        return blocks;
    }
}
