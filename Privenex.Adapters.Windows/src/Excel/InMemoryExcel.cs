/*
 * Keeps workbooks, sheets and cells in memory behind the Excel host interfaces, with one lock
 * guarding every list and dictionary. A caller gets an App from Attach or AttachOrStart, opens a
 * WorkbookView by name and then a SheetView by name. Each view holds a reference to the host's
 * live Book or Sheet, so changes made through one are seen by all. Writes store either a value or
 * a formula text, and Read evaluates each formula at that moment with a small recursive-descent
 * Evaluator. While Busy is set, most entry points throw ExcelBusyException before touching any
 * state.
 */
namespace Privenex.Adapters.Windows.Excel;

using System.Globalization;

/// <summary>
/// An <see cref="IExcelHost"/> that keeps its workbooks in memory, for tests
/// and for the adapter's own conformance suite.
///
/// Workbooks and sheets are found and addressed by name. This is the
/// low-level host: positional addressing (ByIndex/ByPosition) is the broker's
/// job -- the adapter takes the name the broker resolved and does not invent
/// positions of its own.
///
/// Cells store a typed value or a formula. Reads answer with the evaluated
/// result of a formula.
/// </summary>
public sealed class InMemoryExcel : IExcelHost
{
    /// <summary>
    /// Text a formula reads back as when it cannot be computed. NumberAt looks for this exact text,
    /// so a formula that depends on such a cell also reads back as this text instead of #VALUE!.
    /// </summary>
    public const string NotEvaluated = "(calculated in Excel)";

    /// <summary>
    /// Single lock shared by the host and every App, WorkbookView and SheetView; the nested classes
    /// lock host._gate directly. Monitor locks are re-entrant, so AddWorkbook can call AddBook
    /// while it already holds the lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Book> _books = [];
    /// <summary>
    /// Holds a workbook name, not a Book reference. That is why SaveAsXlsx updates it when a book
    /// is renamed, and why ActiveWorkbookName checks that a book with this name still exists.
    /// </summary>
    private string? _active;
    /// <summary>
    /// Next number tried for a generated "BookN" name. Only AddWorkbook advances it, and Reset sets
    /// it back to 1.
    /// </summary>
    private int _nextBook = 1;

    public bool IsInstalled { get; set; } = true;
    public bool Running { get; set; } = true;
    /// <summary>
    /// Every ThrowIfBusy call reads this flag, so setting it makes attaching, listing, opening,
    /// reading and writing throw.
    /// </summary>
    public bool Busy { get; set; }

    /// <summary>Answers a formula's value in place of the evaluator, when it
    /// returns one.</summary>
    public Func<string, ExcelValue?>? ValueOverride { get; set; }

    /// <summary>Replaces a cell as it is read back.</summary>
    public Func<CellAddress, ExcelCell, ExcelCell>? ReadBackOverride { get; set; }

    /// <summary>Replaces the number format that is read back.</summary>
    public string? FormatReadBackOverride { get; set; }

    /// <summary>How many times any workbook was saved.</summary>
    public int SaveCount { get; private set; }

    /// <summary>What "Save a Copy As … .xlsx" does with the path and the book
    /// being saved: the default writes a minimal, valid OOXML package; a test or
    /// the stand-in desktop may install a different writer.</summary>
    public Action<string, Book> SaveWriter { get; set; } = (path, _) => WriteMinimalXlsx(path);

    /// <summary>
    /// Mutable state of one workbook. Name and FullName both start as the given name, and
    /// SaveAsXlsx later changes them to the saved file's name and path.
    /// </summary>
    public sealed class Book
    {
        public Book(string name)
        {
            Name = name;
            FullName = name;
            Sheets = [];
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public bool ReadOnly { get; set; }
        public List<Sheet> Sheets { get; }
        public string? ActiveSheet { get; set; }
        public int SaveCount { get; set; }
    }

    /// <summary>
    /// Mutable state of one sheet. A formula cell's entry keeps the formula text next to an Empty
    /// value, because its value is only computed when it is read.
    /// </summary>
    public sealed class Sheet
    {
        public Sheet(string name)
        {
            Name = name;
            Cells = [];
            Bold = [];
            Formats = [];
            AutoFitted = [];
        }

