namespace Privenex.Adapters.Documents;

/// <summary>
/// <para>Side-by-side comparison of two extracted documents.</para>
/// <para>Spreadsheets and tables are compared row by row, with rows matched on a key column rather than by position, so an inserted row does not show up as every row below it having changed.</para>
/// <para>Body text is compared with an ordered diff, which is what the reader expects of prose.</para>
/// </summary>
public static class DocumentCompare
{
	/// <summary>The comparison table's columns: what changed, where, and the two sides.</summary>
	public static readonly IReadOnlyList<string> Columns = ["Change", "Location", "Item", "Before", "After"];

	/// <summary>A full comparison is a reading sample, not a log.</summary>
	public const int MaxRows = 500;

	/// <summary>A cell is cut down; a whole paragraph in a cell is unreadable.</summary>
	public const int MaxCell = 300;

	/// <summary>
	/// <para>Compares <paramref name="a"/> with <paramref name="b"/>.</para>
	/// <para><paramref name="keyColumn"/> is the column rows are matched on; when it is blank or absent the first column is used.</para>
	/// </summary>
	public static CompareResult Compare(ExtractedDocument a, ExtractedDocument b, string keyColumn)
	{
		int added = 0, removed = 0, changed = 0;
		var rows = new List<IReadOnlyList<string>>();
		var truncated = false;
		void add(string change, string location, string item, string before, string after)
		{
			switch (change)
			{
				case "added": added++; break;
				case "removed": removed++; break;
				case "changed": changed++; break;
			}
			// Counts keep rising after the cap, so the totals describe the whole comparison even
			// when only the first MaxRows rows are kept.
			if (rows.Count >= MaxRows) { truncated = true; return; }
			rows.Add([change, Cut(location), Cut(item), Cut(before), Cut(after)]);
		}

		var sheetsA = Sheets(a);
		var sheetsB = Sheets(b);
		// Falls back to the text diff when either side has no tables at all, so a document
		// compared with a spreadsheet is read as lines on both sides.
		if (sheetsA.Count > 0 && sheetsB.Count > 0)
			foreach (var (sa, sb) in Pair(sheetsA, sheetsB, add))
				CompareSheet(sa, sb, keyColumn, a.Kind == UnitKind.Sheet, add);
		else
			CompareText(a, b, add);

		return new CompareResult(
			Cut(a.FileName + " compared with " + b.FileName),
			Columns, rows, added, removed, changed, truncated);
	}

	/// <summary>
	/// Keeps MaxCell - 1 characters and adds one ellipsis, so a cut cell is exactly MaxCell
	/// characters long: 300 for a 1,000-character paragraph.
	/// </summary>
	private static string Cut(string s) => s.Length > MaxCell ? s[..(MaxCell - 1)] + "…" : s;

	// ── Spreadsheets and tables ─────────────────────────────────────

	/// <summary>A sheet or table with its rows already flattened into text.</summary>
	private sealed record SheetRows(string Name, IReadOnlyList<(int Row, IReadOnlyList<string> Cells)> Rows);

	private static List<SheetRows> Sheets(ExtractedDocument d)
	{
		var result = new List<SheetRows>();
		foreach (var unit in d.Units)
		{
			if (d.Kind == UnitKind.Sheet)
			{
				// Every table of one sheet is one compared table.
				var all = unit.Tables.SelectMany(t => t.Rows.Select((r, i) => (t.FirstRow + i, r))).ToList();
				if (all.Count > 0) result.Add(new SheetRows(unit.Label, all));
				continue;
			}
			var n = 0;
			foreach (var t in unit.Tables)
			{
				n++;
				result.Add(new SheetRows(unit.Label + $" table {n}", t.Rows.Select((r, i) => (i + 1, r)).ToList()));
			}
		}
		return result;
	}

