/*
 * Checks the text EvriVikRecon draws: each test builds bars from generated closes, runs the
 * indicator through Chart.Run, and compares the DrawText strings the recording render target
 * captured. Lines are picked out by prefix, so the tests do not depend on how the other drawn text
 * is ordered. The multi-timeframe runs set 30, 60 and 240 minute periods over 30-minute primary
 * bars.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class ReconTests
    {
        /// <summary>
        /// Returns the drawn texts in drawing order; the rise case checks that the first one is the
        /// title.
        /// </summary>
        private static List<string> Table(Bars bars, EvriVikRecon recon)
        {
            Chart.Run(recon, bars);
            return recon.RenderTarget.Calls.Where(c => c.Kind == "DrawText").Select(c => c.Text).ToList();
        }

        private static bool Narrative(string line)
        {
            // Keeps only the four section lines, so MTF, Coil and entry lines are left out.
            return new[] { "Rush", "Strike", "Pulse", "Snap" }.Any(line.StartsWith);
        }

        [Fact]
        public void TheNarrativeFollowsARiseOrAFallAndTheMtfLinesFollowTheAddedSeries()
        {
            // Flat with step 0 gives 100 constant closes at 100, then Then adds 60 more rising by
            // 0.1, ending at 106.
            var rise = Table(Chart.FromCloses(Chart.Flat(100, 100, 0).Then(60, 0.1)), new EvriVikRecon { EnableMTF = false });
            Assert.Equal("EvriVik Recon", rise[0]);
            Assert.Equal(new[] { "Rush: Momentum RISING above zero", "Strike: LONG position ● confirmed", "Pulse: Momentum UP 60 bars | 60 bars UP",
                "Snap: EXHAUSTION ZONE - overbought & overextended" }, rise.Where(Narrative));
            // The bar the regime turns bullish from flat is an entry.
            Assert.Contains(">>> STRIKE LONG - structural alignment confirmed",
                Table(Chart.FromCloses(Chart.Flat(100, 100, 0).Then(3, 0.1)), new EvriVikRecon { EnableMTF = false }));
            // Mirrors the rise, with 60 closes falling to 94.
            var fall = Table(Chart.FromCloses(Chart.Flat(100, 100, 0).Then(60, -0.1)), new EvriVikRecon { EnableMTF = false });
            Assert.Equal(new[] { "Rush: Momentum FALLING below zero", "Strike: SHORT position ● confirmed", "Pulse: Momentum DOWN 60 bars | 60 bars DN",
                "Snap: EXHAUSTION ZONE - oversold & overextended" }, fall.Where(Narrative));

            // 30-minute bars over 25 weeks: the weekly series has its 20 bars.
            var closes = Enumerable.Range(0, 25 * 7 * 48).Select(i => 100 + i * 0.02).ToList();
            // 25 weeks at 48 bars a day gives 8400 bars, climbing 0.02 a bar from 100.
            var rising = Table(Chart.FromCloses(closes, 0.05, 30), new EvriVikRecon { LTF1Value = 30, LTF2Value = 60, HTF1Value = 240 });
            Assert.Equal(new[] { "MTF: LTFs BULLISH (30m + 60m)", "MTF: HTFs BULLISH (240m + W)" }, rising.Where(l => l.StartsWith("MTF")));
            // Six hours of falling turn the 30m, 60m and 240m closes below their EMAs; the week stays above.
            var dropping = Table(Chart.FromCloses(closes.Then(12, -1), 0.05, 30), new EvriVikRecon { LTF1Value = 30, LTF2Value = 60, HTF1Value = 240 });
            Assert.Equal(new[] { "MTF: LTFs BEARISH (30m + 60m)", "MTF: HTFs SPLIT - 240m vs W" }, dropping.Where(l => l.StartsWith("MTF")));

            // Over 25 days the daily series would have its 20 bars, the weekly one has not.
            var days = Table(Chart.FromCloses(closes.Take(25 * 48), 0.05, 30), new EvriVikRecon { LTF1Value = 30, LTF2Value = 60, HTF1Value = 240 });
            // Keeps 1200 bars, which is 25 days, and the whole MTF section reduces to this one
            // line.
            Assert.Equal(new[] { "MTF: Waiting for data..." }, days.Where(l => l.StartsWith("MTF")));
        }

        [Fact]
        public void AStopOutIsReportedAndTheCoilLineNamesASqueeze()
        {
            // After rising for thirty bars to 103, a single bar drops 2.5 to 100.5.
            var stopped = Table(Chart.FromCloses(Chart.Flat(100, 100, 0).Then(30, 0.1).Then(1, -2.5)), new EvriVikRecon { EnableMTF = false });
            Assert.Contains("Strike: LONG STOPPED OUT", stopped);
            Assert.Contains(">>> STRIKE LONG INVALIDATED - structure threshold breached", stopped);

            // A tight zig-zag keeps the Bollinger bands inside the Keltner channel; a wide wave does not.
            Assert.Contains("Coil: CHOPPY market, coiled tight", Table(Chart.FromCloses(Chart.Flat(150)), new EvriVikRecon { EnableMTF = false }));
            // A sine around 100 with amplitude 1 and a six-bar cycle, with a 0.01 wick.
            var wave = Chart.FromCloses(Enumerable.Range(0, 150).Select(i => 100 + System.Math.Sin(i * System.Math.PI / 3)), 0.01);
            Assert.Contains("Coil: CAUTION - mixed signals", Table(wave, new EvriVikRecon { EnableMTF = false }));
        }
    }
}
