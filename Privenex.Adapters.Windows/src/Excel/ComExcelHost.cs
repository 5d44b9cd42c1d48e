using System.Globalization;
using System.Runtime.InteropServices;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// The user's Excel through its COM object model, late bound (no interop assembly). Windows only:
/// elsewhere, and where Excel's ProgID is not registered, it reports itself not installed.
/// A call Excel rejects while a cell is being edited or a dialog is open becomes
/// <see cref="ExcelBusyException"/>; any other COM failure becomes <see cref="ExcelCallException"/>.
/// </summary>
public sealed class ComExcelHost : IExcelHost
{
    private const string ProgId = "Excel.Application";
    private const int XlCalculationManual = -4135;
    private const int XlOpenXmlWorkbook = 51;
    private const int MkEUnavailable = unchecked((int)0x800401E3);

    public bool IsInstalled => OperatingSystem.IsWindows() && Type.GetTypeFromProgID(ProgId) is not null;

    public IExcelApp? Attach()
    {
        if (!IsInstalled) return null;
        var app = Call(ActiveExcel);
        return app is null ? null : new App(app);
    }

    public IExcelApp? AttachOrStart()
    {
        if (!IsInstalled) return null;
        if (Attach() is { } running) return running;
        var app = Call(() =>
        {
            dynamic started = Activator.CreateInstance(Type.GetTypeFromProgID(ProgId, throwOnError: true)!)!;
            // Shown and left to the user, so the workbook stays open once PRIVENEX lets go.
            started.Visible = true;
            started.UserControl = true;
            return (object)started;
        });
        return new App(app);
    }

    /// <summary>The running Excel from the running object table, or null when none runs.</summary>
    private static object? ActiveExcel()
    {
        Marshal.ThrowExceptionForHR(CLSIDFromProgID(ProgId, out var clsid));
        var hr = GetActiveObject(ref clsid, 0, out var instance);
        if (hr == MkEUnavailable) return null;
        Marshal.ThrowExceptionForHR(hr);
        return instance;
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? instance);

