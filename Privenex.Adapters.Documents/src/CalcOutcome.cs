/*
 * Immutable records describe a calculation's title, formula, input and result values and notes,
 * and Summary renders the results as a single line.
 */
using System.Collections.Generic;
using System.Linq;
using Privenex.Contracts;

namespace Privenex.Adapters.Documents;

public sealed record CalcInput(string Name, double Value, string Unit);

public sealed record CalcOutcome(
    string Title,
    string Formula,
    IReadOnlyList<CalcValue> Inputs,
    IReadOnlyList<CalcValue> Results,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Results are joined with "; " and an empty Unit drops the trailing space, e.g. "Result: Area
    /// = 4 m2; Count = 3".
    /// </summary>
    public string Summary() =>
        "Result: " + string.Join("; ", Results.Select(r => $"{r.Name} = {r.Value}{(r.Unit.Length > 0 ? " " + r.Unit : string.Empty)}"));
}
