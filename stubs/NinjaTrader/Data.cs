// Stand-in for NinjaTrader 8's bar data (the host is not available here): bars loaded from a
// file in NinjaTrader's export form, and the series AddDataSeries builds from them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Minute, Day, Week, Month }

    public class BarsType
    {
        public bool IsRemoveLastBarSupported { get { return false; } }
    }

    public class Bars
    {
        public readonly List<DateTime> Times = new List<DateTime>();
        public readonly List<double> Opens = new List<double>();
        public readonly List<double> Highs = new List<double>();
        public readonly List<double> Lows = new List<double>();
        public readonly List<double> Closes = new List<double>();
        public readonly List<double> Volumes = new List<double>();

        public BarsType BarsType { get; } = new BarsType();

        public int Count { get { return Times.Count; } }

        /// <summary>
        /// One bar a line, stamped with its close time: yyyyMMdd HHmmss;open;high;low;close;volume.
        /// </summary>
        public Bars(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                string[] f = line.Split(';');
                if (f.Length != 6)
                    throw new FormatException("Expected 'yyyyMMdd HHmmss;open;high;low;close;volume': " + line);
                Add(DateTime.ParseExact(f[0].Trim(), "yyyyMMdd HHmmss", CultureInfo.InvariantCulture),
                    Parse(f[1]), Parse(f[2]), Parse(f[3]), Parse(f[4]), Parse(f[5]));
            }
        }

        /// <summary>
        /// Consecutive primary bars in the same N-minute slot, N days, N weeks or N months make one
        /// bar, stamped with the time of its last primary bar.
        /// </summary>
        public Bars(Bars primary, BarsPeriodType periodType, int value)
        {
            long slot = long.MinValue;
            for (int i = 0; i < primary.Count; i++)
            {
                long s = SlotOf(primary.Times[i], periodType, value);
                if (s != slot)
                {
                    slot = s;
                    Add(primary.Times[i], primary.Opens[i], primary.Highs[i], primary.Lows[i], primary.Closes[i], primary.Volumes[i]);
                    continue;
                }
                int last = Count - 1;
                Times[last] = primary.Times[i];
                Highs[last] = Math.Max(Highs[last], primary.Highs[i]);
                Lows[last] = Math.Min(Lows[last], primary.Lows[i]);
                Closes[last] = primary.Closes[i];
                Volumes[last] += primary.Volumes[i];
            }
        }

        private static long SlotOf(DateTime time, BarsPeriodType periodType, int value)
        {
            switch (periodType)
            {
                // Bars are stamped with their close, so 09:31..09:35 fall in the 5-minute slot ending 09:35.
                case BarsPeriodType.Minute: return (time.Ticks / TimeSpan.TicksPerMinute + value - 1) / value;
                case BarsPeriodType.Day: return time.Date.Ticks / TimeSpan.TicksPerDay / value;
                case BarsPeriodType.Week: return time.Date.AddDays(-(int)time.DayOfWeek).Ticks / TimeSpan.TicksPerDay / 7 / value;
                default: return (time.Year * 12L + time.Month - 1) / value;
            }
        }

        private void Add(DateTime time, double open, double high, double low, double close, double volume)
        {
            Times.Add(time);
            Opens.Add(open);
            Highs.Add(high);
            Lows.Add(low);
            Closes.Add(close);
            Volumes.Add(volume);
        }

        private static double Parse(string text)
        {
            return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
        }
    }
}
