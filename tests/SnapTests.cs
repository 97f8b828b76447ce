/*
 * Tests Snap's bearish divergence and exhaustion output on a built double top, including that a
 * tied neighbouring high or a wide gap between highs suppresses the divergence.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class SnapTests
    {
        // A fast rise to a high at bar 79, a pullback, then a slower climb to a higher high at bar 97
        // (lower RSI), with flatBetween bars of sideways trade between the pullback and the climb.
        private static Bars DoubleTop(int flatBetween = 0)
        {
            // Flat ends at 99.9, so the rise peaks at close 104.9 on bar 79 (high 105.0), and the
            // pullback ends at 103.1 on bar 85.
            var pullback = Chart.Flat(70).Then(10, 0.5).Then(6, -0.3).ToList();
            // With no flat bars, the climb reaches close 105.5 on bar 97 (high 105.6).
            return Chart.FromCloses(pullback.Concat(Chart.Flat(flatBetween, pullback.Last())).Then(12, 0.2).Then(8, -0.3));
        }

        [Fact]
        public void AHigherHighOnWeakerRsiDrawsABearishDivergenceAndEachExhaustionRunGetsOneLabel()
        {
            Bars bars = DoubleTop();
            var snap = Chart.Run(new EvriVikSnap(), bars);

            var line = Assert.Single(snap.DrawObjects.Values, d => d.Kind == "Line");
            Assert.Equal((79, 105.0, 97, 105.6), (line.StartBar, line.StartY, line.EndBar, System.Math.Round(line.EndY, 6)));
            Assert.Equal(bars.Times[99], Assert.Single(snap.Alerts, a => a.Id == "BearDiv").Time);

            var shaded = Enumerable.Range(0, bars.Count).Where(i => snap.BackBrushes.GetValueAt(i) != null).ToList();
            // A run starts at a shaded bar whose previous bar is unshaded.
            var runStarts = shaded.Where(i => !shaded.Contains(i - 1)).ToList();
            Assert.Equal(2, runStarts.Count);
            Assert.Equal(runStarts, snap.DrawObjects.Values.Where(d => d.Text == "⚠").Select(d => d.StartBar).OrderBy(b => b));
            Assert.Equal(runStarts.Select(i => bars.Times[i]), snap.Alerts.Where(a => a.Id == "BearExh").Select(a => a.Time));
        }

        [Fact]
        public void AHighTiedWithItsNeighbourOrTooFarFromThePreviousOneIsNoDivergence()
        {
            Bars tied = DoubleTop();
            // Copying bar 97's high onto bar 96 ties the second peak with its neighbour.
            tied.Highs[96] = tied.Highs[97];
            Assert.DoesNotContain(Chart.Run(new EvriVikSnap(), tied).Alerts, a => a.Id == "BearDiv");

            // Eighty flat bars put the peaks 98 bars apart and they still pair; with 120 they are
            // 138 apart.
            Assert.Contains(Chart.Run(new EvriVikSnap(), DoubleTop(80)).Alerts, a => a.Id == "BearDiv");
            var apart = Chart.Run(new EvriVikSnap(), DoubleTop(120));
            Assert.DoesNotContain(apart.Alerts, a => a.Id == "BearDiv");
            Assert.DoesNotContain(apart.DrawObjects.Values, d => d.Kind == "Line");
        }
    }
}
