/*
 * Holds one read document as its units plus a truncation flag and hash. It also gives a lower-case
 * unit-kind label and a flattened plain-text view.
 */
namespace Privenex.Adapters.Documents;

public sealed record ExtractedDocument(
    string FileName, string FileType, UnitKind Kind, int UnitCount,
    IReadOnlyList<DocUnit> Units, bool Truncated, string Sha256)
{
    /// <summary>Lower-case wire label for the unit kind ("page" | "sheet" | "slide" | "section").</summary>
    public string UnitKindWire => Kind switch
    {
        UnitKind.Page => "page",
        UnitKind.Sheet => "sheet",
        UnitKind.Slide => "slide",
        _ => "section",
    };

    /// <summary>
    /// Within each unit, lines come before table rows, and each row is joined with " | ". Every
    /// entry ends in a newline, so row ["a","b"] gives "a | b\n".
    /// </summary>
    public string AllText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var u in Units)
        {
            foreach (var l in u.Lines) sb.Append(l).Append('\n');
            foreach (var t in u.Tables)
                foreach (var r in t.Rows) sb.Append(string.Join(" | ", r)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Prints Units.Count against UnitCount, such as "3/10".
    /// </summary>
    public override string ToString() =>
        $"ExtractedDocument {{ Type = {FileType}, Units = {Units.Count}/{UnitCount}, Truncated = {Truncated} }}";
}
