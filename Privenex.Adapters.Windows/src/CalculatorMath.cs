using System.Globalization;
using System.Text;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Translation of arithmetic into the buttons on Windows Calculator, and the tolerance upon which a
/// result readback is a comparison rather than an assertion: a Calculator that shows the right number
/// in a format we did not expect must still be recognized as that number — but never as any other
/// number. Pure; nothing here touches the desktop.
/// </summary>
public static class CalculatorMath
{
    /// <summary>Longest expression accepted (a deliberately small, closed grammar).</summary>
    public const int MaxLength = 64;

    /// <summary>Most digits any one number may have.</summary>
    public const int MaxDigitsPerNumber = 16;

    /// <summary>Most nested parentheses accepted.</summary>
    public const int MaxParenDepth = 8;

    private abstract record Token();

    private sealed record Num(string Text, decimal Value) : Token;

    private sealed record Op(char Symbol) : Token;

    private sealed record Paren(bool Open) : Token;

    private sealed record Percent() : Token;

    /// <summary>Translate an arithmetic expression; throws for anything outside the small grammar.</summary>
    public static CalculatorPlan Plan(string expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        if (expression.Length > MaxLength)
            throw Invalid("That calculation is too long for me to enter.");
        var tokens = Tokenize(expression);
        var hasParens = tokens.Any(t => t is Paren);
        var hasPercent = tokens.Any(t => t is Percent);
        CheckGrammar(tokens);
        decimal value;
        CalculatorMode mode;
        try
        {
            // Percent plans skip Evaluator, which has no case for a Percent token. CheckGrammar
            // has already limited them to the four-token form "a op b %".
            if (hasPercent)
            {
                value = StandardPercent(tokens);
                mode = CalculatorMode.Standard;           // "a ± b %" is a standard-page button
            }
            else
            {
                var evaluated = new Evaluator(tokens).Expression();
                // The mode turns on whether Calculator's left-to-right entry gives the precedence
                // answer. For "2+3*4" precedence gives 14 but left to right gives 20, so it goes
                // to Scientific. "2*3+4" gives 10 either way, so it stays on Standard. Any bracket
                // forces Scientific.
                var unparenthesized = hasParens ? (decimal?)null : LeftToRight(tokens);
                value = evaluated;
                mode = unparenthesized is not null && unparenthesized == evaluated
                    ? CalculatorMode.Standard             // left to right gives the same answer
                    : CalculatorMode.Scientific;          // brackets or precedence the standard page cannot keep
            }
        }
        catch (DivideByZeroException)
        {
            // Apply throws this explicitly when dividing by a zero operand, so a zero divisor
            // never reaches decimal division.
            throw Invalid("That calculation divides by zero, which has no answer.");
        }
        catch (OverflowException)
        {
            // Raised when a product or sum leaves decimal's range.
            throw Invalid("That result is too large for me to check.");
        }
        var buttons = new List<string>();
        foreach (var token in tokens)
            switch (token)
            {
                case Num num:
                    // Each character is one button press, so "1.5" is num1Button,
                    // decimalSeparatorButton, num5Button. The number's Text is kept as typed so
                    // the presses reproduce it exactly.
                    buttons.AddRange(num.Text.Select(c => c == '.' ? "decimalSeparatorButton" : $"num{c}Button"));
                    break;
                case Op op:
                    // Tokenize produces only these four symbols, so the default arm is always '/'.
                    buttons.Add(op.Symbol switch { '+' => "plusButton", '-' => "minusButton",
                                                   '*' => "multiplyButton", _ => "divideButton" });
                    break;
                case Paren paren:
                    buttons.Add(paren.Open ? "openParenthesisButton" : "closeParenthesisButton");
                    break;
                case Percent:
                    buttons.Add("percentButton");
                    break;
            }
        buttons.Add("equalButton");
        return new CalculatorPlan(Canonical(tokens), buttons, mode, value);
    }

