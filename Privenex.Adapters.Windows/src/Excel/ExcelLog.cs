/*
 * Declares source-generated log methods for the Excel adapter: each attribute makes the logging
 * generator implement its partial method, which writes one Information-level event with a fixed id
 * from 400 to 407 and fills the template's placeholders from the parameters.
 */
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>The Excel adapter's log lines, written as message descriptions. Templates name
/// counts and flags only. Cell text and formulas are never logged, and a failure is logged as
/// its reason.</summary>
internal static partial class ExcelLog
{
    /// <summary>
    /// Every placeholder must match a parameter name, ignoring case, or the logging generator
    /// reports the mismatch when the project builds.
    /// </summary>
    [LoggerMessage(EventId = 400, Level = LogLevel.Information,
        Message = "excel.done {Capability} {Verified}")]
    public static partial void Done(ILogger log, string capability, bool verified);

    [LoggerMessage(EventId = 401, Level = LogLevel.Information,
        Message = "excel.failed {Capability} {Reason}")]
    public static partial void Failed(ILogger log, string capability, string reason);

    [LoggerMessage(EventId = 402, Level = LogLevel.Information,
        Message = "excel.match {Found} {Ambiguous} {OpenWorkbooks}")]
    public static partial void Matched(ILogger log, bool found, bool ambiguous, int openWorkbooks);

    /// <summary>
    /// A write with mismatches or formulas not understood is still logged at Information level, as
    /// counts, not as a warning.
    /// </summary>
    [LoggerMessage(EventId = 403, Level = LogLevel.Information,
        Message = "excel.write {Cells} {Formulas} {Mismatches} {NotUnderstood}")]
    public static partial void Wrote(ILogger log, int cells, int formulas, int mismatches, int notUnderstood);

    [LoggerMessage(EventId = 404, Level = LogLevel.Information,
        Message = "excel.read {Cells} {Formulas} {Truncated} {Shared}")]
    public static partial void Read(ILogger log, int cells, int formulas, bool truncated, bool shared);

    [LoggerMessage(EventId = 405, Level = LogLevel.Information,
        Message = "excel.format {Cells} {FormatOk} {ValuesUnchanged}")]
    public static partial void Formatted(ILogger log, int cells, bool formatOk, bool valuesUnchanged);

    [LoggerMessage(EventId = 406, Level = LogLevel.Information,
        Message = "excel.new {Added} {Active}")]
    public static partial void Created(ILogger log, bool added, bool active);

    /// <summary>
    /// Saved takes three flags only; no path is a parameter, so none can appear in the line.
    /// </summary>
    [LoggerMessage(EventId = 407, Level = LogLevel.Information,
        Message = "excel.saveas {Exists} {Valid} {Refers}")]
    public static partial void Saved(ILogger log, bool exists, bool valid, bool refers);
}
