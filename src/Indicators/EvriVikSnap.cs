/*
 * A NinjaTrader chart overlay that flags price/RSI divergences at confirmed swing pivots. It also
 * marks exhaustion bars, where price closes beyond an ATR band around an EMA while RSI is
 * overbought or oversold. In Configure, OnStateChange picks the pivot windows, RSI and EMA lengths
 * and thresholds from the Sensitivity choice and builds frozen brushes; in DataLoaded it creates
 * the RSI, EMA and ATR series. On each closed bar, OnBarUpdate looks for a pivot confirmed
 * pivotLookahead bars back, shifts it into a two-slot history and compares the two newest entries
 * before drawing lines, tints, glyphs and alerts. prevBearExh and prevBullExh carry one bar of
 * state, so warnings fire only when a bar enters exhaustion.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public class EvriVikSnap : Indicator
    {
        private RSI rsiIndicator;
        private EMA trendLine;
        private ATR atrIndicator;
        
        /// <summary>
        /// These settings are filled from Sensitivity in Configure and are not set directly by the
        /// user.
        /// </summary>
        private int pivotLookback;
        private int pivotLookahead;
        private int momLength;
        private int maxDivBars;
        private int trendLength;
        private double exhaustionATRMult;
        private double obLevel;
        private double osLevel;
        
        // Pivot tracking
        private double lastPivotHigh1, lastPivotHigh2;
        private double lastPivotHighOsc1, lastPivotHighOsc2;
        /// <summary>
        /// Slot 1 holds the newest pivot and slot 2 the one before it; bar fields store absolute
        /// bar indices, with -1 meaning the slot is still empty.
        /// </summary>
        private int lastPivotHighBar1, lastPivotHighBar2;
        private double lastPivotLow1, lastPivotLow2;
        private double lastPivotLowOsc1, lastPivotLowOsc2;
        private int lastPivotLowBar1, lastPivotLowBar2;
        
        // State tracking
        private bool prevBearExh;
        private bool prevBullExh;
        /// <summary>
        /// Appended to divergence line tags so that each new line gets its own tag and earlier
        /// lines stay on the chart.
        /// </summary>
        private int lineCounter;
        
        /// <summary>
        /// Frozen in Configure and shared by the lines, text and alerts below.
        /// </summary>
        private System.Windows.Media.Brush bearishBrush;
        private System.Windows.Media.Brush bullishBrush;
        private System.Windows.Media.Brush dangerBearishBrush;
        private System.Windows.Media.Brush dangerBullishBrush;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "EvriVik Snap - Divergence & Reversal Detection";
                Name = "EvriVikSnap";
                // OnBarUpdate runs once per completed bar, so index 0 is the bar that just closed.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = true;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                ScaleJustification = ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                
                Sensitivity = EvriVikSensitivity.Normal;
                ShowDivLines = true;
                ShowDangerZones = true;
                ShowLabels = true;
                
                lineCounter = 0;
            }
            else if (State == State.Configure)
            {
                // Set parameters based on sensitivity
                switch (Sensitivity)
                {
                    // High sensitivity uses shorter windows, a smaller ATR multiple and tighter
                    // RSI bands, so it yields more signals; Low does the reverse.
                    case EvriVikSensitivity.High:
                        pivotLookback = 3;
                        pivotLookahead = 1;
                        momLength = 14;
                        maxDivBars = 150;
                        trendLength = 30;
                        exhaustionATRMult = 1.5;
                        obLevel = 65;
                        osLevel = 35;
                        break;
                    case EvriVikSensitivity.Low:
                        pivotLookback = 7;
                        pivotLookahead = 3;
                        momLength = 26;
                        maxDivBars = 75;
                        trendLength = 75;
                        exhaustionATRMult = 2.5;
                        obLevel = 75;
                        osLevel = 25;
                        break;
                    default: // Normal
                        pivotLookback = 5;
                        pivotLookahead = 2;
                        momLength = 20;
                        maxDivBars = 100;
                        trendLength = 50;
                        exhaustionATRMult = 2.0;
                        obLevel = 70;
                        osLevel = 30;
                        break;
                }
                
                bearishBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 0, 150));
                // Freezing makes the brush read-only, so it can be used by the chart's rendering
                // thread.
                bearishBrush.Freeze();
                bullishBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 255, 255));
                bullishBrush.Freeze();
                dangerBearishBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(40, 255, 0, 150));
                dangerBearishBrush.Freeze();
                dangerBullishBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(40, 0, 255, 255));
                dangerBullishBrush.Freeze();
            }
            else if (State == State.DataLoaded)
            {
                // Created here rather than in SetDefaults because momLength and trendLength are
                // only known after Configure has run.
                rsiIndicator = RSI(Close, momLength, 1);
                trendLine = EMA(Close, trendLength);
                atrIndicator = ATR(14);
                
                // Initialize pivot tracking
                lastPivotHigh1 = 0; lastPivotHigh2 = 0;
                lastPivotHighOsc1 = 0; lastPivotHighOsc2 = 0;
                lastPivotHighBar1 = -1; lastPivotHighBar2 = -1;
                
                lastPivotLow1 = 0; lastPivotLow2 = 0;
                lastPivotLowOsc1 = 0; lastPivotLowOsc2 = 0;
                lastPivotLowBar1 = -1; lastPivotLowBar2 = -1;
                
                prevBearExh = false;
                prevBullExh = false;
            }
        }

        protected override void OnBarUpdate()
        {
            // Warm-up bar count: under Normal it is max(5+2, max(20, 50)) + 10 = 60 bars, under
            // High 40 and under Low 85.
            if (CurrentBar < Math.Max(pivotLookback + pivotLookahead, 
                Math.Max(momLength, trendLength)) + 10)
                return;
            
            double currentRSI = rsiIndicator[0];
            double trendValue = trendLine[0];
            double atrValue = atrIndicator[0];
            
            // Exhaustion conditions
            bool priceExtDown = Close[0] < trendValue - atrValue * exhaustionATRMult;
            bool oscOverbought = currentRSI > obLevel;
            bool priceExtUp = Close[0] > trendValue + atrValue * exhaustionATRMult;
            bool oscOversold = currentRSI < osLevel;
            
            // Price and RSI must both be stretched the same way; with a positive ATR, bearExh and
            // bullExh cannot both be true on one bar.
            bool bearExh = priceExtUp && oscOverbought;
            bool bullExh = priceExtDown && oscOversold;
            
            // Detect pivots
            bool pivotHigh = IsPivotHigh(pivotLookback, pivotLookahead);
            // Both tests look at the bar pivotLookahead bars back, which can only be confirmed
            // once those newer bars exist.
            bool pivotLow = IsPivotLow(pivotLookback, pivotLookahead);
            
            // Absolute index of that candidate bar, stored so that bar distances and draw
            // positions can be worked out later.
            int pivotBarIndex = CurrentBar - pivotLookahead;
            
            if (pivotHigh)
            {
                // The previous newest pivot moves into slot 2 before the new one overwrites slot
                // 1.
                lastPivotHigh2 = lastPivotHigh1;
                lastPivotHighOsc2 = lastPivotHighOsc1;
                lastPivotHighBar2 = lastPivotHighBar1;
                
                // Price and RSI are read at the same offset, so each stored pair describes the
                // same bar.
                lastPivotHigh1 = High[pivotLookahead];
                lastPivotHighOsc1 = rsiIndicator[pivotLookahead];
                lastPivotHighBar1 = pivotBarIndex;
            }
            
            if (pivotLow)
            {
                lastPivotLow2 = lastPivotLow1;
                lastPivotLowOsc2 = lastPivotLowOsc1;
                lastPivotLowBar2 = lastPivotLowBar1;
                
                lastPivotLow1 = Low[pivotLookahead];
                lastPivotLowOsc1 = rsiIndicator[pivotLookahead];
                lastPivotLowBar1 = pivotBarIndex;
            }
            
            // Bearish divergence
            bool bearishDiv = false;
            // Checked only on the bar where a new high is confirmed, so each pair of pivots is
            // compared once, and only when both slots are filled.
            if (pivotHigh && lastPivotHighBar2 >= 0)
            {
                bool priceHH = lastPivotHigh1 > lastPivotHigh2;
                bool oscLH = lastPivotHighOsc1 < lastPivotHighOsc2;
                // Example under Normal: pivots at bars 200 and 320 are 120 bars apart, which
                // exceeds 100, so no divergence is reported.
                bool barsApart = (lastPivotHighBar1 - lastPivotHighBar2) <= maxDivBars;
                bearishDiv = priceHH && oscLH && barsApart;
            }
            
            // Bullish divergence
            bool bullishDiv = false;
            if (pivotLow && lastPivotLowBar2 >= 0)
            {
                bool priceLL = lastPivotLow1 < lastPivotLow2;
                bool oscHL = lastPivotLowOsc1 > lastPivotLowOsc2;
                bool barsApart = (lastPivotLowBar1 - lastPivotLowBar2) <= maxDivBars;
                bullishDiv = priceLL && oscHL && barsApart;
            }
            
            // Draw divergence lines
            if (bearishDiv && ShowDivLines)
            {
                // Turns absolute indices into bars-ago offsets for Draw.Line: at CurrentBar 400, a
                // pivot at bar 380 gives 20.
                int x1 = CurrentBar - lastPivotHighBar2;
                int x2 = CurrentBar - lastPivotHighBar1;
                Draw.Line(this, "BearDiv" + (lineCounter++), false, x1, lastPivotHigh2, 
                    x2, lastPivotHigh1, bearishBrush, DashStyleHelper.Solid, 3);
            }
            
            if (bullishDiv && ShowDivLines)
            {
                int x1 = CurrentBar - lastPivotLowBar2;
                int x2 = CurrentBar - lastPivotLowBar1;
                Draw.Line(this, "BullDiv" + (lineCounter++), false, x1, lastPivotLow2, 
                    x2, lastPivotLow1, bullishBrush, DashStyleHelper.Solid, 3);
            }
            
            // Background zones
            if (ShowDangerZones)
            {
                // BackBrush tints only the current bar; bearish exhaustion takes precedence, and
                // when neither condition holds the background is left unset here.
                if (bearExh)
                    BackBrush = dangerBearishBrush;
                else if (bullExh)
                    BackBrush = dangerBullishBrush;
            }
            
            // Labels
            if (ShowLabels)
            {
                // The glyph appears only on the first bar of an exhaustion run; CurrentBar in the
                // tag keeps each glyph separate.
                if (bearExh && !prevBearExh)
                {
                    // Placed half an ATR above the bar's high so it clears the candle.
                    Draw.Text(this, "BearWarn" + CurrentBar, "⚠", 0, High[0] + atrValue * 0.5, bearishBrush);
                }
                
                if (bullExh && !prevBullExh)
                {
                    Draw.Text(this, "BullWarn" + CurrentBar, "⚠", 0, Low[0] - atrValue * 0.5, bullishBrush);
                }
            }
            
            // Alerts
            if (bearishDiv)
            {
                // Divergence alerts do not depend on ShowDivLines; 10 is the re-arm time in
                // seconds for this alert id.
                Alert("BearDiv", Priority.High, "Bearish divergence detected",
                    NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert2.wav",
                    10, bearishBrush, System.Windows.Media.Brushes.White);
            }
            
            if (bullishDiv)
            {
                Alert("BullDiv", Priority.High, "Bullish divergence detected",
                    NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert1.wav",
                    10, bullishBrush, System.Windows.Media.Brushes.Black);
            }
            
            // Exhaustion alerts use the same first-bar test as the labels but fire even when
            // ShowLabels is off.
            if (bearExh && !prevBearExh)
            {
                Alert("BearExh", Priority.Medium, "Bearish exhaustion zone",
                    NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert3.wav",
                    10, bearishBrush, System.Windows.Media.Brushes.White);
            }
            
            if (bullExh && !prevBullExh)
            {
                Alert("BullExh", Priority.Medium, "Bullish exhaustion zone",
                    NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert3.wav",
                    10, bullishBrush, System.Windows.Media.Brushes.Black);
            }
            
            // Stored last, after every use on this bar, so the next bar compares against this
            // bar's state.
            prevBearExh = bearExh;
            prevBullExh = bullExh;
        }

        /// <summary>
        /// Strict pivot test: High[rightBars] must be above every high in the leftBars older bars
        /// and the rightBars newer bars, and a tie rejects it. With 5 and 2, High[2] is compared
        /// against High[3..7] and High[0..1].
        /// </summary>
        private bool IsPivotHigh(int leftBars, int rightBars)
        {
            // Ensures the oldest index read, rightBars + leftBars, exists.
            if (CurrentBar < leftBars + rightBars)
                return false;
            
            double pivotValue = High[rightBars];
            
            for (int i = rightBars + 1; i <= rightBars + leftBars; i++)
            {
                if (High[i] >= pivotValue)
                    return false;
            }
            
            for (int i = 0; i < rightBars; i++)
            {
                if (High[i] >= pivotValue)
                    return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Mirror of IsPivotHigh on lows: the candidate low must be strictly below every neighbour,
        /// and a tie rejects it.
        /// </summary>
        private bool IsPivotLow(int leftBars, int rightBars)
        {
            if (CurrentBar < leftBars + rightBars)
                return false;
            
            double pivotValue = Low[rightBars];
            
            for (int i = rightBars + 1; i <= rightBars + leftBars; i++)
            {
                if (Low[i] <= pivotValue)
                    return false;
            }
            
            for (int i = 0; i < rightBars; i++)
            {
                if (Low[i] <= pivotValue)
                    return false;
            }
            
            return true;
        }

        #region Properties

        /// <summary>
        /// Read in Configure to pick the pivot, length and threshold settings.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Sensitivity", Description = "How sensitive reversal detection is", 
            Order = 1, GroupName = "Parameters")]
        public EvriVikSensitivity Sensitivity { get; set; }

        /// <summary>
        /// Only gates drawing; divergences are still computed and alerted.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Divergence Lines", Order = 2, GroupName = "Display")]
        public bool ShowDivLines { get; set; }

        /// <summary>
        /// Only controls the background tint; exhaustion is still detected and alerted.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Danger Zones", Order = 3, GroupName = "Display")]
        public bool ShowDangerZones { get; set; }

        /// <summary>
        /// Only controls the warning glyphs; exhaustion alerts still fire when this is off.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Warning Labels", Order = 4, GroupName = "Display")]
        public bool ShowLabels { get; set; }

        #endregion
    }
}
