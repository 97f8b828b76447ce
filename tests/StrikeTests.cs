/*
 * Checks EvriVikStrike against numbers the test works out itself from the same bars. It checks the
 * three plots against an EMA baseline of the closes and bands two smoothed ATRs away, the plot
 * colour, and the arrow and alert on a rise. It checks the neutral colour on flat prices with and
 * without AllowNeutral, and the stop and target lines and the order of entry, stop and target
 * alerts on a long. The Ema and Atr helpers at the end rebuild the expected plot values, which are
 * compared to nine decimal places.
 */
using System;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class StrikeTests
    {
        [Fact]
        public void BandsSitTwoSmoothedAtrsFromTheBaselineAndARiseOutOfFlatGivesOneLongEntry()
        {
            Bars bars = Chart.FromCloses(Chart.Flat(60).Then(40, 0.3));
            var strike = Chart.Run(new EvriVikStrike(), bars);

            int last = bars.Count - 1;
            // Expected values are taken at the last bar, after both EMAs have run over every bar.
            double baseline = Ema(bars.Closes.ToArray(), 34)[last];
            double smoothedAtr = Ema(Atr(bars, 21), 10)[last];
            Assert.Equal(baseline, strike.Values[0].GetValueAt(last), 9);
            // The bands are the baseline plus and minus twice the 10-bar EMA of the 21-bar ATR.
            Assert.Equal(baseline + 2 * smoothedAtr, strike.Values[1].GetValueAt(last), 9);
            Assert.Equal(baseline - 2 * smoothedAtr, strike.Values[2].GetValueAt(last), 9);
            Assert.Equal("#FF00FFFF", strike.PlotBrushes[0].GetValueAt(last).ToString());

            var arrow = Assert.Single(strike.DrawObjects.Values, d => d.Kind == "ArrowUp");
            // Exactly one up arrow is allowed, and it must land on bars 60 to 65, shortly after
            // the rise begins.
            Assert.InRange(arrow.StartBar, 60, 65);
            Assert.DoesNotContain(strike.DrawObjects.Values, d => d.Kind == "ArrowDown");
            var alert = Assert.Single(strike.Alerts, a => a.Id == "LongEntry");
            // The entry alert carries the time of the arrow's bar, so both come from the same bar
            // update.
            Assert.Equal(bars.Times[arrow.StartBar], alert.Time);
        }

        [Fact]
        public void WithoutTheNeutralZoneEveryBarIsBullishOrBearish()
        {
            Bars sideways = Chart.FromCloses(Chart.Flat(100));
            // Range(44, 56) covers bars 44 to 99, the last 56 of the 100, and collects the
            // distinct colour strings seen on them.
            var brushes = new Func<EvriVikStrike, string[]>(s => Enumerable.Range(44, 56).Select(i => s.PlotBrushes[0].GetValueAt(i).ToString()).Distinct().ToArray());

            Assert.Contains("#FF969696", brushes(Chart.Run(new EvriVikStrike(), sideways)));
            var withoutNeutral = brushes(Chart.Run(new EvriVikStrike { AllowNeutral = false }, sideways));
            Assert.DoesNotContain("#FF969696", withoutNeutral);
            // With the neutral zone off, only the bullish and bearish colours may appear.
            Assert.All(withoutNeutral, b => Assert.Contains(b, new[] { "#FF00FFFF", "#FFFF0096" }));
        }

        [Fact]
        public void AnOpenLongShowsItsStopAndArmedTargetUnlessShowSltpIsOffAndACloseUnderTheBaselineHitsTheStop()
        {
            // A slow rise with wide bars: long, closing between the baseline and the upper band.
            var rise = Chart.Flat(60, 100, 0).Then(40, 0.05);
            var strike = Chart.Run(new EvriVikStrike(), Chart.FromCloses(rise, 0.5));
            Assert.Single(strike.Alerts, a => a.Id == "LongEntry");
            // At the last bar the stop sits on the baseline and the target on the upper band.
            Assert.Equal(strike.Values[0].GetValueAt(99), strike.DrawObjects["SL"].StartY);
            Assert.Equal(strike.Values[1].GetValueAt(99), strike.DrawObjects["TP"].StartY);

            var hidden = Chart.Run(new EvriVikStrike { ShowSLTP = false }, Chart.FromCloses(rise, 0.5));
            Assert.DoesNotContain("SL", hidden.DrawObjects.Keys);
            Assert.DoesNotContain("TP", hidden.DrawObjects.Keys);

            Bars drop = Chart.FromCloses(rise.Then(1, -2), 0.5);
            // The SLHit alert must fall on bar 100, the one bar added after the rise.
            Assert.Equal(drop.Times[100], Assert.Single(Chart.Run(new EvriVikStrike(), drop).Alerts, a => a.Id == "SLHit").Time);
            // The stop closes the long, so the next turn up, with no short between, is a new entry.
            var again = Chart.Run(new EvriVikStrike(), Chart.FromCloses(rise.Then(1, -0.8).Then(20, 0.3), 0.5));
            // The whole sequence is compared in order, so any extra or missing alert fails the
            // test.
            Assert.Equal(new[] { "LongEntry", "SLHit", "LongEntry", "TPHit" }, again.Alerts.Select(a => a.Id));
        }

        private static double[] Ema(double[] input, int period)
        {
            var result = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
                result[i] = i == 0 ? input[0] : input[i] * 2.0 / (period + 1) + result[i - 1] * (1 - 2.0 / (period + 1));
            return result;
        }

        private static double[] Atr(Bars bars, int period)
        {
            var result = new double[bars.Count];
            for (int i = 0; i < bars.Count; i++)
            {
                double range = bars.Highs[i] - bars.Lows[i];
                // From the second bar on, the bar's range is widened to the gap from the previous
                // close when that is larger.
                if (i > 0)
                    range = Math.Max(range, Math.Max(Math.Abs(bars.Highs[i] - bars.Closes[i - 1]), Math.Abs(bars.Lows[i] - bars.Closes[i - 1])));
                // n grows up to period, so the first period values are plain running means (at i =
                // 1, (range0 + range1) / 2), and after that each step is ((period - 1) × previous
                // + range) / period.
                int n = Math.Min(i + 1, period);
                result[i] = i == 0 ? range : ((n - 1) * result[i - 1] + range) / n;
            }
            return result;
        }
    }
}