    /// <summary>Shortest round-trip text for a value, as the expectations record it.</summary>
    public static string Format(decimal value) =>
        (value == 0 ? 0m : value).ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// A number read from the end of a result display in the given culture. Bidirectional marks are
    /// dropped and digits of any script are read as ASCII; the trailing run of digits, separators,
    /// group marks, signs and exponent letters is taken as the number. The last decimal separator
    /// splits it; the integer part may hold only digits and group marks, the fraction only digits.
    /// </summary>
    public static bool TryParseDisplay(string text, CultureInfo culture, out DisplayNumber number)
    {
        number = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        ArgumentNullException.ThrowIfNull(culture);
        var info = culture.NumberFormat;
        var dec = info.NumberDecimalSeparator;
        var group = info.NumberGroupSeparator;
        // Drop the bidirectional marks Windows inserts around text, and read every digit as ASCII.
        var storage = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // These are the left-to-right, right-to-left and Arabic letter marks, plus the
            // embedding, override and isolate controls. They are dropped so they cannot split a
            // digit run.
            if (c is '\u200E' or '\u200F' or '\u061C' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069'))
            {
                continue;
            }
            // char.GetNumericValue maps digits of any script, for example Arabic-Indic, onto ASCII
            // 0–9.
            storage.Append(char.IsDigit(c) ? (char)('0' + char.GetNumericValue(c)) : c);
        }
        text = storage.ToString().TrimEnd();
        // A plain space counts as a group mark only when the culture's own group separator is
        // whitespace. Otherwise a space ends the number.
        var groupIsSpace = group.Length > 0 && group.All(char.IsWhiteSpace);
        bool Grouping(char c) =>
            char.IsAsciiDigit(c) || dec.Contains(c) || group.Contains(c) ||
            // group marks and decimal separators of other cultures, signs and exponent letters
            c is ',' or '.' or '’' or '\'' or '−' or '-' or '+' or 'E' or 'e' or '\u00A0' or '\u202F' ||
            (groupIsSpace && c == ' ');
        bool Foreign(char c) =>
            !char.IsAsciiDigit(c) &&
            !(group.Contains(c) || c is ' ' or '\'' or ',' or '.' or '\u00A0' or '’' or '\u202F');
        var end = text.Length;
        // The scan walks back from the end and keeps only the trailing run of number characters,
        // so a label before the number is dropped.
        while (end > 0 && Grouping(text[end - 1]))
        {
            end--;
        }
        text = text[end..].Trim().TrimStart('+');
        // The backward scan takes exponent letters, so the run can start with an 'e' that ends a
        // preceding word. Such a letter is stripped here.
        while (text.Length > 0 && (text[0] == 'E' || text[0] == 'e'))
        {
            text = text[1..].TrimStart();
        }
        if (text.Length == 0 || !text.Any(char.IsAsciiDigit))
        {
            return false;
        }
        // Both the ASCII hyphen and U+2212 are read as a sign, since a display may use either.
        var negative = text[0] is '-' or '\u2212';
        if (negative)
        {
            text = text[1..];
        }
        // Scientific display: <mantissa>E<exponent>, moving the exponent onto the arithmetic.
        var exponent = 0;
        var marker = text.IndexOfAny(['e', 'E']);
        if (marker >= 0)
        {
            // The exponent is limited to ±28 because no wider shift fits the decimal scale. The
            // loop below then runs at most 28 times.
            if (!int.TryParse(text[(marker + 1)..].Replace('−', '-'), NumberStyles.AllowLeadingSign,
                              CultureInfo.InvariantCulture, out exponent) || Math.Abs(exponent) > 28)
            {
                return false;
            }
            text = text[..marker];
        }
        // The last decimal separator splits the number; the integer part is digits and group marks.
        var split = text.LastIndexOf(dec, StringComparison.Ordinal);
        var integer = split >= 0 ? text[..split] : text;
        var fraction = split < 0 ? string.Empty : text[(split + dec.Length)..];
        var intDigits = new string(integer.Where(char.IsAsciiDigit).ToArray());
        // Group marks may appear only left of the separator, and signs, letters or a second minus
        // there reject the read.
        if (integer.Any(Foreign))
        {
            return false;
        }
        if (fraction.Any(c => !char.IsAsciiDigit(c)) || intDigits.Length == 0 && fraction.Length == 0)
        {
            return false;
        }
        if (!decimal.TryParse((intDigits.Length == 0 ? "0" : intDigits) + (fraction.Length > 0 ? "." + fraction : string.Empty),
                              NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var magnitude))
        {
            return false;
        }
        try
        {
            // Scaling one power of ten at a time keeps it exact in decimal. Only growth past
            // decimal's range overflows, and that fails the read instead of throwing.
            for (var step = 0; step < Math.Abs(exponent); step++)
            {
                magnitude = exponent > 0 ? magnitude * 10m : magnitude / 10m;
            }
        }
        catch (OverflowException)
        {
            return false;
        }
        // Leading zeros are not significant: "0.00123" counts 3. Trailing zeros in the fraction do
        // count.
        var digits = (intDigits.TrimStart('0') + fraction).TrimStart('0').Length;
        number = new DisplayNumber(negative ? -magnitude : magnitude, fraction.Length, digits, marker >= 0);
        return true;
    }

