/*
 * Checks how a typed expression becomes a calculator plan: the page to use, the value expected and
 * the buttons to press. It also checks which expressions are refused, and how the display text is
 * read back per culture and compared with the planned value.
 */
using System.Globalization;
using Privenex.Adapters.Windows;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows.Tests;

public class CalculatorMathTests
{
    /// <summary>
    /// Scientific is chosen when left-to-right order would change the result, as 2+3*4 gives 20
    /// that way but 14 by precedence, or when brackets appear. Percent follows each row's rule, so
    /// 50+10% is 50+50*10/100 = 55.
    /// </summary>
    [Theory]
    [InlineData("2+3*4", CalculatorMode.Scientific, "14")]     // precedence differs from left to right
    [InlineData("2*3+4", CalculatorMode.Standard, "10")]       // same either way
    [InlineData("(1+2)*3", CalculatorMode.Scientific, "9")]    // any bracket
    [InlineData("50+10%", CalculatorMode.Standard, "55")]      // a + a*b/100
    [InlineData("200*10%", CalculatorMode.Standard, "20")]     // a * (b/100)
    [InlineData("-2*3", CalculatorMode.Standard, "-6")]        // leading minus negates the first term
    public void Plan_picks_the_page_and_value(string expression, CalculatorMode mode, string expected)
    {
        var plan = CalculatorMath.Plan(expression);
        Assert.Equal(mode, plan.Mode);
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), plan.Expected);
        // Every plan ends by pressing equals.
        Assert.Equal("equalButton", plan.Buttons[^1]);
    }

    [Fact]
    public void Plan_presses_each_character()
    {
        Assert.Equal(["num1Button", "decimalSeparatorButton", "num5Button", "plusButton", "num2Button", "equalButton"],
            CalculatorMath.Plan("1.5 + 2").Buttons);
    }

    /// <summary>
    /// Each row breaks a different limit: division by zero, a minus after an operator, a trailing
    /// operator, an open bracket, a percent that is not last, a power, and an operand with too many
    /// digits.
    /// </summary>
    [Theory]
    [InlineData("10/0")]
    [InlineData("3*-2")]
    [InlineData("1+")]
    [InlineData("(1+2")]
    [InlineData("50%+1")]
    [InlineData("2^3")]
    [InlineData("12345678901234567+1")]
    public void Plan_refuses_what_it_cannot_enter(string expression)
    {
        var ex = Assert.Throws<AdapterException>(() => CalculatorMath.Plan(expression));
        Assert.Equal(IpcErrorCode.ArgsInvalid, ex.Code);
    }

    [Theory]
    [InlineData("Display is 1,234.5", "en-US", "1234.5", true)]
    [InlineData("Display is 1.234,5", "de-DE", "1234.5", true)]
    [InlineData("Display is 0.3333333333333333", "en-US", "0.3333333333333333333333333333", true)]
    [InlineData("Display is 1.219326311126353e+17", "en-US", "121932631112635269", true)]
    [InlineData("Display is 2", "en-US", "2.0000000000000000000000000001", true)]     // 2/3*3 as decimal plans it
    [InlineData("Display is 0.33", "en-US", "0.3333333333333333333333333333", false)]   // too few digits to stand for it
    [InlineData("Display is 15", "en-US", "14", false)]
    public void Display_matches_only_the_same_number(string display, string culture, string expected, bool matches)
    {
        Assert.True(CalculatorMath.TryParseDisplay(display, new CultureInfo(culture), out var shown));
        // A display that is the expected decimal cut to the calculator's shorter precision
        // matches, such as 16 threes against 28, exponent form, or 2 for a planned
        // 2.0000000000000000000000000001. Too few digits (0.33) or another number (15 against 14)
        // does not.
        Assert.Equal(matches, CalculatorMath.Matches(decimal.Parse(expected, CultureInfo.InvariantCulture), shown));
    }

    /// <summary>
    /// Text with no single number in it, such as an error message, "1-2" or an empty string, is not
    /// read at all.
    /// </summary>
    [Theory]
    [InlineData("Cannot divide by zero")]
    [InlineData("Display is 1-2")]
    [InlineData("")]
    public void Display_without_a_number_is_unreadable(string display) =>
        Assert.False(CalculatorMath.TryParseDisplay(display, CultureInfo.InvariantCulture, out _));
}
