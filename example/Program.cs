// The host's part, as a console program: loads bars, creates one indicator with its settings, runs
// it on the stand-in chart and prints what a chart would show.
// Usage: dotnet run --project example -- <IndicatorClass> <bars file> [Property=Value ...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;

internal static class Program
{
    /// <summary>
    /// Returns 2 on too few arguments or an unknown indicator and 0 after printing; settings are
    /// applied after construction and before the chart runs the indicator, as Run expects them to
    /// be done by then.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: <IndicatorClass> <bars file> [Property=Value ...]");
            return 2;
        }
        // The lookup covers only the assembly that defines Indicator and only its Indicators
        // namespace, so the first argument is a bare class name such as RSI.
        Type type = typeof(Indicator).Assembly.GetType("NinjaTrader.NinjaScript.Indicators." + args[0]);
        if (type == null || !type.IsSubclassOf(typeof(Indicator)))
        {
            Console.Error.WriteLine("No indicator named " + args[0]);
            return 2;
        }

        // Activator needs a public parameterless constructor and throws if the class has none.
        var indicator = (Indicator)Activator.CreateInstance(type);
        foreach (string setting in args.Skip(2))
            Set(indicator, setting);
        // Blank lines are skipped by the Bars constructor, and a line without exactly six fields
        // throws FormatException before anything runs.
        var bars = new Bars(File.ReadLines(args[1]));
        var chart = new ChartControl();
        chart.Run(indicator, bars);

        Console.WriteLine($"{indicator.Name} on {bars.Count} bars");
        if (indicator.Plots.Count > 0)
        {
            Console.WriteLine("Plots, last 5 bars:");
            // Prints at most the last five bars: with 3 bars, Math.Max(0, 3 - 5) is 0, so all
            // three print. For each plot, a per-bar brush from PlotBrushes wins over the plot's
            // default brush.
            for (int i = Math.Max(0, bars.Count - 5); i < bars.Count; i++)
                Console.WriteLine("  " + TimeOf(bars, i) + string.Concat(indicator.Plots.Select((plot, k) =>
                    $"  {plot.Name} {Number(indicator.Values[k].GetValueAt(i))} {indicator.PlotBrushes[k].GetValueAt(i) ?? plot.Brush}")));
        }

        Console.WriteLine($"Alerts: {indicator.Alerts.Count}");
        foreach (var alert in indicator.Alerts)
            Console.WriteLine($"  {alert.Time:yyyy-MM-dd HH:mm}  {alert.Id}  {alert.Priority}  {alert.Message}");

        Console.WriteLine($"Draw objects: {indicator.DrawObjects.Count}");
        // Horizontal lines carry StartBar -1, so they sort first and print only their y.
        foreach (var d in indicator.DrawObjects.Values.OrderBy(d => d.StartBar))
        {
            // Only Line objects print both ends; every other kind prints its start bar and y.
            string where = d.StartBar < 0 ? Number(d.StartY)
                : d.Kind == "Line" ? $"{TimeOf(bars, d.StartBar)} {Number(d.StartY)} -> {TimeOf(bars, d.EndBar)} {Number(d.EndY)}"
                : $"{TimeOf(bars, d.StartBar)} {Number(d.StartY)}";
            Console.WriteLine($"  {d.Kind}  {d.Tag}  {where}  {d.Brush}" + (d.Text == null ? "" : $"  \"{d.Text}\""));
        }

        // A bar whose background was never set reads null, because the series returns default(T)
        // for unwritten slots, so only bars that got a brush are listed.
        var backgrounds = Enumerable.Range(0, bars.Count).Where(i => indicator.BackBrushes.GetValueAt(i) != null).ToList();
        Console.WriteLine($"Background brushes: {backgrounds.Count}");
        foreach (int i in backgrounds)
            Console.WriteLine($"  {TimeOf(bars, i)}  {indicator.BackBrushes.GetValueAt(i)}");

        var calls = indicator.RenderTarget.Calls;
        Console.WriteLine("Rendered texts:");
        foreach (var call in calls.Where(c => c.Kind == "DrawText"))
            Console.WriteLine($"  \"{call.Text}\"  {Colour(call.Brush)}  at {call.Rectangle.X:0},{call.Rectangle.Y:0} size {call.FontSize:0}");
        // EndsWith("Rectangle") counts FillRectangle and DrawRectangle together.
        Console.WriteLine($"Rectangles: {calls.Count(c => c.Kind.EndsWith("Rectangle"))}, filled geometries: {calls.Count(c => c.Kind == "FillGeometry")}");
        return 0;
    }

    /// <summary>Sets a property by its type; a colour goes through its ...Serializable string.</summary>
    private static void Set(Indicator indicator, string setting)
    {
        // "Period=20" gives name Period and text "20", converted to int 20; with no '=', the text
        // is empty, which converts only for string properties. A Brush property such as "Up=Red"
        // is redirected to its UpSerializable string property, which gets "Red". Enum text is
        // matched ignoring case.
        int eq = setting.IndexOf('=');
        string name = eq < 0 ? setting : setting.Substring(0, eq);
        string text = eq < 0 ? "" : setting.Substring(eq + 1);
        var property = indicator.GetType().GetProperty(name) ?? throw new ArgumentException("No property " + name);
        if (property.PropertyType == typeof(System.Windows.Media.Brush))
            property = indicator.GetType().GetProperty(name + "Serializable");
        object value = property.PropertyType.IsEnum
            ? Enum.Parse(property.PropertyType, text, true)
            : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture);
        property.SetValue(indicator, value);
    }

    private static string TimeOf(Bars bars, int index)
    {
        // An index at or past the last bar prints as "bar N", for example a draw object placed
        // ahead of the data.
        return index < bars.Count ? bars.Times[index].ToString("yyyy-MM-dd HH:mm") : $"bar {index}";
    }

    private static string Number(double value)
    {
        // Up to four decimals with trailing zeros dropped and a dot separator: 1.23456 prints
        // 1.2346 and 50 prints 50.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static string Colour(SharpDX.Direct2D1.Brush brush)
    {
        // Any brush that is not solid, such as a linear gradient, prints "gradient"; a solid one
        // prints as #AARRGGBB.
        var solid = brush as SharpDX.Direct2D1.SolidColorBrush;
        if (solid == null)
            return "gradient";
        var c = (SharpDX.Color)solid.Color;
        return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
