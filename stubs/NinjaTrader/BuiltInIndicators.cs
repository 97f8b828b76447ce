// Stand-in for two of NinjaTrader 8's built-in indicators (the host is not available here), written
// from their formulas: Wilder's RSI and the standard deviation.
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Wilder's RSI (0..100) of the input's bar-to-bar changes; Avg is its EMA over Smooth bars.
    /// </summary>
    public class RSI : Indicator
    {
        private double avgGain;
        private double avgLoss;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "RSI";
                Period = 14;
                Smooth = 3;
                AddPlot(Brushes.Goldenrod, "RSI");
                AddPlot(Brushes.Gray, "Avg");
            }
        }

        protected override void OnBarUpdate()
        {
            if (CurrentBar == 0)
            {
                Value[0] = 50;
                Values[1][0] = 50;
                return;
            }

            double change = Input[0] - Input[1];
            // A plain mean of the changes until Period of them exist, then Wilder's 1/Period weight.
            int n = Math.Min(CurrentBar, Period);
            avgGain = (avgGain * (n - 1) + Math.Max(change, 0)) / n;
            avgLoss = (avgLoss * (n - 1) + Math.Max(-change, 0)) / n;

            Value[0] = avgLoss == 0 ? (avgGain == 0 ? 50 : 100) : 100 - 100 / (1 + avgGain / avgLoss);
            double k = 2.0 / (Smooth + 1);
            Values[1][0] = Value[0] * k + Values[1][1] * (1 - k);
        }

        [Range(1, int.MaxValue), NinjaScriptProperty]
        public int Period { get; set; }

        [Range(1, int.MaxValue), NinjaScriptProperty]
        public int Smooth { get; set; }
    }

    /// <summary>Population standard deviation of the input over the last Period bars (fewer at the start).</summary>
    public class StdDev : Indicator
    {
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "StdDev";
                Period = 14;
                AddPlot(Brushes.Goldenrod, "StdDev");
            }
        }

        protected override void OnBarUpdate()
        {
            int n = Math.Min(CurrentBar + 1, Period);
            double mean = 0;
            for (int i = 0; i < n; i++)
                mean += Input[i];
            mean /= n;

            double sumSquares = 0;
            for (int i = 0; i < n; i++)
                sumSquares += (Input[i] - mean) * (Input[i] - mean);
            Value[0] = Math.Sqrt(sumSquares / n);
        }

        [Range(1, int.MaxValue), NinjaScriptProperty]
        public int Period { get; set; }
    }

    public partial class Indicator
    {
        public RSI RSI(ISeries<double> input, int period, int smooth)
        {
            return CacheIndicator(new RSI() { Period = period, Smooth = smooth }, input);
        }

        public StdDev StdDev(ISeries<double> input, int period)
        {
            return CacheIndicator(new StdDev() { Period = period }, input);
        }
    }
}
