// Stand-in for NinjaTrader 8's NinjaScript core types (the host is not available here):
// the enums, the property attribute and the bar-indexed series the indicators read and write.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, DataLoaded, Historical }

    public enum Calculate { OnBarClose }

    public enum MaximumBarsLookBack { Infinite }

    public enum Priority { High, Medium, Low }

    public enum PlotStyle { Line }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }

    /// <summary>A series read by bars ago ([0] is the bar in progress) or by absolute bar index.</summary>
    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }
        int Count { get; }
        T GetValueAt(int barIndex);
    }

    /// <summary>
    /// Values kept per bar of the owner's primary bars. Slots never written read default(T).
    /// </summary>
    public class Series<T> : ISeries<T>
    {
        private readonly Indicator owner;
        private readonly List<T> values = new List<T>();

        public Series(Indicator owner, MaximumBarsLookBack maximumBarsLookBack)
        {
            this.owner = owner;
        }

        public T this[int barsAgo]
        {
            get { return GetValueAt(owner.CurrentBars[0] - barsAgo); }
            set
            {
                int index = owner.CurrentBars[0] - barsAgo;
                if (index < 0)
                    throw new ArgumentOutOfRangeException(nameof(barsAgo));
                while (values.Count <= index)
                    values.Add(default(T));
                values[index] = value;
            }
        }

        public int Count { get { return owner.BarsArray[0].Count; } }

        public T GetValueAt(int barIndex)
        {
            if (barIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(barIndex));
            return barIndex < values.Count ? values[barIndex] : default(T);
        }
    }

    /// <summary>
    /// A series of one set of bars (prices, or an indicator's input) read relative to the bar
    /// that its reader has reached.
    /// </summary>
    public class PriceSeries : ISeries<double>
    {
        internal readonly Bars Bars;
        private readonly Func<int, double> valueAt;
        private readonly Func<int> currentBar;

        internal PriceSeries(Bars bars, Func<int, double> valueAt, Func<int> currentBar)
        {
            Bars = bars;
            this.valueAt = valueAt;
            this.currentBar = currentBar;
        }

        public double this[int barsAgo] { get { return GetValueAt(currentBar() - barsAgo); } }

        public int Count { get { return Bars.Count; } }

        public double GetValueAt(int barIndex)
        {
            if (barIndex < 0 || barIndex >= Bars.Count)
                throw new ArgumentOutOfRangeException(nameof(barIndex));
            return valueAt(barIndex);
        }
    }

    /// <summary>An alert the host raised, stamped with the time of the bar that raised it.</summary>
    public class AlertEvent
    {
        public DateTime Time;
        public string Id;
        public Priority Priority;
        public string Message;
    }
}