    /// <summary>
    /// Whether a Calculator display (number plus the mode Calculator recognized it in) is this value.
    /// An exact match always passes (up to decimal's rounding in the last of its 28 digits: "2/3*3" is
    /// planned as 2.0000000000000000000000000001 and Calculator shows 2); beyond it, the display needs
    /// at least 15 significant digits and must be, in exponent notation, within a relative 1e-14 of
    /// the value, or in fixed point, the value rounded to the shown decimals or within one unit of
    /// the last shown digit.
    /// </summary>
    public static bool Matches(decimal expected, DisplayNumber shown)
    {
        if (Math.Abs(shown.Value - expected) <= Math.Max(Math.Abs(expected), 1m) / 1_000_000_000_000_000_000_000_000m)
        {
            return true;
        }
        // Fewer than 15 significant digits means the display is not precise enough to stand for
        // the value. Only an exact match passes then.
        if (shown.Significant < 15)
        {
            return false;
        }
        if (shown.Exponent)
        {
            // Calculator rounds an exponent display, so a true result must agree to a relative 1e-14.
            var tolerance = Math.Abs(expected) / 100_000_000_000_000m;
            return Math.Abs(shown.Value - expected) <= tolerance;
        }
        // Math.Round accepts at most 28 decimals, which is the decimal scale limit. For example,
        // an expected 1/3 rounded to 15 shown decimals equals a display of 0.333333333333333.
        if (Math.Round(expected, Math.Min(shown.Decimals, 28), MidpointRounding.AwayFromZero) == shown.Value)
        {
            return true;
        }
        // Calculator rounds its display, so a true result may differ in its final shown digit.
        var ulp = 1m;
        for (var i = 0; i < shown.Decimals; i++)
        {
            ulp /= 10m;
        }
        return Math.Abs(shown.Value - expected) <= ulp;
    }

