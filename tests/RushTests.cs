using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class RushTests
    {
        [Fact]
        public void MomentumTurnsWithPriceColouredBySignWithItsCrossAlertsDiamondsAndTable()
        {
            // Flat until bar 150 (momentum 0), then 30 bars up and 40 down.
            Bars bars = Chart.FromCloses(Chart.Flat(150, 100, 0).Then(30, 0.2).Then(40, -0.2));
            var rush = Chart.Run(new EvriVikRush(), bars);
            var momentum = rush.Values[0];

            // Cyan or dark cyan above zero, deep pink or magenta below, the first of each when rising.
            var colours = Enumerable.Range(138, 82).Select(i =>
            {
                bool rising = momentum.GetValueAt(i) > momentum.GetValueAt(i - 1);
                string expected = momentum.GetValueAt(i) > 0 ? (rising ? "#FF00FFFF" : "#FF008B8B") : (rising ? "#FFFF1493" : "#FFFF00FF");
                Assert.Equal(expected, rush.PlotBrushes[0].GetValueAt(i).ToString());
                return expected;
            }).Distinct();
            Assert.Equal(4, colours.Count());
            Assert.True(momentum.GetValueAt(179) > 0 && momentum.GetValueAt(219) < 0);

            int up = Enumerable.Range(1, 219).First(i => momentum.GetValueAt(i) > 0);
            int down = Enumerable.Range(up, 220 - up).First(i => momentum.GetValueAt(i) < 0);
            Assert.Equal(new[] { ("Up", bars.Times[up]), ("Down", bars.Times[down]) }, rush.Alerts.Select(a => (a.Id, a.Time)));

            // One diamond a bar after the 137-bar warm-up, gold while the baseline is flat.
            Assert.Equal(Enumerable.Range(137, 220 - 137), rush.DrawObjects.Values.Where(d => d.Kind == "Diamond").Select(d => d.StartBar).OrderBy(b => b));
            Assert.Equal("#FFFFD700", rush.DrawObjects["Dot140"].Brush.ToString());

            var texts = rush.RenderTarget.Calls.Where(c => c.Kind == "DrawText").Select(c => c.Text).ToList();
            Assert.Contains("Direction: BEARISH ▼", texts);
            // By the last bar the fall has steadied, so momentum is below zero but rising again.
            Assert.Contains("Momentum: RISING ↑", texts);
        }

        [Fact]
        public void CautionDiamondsShowOnlyWithShowCaution()
        {
            var hidden = Chart.Run(new EvriVikRush(), Chart.Sample());
            var shown = Chart.Run(new EvriVikRush { ShowCaution = true }, Chart.Sample());

            var orange = shown.DrawObjects.Values.Where(d => d.Brush.ToString() == "#FFFFA500").Select(d => d.Tag).ToList();
            Assert.NotEmpty(orange);
            Assert.DoesNotContain(hidden.DrawObjects.Values, d => d.Brush.ToString() == "#FFFFA500");
            Assert.All(orange, tag => Assert.Equal("#FF00FFFF", hidden.DrawObjects[tag].Brush.ToString()));
        }
    }
}
