/*
 * Serves the "documents" steps. ExecuteAsync checks the capability and hands off to RunAsync on a
 * pool thread, which picks one handler and logs its time and result. doc.read resolves each named
 * file under a known folder, hashes its bytes, extracts its units with the PDF or workbook reader
 * and can return excerpts. doc.compare reads two files the same way and diffs them. sheet.write
 * and doc.write_note build bytes in memory, save them as a new file and compare a hash read back
 * from disk with the hash of what was meant. Any other allowed id is evaluated by the engineering
 * calculator.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Privenex.Adapters.Windows;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Documents;

/// <summary>
/// The documents adapter: reads PDFs and workbooks from the user's known folders, compares two of
/// them, writes a spreadsheet or a note into the outputs folder (checked by reading it back), and
/// runs the engineering calculator.
/// </summary>
public sealed class DocumentsAdapter : IAdapter
{
    public const string AdapterId = "documents";
    public const string OutputFolderName = "PRIVENEX outputs";

    /// <summary>
    /// ExecuteAsync rejects every id not in this list, and RunAsync's switch sends every listed id
    /// except the first four to Calculate, so the list and the switch must change together.
    /// </summary>
    public static readonly IReadOnlyList<string> CapabilityIds =
        ["doc.read", "doc.compare", "sheet.write", "doc.write_note", "calc.engineering"];

    private readonly IKnownFolders _folders;
    private readonly IDirectoryProbe _fs;
    private readonly IPageOcr? _ocr;
    private readonly ILogger _log;

    /// <summary>
    /// A null folder lookup or probe falls back to the Win32 and file-system ones; a null
    /// <paramref name="ocr"/> means scanned pages stay unreadable.
    /// </summary>
    public DocumentsAdapter(IKnownFolders? folders = null, IDirectoryProbe? fs = null, IPageOcr? ocr = null,
        ILogger? logger = null)
    {
        _folders = folders ?? Win32KnownFolders.Instance;
        _fs = fs ?? new FileSystemProbe();
        _ocr = ocr;
        _log = logger ?? NullLogger.Instance;
    }

    public string Id => AdapterId;
    public string Version => "0.1.0";
    public IReadOnlyCollection<string> Capabilities => CapabilityIds;
    public IReadOnlyCollection<string> LaunchableAppIds { get; } = [];

    /// <summary>
    /// Always reports healthy; it checks neither the folders nor the OCR engine.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) => Task.FromResult(true);

    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken)
    {
        // The comparison is ordinal, so "Doc.Read" is rejected. The method isn't async, so this
        // exception reaches the caller directly, before any task exists.
        if (!CapabilityIds.Contains(invocation.Capability, StringComparer.Ordinal))
            throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for documents.");
        // The token given to Task.Run only keeps the work from starting; after that, RunAsync's
        // handlers receive it themselves.
        return Task.Run(() => RunAsync(invocation, cancellationToken), cancellationToken);
    }

    private async Task<AdapterOutcome> RunAsync(AdapterInvocation inv, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The default arm can only see "calc.engineering", because ExecuteAsync has already
            // filtered the ids.
            var outcome = inv.Capability switch
            {
                "doc.read" => await ReadAsync(inv, ct).ConfigureAwait(false),
                "doc.compare" => await CompareAsync(inv, ct).ConfigureAwait(false),
                "sheet.write" => WriteSheet(inv),
                "doc.write_note" => WriteNote(inv),
                _ => Calculate(inv),
            };
            DocumentsLog.Done(_log, inv.Capability, outcome.Status == VerificationStatus.Passed, stopwatch.ElapsedMilliseconds);
            return outcome;
        }
        catch (AdapterException ex)
        {
            DocumentsLog.Failed(_log, inv.Capability, IpcErrorCodes.ToWire(ex.Code), stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    // ── doc.read ────────────────────────────────────────────────────

    private async Task<AdapterOutcome> ReadAsync(AdapterInvocation inv, CancellationToken ct)
    {
        var args = inv.Arguments;
        // A pageFrom or pageTo that is missing or not a JSON integer becomes null in the limits.
        var limits = ReadLimits.Default with { PageFrom = OptInt(args, "pageFrom"), PageTo = OptInt(args, "pageTo") };
        // Files are read one at a time, in array order. The first one that fails aborts the whole
        // step, and no partial result is returned.
        var files = args["files"] as JsonArray ?? throw Invalid("The step is missing its 'files' detail.");
        var documents = new List<ExtractedDocument>();
        foreach (var file in files)
            documents.Add(await ReadFileAsync(file, limits, ct).ConfigureAwait(false));

        SharedContent? shared = null;
        var sharedChars = 0;
        // Content leaves the adapter only when "share" is exactly the string "excerpts". Otherwise
        // shared stays null, and the content_shared check says so.
        if (args["share"] is JsonValue s && s.TryGetValue(out string? share) && share == "excerpts")
        {
            // Documents are labelled D1, D2… by their position in the files array. Each readable
            // unit becomes one excerpt: a copy of the document that holds only that unit is
            // rendered with AllText, and its trailing newlines are trimmed.
            shared = new SharedContent(SharedContent.DocumentContentKind)
            {
                Documents = documents.Select((d, i) => new SharedDocument($"D{i + 1}", d.FileName, d.FileType,
                    d.UnitKindWire, d.UnitCount,
                    d.Units.Where(u => !u.Unreadable)
                        .Select(u => new DocumentExcerpt(u.Label, (d with { Units = [u] }).AllText().TrimEnd('\n'))).ToList(),
                    d.Units.Where(u => u.Unreadable).Select(u => u.Label).ToList(),
                    d.Units.Where(u => u.Recognised).Select(u => u.Label).ToList(),
                    d.Truncated)).ToList(),
            };
            // Counts excerpt text only, and only for the log line.
            sharedChars = shared.Documents.Sum(d => d.Excerpts.Sum(e => e.Text.Length));
        }

        // Example: two documents with 10 and 5 units, 2 of them unreadable, give parts 15,
        // unreadable 2 and the text "13 parts read, 2 unreadable".
        var parts = documents.Sum(d => d.Units.Count);
        var unreadable = documents.Sum(d => d.Units.Count(u => u.Unreadable));
        var recognised = documents.Sum(d => d.Units.Count(u => u.Recognised));
        DocumentsLog.Read(_log, documents.Count, parts, recognised, unreadable, sharedChars);

        // Each check is marked passed, because every failure has already been thrown as an
        // exception before this point.
        var checks = new List<VerificationCheck>
        {
            new("files_resolved", true, Plural(documents.Count, "file") + " found inside the Windows known folders (not links)"),
            new("document_read", true, $"{Plural(parts - unreadable, "part")} read"
                + (unreadable > 0 ? $", {unreadable} unreadable" : string.Empty)
                + (documents.Any(d => d.Truncated) ? " (only part of the document was read)" : string.Empty)),
            new("content_shared", true, shared is not null
                ? "Text returned for the answer" : "No document content left the PC"),
        };
        // The Read column compares the units loaded, less the unreadable ones, with UnitCount.
        // Example: 10 units loaded, 2 unreadable, UnitCount 12 gives "8 of 12".
        var rows = documents.Select(d => (IReadOnlyList<string>)
            [d.FileName, d.FileType, $"{d.Units.Count - d.Units.Count(u => u.Unreadable)} of {d.UnitCount} {d.UnitKindWire}s",
                string.Join(", ", d.Units.Where(u => u.Unreadable).Select(u => u.Label))]).ToList();
        // The evidence hash covers the newline-joined file hashes in request order, so the same
        // files in another order give a different hash.
        return AdapterOutcome.Verified(checks, new IpcEvidence(
            Evidence.Sha256Hex(string.Join("\n", documents.Select(d => d.Sha256))), "documents.read",
            $"Read {Plural(documents.Count, "document")} ({Plural(parts, "part")})", DateTimeOffset.UtcNow)) with
        {
            LocalData = LocalData.Table("Documents read", ["Document", "Type", "Read", "Unreadable"], rows,
                documents.Any(d => d.Truncated), null),
            SharedContent = shared,
        };
    }

    /// <summary>Resolves one <c>{folder, fileName, subpath?}</c> and reads it with the engine for its type.</summary>
    private async Task<ExtractedDocument> ReadFileAsync(JsonNode? file, ReadLimits limits, CancellationToken ct)
    {
        // The extension is taken from the name as listed on disk and lowercased, so ".PDF" is
        // accepted.
        var path = ResolveFile(file as JsonObject ?? throw Invalid("The step names a file it can't use."));
        var name = Path.GetFileName(path);
        var type = Path.GetExtension(name).ToLowerInvariant();
        if (type is not (".pdf" or ".xlsx")) throw Invalid("I can read PDFs and Excel workbooks (.xlsx).");
        string sha256;
        try
        {
            // The file is hashed through its own stream before extraction, which opens it again.
            await using var stream = File.OpenRead(path);
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, $"Windows didn't let me open '{name}'.");
        }
        try
        {
            // PDFs are read asynchronously, with OCR when an engine was given; workbooks are read
            // synchronously. A reader's DocumentReadException message is passed on as an
            // ActionFailed error.
            return type == ".pdf"
                ? await PdfText.ReadAsync(path, name, sha256, limits, _ocr, ct).ConfigureAwait(false)
                : OfficeText.ReadXlsx(path, name, sha256, limits, ct);
        }
        catch (DocumentReadException ex)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, ex.Message);
        }
    }

    /// <summary>
    /// A known folder, an optional existing sub-folder under it, and exactly one direct file of
    /// that name: the way the Windows file adapter opens a file.
    /// </summary>
    private string ResolveFile(JsonObject file)
    {
        var folder = Str(file, "folder") ?? throw Invalid("The step is missing its 'folder' detail.");
        var fileName = Str(file, "fileName") ?? throw Invalid("The step is missing its 'fileName' detail.");
        // Only folder ids listed by FileOpenAdapter.Folders are allowed, before any path is
        // resolved.
        if (!FileOpenAdapter.Folders.Contains(folder))
            throw Invalid("That folder is not one I can read files from.");
        var root = _folders.Resolve(folder);
        // The root has to be a non-empty, fully qualified path to an existing directory.
        if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root) || !_fs.DirectoryExists(root))
            throw new AdapterException(IpcErrorCode.ActionFailed, "That folder could not be found on this PC.");

        var directory = root; var label = ExplorerAdapter.DisplayName(folder);
        var subpath = Str(file, "subpath");
        if (!string.IsNullOrEmpty(subpath))
        {
            // The subpath may be found under a secondary location. In that case res.Root replaces
            // root, so the containment check below and the relative label both use the tree where
            // the file was found.
            var res = SubpathResolver.ResolveWithSecondary(root, _folders.ResolveSecondary(folder), subpath, _fs, label);
            if (!res.Found) throw new AdapterException(IpcErrorCode.ActionFailed, SubpathResolver.NotFoundMessage(res));
            directory = res.Path; root = res.Root ?? root;
            label = label + "/" + Path.GetRelativePath(root, directory).Replace(Path.DirectorySeparatorChar, '/');
        }

        // Names match case-insensitively, and only files directly in the directory count. No match
        // or several matches both fail, and the path is built from the name as listed, not as
        // requested.
        var matches = _fs.ListEntries(directory)
            .Where(e => !e.IsDirectory && string.Equals(e.Name, fileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count != 1)
            throw new AdapterException(IpcErrorCode.ActionFailed, $"I couldn't find '{fileName}' in {label}.");
        var target = Path.Combine(directory, matches[0].Name);
        // Even a file found by listing must lie inside root and must not itself be a link.
        if (!FileTargets.IsInside(target, root))
            throw new AdapterException(IpcErrorCode.ActionFailed, "That file isn't one I can open.");
        if (_fs.IsLink(target))
            throw new AdapterException(IpcErrorCode.ActionFailed, "That file is a link to somewhere else, so I won't open it.");
        return target;
    }

    // ── doc.compare ─────────────────────────────────────────────────

    private async Task<AdapterOutcome> CompareAsync(AdapterInvocation inv, CancellationToken ct)
    {
        // Both files use the default limits, so page arguments have no effect here. The first file
        // is read before the second, and either failing ends the step.
        var a = await ReadFileAsync(inv.Arguments["first"], ReadLimits.Default, ct).ConfigureAwait(false);
        var b = await ReadFileAsync(inv.Arguments["second"], ReadLimits.Default, ct).ConfigureAwait(false);
        // A missing keyColumn is passed on as an empty string.
        var result = DocumentCompare.Compare(a, b, Str(inv.Arguments, "keyColumn") ?? string.Empty);
        var differences = result.Added + result.Removed + result.Changed;
        DocumentsLog.Counts(_log, inv.Capability, differences, a.Units.Count + b.Units.Count, result.Truncated);

        var notes = new List<string> { $"{result.Added} added, {result.Removed} removed, {result.Changed} changed." };
        // One note is added for each document that was only partly read.
        notes.AddRange(new[] { a, b }.Where(d => d.Truncated).Select(d => $"Only part of '{d.FileName}' was read."));
        if (result.Truncated) notes.Add($"Only the first {DocumentCompare.MaxRows} differences are listed.");
        var checks = new List<VerificationCheck>
        {
            new("files_resolved", true, "Both files found inside the Windows known folders (not links)"),
            new("documents_compared", true, differences == 0 ? "No differences found" : Plural(differences, "difference") + " found"),
        };
        // This evidence hashes the comparison table, not the bytes of the two files.
        return AdapterOutcome.Verified(checks, new IpcEvidence(Hashing.Table(result.Columns, result.Rows),
            "documents.compare", $"Compared two documents: {Plural(differences, "difference")}", DateTimeOffset.UtcNow)) with
        {
            LocalData = LocalData.Table(result.Title, result.Columns, result.Rows, result.Truncated, notes),
        };
    }

    // ── sheet.write and doc.write_note ──────────────────────────────

    private AdapterOutcome WriteSheet(AdapterInvocation inv)
    {
        var args = inv.Arguments;
        var fileName = inv.RequireString("fileName");
        if (!fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw Invalid("A spreadsheet is saved as an .xlsx file.");
        // Missing title, columns, rows or notes become empty. Cells that aren't strings become
        // empty strings, and line breaks become LF.
        var table = new OutputTable(Str(args, "title") ?? string.Empty, Strings(args["columns"]),
            (args["rows"] as JsonArray ?? []).Select(r => (IReadOnlyList<string>)Strings(r)).ToList(),
            Strings(args["notes"]));
        byte[] bytes;
        // An ArgumentException from the builder is reported as invalid arguments. The sheet name
        // defaults to "Sheet1".
        try { bytes = SheetWriter.Build(table, Str(args, "sheetName") ?? "Sheet1"); }
        catch (ArgumentException) { throw Invalid("Some of that text has characters a spreadsheet can't hold."); }

        var (path, displayName) = Save(fileName, bytes);
        // The expected hash comes from the table in memory; Verified compares it with the hash of
        // the workbook read back from disk.
        var expected = table.Hash();
        return Verified(path, displayName, SheetWriter.ReadBackHash, expected, "documents.sheet",
            $"Saved a spreadsheet with {Plural(table.Rows.Count, "row")}");
    }

    private AdapterOutcome WriteNote(AdapterInvocation inv)
    {
        var args = inv.Arguments;
        var fileName = inv.RequireString("fileName");
        // Any name that doesn't end in .txt is taken as .docx and must then end in .docx. So
        // "a.TXT" is plain text and "a.md" is rejected.
        var docx = !fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        if (docx && !fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            throw Invalid("A note is saved as a .docx or .txt file.");
        // A section with no title gets an empty one, and missing bullets give an empty list.
        var sections = (args["sections"] as JsonArray ?? [])
            .Select(s => (Evidence.NormalizeNewlines(Str(s as JsonObject, "title") ?? string.Empty), (IReadOnlyList<string>)Strings(s?["bullets"])))
            .ToList();
        var note = new OutputNote(Evidence.NormalizeNewlines(inv.RequireString("title")), sections);
        byte[] bytes;
        try { bytes = NoteWriter.Build(note, docx); }
        catch (ArgumentException) { throw Invalid("Some of that text has characters a document can't hold."); }

        var (path, displayName) = Save(fileName, bytes);
        return Verified(path, displayName, NoteWriter.ReadBackHash, NoteWriter.ExpectedHash(note, docx), "documents.note",
            $"Saved a note with {Plural(sections.Count, "section")}");
    }

    /// <summary>Saves as a new file in Documents\PRIVENEX outputs; nothing existing is overwritten.</summary>
    private (string Path, string DisplayName) Save(string fileName, byte[] bytes)
    {
        // The name is checked before any folder is resolved or created.
        if (!FileTargets.IsSafeSaveName(fileName))
            throw Invalid("That isn't a file name I can save as.");
        var documents = _folders.Resolve("documents");
        if (string.IsNullOrEmpty(documents) || !Path.IsPathFullyQualified(documents) || !_fs.DirectoryExists(documents))
            throw new AdapterException(IpcErrorCode.ActionFailed, "Your Documents folder could not be found on this PC.");
        var directory = Path.Combine(documents, OutputFolderName);
        try
        {
            // The output folder is created first and checked afterwards: it must not be a link and
            // must stay inside Documents. An AdapterException thrown here isn't caught by the IO
            // filter below.
            Directory.CreateDirectory(directory);
            if (_fs.IsLink(directory) || !FileTargets.IsInside(directory, documents))
                throw new AdapterException(IpcErrorCode.ActionFailed,
                    $"'{OutputFolderName}' is a link to somewhere else, so I won't save there.");
            return FileTargets.CreateNew(directory, fileName, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AdapterException(IpcErrorCode.ActionFailed, "Windows didn't let me save the file. Nothing was overwritten.");
        }
    }

    /// <summary>The file is read back with the project's own reader; its hash must be what was written.</summary>
    private static AdapterOutcome Verified(string path, string displayName, Func<string, string> readBack, string expected,
        string source, string summary)
    {
        string actual;
        // Any read-back failure except cancellation leaves actual empty, which counts as a
        // mismatch.
        try { actual = readBack(path); }
        catch (Exception ex) when (ex is not OperationCanceledException) { actual = string.Empty; }
        var same = string.Equals(actual, expected, StringComparison.Ordinal);
        var checks = new List<VerificationCheck>
        {
            new("new_file", true, "A new file was created; no existing file was overwritten"),
            new("content_read_back", same, same ? "The file was read back and holds what was written"
                : "The file read back differs from what was written"),
        };
        // A mismatch leaves the saved file on disk and reports NeedsRepair as not retryable,
        // together with both checks.
        if (!same)
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                "The file was saved, but I couldn't confirm its content. Please check it.",
                retryable: false, VerificationStatus.NeedsRepair, checks);
        // The evidence records the expected hash, which by this point equals the one read back.
        return AdapterOutcome.Verified(checks, new IpcEvidence(expected, source, summary, DateTimeOffset.UtcNow)) with
        {
            LocalData = LocalData.File("saved_file", path, displayName),
        };
    }

    // ── calc.engineering ────────────────────────────────────────────

    private static AdapterOutcome Calculate(AdapterInvocation inv)
    {
        var args = inv.Arguments;
        // A missing name or unit becomes an empty string; a value that isn't a number becomes NaN
        // and is passed to Evaluate as it is.
        var inputs = (args["inputs"] as JsonArray ?? []).Select(i => new CalcInput(
            Str(i as JsonObject, "name") ?? string.Empty,
            i?["value"] is JsonValue v && v.TryGetValue(out double d) ? d : double.NaN,
            Str(i as JsonObject, "unit") ?? string.Empty)).ToList();
        CalcOutcome result;
        // toUnit is optional and is passed as null when absent. A CalcException is reported as
        // invalid arguments.
        try { result = EngineeringCalc.Evaluate(inv.RequireString("formula"), inputs, Str(args, "toUnit")); }
        catch (CalcException ex) { throw Invalid(ex.Message); }

        var rows = result.Inputs.Select(c => (IReadOnlyList<string>)["input", c.Name, c.Value, c.Unit])
            .Concat(result.Results.Select(c => (IReadOnlyList<string>)["result", c.Name, c.Value, c.Unit])).ToList();
        // The same summary text is both hashed for the evidence and shown as its description.
        var summary = result.Summary();
        return AdapterOutcome.Verified(
            [new VerificationCheck("calculated", true, result.Formula)],
            new IpcEvidence(Evidence.Sha256Hex(summary), "documents.calc", summary, DateTimeOffset.UtcNow)) with
        {
            LocalData = LocalData.Table(result.Title, ["Role", "Quantity", "Value", "Unit"], rows, false,
                [result.Formula, .. result.Notes]),
        };
    }

    // ── Arguments ───────────────────────────────────────────────────

    private static AdapterException Invalid(string message) => new(IpcErrorCode.ArgsInvalid, message);

    /// <summary>
    /// Returns null for a missing object, a missing key or a value that isn't a string.
    /// </summary>
    private static string? Str(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Only JSON integers count: "3" as a string or 3.5 gives null.
    /// </summary>
    private static int? OptInt(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue(out int i) ? i : null;

    /// <summary>
    /// Text values with their line breaks as LF: XML reads a CR back as LF, so a CR written into
    /// a workbook or a Word note would fail its read-back.
    /// </summary>
    private static List<string> Strings(JsonNode? node)
        => (node as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? Evidence.NormalizeNewlines(s) : string.Empty).ToList();

    /// <summary>
    /// Example: 1 gives "1 file", while 0 or 2 gives "0 files" or "2 files".
    /// </summary>
    private static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? string.Empty : "s")}";
}
