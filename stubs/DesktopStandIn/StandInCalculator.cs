// Stands in for Windows Calculator's Standard and Scientific pages as UI Automation sees them:
// the buttons by AutomationId, the mode list, and the CalculatorResults display ("Display is N").
using System.Globalization;

namespace DesktopStandIn;

/// <summary>
/// Evaluates the buttons pressed as Windows Calculator does: the Standard page works left to right
/// (immediate execution, with its "a ± b %" rule); the Scientific page keeps precedence and brackets.
/// </summary>
internal sealed class StandInCalculator
{
    private static readonly HashSet<string> Shared =
    [
        "num0Button", "num1Button", "num2Button", "num3Button", "num4Button", "num5Button", "num6Button",
        "num7Button", "num8Button", "num9Button", "decimalSeparatorButton", "plusButton", "minusButton",
        "multiplyButton", "divideButton", "equalButton", "clearButton", "clearEntryButton", "squareRootButton",
        "TogglePaneButton", "CalculatorResults",
    ];

    private static readonly HashSet<string> StandardOnly = ["percentButton"];
    private static readonly HashSet<string> ScientificOnly = ["openParenthesisButton", "closeParenthesisButton", "piButton"];

    private bool _scientific;
    private string? _entry;            // the number being typed, invariant text
    private decimal _shown;            // the value on the display when nothing is being typed
    private string? _error;
    private decimal? _acc;             // Standard: the running total
    private char? _op;                 // Standard: the pending operator
    private readonly List<object> _tokens = [];   // Scientific: numbers, operators and brackets so far

    public bool Has(string id) => Shared.Contains(id) || (_scientific ? ScientificOnly : StandardOnly).Contains(id);

    public bool SelectMode(string mode)
    {
        if (mode is not ("Standard" or "Scientific")) return false;
        _scientific = mode == "Scientific";
        Clear();
        return true;
    }

    public bool Press(string id)
    {
        if (!Has(id)) return false;
        if (id == "clearButton") { Clear(); return true; }
        if (id == "clearEntryButton") { _entry = "0"; _error = null; return true; }
        if (_error is not null)
        {
            // After an error only a digit (which starts over) does anything.
            if (!id.StartsWith("num", StringComparison.Ordinal)) return true;
            Clear();
        }
        try
        {
            switch (id)
            {
                case var d when d.StartsWith("num", StringComparison.Ordinal):
                    if ((_entry?.Count(char.IsAsciiDigit) ?? 0) < 16) _entry = _entry is null or "0" ? d[3..4] : _entry + d[3];
                    break;
                case "decimalSeparatorButton":
                    _entry = _entry is null ? "0." : _entry.Contains('.') ? _entry : _entry + ".";
                    break;
                case "plusButton": Operator('+'); break;
                case "minusButton": Operator('-'); break;
                case "multiplyButton": Operator('*'); break;
                case "divideButton": Operator('/'); break;
                case "percentButton": Percent(); break;
                case "openParenthesisButton": _tokens.Add('('); break;
                case "closeParenthesisButton":
                    TakeEntry();
                    _tokens.Add(')');
                    break;
                case "equalButton": Equal(); break;
                default: return false;   // squareRoot, pi: not pressed by anything here
            }
        }
        catch (DivideByZeroException) { _error = "Cannot divide by zero"; }
        catch (OverflowException) { _error = "Overflow"; }
        return true;
    }

    public string Display(CultureInfo culture) =>
        _error ?? "Display is " + (_entry is not null ? Typed(_entry, culture) : Format(_shown, culture));

    private void Clear()
    {
        (_entry, _shown, _error, _acc, _op) = (null, 0m, null, null, null);
        _tokens.Clear();
    }

