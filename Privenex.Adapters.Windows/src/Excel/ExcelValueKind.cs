using System;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>The kind of value one cell holds.</summary>
public enum ExcelValueKind
{
    /// <summary>
    /// Empty is the first member, so a default ExcelValueKind is Empty.
    /// </summary>
    Empty,
    Number,
    Text,
    Boolean,
    Error,
}