        public string Name { get; }
        public bool Protected { get; set; }
        public Dictionary<CellAddress, (ExcelValue Value, string? Formula)> Cells { get; }
        public HashSet<CellAddress> Bold { get; }
        public Dictionary<CellAddress, string> Formats { get; }
        /// <summary>
        /// Column numbers that AutoFitColumns was asked to fit; nothing else is recorded about the
        /// columns.
        /// </summary>
        public HashSet<int> AutoFitted { get; }
    }

    /// <summary>
    /// With no sheet names, the book gets a single "Sheet1". Its first sheet becomes the active
    /// sheet, and the new book becomes the active workbook. Duplicate book names are not rejected
    /// here, and Find returns the first match.
    /// </summary>
    public Book AddBook(string name, params string[] sheets)
    {
        lock (_gate)
        {
            var book = new Book(name);
            foreach (var sheetName in sheets.Length == 0 ? ["Sheet1"] : sheets)
            {
                book.Sheets.Add(new Sheet(sheetName));
            }

            book.ActiveSheet = book.Sheets[0].Name;
            _books.Add(book);
            _active = name;
            return book;
        }
    }

    public Book? Find(string name)
    {
        lock (_gate)
        {
            // Uses string ==, so the match is ordinal and case-sensitive: "book1" does not find
            // "Book1".
            return _books.FirstOrDefault(b => b.Name == name);
        }
    }