	/// <summary>
	/// <para>Pairs the rows of the two documents.</para>
	/// <para>Sheets pair by name, so renaming a tab shows Removed and Added; when there is exactly one sheet a side, they pair regardless of name.</para>
	/// </summary>
	private static IEnumerable<(SheetRows A, SheetRows B)> Pair(
		List<SheetRows> a, List<SheetRows> b, Action<string, string, string, string, string> add)
	{
		// With a single sheet a side, the names are never compared, so no sheet-level removed or
		// added is reported.
		if (a.Count == 1 && b.Count == 1) { yield return (a[0], b[0]); yield break; }
		foreach (var s in a)
		{
			// A name that is present twice in the second file matches only its first.
			var match = b.FirstOrDefault(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase));
			if (match is null) add("removed", s.Name, "Whole sheet or table", $"{s.Rows.Count} rows", string.Empty);
			else yield return (s, match);
		}
		foreach (var x in b.Where(x => !a.Any(y => string.Equals(y.Name, x.Name, StringComparison.OrdinalIgnoreCase))))
			add("added", x.Name, "Whole sheet or table", string.Empty, $"{x.Rows.Count} rows");
	}

	/// <summary>Compares the rows of two sheets or tables, matched on the key column.</summary>
	private static void CompareSheet(SheetRows a, SheetRows b, string keyColumn, bool rowNumbers, Action<string, string, string, string, string> add)
	{
		var headerA = HeaderIndex(a);
		var headerB = HeaderIndex(b);
		var headerRowA = headerA < 0 ? Array.Empty<string>() : a.Rows[headerA].Cells;
		var headerRowB = headerB < 0 ? Array.Empty<string>() : b.Rows[headerB].Cells;
		var keyA = KeyIndex(headerRowA, keyColumn);
		var keyB = KeyIndex(headerRowB, keyColumn);
		var dataA = Keyed(a, headerA, keyA);
		var dataB = Keyed(b, headerB, keyB);

		// Columns by name, so a reordered spreadsheet compares its values rather than its layout.
		var columnsIndex = headerRowB.Select((h, i) => (h: TextUtil.Squash(h), i)).Where(x => x.h.Length > 0)
			.GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().i);
		var pairs = new List<(string Name, int FromA, int FromB)>();
		for (var i = 0; i < headerRowA.Count; i++)
		{
			var name = TextUtil.Squash(headerRowA[i]);
			if (name.Length == 0) continue;
			if (columnsIndex.TryGetValue(name, out var j)) pairs.Add((headerRowA[i], i, j));
			else add("removed", a.Name, "Column " + headerRowA[i], headerRowA[i], string.Empty);
		}
		foreach (var (name, j) in columnsIndex)
			if (!headerRowA.Any(h => TextUtil.Squash(h) == name)) add("added", b.Name, "Column " + headerRowB[j], string.Empty, headerRowB[j]);
		// Without a header in the first file, columns pair by position across the widest row of
		// either side, and each data row starts at index 0.
		if (headerRowA.Count == 0)
			pairs = Enumerable.Range(0, Math.Max(a.Rows.Select(r => r.Cells.Count).DefaultIfEmpty(0).Max(), b.Rows.Select(r => r.Cells.Count).DefaultIfEmpty(0).Max()))
				.Select(i => ($"column {i + 1}", i, i)).ToList();

		foreach (var (key, (row, cellsA)) in dataA)
		{
			if (!dataB.TryGetValue(key, out var other)) { add("removed", Where(a, row, " (first file)"), key, Summary(cellsA, headerRowA), string.Empty); continue; }
			foreach (var (name, fromA, fromB) in pairs)
			{
				var before = fromA < cellsA.Count ? cellsA[fromA] : string.Empty;
				var after = fromB < other.Cells.Count ? other.Cells[fromB] : string.Empty;
				// Leading and trailing spaces are ignored, but case is not, so a change of case in
				// a value is reported.
				if (!string.Equals(before.Trim(), after.Trim(), StringComparison.Ordinal))
					add("changed", Where(b, other.Row, string.Empty), key + " · " + name, before, after);
			}
		}
		foreach (var (key, (row, cellsB)) in dataB)
			if (!dataA.ContainsKey(key)) add("added", Where(b, row, string.Empty), key, string.Empty, Summary(cellsB, headerRowB));
	}

	/// <summary>The row a header must have: the first one with two or more filled cells.</summary>
	private static int HeaderIndex(SheetRows s)
	{
		// Only the first ten rows are searched; a header further down is treated as data and the
		// first column is the key.
		for (var i = 0; i < Math.Min(10, s.Rows.Count); i++)
			if (s.Rows[i].Cells.Count(c => c.Length > 0) >= 2) return i;
		return -1;
	}

	private static int KeyIndex(IReadOnlyList<string> header, string keyColumn)
	{
		if (!string.IsNullOrWhiteSpace(keyColumn))
		{
			var wanted = TextUtil.Squash(keyColumn);
			for (var i = 0; i < header.Count; i++) if (TextUtil.Squash(header[i]) == wanted) return i;
			// An exact match wins over a partial one; when nothing matches, the key is the first
			// column rather than an error.
			for (var i = 0; i < header.Count; i++) if (TextUtil.Squash(header[i]).Contains(wanted, StringComparison.Ordinal)) return i;
		}
		return 0;
	}

	/// <summary>Rows keyed by their key cell; a key that repeats is numbered so neither row is lost.</summary>
	private static Dictionary<string, (int Row, IReadOnlyList<string> Cells)> Keyed(SheetRows s, int header, int key)
	{
		// Keys match without regard to case, so "abc" in one file and "ABC" in the other are the
		// same row.
		var result = new Dictionary<string, (int, IReadOnlyList<string>)>(StringComparer.OrdinalIgnoreCase);
		// With no header found, header is -1, so every row, from the first, is data.
		for (var i = header + 1; i < s.Rows.Count; i++)
		{
			var (row, cells) = s.Rows[i];
			var k = key < cells.Count ? cells[key].Trim() : string.Empty;
			// A blank key falls back to the row number, which matches rows by position instead, so
			// those rows can cascade.
			if (k.Length == 0) k = $"row {row}";
			var unique = k;
			// A second "A" becomes "A (2)", a third "A (3)"; repeats then match between files in
			// the order they appear.
			for (var n = 2; result.ContainsKey(unique); n++) unique = $"{k} ({n})";
			result[unique] = (row, cells);
		}
		return result;
	}

	private static string Summary(IReadOnlyList<string> cells, IReadOnlyList<string> header)
		=> string.Join("; ", cells.Select((c, i) => (c, i)).Where(x => x.c.Length > 0)
			.Select(x => x.i < header.Count && header[x.i].Length > 0 ? header[x.i] + ": " + x.c : x.c));

	private static string Where(SheetRows s, int row, string suffix) => $"{s.Name} row {row}{suffix}";

	// ── Body text ───────────────────────────────────────────────────

	private sealed record Line(string Text, string Location);

	private static List<Line> LinesOf(ExtractedDocument d)
		=> d.Units.SelectMany(u => u.Lines.Select(l => new Line(l, u.Label))
			.Concat(u.Tables.SelectMany(t => t.Rows.Select(r => new Line(string.Join(" | ", r), u.Label)))))
			.Where(l => l.Text.Trim().Length > 0).ToList();

	/// <summary>An ordered diff: a stretch removed and another inserted where a stretch was edited.</summary>
	private static void CompareText(ExtractedDocument a, ExtractedDocument b, Action<string, string, string, string, string> add)
	{
		var la = LinesOf(a);
		var lb = LinesOf(b);
		var ops = Diff(la.Select(l => l.Text).ToList(), lb.Select(l => l.Text).ToList());
		var i = 0;
		while (i < ops.Count)
		{
			var removed = new List<int>();
			while (i < ops.Count && ops[i].Kind == '-') removed.Add(ops[i++].A);
			var inserted = new List<int>();
			while (i < ops.Count && ops[i].Kind == '+') inserted.Add(ops[i++].B);
			var pairs = Math.Min(removed.Count, inserted.Count);
			for (var n = 0; n < pairs; n++)
				add("changed", lb[inserted[n]].Location, string.Empty, la[removed[n]].Text, lb[inserted[n]].Text);
			foreach (var r in removed.Skip(pairs)) add("removed", la[r].Location + " (first file)", string.Empty, la[r].Text, string.Empty);
			foreach (var x in inserted.Skip(pairs)) add("added", lb[x].Location, string.Empty, string.Empty, lb[x].Text);
		}
	}

	/// <summary>
	/// <para>An ordered diff of two texts: the operations that turn <paramref name="a"/> into <paramref name="b"/>.</para>
	/// <para>Lines unchanged at either end are stripped first, which is what makes a long paragraph with a small edit cost almost nothing; the dynamic programme only runs on what is left between.</para>
	/// </summary>
	internal static List<(char Kind, int A, int B)> Diff(IReadOnlyList<string> a, IReadOnlyList<string> b)
	{
		int head = 0;
		while (head < a.Count && head < b.Count && a[head] == b[head]) head++;
		int tailA = a.Count, tailB = b.Count;
		// The tail stops at head on both sides, so a line already counted in the common head is
		// never counted again in the tail, even when one text is a prefix of the other.
		while (tailA > head && tailB > head && a[tailA - 1] == b[tailB - 1]) { tailA--; tailB--; }
		int n = tailA - head, m = tailB - head;
		var ops = new List<(char, int, int)>();
		// The table holds (n+1)·(m+1) ints; above four million cells, e.g. 2,001 by 2,001 lines,
		// the quadratic cost is not paid. The fallback ignores order and repeats, so a moved or
		// duplicated line does not show.
		if ((long)n * m > 4_000_000L)
		{
			// Too long for the table: fall back to set difference rather than time out.
			var inB = b.Skip(head).Take(m).ToHashSet(StringComparer.Ordinal);
			var inA = a.Skip(head).Take(n).ToHashSet(StringComparer.Ordinal);
			for (var i = head; i < tailA; i++) if (!inB.Contains(a[i])) ops.Add(('-', i, -1));
			for (var j = head; j < tailB; j++) if (!inA.Contains(b[j])) ops.Add(('+', -1, j));
			return ops;
		}
		var table = new int[n + 1, m + 1];
		// Filled from the end: table[i, j] is the longest common subsequence of a[head+i..] and
		// b[head+j..], and the row and column at index n and m stay zero.
		for (var i = n - 1; i >= 0; i--)
			for (var j = m - 1; j >= 0; j--)
				table[i, j] = a[head + i] == b[head + j] ? table[i + 1, j + 1] + 1 : Math.Max(table[i + 1, j], table[i, j + 1]);
		int x = 0, y = 0;
		while (x < n || y < m)
		{
			if (x < n && y < m && a[head + x] == b[head + y]) { x++; y++; continue; }
			if (y < m && (x == n || table[x, y + 1] >= table[x + 1, y]))
			{
				// On a tie between dropping a line of a and taking a line of b, the removal goes
				// first, so an edited stretch comes out as its removals followed by its
				// insertions, which is the shape CompareText pairs up as changes.
				if (x < n && table[x + 1, y] == table[x, y + 1]) { ops.Add(('-', head + x, -1)); x++; continue; }
				ops.Add(('+', -1, head + y)); y++; continue;
			}
			ops.Add(('-', head + x, -1)); x++;
		}
		return ops;
	}
}
