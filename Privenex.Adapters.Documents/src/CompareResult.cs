namespace Privenex.Adapters.Documents;

/// <summary>Outcome of a compare-mode operation.</summary>
public sealed record CompareResult(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int Added,
    int Removed,
    int Changed,
    bool Truncated);
