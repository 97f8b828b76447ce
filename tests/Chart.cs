using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;

namespace EvriVik.Tests
{
    /// <summary>Runs an indicator the way the example does, on bars built in code or on the sample file.</summary>
    internal static class Chart
    {
        internal static T Run<T>(T indicator, Bars bars) where T : Indicator
        {
            new ChartControl().Run(indicator, bars);
            return indicator;
        }

        internal static Bars Sample()
        {
            return new Bars(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "sample.txt")));
        }

        /// <summary>Bars stamped every <paramref name="minutes"/> minutes from 2026-01-05 00:00.</summary>
        internal static Bars Bars(IEnumerable<(double Open, double High, double Low, double Close, double Volume)> rows, int minutes = 1)
        {
            var start = new DateTime(2026, 1, 5);
            return new Bars(rows.Select((r, i) => string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd HHmmss};{1};{2};{3};{4};{5}",
                start.AddMinutes((i + 1) * minutes), r.Open, r.High, r.Low, r.Close, r.Volume)));
        }

        /// <summary>Each bar opens and closes at its close, with its high and low <paramref name="wick"/> away.</summary>
        internal static Bars FromCloses(IEnumerable<double> closes, double wick = 0.1, int minutes = 1)
        {
            return Bars(closes.Select(c => (c, c + wick, c - wick, c, 100.0)), minutes);
        }

        /// <summary>n closes zig-zagging by ±step around level.</summary>
        internal static IEnumerable<double> Flat(int n, double level = 100, double step = 0.1)
        {
            return Enumerable.Range(0, n).Select(i => level + (i % 2 == 0 ? step : -step));
        }

        /// <summary>n closes moving by step a bar from the last of <paramref name="before"/>.</summary>
        internal static IEnumerable<double> Then(this IEnumerable<double> before, int n, double step)
        {
            var list = before.ToList();
            double last = list[list.Count - 1];
            return list.Concat(Enumerable.Range(1, n).Select(i => last + i * step));
        }
    }
}
