/*
 * Runs one named pump or pipe formula, or a unit conversion, over values supplied with units.
 * Evaluate checks every input for finite size, known unit and a unique name, then dispatches on
 * the formula string. Each formula method first rejects names it does not use, then pulls values
 * through Need and Si, which convert them to SI and check that each one fits its quantity. Each
 * method returns a CalcOutcome that pairs the inputs as typed with the formatted results and
 * notes. Bad input raises a CalcException whose message is meant for the user, and no state
 * changes between calls.
 */
using System.Globalization;
using Privenex.Contracts;

namespace Privenex.Adapters.Documents;

/// <summary>
/// Deterministic unit conversions and a small library of standard pump/pipe formulas.
/// </summary>
public static class EngineeringCalc
{
    /// <summary>
    /// PumpPower uses this value, and its assumption text repeats the same number, so change both
    /// together.
    /// </summary>
    public const double G = 9.80665; // standard gravity, m/s2

    /// <summary>
    /// Dimensions keep conversions inside one quantity. Ratio covers both percentages and plain
    /// fractions.
    /// </summary>
    private enum Dim { Density, Flow, Length, Velocity, Viscosity, Pressure, Temperature, Power, Ratio }

    /// <summary>Unit -> (quantity, factor). Temperature factors are unused and set to 1.</summary>
    private static readonly Dictionary<string, (Dim Dim, double Factor)> Units = new(StringComparer.Ordinal)
    {
        ["kg/m3"] = (Dim.Density, 1), ["g/cm3"] = (Dim.Density, 1000), ["lb/ft3"] = (Dim.Density, 16.018463373960138),
        ["m3/h"] = (Dim.Flow, 1.0 / 3600), ["m3/s"] = (Dim.Flow, 1), ["L/s"] = (Dim.Flow, 0.001), ["L/min"] = (Dim.Flow, 0.001 / 60), ["gpm"] = (Dim.Flow, 6.30901964e-5),
        ["m"] = (Dim.Length, 1), ["mm"] = (Dim.Length, 0.001), ["cm"] = (Dim.Length, 0.01), ["in"] = (Dim.Length, 0.0254), ["ft"] = (Dim.Length, 0.3048),
        ["m/s"] = (Dim.Velocity, 1), ["ft/s"] = (Dim.Velocity, 0.3048),
        ["cP"] = (Dim.Viscosity, 0.001), ["mPa.s"] = (Dim.Viscosity, 0.001), ["Pa.s"] = (Dim.Viscosity, 1),
        ["bar"] = (Dim.Pressure, 100_000), ["psi"] = (Dim.Pressure, 6894.757293168361), ["kPa"] = (Dim.Pressure, 1000), ["MPa"] = (Dim.Pressure, 1_000_000), ["Pa"] = (Dim.Pressure, 1), ["atm"] = (Dim.Pressure, 101_325),
        ["degC"] = (Dim.Temperature, 1), ["degF"] = (Dim.Temperature, 1), ["K"] = (Dim.Temperature, 1),
        ["kW"] = (Dim.Power, 1000), ["W"] = (Dim.Power, 1), ["hp"] = (Dim.Power, 745.6998715822702),
        ["%"] = (Dim.Ratio, 0.01), ["-"] = (Dim.Ratio, 1),
    };

    /// <summary>
    /// Si rejects an input whose unit has a different dimension from the one listed here. Names not
    /// listed, such as Convert's "value", skip that check.
    /// </summary>
    private static readonly Dictionary<string, Dim> InputDims = new(StringComparer.Ordinal)
    {
        ["density"] = Dim.Density, ["flow"] = Dim.Flow, ["head"] = Dim.Length, ["efficiency"] = Dim.Ratio,
        ["diameter"] = Dim.Length, ["velocity"] = Dim.Velocity, ["viscosity"] = Dim.Viscosity,
        ["friction_factor"] = Dim.Ratio, ["length"] = Dim.Length,
    };

    /// <summary>
    /// These are display forms only. Any unit not listed is shown as typed, and "-" is shown as
    /// nothing.
    /// </summary>
    private static readonly Dictionary<string, string> UnitDisplay = new(StringComparer.Ordinal)
    {
        ["degC"] = "°C", ["degF"] = "°F", ["m3/h"] = "m³/h", ["m3/s"] = "m³/s", ["kg/m3"] = "kg/m³", ["g/cm3"] = "g/cm³",
        ["lb/ft3"] = "lb/ft³", ["mPa.s"] = "mPa·s", ["Pa.s"] = "Pa·s", ["-"] = string.Empty,
    };

