/*
 * Checks the stock SMA, EMA and ATR helpers against hand-worked values on five rising bars,
 * reading each series back through a rounding helper.
 */
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class HelperIndicatorTests
    {
        [Fact]
        public void SmaAveragesItsWindowEmaStartsAtTheFirstInputAtrGrowsItsDivisor()
        {
            // Closes 1..5, each bar's high and low 0.5 away: true ranges 1, 1.5, 1.5, 1.5, 1.5.
            Bars bars = Chart.FromCloses(new double[] { 1, 2, 3, 4, 5 }, 0.5);

            var sma = Chart.Run(new SMA { Period = 3 }, bars);
            Assert.Equal(new[] { 1, 1.5, 2, 3, 4 }, Values(sma));
            var ema = Chart.Run(new EMA { Period = 3 }, bars);
            // The EMA weight is 2/(3+1) = 0.5, so the third value is 1.5 + 0.5 × (3 − 1.5) = 2.25.
            Assert.Equal(new[] { 1, 1.5, 2.25, 3.125, 4.0625 }, Values(ema));
            var atr = Chart.Run(new ATR { Period = 3 }, bars);
            // The divisor is the bar count for the first three bars, then stays 3: (1.333333 × 2 +
            // 1.5) / 3 = 1.388889.
            Assert.Equal(new[] { 1, 1.25, 1.333333, 1.388889, 1.425926 }, Values(atr));
        }

        private static double[] Values(Indicator indicator)
        {
            var values = new double[indicator.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = System.Math.Round(indicator.GetValueAt(i), 6);
            return values;
        }
    }
}
