/*
 * Runs each of three indicators with no licence key on the sample file and checks that it draws,
 * alerts and shades nothing, and shows only the licence notice.
 */
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace EvriVik.Tests
{
    public class LicenceTests
    {
        [Theory]
        [InlineData(typeof(EvriVikCoil))]
        [InlineData(typeof(EvriVikFangs))]
        [InlineData(typeof(EvriVikPulse))]
        public void WithNoKeyNothingIsComputedAndTheNoticeGivesTheReason(System.Type type)
        {
            var indicator = Chart.Run((Indicator)System.Activator.CreateInstance(type), Chart.Sample());

            Assert.Empty(indicator.DrawObjects);
            Assert.Empty(indicator.Alerts);
            Assert.DoesNotContain(Enumerable.Range(0, 800), i => indicator.BackBrushes.GetValueAt(i) != null);
            // The heading and the reason must be the only two DrawText calls, in this order.
            Assert.Equal(new[] { "EVRIVIK LICENSE REQUIRED", "No license key entered. Please enter your license key in the indicator settings." },
                indicator.RenderTarget.Calls.Where(c => c.Kind == "DrawText").Select(c => c.Text));
        }
    }
}