    public static string Display(string unit) => UnitDisplay.TryGetValue(unit, out var d) ? d : unit;

    /// <summary>
    /// Values from 1e-4 up to 1e9 are rounded to four significant figures, and values outside that
    /// range switch to scientific notation.
    /// </summary>
    public static string Format(double v)
    {
        if (v == 0) return "0";
        double a = Math.Abs(v);
        if (a >= 1e-4 && a < 1e9)
        {
            // Four significant figures, without grouping small precise numbers such as 2.342.
            int decimals = Math.Max(0, 3 - (int)Math.Floor(Math.Log10(a)));
            // For 2.34249, floor(log10) is 0, so 3 decimals give "2.342". From 10000 up, decimals
            // clamp at 0, so 123456.7 becomes "123,457" with more than four digits kept.
            return Math.Round(v, Math.Min(decimals, 12), MidpointRounding.AwayFromZero)
                .ToString(a >= 10000 ? "#,##0" : "0.############", CultureInfo.InvariantCulture);
        }

        // For example, 1.5e10 becomes "1.5E+10".
        return v.ToString("0.###E+0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// All inputs are validated before the formula name is checked. toUnit is read only by
    /// "convert".
    /// </summary>
    public static CalcOutcome Evaluate(string formula, IReadOnlyList<CalcInput> inputs, string? toUnit)
    {
        foreach (var i in inputs)
        {
            // The 1e12 limit applies to the raw value before any unit factor.
            if (!double.IsFinite(i.Value) || Math.Abs(i.Value) > 1e12) throw new CalcException("One of the numbers is too large or not a number.");
            if (!Units.ContainsKey(i.Unit)) throw new CalcException($"I don't know the unit '{i.Unit}'.");
        }

        // Names are compared exactly, so "flow" and "Flow" count as different quantities.
        if (inputs.GroupBy(i => i.Name).Any(g => g.Count() > 1)) throw new CalcException("The same quantity was given twice.");
        return formula switch
        {
            "pump_hydraulic_power" => PumpPower(inputs),
            "pipe_velocity" => PipeVelocity(inputs),
            "reynolds_number" => Reynolds(inputs),
            "darcy_pressure_drop" => Darcy(inputs),
            "convert" => Convert(inputs, toUnit),
            _ => throw new CalcException("That formula isn't in my library."),
        };
    }

    private static CalcInput? Find(IReadOnlyList<CalcInput> inputs, string name) => inputs.FirstOrDefault(i => i.Name == name);

    /// <summary>
    /// The table lookup cannot fail because Evaluate has already checked the unit. For example, 80
    /// "%" becomes 0.8. Zero is refused unless allowZero is set, and negatives are always refused.
    /// </summary>
    private static double Si(CalcInput input, bool allowZero = false)
    {
        var (dim, factor) = Units[input.Unit];
        if (InputDims.TryGetValue(input.Name, out var wanted) && wanted != dim)
            throw new CalcException($"{Label(input.Name)} can't be given in {Display(input.Unit)}.");
        double v = input.Value * factor;
        if (v < 0 || (!allowZero && v == 0)) throw new CalcException($"{Label(input.Name)} must be more than zero.");
        return v;
    }

    /// <summary>
    /// The out parameter returns the input as given, so callers can display it in its own unit.
    /// </summary>
    private static double Need(IReadOnlyList<CalcInput> inputs, string name, out CalcInput input, bool allowZero = false)
    {
        input = Find(inputs, name) ?? throw new CalcException($"I need the {Label(name).ToLowerInvariant()} for that.");
        return Si(input, allowZero);
    }

    /// <summary>
    /// Any name not listed, including Convert's "value", appears in messages as "Value".
    /// </summary>
    private static string Label(string name) => name switch
    {
        "density" => "Density", "flow" => "Flow", "head" => "Head", "efficiency" => "Efficiency",
        "diameter" => "Inside diameter", "velocity" => "Velocity", "viscosity" => "Viscosity",
        "friction_factor" => "Darcy friction factor", "length" => "Pipe length", _ => "Value",
    };

    /// <summary>
    /// Shows the typed value and unit, not the SI value.
    /// </summary>
    private static CalcValue Shown(CalcInput i) => new(Label(i.Name), Format(i.Value), Display(i.Unit));

    /// <summary>
    /// Optional inputs must also be listed, or they are rejected here.
    /// </summary>
    private static void OnlyThese(IReadOnlyList<CalcInput> inputs, params string[] allowed)
    {
        var extra = inputs.FirstOrDefault(i => !allowed.Contains(i.Name));
        if (extra is not null) throw new CalcException($"{Label(extra.Name)} isn't used in that formula.");
    }

    private static CalcOutcome PumpPower(IReadOnlyList<CalcInput> inputs)
    {
        OnlyThese(inputs, "density", "flow", "head", "efficiency");
        // Flow and head are required and must be positive, while density and efficiency are
        // optional.
        double q = Need(inputs, "flow", out var flow), h = Need(inputs, "head", out var head);
        var assumptions = new List<string>();
        var shown = new List<CalcValue>();
        double density;
        if (Find(inputs, "density") is { } densityInput)
        {
            density = Si(densityInput);
            shown.Add(Shown(densityInput));
        }
        else
        {
            density = 1000;
            assumptions.Add("Density not given: water at 1000 kg/m³ assumed.");
        }

        shown.Add(Shown(flow));
        shown.Add(Shown(head));

        // For example, 1000 kg/m³ × 9.80665 × 0.01 m³/s × 20 m = 1961.33 W, shown as 1.961 kW.
        double hydraulic = density * G * q * h; // watts
        var results = new List<CalcValue> { new("Hydraulic power", Format(hydraulic / 1000), "kW") };
        if (Find(inputs, "efficiency") is { } effInput)
        {
            double eff = Si(effInput);
            // Si has already refused zero, so this check keeps efficiency within (0, 1]. 0.8 given
            // with "-" means 80 %.
            if (eff > 1) throw new CalcException("Efficiency must be between 0 and 100%.");
            shown.Add(Shown(effInput));
            // With 80 % efficiency, 1961.33 / 0.8 = 2451.7 W, shown as 2.452 kW.
            results.Add(new CalcValue("Shaft power", Format(hydraulic / eff / 1000), "kW"));
        }

        assumptions.Add("g = 9.80665 m/s².");
        // The shaft-power term is added to the formula text only when efficiency produced a second
        // result.
        return new CalcOutcome(
            "Pump hydraulic power",
            "P = ρ·g·Q·H" + (results.Count > 1 ? "; shaft power = P / η" : string.Empty),
            shown, results, assumptions);
    }

    /// <summary>Velocity from flow and diameter when velocity isn't supplied.</summary>
    private static double FlowOrVelocity(IReadOnlyList<CalcInput> inputs, double d, List<CalcValue> shown, List<string> notes)
    {
        // When both are given, velocity wins, and flow is then neither used nor shown.
        if (Find(inputs, "velocity") is { } v)
        {
            shown.Add(Shown(v));
            // A zero velocity is allowed, which yields Re = 0 or a zero pressure drop.
            return Si(v, allowZero: true);
        }

        double q = Need(inputs, "flow", out var flow, allowZero: true);
        shown.Add(Shown(flow));
        // For example, Q = 0.01 m³/s in a 0.1 m pipe gives an area of 0.007854 m² and a velocity
        // of 1.273 m/s.
        double computed = q / (Math.PI * d * d / 4);
        notes.Add($"Velocity from flow: v = Q / (π·D²/4) = {Format(computed)} m/s.");
        return computed;
    }

    private static CalcOutcome PipeVelocity(IReadOnlyList<CalcInput> inputs)
    {
        OnlyThese(inputs, "flow", "diameter");
        double q = Need(inputs, "flow", out var flow, allowZero: true);
        // Diameter must be positive because it is squared in the divisor. Zero flow is allowed and
        // simply gives zero velocity.
        double d = Need(inputs, "diameter", out var diameter);
        double v = q / (Math.PI * d * d / 4);
        return new CalcOutcome("Pipe velocity", "v = Q / (π·D²/4)", [Shown(flow), Shown(diameter)],
            [new CalcValue("Velocity", Format(v), "m/s")], ["D is the pipe's inside diameter."]);
    }

    private static CalcOutcome Reynolds(IReadOnlyList<CalcInput> inputs)
    {
        OnlyThese(inputs, "density", "velocity", "flow", "diameter", "viscosity");
        // Density, diameter and viscosity are all required and positive. Velocity or flow comes
        // from FlowOrVelocity.
        double density = Need(inputs, "density", out var rho);
        double d = Need(inputs, "diameter", out var diameter);
        double mu = Need(inputs, "viscosity", out var viscosity);
        var shown = new List<CalcValue> { Shown(rho), Shown(diameter), Shown(viscosity) };
        var notes = new List<string>();
        double v = FlowOrVelocity(inputs, d, shown, notes);

        // For example, 1000 × 1.2732 × 0.1 / 0.001 = 127,324.
        double re = density * v * d / mu;
        // Exactly 2300 and exactly 4000 both count as transitional.
        notes.Add(re < 2300 ? "Laminar flow (Re below 2,300)." : re <= 4000 ? "Transitional flow (Re 2,300 to 4,000)." : "Turbulent flow (Re above 4,000).");
        return new CalcOutcome("Reynolds number", "Re = ρ·v·D / μ", shown, [new CalcValue("Reynolds number", Format(re), string.Empty)], notes);
    }

    private static CalcOutcome Darcy(IReadOnlyList<CalcInput> inputs)
    {
        OnlyThese(inputs, "friction_factor", "length", "diameter", "density", "velocity", "flow");
        double f = Need(inputs, "friction_factor", out var factor);
        // Combined with Si this keeps f within (0, 1). Given in "%", 2 becomes 0.02.
        if (f >= 1) throw new CalcException("The Darcy friction factor should be a small number such as 0.02.");
        // A zero length is allowed and gives a zero pressure drop.
        double l = Need(inputs, "length", out var length, allowZero: true);
        double d = Need(inputs, "diameter", out var diameter);
        double density = Need(inputs, "density", out var rho);
        var shown = new List<CalcValue> { Shown(factor), Shown(length), Shown(diameter), Shown(rho) };
        var notes = new List<string>();
        double v = FlowOrVelocity(inputs, d, shown, notes);

        // For example, f = 0.02, L = 100 m, D = 0.1 m, ρ = 1000 and v = 1.2732 give 20 × 810.57 =
        // 16,211 Pa, which is 16.21 kPa or 0.1621 bar.
        double dp = f * (l / d) * (density * v * v / 2);
        notes.Add("Friction loss only: fittings, elevation and entrance losses are not included.");
        return new CalcOutcome("Pressure drop (Darcy-Weisbach)", "ΔP = f·(L/D)·(ρ·v²/2)", shown,
            [new CalcValue("Pressure drop", Format(dp / 1000), "kPa"), new CalcValue("Pressure drop", Format(dp / 100_000), "bar")], notes);
    }

    private static CalcOutcome Convert(IReadOnlyList<CalcInput> inputs, string? toUnit)
    {
        // The name check runs before the count check, so a wrongly named input is reported first.
        // An empty list fails on the count.
        OnlyThese(inputs, "value");
        if (inputs.Count != 1) throw new CalcException("Give one value to convert.");
        var input = inputs[0];
        if (toUnit is null || !Units.TryGetValue(toUnit, out var to)) throw new CalcException("Tell me which unit to convert to.");
        // Si is not used here, so zero and negative values pass, with only the absolute-zero check
        // below applying.
        var from = Units[input.Unit];
        // Ratio is refused even though % and - share a dimension.
        if (from.Dim != to.Dim || from.Dim == Dim.Ratio) throw new CalcException($"{Display(input.Unit)} can't be converted to {Display(toUnit)}.");

        double result;
        var notes = new List<string>();
        if (from.Dim == Dim.Temperature)
        {
            // Temperature scales have offsets, so the value goes through kelvin. For example, 212
            // degF → 373.15 K → 100 degC.
            double kelvin = input.Unit switch { "degC" => input.Value + 273.15, "degF" => (input.Value - 32) * 5.0 / 9.0 + 273.15, _ => input.Value };
            if (kelvin < 0) throw new CalcException("That temperature is below absolute zero.");
            result = toUnit switch { "degC" => kelvin - 273.15, "degF" => (kelvin - 273.15) * 9.0 / 5.0 + 32, _ => kelvin };
        }
        else
        {
            // For example, 2 bar × 100000 / 6894.757 = 29.01 psi.
            result = input.Value * from.Factor / to.Factor;
            if (from.Dim == Dim.Pressure) notes.Add("Gauge stays gauge and absolute stays absolute: only the unit changes.");
            if (input.Unit == "gpm" || toUnit == "gpm") notes.Add("gpm = US gallons per minute.");
        }

        return new CalcOutcome("Unit conversion", $"{Display(input.Unit)} → {Display(toUnit)}", [new("Value", Format(input.Value), Display(input.Unit))], [new("Converted", Format(result), Display(toUnit))], notes);
    }
}