    public IReadOnlyList<Book> Books
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy of the list so callers can enumerate it without the lock. The
                // Book objects in it are still the live ones.
                return _books.ToArray();
            }
        }
    }

    public string? Active
    {
        get
        {
            lock (_gate)
            {
                return _active;
            }
        }

        set
        {
            lock (_gate)
            {
                _active = value;
            }
        }
    }

    /// <summary>"Close Excel" — the fixture analogue. Everything that was
    /// open is gone.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _books.Clear();
            _active = null;
            _nextBook = 1;
        }
    }

    public IExcelApp? Attach()
    {
        ThrowIfBusy();
        // Returns null when Running is false. AttachOrStart sets Running to true first, so it
        // always returns an App.
        return Running ? new App(this) : null;
    }

    public IExcelApp AttachOrStart()
    {
        ThrowIfBusy();
        Running = true;
        return new App(this);
    }

    private void ThrowIfBusy()
    {
        if (Busy)
        {
            throw new ExcelBusyException();
        }
    }

    /// <summary>
    /// FileMode.Create overwrites any existing file. The package holds only a content-types part
    /// and an empty workbook part.
    /// </summary>
    public static void WriteMinimalXlsx(string path)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, because a ZipArchive in
        // Create mode allows only one open entry at a time.
        void Add(string entry, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(xml);
        }

        Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
        Add("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"/>");
    }

    /// <summary>
    /// Stateless handle over the host. Dispose releases nothing, so the host's books outlive any
    /// App.
    /// </summary>
    private sealed class App(InMemoryExcel host) : IExcelApp
    {
        public int ProcessId => 4242;

        public IReadOnlyList<string> WorkbookNames()
        {
            host.ThrowIfBusy();
            lock (host._gate)
            {
                return host._books.Select(b => b.Name).ToList();
            }
        }

        public string? ActiveWorkbookName()
        {
            host.ThrowIfBusy();
            lock (host._gate)
            {
                // Returns null if Active was set to a name that no book has, or if that book was
                // removed by Reset.
                return host._books.Any(b => b.Name == host._active) ? host._active : null;
            }
        }

        public IExcelWorkbook? Workbook(string name)
        {
            host.ThrowIfBusy();
            var book = host.Find(name);
            return book is null ? null : new WorkbookView(host, book);
        }

        public string AddWorkbook()
        {
            host.ThrowIfBusy();
            lock (host._gate)
            {
                string name;
                do
                {
                    // Skips names that are already taken. For example, with _nextBook at 1 and a
                    // book already named "Book1", the loop tries Book1 and then Book2, returns
                    // "Book2" and leaves the counter at 3.
                    name = "Book" + host._nextBook++.ToString(CultureInfo.InvariantCulture);
                } while (host._books.Any(b => b.Name == name));

                // AddBook re-enters the same lock and also makes the new book the active workbook.
                host.AddBook(name);
                return name;
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Wraps the live Book, so a rename done by SaveAsXlsx shows up in Name and FullName right
    /// away.
    /// </summary>
    private sealed class WorkbookView(InMemoryExcel host, Book book) : IExcelWorkbook
    {
        public string Name => book.Name;
        public string FullName => book.FullName;
        public bool IsReadOnly => book.ReadOnly;

        public IReadOnlyList<string> SheetNames() => book.Sheets.Select(s => s.Name).ToList();

        public string? ActiveSheetName() => book.ActiveSheet;

        public IExcelSheet? Sheet(string name)
        {
            host.ThrowIfBusy();
            var sheet = book.Sheets.FirstOrDefault(s => s.Name == name);
            return sheet is null ? null : new SheetView(host, sheet);
        }

        public void SaveAsXlsx(string path)
        {
            host.ThrowIfBusy();
            // The writer runs before the state changes. If it throws, the book's name, path and
            // both save counters stay as they were.
            host.SaveWriter(path, book);
            lock (host._gate)
            {
                var oldName = book.Name;
                // The book takes the saved file's name, so a save to "out/report.xlsx" renames it
                // to "report.xlsx". Later lookups through Find must use that new name.
                book.Name = Path.GetFileName(path);
                book.FullName = path;
                book.SaveCount++;
                host.SaveCount++;
                // Moves the active-workbook marker to the new name, because _active stores names.
                if (host._active == oldName)
                {
                    host._active = book.Name;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    private sealed class SheetView(InMemoryExcel host, Sheet sheet) : IExcelSheet
    {
        public string Name => sheet.Name;
        public bool IsProtected => sheet.Protected;

        /// <summary>
        /// Result cells are indexed [row, column], relative to range.First, while CellAddress takes
        /// (column, row). The whole range is read under one lock, so the values form a consistent
        /// snapshot.
        /// </summary>
        public ExcelCell[,] Read(RangeAddress range)
        {
            host.ThrowIfBusy();
            lock (host._gate)
            {
                var result = new ExcelCell[range.Rows, range.Columns];
                for (var r = 0; r < range.Rows; r++)
                {
                    for (var c = 0; c < range.Columns; c++)
                    {
                        var address = new CellAddress(range.First.Column + c, range.First.Row + r);
                        var cell = ReadOne(address);
                        // When no override is installed, the ?. produces null and the cell read
                        // from storage is kept.
                        result[r, c] = host.ReadBackOverride?.Invoke(address, cell) ?? cell;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// An unstored address reads as Blank and a plain value is returned as stored. A formula
        /// returns its computed value together with the formula text.
        /// </summary>
        private ExcelCell ReadOne(CellAddress address)
        {
            if (!sheet.Cells.TryGetValue(address, out var stored))
            {
                return ExcelCell.Blank;
            }

            if (stored.Formula is null)
            {
                return new ExcelCell(stored.Value);
            }

            // A formula is read by evaluating it against the cells around it.
            // `=SUM(A1:A4)` sums four cells; `=(A1+A2)/2` is an average; and a
            // formula that cannot be evaluated reads back as a recognisable
            // blob, which the tests can see and reject.
            var fromExcel = host.ValueOverride?.Invoke(stored.Formula);
            // Each read starts a new evaluator at depth 0. Only the top-level formula consults
            // ValueOverride, and cells it references are evaluated directly.
            var evaluator = new Evaluator(sheet);
            var cached = fromExcel ?? evaluator.Evaluate(stored.Formula);
            return new ExcelCell(cached, stored.Formula);
        }

        /// <summary>
        /// Evaluates arithmetic and `SUM`, `AVERAGE`, `MIN`, `MAX`, `PRODUCT`
        /// and `COUNT` over expressions, cells and rectangular ranges. In a
        /// range only numbers count; a boolean referenced as a single cell
        /// counts as 1/0. Anything else reads back as <see cref="NotEvaluated"/>.
        /// </summary>
        private sealed class Evaluator(Sheet sheet, int depth = 0)
        {
            /// <summary>
            /// Formula text without its leading "=", plus the parse position. The grammar runs Expr
            /// (+ -) over Term (* /), then Power (^), Unary and Primary, so 1+2*3 gives 7.
            /// </summary>
            private string _s = string.Empty;
            private int _i;

            public ExcelValue Evaluate(string formula)
            {
                // Each referenced formula cell is evaluated one level deeper. A cycle such as A1
                // "=A1" reaches depth 51 and yields NotEvaluated, which NumberAt turns into
                // Unsupported at each level, so A1 reads as NotEvaluated.
                if (depth > 50)
                {
                    return ExcelValue.Of(NotEvaluated);
                }

                _s = formula.StartsWith('=') ? formula[1..] : formula;
                _i = 0;
                try
                {
                    var value = Expr();
                    Skip();
                    // Text left over after a complete expression is not accepted. For "1 2", Expr
                    // stops after "1" and one character remains, so the result is NotEvaluated.
                    if (_i != _s.Length)
                    {
                        throw new Unsupported();
                    }

                    // Overflow such as 10^400 gives infinity, and a NaN result also becomes #NUM!
                    // instead of a number.
                    return double.IsFinite(value) ? ExcelValue.Of(value) : ExcelValue.Error(2036); // #NUM!
                }
                catch (ErrorValue e)
                {
                    return ExcelValue.Error(e.Code);
                }
                catch (Unsupported)
                {
                    return ExcelValue.Of(NotEvaluated);
                }
            }

            private void Skip()
            {
                // Only the space character is skipped; tabs and line breaks are left in place and
                // end the parse.
                while (_i < _s.Length && _s[_i] == ' ')
                {
                    _i++;
                }
            }

            /// <summary>
            /// Skips spaces first, so operators and parentheses may have spaces around them.
            /// </summary>
            private bool Eat(char c)
            {
                Skip();
                if (_i < _s.Length && _s[_i] == c)
                {
                    _i++;
                    return true;
                }

                return false;
            }

            private double Expr()
            {
                var value = Term();
                while (true)
                {
                    if (Eat('+'))
                    {
                        value += Term();
                    }
                    else if (Eat('-'))
                    {
                        value -= Term();
                    }
                    else
                    {
                        return value;
                    }
                }
            }

            private double Term()
            {
                var value = Power();
                while (true)
                {
                    if (Eat('*'))
                    {
                        value *= Power();
                    }
                    else if (Eat('/'))
                    {
                        var divisor = Power();
                        // Only an exact zero divisor raises #DIV/0!, as in 1/(2-2).
                        if (divisor == 0)
                        {
                            throw new ErrorValue(2007); // #DIV/0!
                        }

                        value /= divisor;
                    }
                    else
                    {
                        return value;
                    }
                }
            }

            private double Power()
            {
                var value = Unary();
                // Exponents are applied left to right: 2^3^2 is (2^3)^2 = 64. Because Power calls
                // Unary, -2^2 is (-2)^2 = 4.
                while (Eat('^'))
                {
                    value = Math.Pow(value, Unary());
                }

                return value;
            }

            private double Unary()
            {
                if (Eat('-'))
                {
                    return -Unary();
                }

                if (Eat('+'))
                {
                    return Unary();
                }

                return Primary();
            }

            private double Primary()
            {
                Skip();
                if (_i >= _s.Length)
                {
                    throw new Unsupported();
                }

                if (Eat('('))
                {
                    var inner = Expr();
                    return Eat(')') ? inner : throw new Unsupported();
                }

                var c = _s[_i];
                // Consumes digits and dots greedily, then an optional exponent. Something like
                // "1.2.3" fails TryParse and makes the formula unsupported.
                if (char.IsAsciiDigit(c) || c == '.')
                {
                    var start = _i;
                    while (_i < _s.Length && (char.IsAsciiDigit(_s[_i]) || _s[_i] == '.'))
                    {
                        _i++;
                    }

                    if (_i < _s.Length && (_s[_i] == 'E' || _s[_i] == 'e'))
                    {
                        _i++;
                        if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-'))
                        {
                            _i++;
                        }

                        while (_i < _s.Length && char.IsAsciiDigit(_s[_i]))
                        {
                            _i++;
                        }
                    }

                    return double.TryParse(_s[start.._i], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        ? number
                        : throw new Unsupported();
                }

                var name = Word();
                if (name.Length == 0)
                {
                    throw new Unsupported();
                }

                // A word followed by "(" is treated as a function name and upper-cased, so "sum("
                // and "SUM(" act the same. Any other word must parse as a cell address.
                if (Eat('('))
                {
                    return Function(name.ToUpperInvariant());
                }

                var cell = ExcelRefs.ParseCell(name) ?? throw new Unsupported();
                // A single cell reference goes through NumberAt, where an empty cell counts as 0
                // and a boolean as 1 or 0.
                return NumberAt(cell);
            }

            private string Word()
            {
                var start = _i;
                // Accepts letters, digits, '$', '.' and '_'. The word is handed to
                // ExcelRefs.ParseCell unchanged.
                while (_i < _s.Length && (char.IsAsciiLetterOrDigit(_s[_i]) || _s[_i] is '$' or '.' or '_'))
                {
                    _i++;
                }

                return _s[start.._i];
            }

            private double Function(string name)
            {
                // Each argument is an expression, a cell, or a `A1:B2` range.
                var args = new List<double>();
                var cellArgs = 0;
                if (!Eat(')'))
                {
                    do
                    {
                        Skip();
                        var start = _i;
                        var word = Word();
                        Skip();
                        // An argument counts as a range only if a word is followed directly (after
                        // spaces) by ':'. Both ends must parse as cells.
                        if (word.Length > 0 && _i < _s.Length && _s[_i] == ':')
                        {
                            _i++;
                            Skip();
                            var otherWord = Word();
                            var first = ExcelRefs.ParseCell(word) ?? throw new Unsupported();
                            var last = ExcelRefs.ParseCell(otherWord) ?? throw new Unsupported();
                            // Min and Max put the corners in order, so B2:A1 covers the same cells
                            // as A1:B2.
                            for (var row = Math.Min(first.Row, last.Row); row <= Math.Max(first.Row, last.Row); row++)
                            {
                                for (var col = Math.Min(first.Column, last.Column); col <= Math.Max(first.Column, last.Column); col++)
                                {
                                    // In a range, only Number values are added; text, booleans and
                                    // empty cells are skipped, and an error stops the formula.
                                    // With A1=1, A2 text and A3=3, SUM(A1:A3) is 4 and
                                    // COUNT(A1:A3) is 2.
                                    var value = ValueAt(new CellAddress(col, row));
                                    if (value.Kind == ExcelValueKind.Error)
                                    {
                                        throw new ErrorValue(value.ErrorCode);
                                    }

                                    if (value.Kind == ExcelValueKind.Number)
                                    {
                                        args.Add(value.Number);
                                        cellArgs++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Rewind: an expression may itself start with a
                            // cell, e.g. `A1+1`.
                            _i = start;
                            // Every non-range argument adds one value and one to the count.
                            args.Add(Expr());
                            cellArgs++;
                        }
                    }
                    while (Eat(','));

                    if (!Eat(')'))
                    {
                        throw new Unsupported();
                    }
                }

                // The guarded AVERAGE arm must come before the plain one. With no numbers
                // collected, AVERAGE raises #DIV/0!, while MIN and MAX return 0.
                return name switch
                {
                    "SUM" => args.Sum(),
                    "AVERAGE" when args.Count > 0 => args.Average(),
                    "MIN" => args.Count == 0 ? 0 : args.Min(),
                    "MAX" => args.Count == 0 ? 0 : args.Max(),
                    "PRODUCT" => args.Count == 0 ? 0 : args.Aggregate(1.0, (p, v) => p * v),
                    "COUNT" => cellArgs,
                    "AVERAGE" => throw new ErrorValue(2007), // AVERAGE() with nothing
                    _ => throw new Unsupported(),
                };
            }

            private ExcelValue ValueAt(CellAddress address)
            {
                if (!sheet.Cells.TryGetValue(address, out var stored))
                {
                    return ExcelValue.Empty;
                }

                // A referenced formula is evaluated by a new Evaluator one level deeper, so the
                // current parse position is left untouched.
                return stored.Formula is null ? stored.Value : new Evaluator(sheet, depth + 1).Evaluate(stored.Formula);
            }

            /// <summary>What a cell contributes to an arithmetic formula: a
            /// number, 0 for an empty cell, 1/0 for a boolean, or an error
            /// that propagates.</summary>
            private double NumberAt(CellAddress address)
            {
                var value = ValueAt(address);
                // Any other kind of value is text. The NotEvaluated text passes on as unsupported,
                // while any other text, such as "abc" in A1+1, gives #VALUE!.
                return value.Kind switch
                {
                    ExcelValueKind.Number => value.Number,
                    ExcelValueKind.Empty => 0,
                    ExcelValueKind.Boolean => value.Bool is true ? 1 : 0,
                    ExcelValueKind.Error => throw new ErrorValue(value.ErrorCode),
                    _ => value.Text == NotEvaluated ? throw new Unsupported() : throw new ErrorValue(2015), // #VALUE!
                };
            }

            /// <summary>A shape this fake does not compute: the cell reads
            /// back as a blob, which the tests can see and reject.</summary>
            private sealed class Unsupported : Exception;

            /// <summary>An error Excel would return, which wins over blobs.</summary>
            private sealed class ErrorValue(int code) : Exception
            {
                public int Code { get; } = code;
            }
        }

        /// <summary>
        /// Each write replaces the whole cell entry, so writing a number over a formula removes the
        /// formula. Bold and number format are stored apart and are kept.
        /// </summary>
        public void WriteNumber(CellAddress cell, double value) => Set(cell, ExcelValue.Of(value), null);

        public void WriteText(CellAddress cell, string text, bool asText) => Set(cell, ExcelValue.Of(text), null);

        /// <summary>
        /// Stores an Empty value next to the formula; the value is produced only when the cell is
        /// read.
        /// </summary>
        public void WriteFormula(CellAddress cell, string formula) => Set(cell, ExcelValue.Empty, formula);

        private void Set(CellAddress cell, ExcelValue value, string? formula)
        {
            host.ThrowIfBusy();
            lock (host._gate)
            {
                sheet.Cells[cell] = (value, formula);
            }
        }

        /// <summary>A no-op here: this fake evaluates a formula the moment it
        /// is read (<see cref="Evaluator"/>), so there is nothing left to
        /// calculate.</summary>
        public void CalculateIfManual(IReadOnlyCollection<CellAddress> cells)
        {
        }

        /// <summary>
        /// Bold is reported only when every cell in the range agrees, and null when they are mixed.
        /// Cells without a stored format count as "General". FormatReadBackOverride, when set,
        /// replaces the whole format result.
        /// </summary>
        public ExcelFormat ReadFormat(RangeAddress range)
        {
            lock (host._gate)
            {
                var cells = Cells(range).ToList();
                var bold = cells.Select(sheet.Bold.Contains).Distinct().ToList();
                var formats = cells.Select(c => sheet.Formats.GetValueOrDefault(c, "General")).Distinct(StringComparer.Ordinal).ToList();
                return new ExcelFormat(bold.Count == 1 ? bold[0] : null, host.FormatReadBackOverride ?? (formats.Count == 1 ? formats[0] : null));
            }
        }

        public void SetBold(RangeAddress range, bool bold)
        {
            lock (host._gate)
            {
                foreach (var cell in Cells(range))
                {
                    if (bold)
                    {
                        sheet.Bold.Add(cell);
                    }
                    else
                    {
                        sheet.Bold.Remove(cell);
                    }
                }
            }
        }

        public void SetNumberFormat(RangeAddress range, string code)
        {
            lock (host._gate)
            {
                foreach (var cell in Cells(range))
                {
                    sheet.Formats[cell] = code;
                }
            }
        }

        public void AutoFitColumns(RangeAddress range)
        {
            lock (host._gate)
            {
                // Records column numbers from First through Last, inclusive.
                for (var c = range.First.Column; c <= range.Last.Column; c++)
                {
                    sheet.AutoFitted.Add(c);
                }
            }
        }

        /// <summary>
        /// Yields addresses row by row, First to Last inclusive. A range whose Last comes before
        /// its First yields nothing.
        /// </summary>
        private static IEnumerable<CellAddress> Cells(RangeAddress r)
        {
            for (var row = r.First.Row; row <= r.Last.Row; row++)
            {
                for (var col = r.First.Column; col <= r.Last.Column; col++)
                {
                    yield return new CellAddress(col, row);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