    /// <summary>Runs one piece of COM work, turning Excel's refusals into the engine's exceptions.</summary>
    private static T Call<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        // RPC_E_CALL_REJECTED, RPC_E_SERVERCALL_RETRYLATER, VBA_E_IGNORE: edit mode or a modal dialog.
        catch (COMException e) when ((uint)e.HResult is 0x80010001 or 0x8001010A or 0x800AC472)
        {
            throw new ExcelBusyException(e);
        }
        catch (COMException e)
        {
            throw new ExcelCallException("Excel refused the call.", e);
        }
    }

    private static void Call(Action work) => Call(() =>
    {
        work();
        return 0;
    });

    private static void Release(object? com)
    {
        if (com is not null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
    }

    /// <summary>Members 1..Count of a COM collection (Workbooks, Worksheets), each released after use.</summary>
    private static List<T> Each<T>(object com, Func<dynamic, T> pick)
    {
        dynamic collection = com;
        var result = new List<T>();
        try
        {
            int count = collection.Count;
            for (var i = 1; i <= count; i++)
            {
                object item = collection[i];
                try { result.Add(pick(item)); }
                finally { Release(item); }
            }
        }
        finally
        {
            Release(collection);
        }
        return result;
    }

    /// <summary>The member of a COM collection with this exact name, or null.</summary>
    private static object? Named(object com, string name)
    {
        dynamic collection = com;
        try
        {
            int count = collection.Count;
            for (var i = 1; i <= count; i++)
            {
                object item = collection[i];
                if ((string)((dynamic)item).Name == name) return item;
                Release(item);
            }
            return null;
        }
        finally
        {
            Release(collection);
        }
    }

    private sealed class App(object com) : IExcelApp
    {
        private readonly dynamic _app = com;

        public int ProcessId => Call(() => Native.ProcessId((nint)(int)_app.Hwnd));

        public IReadOnlyList<string> WorkbookNames() => Call(() => Each<string>((object)_app.Workbooks, b => (string)b.Name));

        public string? ActiveWorkbookName() => Call(() =>
        {
            var book = _app.ActiveWorkbook;
            if (book is null) return null;
            try { return (string?)book.Name; }
            finally { Release(book); }
        });

        public IExcelWorkbook? Workbook(string name) => Call(() =>
            Named((object)_app.Workbooks, name) is { } book ? new Book((object)_app, book) : (IExcelWorkbook?)null);

        public string AddWorkbook() => Call(() =>
        {
            var books = _app.Workbooks;
            try
            {
                var book = books.Add();
                try { return (string)book.FullName; }
                finally { Release(book); }
            }
            finally { Release(books); }
        });

        public void Dispose() => Release((object)_app);
    }

    private sealed class Book(object app, object com) : IExcelWorkbook
    {
        private readonly dynamic _app = app;
        private readonly dynamic _book = com;

        public string Name => Call(() => (string)_book.Name);
        public string FullName => Call(() => (string)_book.FullName);
        public bool IsReadOnly => Call(() => (bool)_book.ReadOnly);

        public IReadOnlyList<string> SheetNames() => Call(() => Each<string>((object)_book.Worksheets, s => (string)s.Name));

        public string? ActiveSheetName()
        {
            var active = Call(() =>
            {
                var sheet = _book.ActiveSheet;
                if (sheet is null) return null;
                try { return (string?)sheet.Name; }
                finally { Release(sheet); }
            });
            // A chart sheet in front is no worksheet.
            return active is not null && SheetNames().Contains(active, StringComparer.Ordinal) ? active : null;
        }

        public IExcelSheet? Sheet(string name) => Call(() =>
            Named((object)_book.Worksheets, name) is { } sheet ? new Sheet((object)_app, sheet) : (IExcelSheet?)null);

        public void SaveAsXlsx(string path) => Call(() =>
        {
            // Alerts off, so Excel replaces the empty reservation file without asking.
            bool alerts = _app.DisplayAlerts;
            _app.DisplayAlerts = false;
            try { _book.SaveAs(path, XlOpenXmlWorkbook); }
            finally { _app.DisplayAlerts = alerts; }
        });

        public void Dispose() => Release((object)_book);
    }

    private sealed class Sheet(object app, object com) : IExcelSheet
    {
        private readonly dynamic _app = app;
        private readonly dynamic _sheet = com;

        public string Name => Call(() => (string)_sheet.Name);
        public bool IsProtected => Call(() => (bool)_sheet.ProtectContents);

        /// <summary>Runs work on the range at this address and releases it.</summary>
        private T OnRange<T>(string address, Func<dynamic, T> work) => Call(() =>
        {
            object range = _sheet.Range[address];
            try { return work(range); }
            finally { Release(range); }
        });

        private void OnRange(string address, Action<dynamic> work) => OnRange(address, r =>
        {
            work(r);
            return 0;
        });

        public ExcelCell[,] Read(RangeAddress range) => OnRange(range.Text, r =>
        {
            object? values = r.Value2;
            object? formulas = r.Formula;
            var result = new ExcelCell[range.Rows, range.Columns];
            // One cell comes back as a scalar, more as a 1-based array; the result is 0-based.
            if (values is not object[,] v)
            {
                result[0, 0] = CellOf(values, formulas);
                return result;
            }
            var f = formulas as object[,];
            for (var row = 0; row < range.Rows; row++)
            {
                for (var col = 0; col < range.Columns; col++)
                {
                    result[row, col] = CellOf(v[v.GetLowerBound(0) + row, v.GetLowerBound(1) + col],
                        f?[f.GetLowerBound(0) + row, f.GetLowerBound(1) + col]);
                }
            }
            return result;
        });

        private static ExcelCell CellOf(object? value, object? formula)
            => new(ValueOf(value), formula is string text && text.StartsWith('=') ? text : null);

        /// <summary>Value2: a double, text, a bool, an error as an Int32 (its low word is Excel's error number), or nothing.</summary>
        private static ExcelValue ValueOf(object? value) => value switch
        {
            null or DBNull => ExcelValue.Empty,
            double d => ExcelValue.Of(d),
            string s => ExcelValue.Of(s),
            bool b => ExcelValue.Of(b),
            int e => ExcelValue.Error(e & 0xFFFF),
            _ => ExcelValue.Of(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
        };

        public void WriteNumber(CellAddress cell, double value) => OnRange(cell.ToString(), r => { r.Value2 = value; });

        // The leading apostrophe is Excel's text marker: the cell keeps the text, the marker is not part of it.
        public void WriteText(CellAddress cell, string text, bool asText)
            => OnRange(cell.ToString(), r => { r.Value2 = asText ? "'" + text : text; });

        public void WriteFormula(CellAddress cell, string formula) => OnRange(cell.ToString(), r => { r.Formula = formula; });

        public void CalculateIfManual(IReadOnlyCollection<CellAddress> cells)
        {
            if (cells.Count == 0 || Call(() => (int)_app.Calculation) != XlCalculationManual) return;
            foreach (var cell in cells)
            {
                OnRange(cell.ToString(), r => { r.Calculate(); });
            }
        }

        public ExcelFormat ReadFormat(RangeAddress range) => OnRange(range.Text, r =>
        {
            var font = r.Font;
            try
            {
                // A mixed range answers null (DBNull) for either.
                object? bold = font.Bold;
                object? format = r.NumberFormat;
                return new ExcelFormat(bold as bool?, format as string);
            }
            finally { Release(font); }
        });

        public void SetBold(RangeAddress range, bool bold) => OnRange(range.Text, r =>
        {
            var font = r.Font;
            try { font.Bold = bold; }
            finally { Release(font); }
        });

        public void SetNumberFormat(RangeAddress range, string code) => OnRange(range.Text, r => { r.NumberFormat = code; });

        public void AutoFitColumns(RangeAddress range) => OnRange(range.Text, r =>
        {
            var columns = r.Columns;
            try { columns.AutoFit(); }
            finally { Release(columns); }
        });

        public void Dispose() => Release((object)_sheet);
    }
}
