namespace Privenex.Adapters.Documents;

/// <summary>A table lifted intact from a document or sheet.</summary>
public sealed record DocTable(IReadOnlyList<IReadOnlyList<string>> Rows, int FirstRow = 1);