    private static decimal Value(string text) => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private void Operator(char op)
    {
        if (_scientific)
        {
            // An operator with no number before it works on what the display shows (0 at the start).
            if (_entry is null && (_tokens.Count == 0 || _tokens[^1] is '(')) _tokens.Add(_shown);
            TakeEntry();
            if (_tokens[^1] is char c && c is '+' or '-' or '*' or '/') _tokens[^1] = op;
            else _tokens.Add(op);
            return;
        }
        // Standard: each operator first finishes the pending one, left to right.
        if (_entry is not null) _shown = _op is { } pending && _acc is { } a ? Apply(a, pending, Value(_entry)) : Value(_entry);
        (_acc, _op, _entry) = (_shown, op, null);
    }

    /// <summary>Standard's %: b becomes a × b ÷ 100 after + or −, and b ÷ 100 after × or ÷.</summary>
    private void Percent()
    {
        var b = _entry is not null ? Value(_entry) : _shown;
        var v = _op is '+' or '-' && _acc is { } a ? a * b / 100 : _op is '*' or '/' ? b / 100 : 0m;
        _entry = v.ToString(CultureInfo.InvariantCulture);
    }

    private void Equal()
    {
        if (_scientific)
        {
            TakeEntry();
            if (_tokens.Count == 0) return;
            while (_tokens.Count(t => t is '(') > _tokens.Count(t => t is ')')) _tokens.Add(')');
            var i = 0;
            _shown = Sum(ref i);
            _tokens.Clear();
            return;
        }
        if (_op is { } op && _acc is { } a) _shown = Apply(a, op, _entry is not null ? Value(_entry) : a);
        else if (_entry is not null) _shown = Value(_entry);
        (_acc, _op, _entry) = (null, null, null);
    }

    private void TakeEntry()
    {
        if (_entry is null) return;
        _tokens.Add(Value(_entry));
        _shown = Value(_entry);
        _entry = null;
    }

    // Scientific: precedence by recursive descent over the tokens pressed.
    private decimal Sum(ref int i)
    {
        var v = Product(ref i);
        while (i < _tokens.Count && _tokens[i] is char c && c is '+' or '-') { i++; v = Apply(v, c, Product(ref i)); }
        return v;
    }

    private decimal Product(ref int i)
    {
        var v = Operand(ref i);
        while (i < _tokens.Count && _tokens[i] is char c && c is '*' or '/') { i++; v = Apply(v, c, Operand(ref i)); }
        return v;
    }

    private decimal Operand(ref int i)
    {
        if (i >= _tokens.Count) return 0m;
        if (_tokens[i++] is decimal d) return d;
        var v = Sum(ref i);   // after '('
        if (i < _tokens.Count && _tokens[i] is ')') i++;
        return v;
    }

    private static decimal Apply(decimal a, char op, decimal b) => op switch
    {
        '+' => a + b, '-' => a - b, '*' => a * b,
        _ => b == 0 ? throw new DivideByZeroException() : a / b,
    };

    /// <summary>A number being typed, grouped, keeping a trailing separator or zeros.</summary>
    private static string Typed(string entry, CultureInfo culture)
    {
        var dot = entry.IndexOf('.');
        var integer = decimal.Parse(dot < 0 ? entry : entry[..dot], CultureInfo.InvariantCulture).ToString("#,0", culture);
        return dot < 0 ? integer : integer + culture.NumberFormat.NumberDecimalSeparator + entry[(dot + 1)..];
    }

    /// <summary>A result as Calculator shows it: 16 significant digits, grouped; exponent form from 1e16.</summary>
    private static string Format(decimal value, CultureInfo culture)
    {
        if (value == 0) return "0";
        var exponent = (int)Math.Floor(Math.Log10((double)Math.Abs(value)));
        if (exponent >= 16)
        {
            var mantissa = Math.Round(value / Pow10(exponent), 15);
            return mantissa.ToString("0.###############", culture) + "e+" + exponent.ToString(CultureInfo.InvariantCulture);
        }
        var rounded = Math.Round(value, Math.Min(28, 15 - exponent), MidpointRounding.AwayFromZero);
        return rounded.ToString("#,0.############################", culture);
    }

    private static decimal Pow10(int n)
    {
        var p = 1m;
        for (var k = 0; k < n; k++) p *= 10m;
        return p;
    }
}
