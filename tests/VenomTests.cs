/*
 * Checks EvriVikVenom on bars given row by row. It compares the smoothed pressure and its moving
 * average with values recomputed in the test, and checks the single crossing alert and the text
 * rows drawn on the render target. It then checks that a lower low with weaker pressure is not
 * reported as bullish divergence. Last, it checks that bars with no range and windows with no
 * volume give a pressure of exactly 0.
 */
using System;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class VenomTests
    {
        [Fact]
        public void PressureIsTheVolumeWeightedCloseLocationSmoothedWithItsMaCrossAlertAndTable()
        {
            // Bars from 99 to 101 closing 0.6 above the middle for 40 bars, then 0.8 below it.
            Func<int, double> location = i => i < 40 ? 0.6 : -0.8;
            // Volume cycles through 100, 120, 140, 160 and 180, so the bars in a window carry
            // different weights.
            Func<int, double> volume = i => 100 + 20 * (i % 5);
            Bars bars = Chart.Bars(Enumerable.Range(0, 70).Select(i => (100.0, 101.0, 99.0, 100 + location(i), volume(i))));
            var venom = Chart.Run(new EvriVikVenom(), bars);

            // Normal: a 14-bar window, EMA smoothing over 3 bars from 0, a 12-bar MA, plotted from bar 26.
            var smooth = new double[70];
            for (int i = 14; i < 70; i++)
            {
                var window = Enumerable.Range(i - 13, 14);
                // When all 14 locations are 0.6, raw is 0.6 × 100 = 60 whatever the volumes; in
                // mixed windows each location is weighted by its bar's volume.
                double raw = window.Sum(j => location(j) * volume(j)) / window.Sum(volume) * 100;
                // The weight 0.5 is 2/(3+1); smooth[13] stays 0, so the first step gives raw ×
                // 0.5.
                smooth[i] = raw * 0.5 + smooth[i - 1] * 0.5;
            }
            for (int i = 26; i < 70; i++)
            {
                Assert.Equal(smooth[i], venom.Values[0].GetValueAt(i), 9);
                // The moving average is the plain mean of the last 12 smoothed values, bars i - 11
                // through i.
                Assert.Equal(smooth.Skip(i - 11).Take(12).Average(), venom.Values[1].GetValueAt(i), 9);
            }

            // The alert is expected on the first plotted bar where the smoothed pressure drops
            // below zero.
            int cross = Enumerable.Range(26, 44).First(i => smooth[i] < 0);
            var alert = Assert.Single(venom.Alerts);
            Assert.Equal(("PressureBear", bars.Times[cross]), (alert.Id, alert.Time));

            var texts = venom.RenderTarget.Calls.Where(c => c.Kind == "DrawText").Select(c => c.Text);
            // "Pressure: -80.0" is the last bar's smoothed value. From bar 53 on, every window
            // holds only -0.8 bars, so raw is -80, and the 0.5 smoothing reaches it within display
            // precision by bar 69.
            Assert.Equal(new[] { "EvriVik Venom", "Control: SELLERS ▼", "Pressure: -80.0", "Flow: FALLING ↓", "Volume: NORMAL", "Divergence: None" }, texts);
        }

        [Fact]
        public void ALowerLowWithWeakerNegativePressureIsNoBullishDivergence()
        {
            // Closes 0.3 under the middle give pressure -30; the newer, lower low (8 bars back)
            // follows three bars at 0.45 under it, so its smoothed pressure is weaker, about -32.
            Func<int, double> middle = i => i == 49 ? 98 : i == 61 ? 97 : 100;
            Func<int, double> location = i => i >= 59 && i <= 61 ? -0.45 : -0.3;
            var venom = Chart.Run(new EvriVikVenom(), Chart.Bars(Enumerable.Range(0, 70)
                .Select(i => (middle(i), middle(i) + 1, middle(i) - 1, middle(i) + location(i), 100.0))));

            Assert.Contains("Divergence: None", venom.RenderTarget.Calls.Select(c => c.Text));
        }

        [Fact]
        public void BarsWithNoRangeAndAWindowWithNoVolumeGiveZeroPressure()
        {
            var rows = Enumerable.Range(0, 30).Select(i => (100.0, 100.0, 100.0, 100.0, 100.0))
                .Concat(Enumerable.Range(0, 30).Select(i => (100.0, 101.0, 99.0, 101.0, 0.0)));
            var venom = Chart.Run(new EvriVikVenom(), Chart.Bars(rows));

            // Range(26, 34) covers bars 26 to 59, every plotted bar.
            Assert.All(Enumerable.Range(26, 34), i => Assert.Equal(0.0, venom.Values[0].GetValueAt(i)));
            Assert.Empty(venom.Alerts);
        }
    }
}
