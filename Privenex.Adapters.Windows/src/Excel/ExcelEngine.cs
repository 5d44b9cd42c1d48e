/*
 * Carries out the five excel.* steps against a running Excel instance reached through IExcelHost,
 * and turns each one into verification checks and evidence. Execute refuses when Excel is not
 * installed, then dispatches on the capability name. It maps Excel's busy and call failures onto
 * AdapterException codes. Each handler parses and validates its arguments before touching Excel.
 * It then calls Resolve to pick the workbook and, where needed, the sheet, and holds them in a
 * disposable Target for the rest of the step. Writing, formatting and saving read their result
 * back and throw VerificationFailed with NeedsRepair when it differs. new_workbook binds a session
 * to the workbook it added, which later steps find by that sessionKey; save_as updates that
 * binding after a save.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// The excel.* capabilities (write_cells, read_range, format, new_workbook,
/// save_as). The target workbook is looked up by name in a live Excel instance
/// and, where the step needs one, a sheet in it; a session binds to the
/// workbook PRIVENEX started itself.
/// </summary>
public sealed class ExcelEngine
{
    /// <summary>
    /// Stored in the session handles NewWorkbook creates and compared in Resolve. A session counts
    /// as this engine's only when both its adapter id and this app id match.
    /// </summary>
    public const string AppId = "excel";
    /// <summary>
    /// The folder SaveAs creates under the chosen known folder when no sub-path is given.
    /// </summary>
    public const string OutputFolderName = "PRIVENEX outputs";
    /// <summary>
    /// The capability names Execute dispatches on. Any other name is refused as
    /// UnsupportedCapability.
    /// </summary>
    public static readonly IReadOnlyList<string> CapabilityIds =
        new[] { "excel.write_cells", "excel.read_range", "excel.format", "excel.new_workbook", "excel.save_as" };

    /// <summary>
    /// Only SaveAs uses the folder, probe and file services; the other steps go through the host
    /// alone.
    /// </summary>
    private readonly IExcelHost _host;
    private readonly IKnownFolders _folders;
    private readonly IDirectoryProbe _fs;
    private readonly IExcelFiles _files;
    /// <summary>
    /// Written into new session handles and required to match in Resolve, so a session created by
    /// another adapter instance is treated as missing.
    /// </summary>
    private readonly string _adapterId;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>
    /// Each optional service falls back to a Windows or disk implementation, and the logger to a
    /// no-op, so tests can pass their own.
    /// </summary>
    public ExcelEngine(IExcelHost host, string adapterId,
        IKnownFolders? folders = null, IDirectoryProbe? fs = null, IExcelFiles? files = null,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _host = host;
        _adapterId = adapterId;
        _folders = folders ?? Win32KnownFolders.Instance;
        _fs = fs ?? new FileSystemProbe();
        _files = files ?? new DiskExcelFiles();
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public AdapterOutcome Execute(AdapterInvocation inv)
    {
        // Checked before any argument is read, so a PC without Excel gets AdapterUnavailable even for a
        // malformed step.
        if (!_host.IsInstalled)
        {
            throw Refuse(ExcelTexts.NotInstalled,
                IpcErrorCode.AdapterUnavailable);
        }

        // The switch's default arm throws inside the try. An unknown capability is therefore
        // logged by the AdapterException catch and rethrown unchanged.
        AdapterOutcome outcome;
        try
        {
            outcome = inv.Capability switch
            {
                "excel.write_cells" => WriteCells(inv),
                "excel.read_range" => ReadRange(inv),
                "excel.format" => Format(inv),
                "excel.new_workbook" => NewWorkbook(inv),
                "excel.save_as" => SaveAs(inv),
                _ => throw new AdapterException(IpcErrorCode.UnsupportedCapability,
                    "This step is not supported in Excel.", retryable: false)
            };
            // Reached only when the handler returned normally; failures are logged by the catches
            // below instead.
            ExcelLog.Done(_log, inv.Capability, outcome.Status == VerificationStatus.Passed);
        }
        catch (ExcelBusyException)
        {
            // Busy is the only failure this method reports as retryable. It becomes Uncertain,
            // while a failed Excel call becomes ActionFailed.
            ExcelLog.Failed(_log, inv.Capability, "busy");
            throw new AdapterException(IpcErrorCode.Uncertain,
                ExcelTexts.Busy,
                retryable: true);
        }
        catch (ExcelCallException)
        {
            ExcelLog.Failed(_log, inv.Capability, "excel_error");
            throw new AdapterException(IpcErrorCode.ActionFailed, ExcelTexts.ExcelFailed,
                retryable: false);
        }
        catch (AdapterException e)
        {
            // Logs the wire form of the code, then rethrows the same exception, keeping any checks
            // and status it carries.
            ExcelLog.Failed(_log, inv.Capability, IpcErrorCodes.ToWire(e.Code));
            throw;
        }

        return outcome;
    }

    /// <summary>
    /// Refusals default to ArgsInvalid and are never retryable.
    /// </summary>
    private static AdapterException Refuse(string text, IpcErrorCode code = IpcErrorCode.ArgsInvalid)
        => new(code, text, retryable: false);

    /// <summary>
    /// Returns null for a missing key, a JSON null, or a non-string value, so a number given as
    /// "workbook" reads as if no workbook were named.
    /// </summary>
    private static string? OptString(JsonObject args, string name)
        => args.ContainsKey(name) && args[name] is JsonValue v && v.TryGetValue<string>(out var s)
            ? s : null;

    /// <summary>
    /// Excerpts are shared only when "share" is exactly the string "excerpts"; any other value, or
    /// none, keeps cell content on the PC.
    /// </summary>
    private static bool SharesExcerpts(JsonObject args)
        => OptString(args, "share") == "excerpts";

    /// <summary>
    /// Cuts to at most max UTF-16 units without splitting a surrogate pair. For example, with max
    /// 3, "ab😀c" keeps "ab" plus a high surrogate, which is dropped, giving "ab". The result can
    /// therefore be one unit shorter than max.
    /// </summary>
    private static string Cut(string s, int max)
    {
        if (s.Length <= max) return s;
        var head = s[..max];
        return char.IsHighSurrogate(head[^1]) ? head[..^1] : head;
    }

    /// <summary>
    /// Plural(1, "cell") gives "1 cell"; Plural(0, "cell") and Plural(2, "cell") give "0 cells" and
    /// "2 cells".
    /// </summary>
    private static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? string.Empty : "s")}";

    // ---- resolving the target ------------------------------------------

    /// <summary>
    /// The workbook named in the step, the one the session is bound to, or the
    /// active one, in the running Excel instance; and, where needed, its sheet.
    /// </summary>
    private Target Resolve(AdapterInvocation inv, bool needSheet)
    {
        // Naming a workbook and passing a sessionKey are mutually exclusive. With neither, the
        // active workbook is used.
        var args = inv.Arguments;
        var requested = OptString(args, "workbook");
        var sessionKey = OptString(args, "sessionKey");
        if (requested != null && sessionKey != null)
        {
            throw Refuse(ExcelTexts.BothTargets);
        }

        string? boundName = null;
        if (sessionKey != null)
        {
            // The session must exist, belong to this adapter id and app, and carry a string State,
            // which is the workbook name NewWorkbook stored. Anything else is OwnershipMismatch.
            if (!(inv.Sessions.TryGet(sessionKey, out var bound) && bound.AdapterId == _adapterId && bound.AppId == AppId)
                || bound.State is not string name)
            {
                throw Refuse(ExcelTexts.SessionMissing,
                    IpcErrorCode.OwnershipMismatch);
            }
            boundName = name;
        }

        // When there is no Excel instance to attach to, a bound session reads as missing
        // ownership; otherwise the step has no workbook.
        var app = _host.Attach() ?? throw (boundName is null
            ? Refuse(ExcelTexts.NoWorkbook)
            : Refuse(ExcelTexts.SessionMissing,
                IpcErrorCode.OwnershipMismatch));
        // Declared outside the try so the catch can dispose whatever was already acquired before
        // Target takes ownership.
        IExcelWorkbook? workbook = null;
        try
        {
            string matchedName;
            if (boundName is not null)
            {
                // The bound name must match an open workbook exactly, by ordinal comparison. A
                // workbook renamed outside a tracked save no longer matches its session.
                matchedName = app.WorkbookNames().Contains(boundName, StringComparer.Ordinal)
                    ? boundName
                    : throw Refuse(ExcelTexts.SessionMissing,
                        IpcErrorCode.OwnershipMismatch);
            }
            else if (requested is not null)
            {
                var open = app.WorkbookNames();
                if (open.Count == 0)
                {
                    throw Refuse(ExcelTexts.NoWorkbook);
                }
                // The matching rules belong to WorkbookMatcher. It yields one name, or none with a
                // flag saying whether several were candidates, and that flag chooses between the
                // ambiguous and not-found refusals.
                var match = WorkbookMatcher.Match(requested, open);
                // Logged as counts, never the workbook's name.
                ExcelLog.Matched(_log, match.Name is not null, match.Ambiguous, open.Count);
                matchedName = match.Name ?? throw (match.Ambiguous
                    ? Refuse(ExcelTexts.WorkbookAmbiguous)
                    : Refuse(ExcelTexts.WorkbookNotFound));
            }
            else
            {
                // No workbook named and no session: the active workbook, or NoWorkbook when Excel
                // reports none.
                matchedName = app.ActiveWorkbookName()
                              ?? throw Refuse(ExcelTexts.NoWorkbook);
            }

            // The workbook can still be missing at lookup. The refusal text and code follow
            // whether the step was bound to a session.
            workbook = app.Workbook(matchedName)
                     ?? throw Refuse(boundName is not null
                        ? ExcelTexts.SessionMissing
                        : ExcelTexts.WorkbookNotFound,
                        boundName is not null ? IpcErrorCode.OwnershipMismatch : IpcErrorCode.ArgsInvalid);

            IExcelSheet? sheet = null;
            if (needSheet)
            {
                var sheets = workbook.SheetNames();
                string sheetName;
                if (OptString(args, "sheet") is { } wanted)
                {
                    // The requested sheet name is trimmed and compared case-insensitively. Exactly
                    // one hit is required, and zero or several hits are SheetNotFound.
                    var hits = sheets.Where(s => s.Equals(wanted.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    sheetName = hits.Count == 1
                        ? hits[0]
                        : throw Refuse(ExcelTexts.SheetNotFound);
                }
                else
                {
                    // No sheet named: the one the user last had in front of them.
                    var active = workbook.ActiveSheetName();
                    // The active sheet must be one of the names SheetNames lists; otherwise the
                    // step is refused as ActiveNotWorksheet.
                    sheetName = active is not null && sheets.Contains(active, StringComparer.Ordinal)
                        ? active
                        : throw Refuse(ExcelTexts.ActiveNotWorksheet);
                }
                sheet = workbook.Sheet(sheetName)
                        ?? throw Refuse(ExcelTexts.SheetNotFound);
            }

            // From here the Target owns the app, workbook and sheet, and each caller disposes it
            // with a using declaration.
            return new Target(app, workbook, sheet, sessionKey);
        }
        catch
        {
            // The sheet needs no disposal here because it is acquired last, and nothing after it
            // can throw.
            workbook?.Dispose();
            app.Dispose();
            throw;
        }
    }

    /// <summary>Refuses to change a protected sheet or a read-only workbook.</summary>
    private static void RequireWritable(Target t)
    {
        // Relies on Target.Sheet being set, so it is called only after Resolve with needSheet
        // true. Protection is checked before read-only.
        if (t.Sheet.IsProtected)
        {
            throw Refuse(ExcelTexts.Protected);
        }
        if (t.Workbook.IsReadOnly)
        {
            throw Refuse(ExcelTexts.ReadOnly);
        }
    }

    // ---- excel.write_cells ----------------------------------------------

    private enum WriteKind { Number, Text, Formula }

    /// <summary>One cell to write: its address and exactly one of a number, text or formula.</summary>
    private sealed record CellWrite(CellAddress Cell, WriteKind Kind, double Number, string? Text)
    {
        /// <summary>Exact about what was written (decimals from Double round-trip), for the evidence hash.</summary>
        public string Canonical => Kind switch
        {
            WriteKind.Number => $"{Cell}|n|{Number.ToString("R", CultureInfo.InvariantCulture)}",
            WriteKind.Text => $"{Cell}|t|{Text}",
            _ => $"{Cell}|f|{Text}"
        };
    }

    /// <summary>
    /// Parses every cell, resolves the sheet and refuses occupied cells unless overwrite is set. It
    /// writes in request order, then reads all cells back and turns the differences into checks.
    /// Passed is returned only when the writes, the read-back and every formula's evaluation all
    /// succeed.
    /// </summary>
    private AdapterOutcome WriteCells(AdapterInvocation inv)
    {
        var args = inv.Arguments;
        // Parsing comes before Resolve, so malformed cells are refused without attaching to Excel.
        var writes = ParseCells(args);
        // Only a JSON boolean true enables overwrite. A missing key, null, or the string "true"
        // all leave it off.
        var overwrite = args["overwrite"] is JsonValue o
            && o.TryGetValue<bool>(out var ow) && ow;

        // The using declaration disposes the sheet, workbook and app when the method returns or
        // throws.
        using var target = Resolve(inv, needSheet: true);
        var sheet = target.Sheet;
        RequireWritable(target);

        // Nothing moves until every address is known to be a cell on the
        // sheet (parsing): a typo never half-writes a table.
        var cells = writes.Select(write => write.Cell).ToList();
        // Without overwrite, one non-empty target cell refuses the whole batch before anything is
        // written.
        if (!overwrite)
        {
            var occupied = ReadCells(sheet, cells).Values
                .Any(c => !c.IsEmpty);
            if (occupied)
            {
                // The prohibition in one sentence, never a cell address.
                throw Refuse(ExcelTexts.NotEmpty);
            }
        }

        // Only ExcelCallException is caught around the writes. ExcelBusyException escapes to
        // Execute without a read-back.
        var callFailed = false;
        try
        {
            foreach (var write in writes)
            {
                switch (write.Kind)
                {
                    case WriteKind.Number:
                        sheet.WriteNumber(write.Cell, write.Number);
                        break;
                    case WriteKind.Text:
                        // A marker in front, only where the text would read back as a
                        // date or a number.
                        sheet.WriteText(write.Cell, write.Text!, ExcelRefs.NeedsTextMarker(write.Text!));
                        break;
                    default:
                        sheet.WriteFormula(write.Cell, write.Text!);
                        break;
                }
            }
            // Recalculation is asked for the formula cells only after every write. A failure there
            // also counts as a failed call.
            sheet.CalculateIfManual(writes.Where(w => w.Kind == WriteKind.Formula).Select(w => w.Cell).ToList());
        }
        catch (ExcelCallException)
        {
            callFailed = true;
        }

        // Whatever happened, read back what is there now: the evidence must describe
        // reality, and a partly applied batch can be left exactly as the user needs to
        // know about.
        var back = ReadCells(sheet, cells);

        // Mismatches and formulas Excel could not evaluate are counted separately. A formula can
        // match its text yet still show an error.
        var mismatches = 0;
        var badFormulas = 0;
        var rows = new List<IReadOnlyList<string>>(writes.Count);
        foreach (var write in writes)
        {
            // ReadCells keys its result by the same addresses, so every write has an entry.
            var now = back[write.Cell];
            // Numbers need exact double equality and text an ordinal match, with no formula in the
            // cell. A number written as 2.5 that reads back as 2.5 passes; a cell that now holds a
            // formula fails even if its value matches.
            var ok = write.Kind switch
            {
                WriteKind.Number => now.Formula == null && now.Value.Kind == ExcelValueKind.Number
                                    && now.Value.Number.Equals(write.Number),
                WriteKind.Text => now.Formula == null && now.Value.Kind == ExcelValueKind.Text
                                  && string.Equals(now.Value.Text, write.Text, StringComparison.Ordinal),
                _ => ExcelFormulaPolicy.SameFormula(write.Text!, now.Formula)
            };
            if (!ok)
            {
                mismatches++;
            }
            if (write.Kind == WriteKind.Formula && now.Value.IsNotUnderstood)
            {
                badFormulas++;
            }
            // The local table row holds the address, the displayed value, and for formula writes
            // the formula as read back, falling back to the requested text when none was read.
            rows.Add(new[]
            {
                write.Cell.ToString(),
                Cut(now.Value.Display, LocalCellMax),
                write.Kind == WriteKind.Formula ? Cut(now.Formula ?? write.Text!, LocalCellMax) : string.Empty
            });
        }

        var formulas = writes.Count(w => w.Kind == WriteKind.Formula);
        ExcelLog.Wrote(_log, writes.Count, formulas, mismatches, badFormulas);
        // All four checks are built before deciding the outcome, so a failure carries the full
        // list.
        var checks = new List<VerificationCheck>
        {
            new("workbook_found", true, target.SessionKey != null
                ? "The workbook PRIVENEX started is open in Excel"
                : "The workbook was found open in Excel on this PC"),
            new("cells_written", !callFailed, callFailed
                ? "Excel refused one of the cells"
                : $"{Plural(writes.Count, "cell")} written through the Excel object model (no macros)"),
            new("readback_matches", mismatches == 0, mismatches == 0
                ? "Every cell read back with the value or formula that was approved"
                : $"{Plural(mismatches, "cell")} read back differently"),
            new("formulas_understood", badFormulas == 0, badFormulas == 0
                ? $"{Plural(formulas, "formula")} calculated by Excel"
                : $"Excel showed #NAME? or #REF! for {Plural(badFormulas, "formula")}"),
        };

        // The first failing condition chooses the error text: call failure, then read-back
        // mismatch, then formulas Excel did not understand. All three report NeedsRepair.
        if (callFailed)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.WriteFailed,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }
        if (mismatches > 0)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.ReadBackMismatch,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }
        if (badFormulas > 0)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.NotUnderstood,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }

        // Without excerpt sharing the summary holds counts only. With it, up to
        // MaxEvidenceFormulas formula cells and their read-back values are added.
        var summary = WriteSummary(writes.Count, formulas,
            SharesExcerpts(args)
                ? writes.Where(w => w.Kind == WriteKind.Formula).Take(MaxEvidenceFormulas)
                    .Select(w => (w.Cell, back[w.Cell].Value)).ToList()
                : new List<(CellAddress, ExcelValue)>());

        // The evidence describes reality: the cells as they are now, and what was asked.
        var hash = Privenex.Broker.Sdk.Evidence.Sha256Hex(string.Join("\n", writes.Select(w => w.Canonical)));
        // The hash covers each requested write's Canonical form in request order, joined by
        // newlines. For example, a number 2.5 becomes "{cell}|n|2.5" and a formula "{cell}|f|"
        // plus the formula text.
        return new AdapterOutcome(VerificationStatus.Passed, checks,
            new IpcEvidence(hash, "excel.readback", summary, DateTimeOffset.UtcNow))
        {
            // The cells as they were read back, for the result tile.
            LocalData = LocalData.Table(
                Cut($"{sheet.Name} in {target.Workbook.Name}", 200), new[] { "Cell", "Value", "Formula" },
                rows, false, null)
        };
    }

    /// <summary>
    /// The success line for the timeline and the model: counts first, then
    /// where each formula landed and what Excel worked out from it.
    /// </summary>
    public static string WriteSummary(int cells, int formulas,
        IReadOnlyList<(CellAddress Cell, ExcelValue Value)> results)
    {
        // For 3 cells with 1 formula, and a single result whose address prints as B2 with value
        // 42, the line reads "Wrote 3 cells (1 formula); B2 = 42".
        var line = new StringBuilder($"Wrote {Plural(cells, "cell")} ({Plural(formulas, "formula")})");
        foreach (var (cell, value) in results)
        {
            line.Append("; ").Append(cell).Append(" = ").Append(EvidenceValue(value));
        }
        // The whole line is capped at 1000 characters, which can cut the last entries.
        return Cut(line.ToString(), 1000);
    }

    /// <summary>One value, short and flattened, for the evidence line: several of them share it.</summary>
    public static string EvidenceValue(ExcelValue v)
    {
        // An empty cell reads "(empty)", while a value that is only whitespace or control
        // characters reads "(blank)".
        if (v.IsEmpty)
        {
            return "(empty)";
        }
        // Semicolons become commas because "; " separates the entries in WriteSummary.
        var flat = new string(v.Display.Select(c => char.IsControl(c) ? ' ' : c).ToArray())
            .Replace(";", ",", StringComparison.Ordinal).Trim();
        return flat.Length == 0 ? "(blank)" : Cut(flat, EvidenceValueMax);
    }

    /// <summary>
    /// The most formula results added to a write summary.
    /// </summary>
    private const int MaxEvidenceFormulas = 10;
    /// <summary>
    /// Length cap for one value in the evidence line.
    /// </summary>
    private const int EvidenceValueMax = 40;
    /// <summary>
    /// Length cap for one cell in a local result table.
    /// </summary>
    private const int LocalCellMax = 300;
    /// <summary>
    /// Length cap for the excerpt text shared from read_range.
    /// </summary>
    private const int ExcerptTextMax = 20000;

    /// <summary>A cell's value, with its formula in brackets where it has one.</summary>
    private static string ShownText(ExcelCell c)
        => c.Formula == null ? c.Value.Display : c.Value.Display + " (" + c.Formula + ")";

    /// <summary>
    /// Reads the given cells: in one call over the range that spans them where
    /// that range is small enough, otherwise one call per cell.
    /// </summary>
    private static Dictionary<CellAddress, ExcelCell> ReadCells(IExcelSheet sheet,
        IReadOnlyList<CellAddress> cells)
    {
        // The list must be non-empty, which ParseCells guarantees. For cells B2 and D5 the outline
        // is B2:D5, covering 3 columns by 4 rows, or 12 cells, and D5 is taken from block[3, 2].
        var result = new Dictionary<CellAddress, ExcelCell>();
        var outline = new RangeAddress(
            new CellAddress(cells.Min(c => c.Column), cells.Min(c => c.Row)),
            new CellAddress(cells.Max(c => c.Column), cells.Max(c => c.Row)));
        if (outline.Cells <= ExcelRefs.MaxRangeCells)
        {
            var block = sheet.Read(outline);
            foreach (var c in cells)
            {
                result[c] = block[c.Row - outline.First.Row, c.Column - outline.First.Column];
            }
            return result;
        }
        // When the bounding range would exceed MaxRangeCells, as with cells far apart, each cell
        // is read on its own.
        foreach (var c in cells)
        {
            result[c] = sheet.Read(RangeAddress.Of(c))[0, 0];
        }
        return result;
    }

    /// <summary>
    /// Validates every cell before returning. Any structural error refuses the whole list, so the
    /// caller either writes nothing or has a fully checked batch.
    /// </summary>
    private static List<CellWrite> ParseCells(JsonObject args)
    {
        // A missing key, a non-array, or an empty array all refuse with CellNeedsOne.
        if (args["cells"] is not JsonArray cells || cells.Count == 0)
        {
            throw Refuse(ExcelTexts.CellNeedsOne);
        }
        if (cells.Count > ExcelRefs.MaxWriteCells)
        {
            throw Refuse(ExcelTexts.TooManyCells);
        }

        var writes = new List<CellWrite>(cells.Count);
        var seen = new HashSet<CellAddress>();
        var unsafeFormula = false;
        foreach (var node in cells)
        {
            // Only the keys ref, value and formula are allowed; any other key refuses the whole
            // step.
            if (node is not JsonObject o
                || o.Any(kv => !CellKeys.Contains(kv.Key)))
            {
                throw Refuse(ExcelTexts.CellNeedsOne);
            }

            // The ref must be a string that ParseArgCell accepts. Anything else, including a
            // missing ref, is BadCellRef.
            var cell = (o["ref"] is JsonValue rv && rv.TryGetValue<string>(out var ref_) ? ref_ : null)
                       is { } refText
                       && ExcelRefs.ParseArgCell(refText) is { } parsed
                ? parsed
                : throw Refuse(ExcelTexts.BadCellRef);
            // The same address given twice is refused, even if both entries carry the same value.
            if (!seen.Add(cell))
            {
                throw Refuse(ExcelTexts.DuplicateCell);
            }

            // A JSON null counts as absent. Exactly one of value or formula must be present, so
            // both or neither is refused.
            var hasValue = o["value"] != null;
            var hasFormula = o["formula"] != null;
            if (hasValue == hasFormula)
            {
                throw Refuse(ExcelTexts.CellNeedsOne);
            }

            if (hasFormula)
            {
                // A formula that is not a string or fails the policy does not throw here. Only a
                // flag is set, so later errors such as a bad ref or a duplicate are still reported
                // first, and FormulaRefused comes only once every cell is otherwise valid.
                if (o["formula"] is JsonValue fv && fv.TryGetValue<string>(out var f)
                                                 && ExcelFormulaPolicy.Check(f).Ok)
                {
                    writes.Add(new CellWrite(cell, WriteKind.Formula, 0, f));
                }
                else
                {
                    unsafeFormula = true;
                }
            }
            else if (o["value"] is JsonValue v)
            {
                // Text must be non-empty, no longer than TextMax, and free of control characters
                // below space other than tab, LF and CR.
                if (v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>() is { } text)
                {
                    if (text.Length > ExcelRefs.TextMax || text.Length == 0
                        || text.Any(c => c < ' ' && c is not ('\t' or '\n' or '\r')))
                    {
                        throw Refuse(ExcelTexts.BadText);
                    }
                    writes.Add(new CellWrite(cell, WriteKind.Text, 0, text));
                }
                else if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
                {
                    // Numbers must be finite and within NumberMax of zero in either direction.
                    var number = v.GetValue<double>();
                    if (!double.IsFinite(number) || Math.Abs(number) > ExcelRefs.NumberMax)
                    {
                        throw Refuse(ExcelTexts.BadNumber);
                    }
                    writes.Add(new CellWrite(cell, WriteKind.Number, number, null));
                }
                else
                {
                    // Booleans and other non-string, non-number values are refused.
                    throw Refuse(ExcelTexts.CellNeedsOne);
                }
            }
            else
            {
                throw Refuse(ExcelTexts.CellNeedsOne);
            }
        }

        if (unsafeFormula)
        {
            throw Refuse(ExcelTexts.FormulaRefused);
        }
        return writes;
    }

    // ---- excel.read_range ------------------------------------------------

    private AdapterOutcome ReadRange(AdapterInvocation inv)
    {
        // The range is parsed and size-checked before Resolve. The whole range is then read in one
        // call.
        var args = inv.Arguments;
        var range = ParseRange(inv);

        using var target = Resolve(inv, needSheet: true);
        var sheet = target.Sheet;
        var values = sheet.Read(range);

        // Formulas are reported honestly: a value alone could hide one.
        var formulaCells = 0;
        // Formulas are counted over the whole range, including rows and columns the table does not
        // show, using the array's own bounds.
        for (var r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
        {
            for (var c = values.GetLowerBound(1); c <= values.GetUpperBound(1); c++)
            {
                if (values[r, c].Formula != null)
                {
                    formulaCells++;
                }
            }
        }

        // At most 200 rows and 15 columns are shown.
        var shownRows = Math.Min(range.Rows, ExcelRefs.MaxReadRows);
        var shownColumns = Math.Min(range.Columns, ExcelRefs.MaxReadColumns);
        var truncated = shownRows < range.Rows || shownColumns < range.Columns;

        // The header is "Row" followed by the column letters, starting at the range's first
        // column.
        var header = new List<string> { "Row" };
        for (var i = 0; i < shownColumns; i++)
        {
            header.Add(ExcelRefs.ColumnLetters(range.First.Column + i));
        }
        var rows = new List<IReadOnlyList<string>>(shownRows);
        for (var r = 0; r < shownRows; r++)
        {
            // Each row starts with its sheet row number, formatted culture-invariantly.
            var cellsInRow = new List<string>(shownColumns + 1) { (range.First.Row + r).ToString(CultureInfo.InvariantCulture) };
            for (var c = 0; c < shownColumns; c++)
            {
                cellsInRow.Add(Cut(ShownText(values[r, c]), LocalCellMax));
            }
            rows.Add(cellsInRow);
        }

        // Only when the organisation allows a workbook's values to leave the
        // PC, and then in the same grid the local table shows.
        SharedContent? sharedContent = null;
        // Empty cells and rows with no values are skipped. Each value appears as "address: value"
        // or "address: formula -> value", and cells in a row are joined by " | ".
        if (SharesExcerpts(args))
        {
            var text = new StringBuilder();
            var contentTruncated = truncated;
            for (var r = 0; r < shownRows; r++)
            {
                var line = new List<string>();
                for (var c = 0; c < shownColumns; c++)
                {
                    var cell = values[r, c];
                    if (!cell.IsEmpty)
                    {
                        var address = new CellAddress(range.First.Column + c, range.First.Row + r);
                        line.Add($"{address}: {Flat((cell.Formula != null ? cell.Formula + " -> " + cell.Value.Display : cell.Value.Display))}");
                    }
                }
                if (line.Count == 0)
                {
                    continue;
                }
                var row = string.Join(" | ", line);
                // The extra 1 counts the newline. Adding rows stops at the first row that would
                // pass ExcerptTextMax, and the content is marked truncated.
                if (text.Length + row.Length + 1 > ExcerptTextMax)
                {
                    contentTruncated = true;
                    break;
                }
                text.Append(row).Append('\n');
            }

            // The shared document records the workbook's sheet count, its name capped at 260
            // characters, and an excerpt label capped at 80.
            var sheets = target.Workbook.SheetNames().Count;
            sharedContent = new SharedContent("document_content")
            {
                Documents = new[]
                {
                    new SharedDocument("D1", Cut(target.Workbook.Name, 260), "xlsx", "sheet", sheets,
                        new[] { new DocumentExcerpt(Cut("sheet " + sheet.Name + " " + range.Text, 80), text.ToString().TrimEnd('\n')) },
                        Array.Empty<string>(), Array.Empty<string>(), contentTruncated)
                }
            };
        }

        // Only counts and flags are logged, never cell content.
        ExcelLog.Read(_log, (int)range.Cells, formulaCells, truncated, sharedContent != null);

        // Every check here is true. A read step fails only by throwing, earlier, from parsing,
        // Resolve or Excel.
        var checks = new List<VerificationCheck>
        {
            new("workbook_found", true, "The workbook was found open in Excel on this PC"),
            new("range_read", true, Plural((int)range.Cells, "cell") + " read"
                + (truncated ? " (first 200 rows and 15 columns shown)" : string.Empty)),
            new("content_shared", true, sharedContent != null
                ? "Values returned for the answer (the organisation allows it)"
                : "No cell content left the PC"),
        };

        // The hash covers the range text plus every cell's kind, display text and formula,
        // including cells the table does not show.
        var hashSource = new StringBuilder(range.Text);
        for (var r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
        {
            for (var c = values.GetLowerBound(1); c <= values.GetUpperBound(1); c++)
            {
                var cell = values[r, c];
                hashSource.Append('\n').Append(cell.Value.Kind).Append('|').Append(cell.Value.Display)
                    .Append('|').Append(cell.Formula);
            }
        }
        return new AdapterOutcome(VerificationStatus.Passed, checks,
            new IpcEvidence(Privenex.Broker.Sdk.Evidence.Sha256Hex(hashSource.ToString()),
                "excel.range",
                $"Read {range.Text} ({Plural((int)range.Cells, "cell")}, {Plural(formulaCells, "formula")})",
                DateTimeOffset.UtcNow))
        {
            // The table title is the sheet name and range, capped at 200 characters. The truncated
            // flag follows the row and column limits only.
            LocalData = LocalData.Table(Cut(sheet.Name + " " + range.Text, 200), header, rows,
                truncated, null),
            SharedContent = sharedContent
        };
    }

    /// <summary>Control characters become spaces, so a value stays on one line.</summary>
    private static string Flat(string s) => new(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray());

    // ---- excel.format -----------------------------------------------------

    private AdapterOutcome Format(AdapterInvocation inv)
    {
        // All arguments are validated before Resolve, so a bad request never attaches to Excel.
        var args = inv.Arguments;
        var range = ParseRange(inv);

        // Bold is three-way: null leaves it as is, true sets it and false removes it.
        var bold = args["bold"] is JsonValue b && b.TryGetValue<bool>(out var bo) ? bo : (bool?)null;
        var numberFormat = OptString(args, "numberFormat");
        string? formatCode = null;
        // numberFormat is a key into ExcelRefs.FormatCodes, and the code from that table is what
        // gets applied; an unknown key is refused.
        if (numberFormat is not null && !ExcelRefs.FormatCodes.TryGetValue(numberFormat, out formatCode))
        {
            throw Refuse(ExcelTexts.BadNumberFormat);
        }
        var autofit = args["autofit"] is JsonValue af && af.TryGetValue<bool>(out var afv) && afv;
        // At least one of bold, a number format or autofit must be requested.
        if (bold == null && formatCode == null && !autofit)
        {
            throw Refuse(ExcelTexts.FormatNothing);
        }

        using var target = Resolve(inv, needSheet: true);
        var sheet = target.Sheet;
        RequireWritable(target);

        var before = sheet.Read(range); // formats never touch values; this proves it on read-back
        // Changes are applied in a fixed order: bold, then number format, then column autofit.
        if (bold != null)
        {
            sheet.SetBold(range, bold.Value);
        }
        if (formatCode != null)
        {
            sheet.SetNumberFormat(range, formatCode);
        }
        if (autofit)
        {
            sheet.AutoFitColumns(range);
        }

        // Format and values are both read back after all changes.
        var now = sheet.ReadFormat(range);
        var values = sheet.Read(range);
        var valuesUnchanged = true;
        // Cells are compared by value and formula string, with before and after indexed alike. The
        // outer loop stops once one difference is found.
        for (var r = 0; r < range.Rows && valuesUnchanged; r++)
        {
            for (var c = 0; c < range.Columns; c++)
            {
                if (before[r, c].Value != values[r, c].Value || before[r, c].Formula != values[r, c].Formula)
                {
                    valuesUnchanged = false;
                    break;
                }
            }
        }

        // A property that was not requested counts as applied. The number format is compared
        // case-insensitively, and autofit is not checked on read-back.
        var boldApplied = bold == null || now.Bold == bold;
        var formatApplied = formatCode == null || string.Equals(now.NumberFormat, formatCode, StringComparison.OrdinalIgnoreCase);
        var described = new List<string>();
        if (bold != null)
        {
            described.Add(bold.Value ? "bold" : "not bold");
        }
        if (formatCode != null)
        {
            described.Add(formatCode);
        }
        if (autofit)
        {
            described.Add("autofit");
        }

        var checks = new List<VerificationCheck>
        {
            new("workbook_found", true, "The workbook was found open in Excel on this PC"),
            new("format_applied", boldApplied && formatApplied, boldApplied && formatApplied
                ? "Reading the range back shows the requested formatting"
                : "The formatting read back differently"),
            new("values_unchanged", valuesUnchanged, valuesUnchanged ? "No cell value changed"
                : "Some cell values changed"),
        };

        ExcelLog.Formatted(_log, (int)range.Cells, boldApplied && formatApplied, valuesUnchanged);
        // A formatting mismatch is reported before changed values.
        if (!boldApplied || !formatApplied)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.FormatMismatch,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }
        if (!valuesUnchanged)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.ValuesChanged,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }

        // For a range whose text is A1:B3 with bold and autofit, this reads "Formatted A1:B3
        // (bold, autofit)".
        var summary = $"Formatted {range.Text} ({string.Join(", ", described)})";
        // The hash covers the range text, the bold and number format as read back, and the autofit
        // flag.
        return AdapterOutcome.Verified(checks,
            new IpcEvidence(Privenex.Broker.Sdk.Evidence.Sha256Hex(
                    $"{range.Text}|{now.Bold}|{now.NumberFormat}|{autofit}"),
                "excel.format", summary, DateTimeOffset.UtcNow));
    }

    // ---- excel.new_workbook ------------------------------------------------

    private AdapterOutcome NewWorkbook(AdapterInvocation inv)
    {
        // A sessionKey is required and must not be bound yet. A reused key is refused before Excel
        // is started.
        var sessionKey = inv.RequireString("sessionKey");
        if (inv.Sessions.TryGet(sessionKey, out _))
        {
            throw Refuse(ExcelTexts.SessionReused);
        }

        // Unlike Attach in Resolve, this call's result is used without a null check.
        var app = _host.AttachOrStart();
        try
        {
            // The new workbook is verified by comparing names before and after. For example, going
            // from [Book1] to [Book1, Book2] with Book2 added passes, and any other change fails
            // the check.
            var before = app.WorkbookNames();
            var added = app.AddWorkbook(); // Excel opens added workbooks active
            var now = app.WorkbookNames();
            var active = app.ActiveWorkbookName();
            var isNew = now.Count == before.Count + 1
                        && now.Contains(added, StringComparer.Ordinal)
                        && !before.Contains(added, StringComparer.Ordinal);
            var isActive = string.Equals(active, added, StringComparison.Ordinal);

            var checks = new List<VerificationCheck>
            {
                new("workbook_added", isNew, isNew
                    ? "Excel has one more open workbook than before"
                    : "Excel's open workbooks did not change as expected"),
                new("workbook_active", isActive, isActive
                    ? "The new workbook is the active workbook"
                    : "The new workbook is not the active workbook"),
            };

            ExcelLog.Created(_log, isNew, isActive);
            if (!isNew || !isActive)
            {
                throw new AdapterException(IpcErrorCode.VerificationFailed,
                    ExcelTexts.NewWorkbookUnverified,
                    retryable: false, VerificationStatus.NeedsRepair, checks);
            }

            // The handle stores the new workbook's name as State, which Resolve later matches.
            // TryAdd can still fail when the key was bound in the meantime.
            if (!inv.Sessions.TryAdd(sessionKey,
                    new SessionHandle(_adapterId, AppId, app.ProcessId, 0, null, added)))
            {
                throw Refuse(ExcelTexts.SessionReused);
            }
            // The binding check is appended only once the session is in place.
            checks.Add(new VerificationCheck("session_bound", true, "The new workbook is bound to this task"));

            // The evidence hash comes from the task id and session key, not from workbook content.
            return AdapterOutcome.Verified(checks,
                new IpcEvidence(Privenex.Broker.Sdk.Evidence.Sha256Hex($"excel:new:{inv.TaskId}:{sessionKey}"),
                    "excel.workbooks", "Started a new workbook", DateTimeOffset.UtcNow));
        }
        finally
        {
            // The app object is disposed in every case. The session keeps the process id and
            // workbook name instead.
            app?.Dispose();
        }
    }

    // ---- excel.save_as ------------------------------------------------------

    /// <summary>The folders the planner may choose for a new workbook file.</summary>
    public static readonly IReadOnlySet<string> SaveFolders
        = new HashSet<string>(StringComparer.Ordinal) { "documents", "desktop", "downloads" };

    /// <summary>
    /// A file name for Excel to save as: short, readable and ending in .xlsx, with
    /// the rest held to the same rules as other saved file names.
    /// </summary>
    public static bool IsSafeXlsxName(string name)
        => name.Length is >= 6 and <= 80
           && name.EndsWith(".xlsx", StringComparison.Ordinal)
           && FileTargets.IsSafeSaveName(name[..^".xlsx".Length] + ".txt");

    /// <summary>
    /// Saves the workbook as a new .xlsx in the chosen folder (under PRIVENEX outputs
    /// unless a sub-folder is named), through the Office object model. The name is
    /// reserved first so no existing file is overwritten, and the new file is
    /// checked on disk before the save is reported.
    /// </summary>
    private AdapterOutcome SaveAs(AdapterInvocation inv)
    {
        // Validates the folder and file name, then resolves the workbook and the output folder. It
        // reserves the first free numbered name, saves, and verifies the file on disk and the
        // workbook's new path before reporting success.
        var args = inv.Arguments;
        var folder = inv.RequireString("folder");
        var fileName = inv.RequireString("fileName");
        // The folder must be one of the SaveFolders keys, compared ordinally.
        if (!SaveFolders.Contains(folder))
        {
            throw Refuse(ExcelTexts.BadFolder);
        }
        if (!IsSafeXlsxName(fileName))
        {
            throw Refuse(ExcelTexts.BadFileName);
        }
        // No sheet is needed, so Target.Sheet stays null for this step.
        using var target = Resolve(inv, needSheet: false);

        var subpath = OptString(args, "subpath");
        // The known folder must resolve to an existing, fully qualified directory; otherwise the
        // step fails as ActionFailed rather than as bad arguments.
        var folderPath = _folders.Resolve(folder);
        if (string.IsNullOrEmpty(folderPath) || !Path.IsPathFullyQualified(folderPath) || !_fs.DirectoryExists(folderPath))
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, ExcelTexts.FolderMissing,
                retryable: false);
        }

        string outputFolder;
        // A sub-path names an existing folder under the chosen one; nothing is
        // created there.
        if (!string.IsNullOrEmpty(subpath))
        {
            // The sub-path must name an existing folder under the chosen one. The folder's display
            // name is passed for the not-found message.
            var resolved = SubpathResolver.Resolve(folderPath, subpath, _fs, ExplorerAdapter.DisplayName(folder));
            if (!resolved.Found)
            {
                throw Refuse(SubpathResolver.NotFoundMessage(resolved));
            }
            outputFolder = resolved.Path;
        }
        else
        {
            outputFolder = Path.Combine(folderPath, OutputFolderName);
            // An existing output folder that is a link is refused. Otherwise the folder is
            // created.
            if (_fs.DirectoryExists(outputFolder) && _fs.IsLink(outputFolder))
            {
                throw Refuse(ExcelTexts.OutputLink);
            }
            _files.CreateDirectory(outputFolder);
        }
        var workbook = target.Workbook;
        // The workbook's current path is captured before saving so it can be skipped among the
        // candidates.
        var originalPath = workbook.FullName;

        // Numbered names are tried until one is free and can be reserved; the
        // workbook's own file and existing files are never used.
        string? savedPath = null;
        string? savedName = null;
        // Up to 99 numbered candidates are tried. One is skipped if it falls outside the output
        // folder or equals the workbook's current file, and the first that does not exist and can
        // be reserved is used.
        for (var n = 1; n <= 99 && savedPath == null; n++)
        {
            var candidate = FileTargets.Numbered(fileName, n);
            var path = Path.Combine(outputFolder, candidate);
            if (!FileTargets.IsInside(path, outputFolder)
                || string.Equals(path, originalPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!_files.Exists(path) && _files.TryReserve(path))
            {
                savedPath = path;
                savedName = candidate;
            }
        }
        // When none of the 99 names is free, the step fails with NoFreeName.
        if (savedPath == null || savedName == null)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed,
                ExcelTexts.NoFreeName, retryable: false);
        }

        try
        {
            workbook.SaveAsXlsx(savedPath);
        }
        catch (Exception e) when (e is ExcelCallException or ExcelBusyException)
        {
            // The reservation is released only when Excel's save call fails (or Excel is busy);
            // after a successful save the file itself holds the name.
            _files.ReleaseReservation(savedPath);
            // Busy is rethrown as it is, so Execute reports it as Uncertain and retryable. Any
            // other save failure becomes SaveFailed.
            if (e is ExcelBusyException) throw;
            throw new AdapterException(IpcErrorCode.ActionFailed,
                ExcelTexts.SaveFailed, retryable: false);
        }

        // Three facts must hold: the file exists, it is an xlsx, and Excel's workbook now points
        // at it, compared case-insensitively.
        var newExists = _files.Exists(savedPath);
        var isXlsx = newExists && _files.IsXlsx(savedPath);
        var referencesUpdated = string.Equals(workbook.FullName, savedPath, StringComparison.OrdinalIgnoreCase);
        var checks = new List<VerificationCheck>
        {
            new("new_file", newExists, newExists ? "A new file was created; no existing file was overwritten"
                : "The new file was not found"),
            new("file_is_xlsx", isXlsx, isXlsx ? "The file is a valid Excel workbook" : "The file is not a valid Excel workbook"),
            new("workbook_refers_to_file", referencesUpdated, referencesUpdated
                ? "The workbook in Excel now refers to the new file"
                : "The workbook in Excel does not refer to the new file"),
        };

        ExcelLog.Saved(_log, newExists, isXlsx, referencesUpdated);
        if (!newExists || !isXlsx || !referencesUpdated)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                ExcelTexts.SaveUnverified,
                retryable: false, VerificationStatus.NeedsRepair, checks);
        }

        // For a bound session, the stored name and document path are updated to the workbook's
        // name as read after the save. This lets later steps with this key still find it.
        if (target.SessionKey != null && inv.Sessions.TryGet(target.SessionKey, out var handle))
        {
            inv.Sessions.Update(target.SessionKey, handle with { State = workbook.Name, DocumentPath = savedPath });
        }
        // Unlike the other steps, this evidence hash is taken from the saved file itself.
        return new AdapterOutcome(VerificationStatus.Passed, checks,
            new IpcEvidence(_files.HashOf(savedPath), "excel.saveas",
                "Saved the workbook as a new file", DateTimeOffset.UtcNow))
        {
            // The new file and its name, for the result tile.
            LocalData = LocalData.File("saved_file", savedPath, savedName)
        };
    }

    /// <summary>
    /// The range argument is required, must parse, and may cover at most MaxRangeCells cells.
    /// </summary>
    private static RangeAddress ParseRange(AdapterInvocation inv)
    {
        var range = inv.RequireString("range");
        if (ExcelRefs.ParseArgRange(range) is not { } parsed)
        {
            throw Refuse(ExcelTexts.BadRange);
        }
        return parsed.Cells <= ExcelRefs.MaxRangeCells
            ? parsed
            : throw Refuse(ExcelTexts.RangeTooBig);
    }

    /// <summary>
    /// The only keys ParseCells accepts in a cell object, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> CellKeys = new(StringComparer.Ordinal)
        { "ref", "value", "formula" };

    /// <summary>
    /// Disposes in reverse order of acquisition: sheet, then workbook, then app. The sheet is
    /// absent when Resolve was called without needSheet.
    /// </summary>
    private sealed record Target(IExcelApp App, IExcelWorkbook Workbook, IExcelSheet? Sheet, string? SessionKey)
        : IDisposable
    {
        public void Dispose()
        {
            Sheet?.Dispose();
            Workbook.Dispose();
            App.Dispose();
        }
    }
}