    private static List<Token> Tokenize(string expression)
    {
        var tokens = new List<Token>();
        // Only ASCII spaces are removed. Any other whitespace reaches the switch and is rejected.
        var text = expression.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (text.Length == 0 || !text.Any(char.IsAsciiDigit))
            throw Invalid("I need at least one number to enter.");
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsAsciiDigit(c) || c == '.')
            {
                var j = i;
                while (j < text.Length && (char.IsAsciiDigit(text[j]) || text[j] == '.')) j++;
                var literal = text[i..j];
                if (literal.Count(ch => ch == '.') > 1 || !literal.Any(char.IsAsciiDigit))
                    throw Invalid("One of the numbers isn't written in a way I can enter.");
                // The limit counts digits only. A decimal point does not count toward the 16.
                if (literal.Count(char.IsAsciiDigit) > MaxDigitsPerNumber)
                    throw Invalid("One of the numbers is longer than the Calculator can show.");
                // The literal is padded only for parsing: ".5" parses as "0.5" and "5." as "5.0".
                tokens.Add(new Num(literal, decimal.Parse(literal.StartsWith('.') ? "0" + literal :
                                                          literal.EndsWith('.') ? literal + "0" : literal,
                                                          NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)));
                i = j;
                continue;
            }
            switch (c)
            {
                case '*' or '+' or '-' or '/':
                    tokens.Add(new Op(c));
                    break;
                case '(':
                    tokens.Add(new Paren(Open: true));
                    break;
                case ')':
                    tokens.Add(new Paren(Open: false));
                    break;
                case '%':
                    tokens.Add(new Percent());
                    break;
                default:
                    throw Invalid("That calculation has a character I can't enter.");
            }
            i++;
        }
        return tokens;
    }

    private static void CheckGrammar(List<Token> tokens)
    {
        var depth = 0;
        var operandExpected = true;
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (operandExpected)
            {
                switch (token)
                {
                    case Paren paren when paren.Open:
                        if (++depth > MaxParenDepth)
                            throw Invalid("That calculation has too many brackets.");
                        continue;
                    case Num:
                        operandExpected = false;
                        continue;
                    // A minus in operand position is accepted only as the very first token. "3*-2"
                    // and "(-2)" are rejected.
                    case Op op when op.Symbol == '-' && i == 0:
                        continue;
                    default:
                        throw Invalid("That calculation isn't complete: an operator is missing a number.");
                }
            }
            switch (token)
            {
                case Op:
                    operandExpected = true;
                    continue;
                case Paren paren when !paren.Open:
                    if (--depth < 0)
                        throw Invalid("The brackets in that calculation don't match.");
                    continue;
                case Percent:
                    continue;
                default:
                    throw Invalid("That calculation is missing an operator between two numbers.");
            }
        }
        if (operandExpected)
            throw Invalid("That calculation isn't complete: it ends with an operator.");
        if (depth != 0)
            throw Invalid("The brackets in that calculation don't match.");
        var percents = tokens.Count(t => t is Percent);
        // The only % shape allowed is Num Op Num Percent. This is what StandardPercent casts its
        // indexes against.
        if (percents > 0 && (percents != 1 || tokens.Count != 4 || tokens[0] is not Num
                             || tokens[1] is not Op || tokens[2] is not Num || tokens[3] is not Percent))
            throw Invalid("I can only use % in a simple form such as 50 + 10%.");
    }

    // On the standard page "a ± b %" is one step: a ± (a × b ÷ 100) for + and −, a × (b ÷ 100)
    // for × and a ÷ (b ÷ 100) for ÷.
    private static decimal StandardPercent(List<Token> t)
    {
        var a = ((Num)t[0]).Value;
        var b = ((Num)t[2]).Value;
        return ((Op)t[1]).Symbol switch
        {
            '+' => a + a * b / 100,
            '-' => a - a * b / 100,
            '*' => a * (b / 100),
            _ => a / (b / 100)
        };
    }

    private static decimal LeftToRight(List<Token> tokens)
    {
        var i = 0;
        var pending = 0m;
        // Starting from zero with a pending '-' gives 0 - first number.
        var sign = '+';                                // a leading minus subtracts the first
        if (tokens[0] is Op leadingSign && leadingSign.Symbol == '-')  //  number from zero.
        {
            sign = '-';
            i = 1;
        }
        for (; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case Num num:
                    pending = Apply(pending, sign, num.Value);
                    break;
                case Op op:
                    sign = op.Symbol;
                    break;
            }
        }
        return pending;
    }

    private static decimal Apply(decimal a, char op, decimal b) => op switch
    {
        '+' => a + b, '-' => a - b, '*' => a * b, _ => b == 0 ? throw new DivideByZeroException() : a / b
    };

    private static string Canonical(List<Token> tokens)
    {
        var text = new StringBuilder();
        for (var i = 0; i < tokens.Count; i++)
            switch (tokens[i])
            {
                case Num num:
                    text.Append(num.Text);
                    break;
                case Op op:
                    if (i == 0)
                    {
                        text.Append(op.Symbol);
                    }
                    else
                    {
                        // The result is a canonical expression such as "-2 + 3 * (4)". A leading
                        // sign sits tight against the number, and binary operators are spaced.
                        text.Append(' ').Append(op.Symbol).Append(' ');
                    }
                    break;
                case Paren paren:
                    text.Append(paren.Open ? '(' : ')');
                    break;
                case Percent:
                    text.Append('%');
                    break;
            }
        return text.ToString();
    }

    private static AdapterException Invalid(string message) =>
        new(IpcErrorCode.ArgsInvalid, message, retryable: false, VerificationStatus.NotRun);

    // Standard arithmetic precedence, left to right; division by zero is a reportable problem.
    private sealed class Evaluator(List<Token> tokens)
    {
        private int _i;

        public decimal Expression()
        {
            var negate = _i < tokens.Count && tokens[_i] is Op { Symbol: '-' };
            if (negate)
            {
                _i++;
            }
            // A leading minus negates only the first term, so "-2*3" is -(2×3) = -6. LeftToRight
            // agrees, since it gives 0 - 2 = -2, then × 3 = -6.
            var left = negate ? -Term() : Term();
            while (_i < tokens.Count && tokens[_i] is Op { Symbol: '+' or '-' } op)
            {
                _i++;
                left = Apply(left, op.Symbol, Term());
            }
            return left;
        }

        private decimal Term()
        {
            var left = Factor();
            while (_i < tokens.Count && tokens[_i] is Op { Symbol: '*' or '/' } op)
            {
                _i++;
                left = Apply(left, op.Symbol, Factor());
            }
            return left;
        }

        private decimal Factor()
        {
            var token = tokens[_i++];
            if (token is Num num)
                return num.Value;
            // Any other token here is an opening bracket. CheckGrammar lets a minus stand in
            // operand position only at index 0, and Expression consumes that minus before reaching
            // a factor.
            var value = Expression();
            // This steps past the closing bracket. Balanced brackets are guaranteed by
            // CheckGrammar.
            _i++;                                       // the matching Paren
            return value;
        }
    }
}
