/*
 * Builds a text table that describes, in words, the recent behaviour of the chart's primary price
 * series, and draws it in a corner of the price panel. In Configure, OnStateChange copies one of
 * three parameter presets into private fields and, when EnableMTF is set, adds four more
 * time-frame series. In DataLoaded it builds the child indicators and resets the state. On each
 * closed primary bar after warm-up, OnBarUpdate computes momentum and pressure, then updates the
 * position, stop, streak, trend-age, pivot-divergence and support/resistance state, and calls
 * UpdateNarrative. UpdateNarrative writes twelve text and colour slots that OnRender only reads.
 * The fields carry state from one bar to the next, so bars must be processed in order.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
#endregion

// =============================================================================
//
// EvriVik Recon v1.0
// =============================================================================
// 
// Narrative market intelligence indicator.
// Provides a continuous running description of recent market behavior using
// existing EvriVik primitives and low-level confluences.
//
// NARRATIVE LINES:
// - Coil: chop/caution/clear context from baseline slope, with squeeze state
// - Rush: momentum rising/falling/flat
// - Venom: volume-weighted buying/selling pressure
// - Strike: current position state or recent stop-out
// - MTF: lower and higher timeframe trend agreement
// - Pulse: momentum age with historical average and 90th percentile
// - Snap: exhaustion, RSI divergence, overbought/oversold
// - Fangs: nearest support/resistance levels
// - Summary: synthesis of the active confluences
//
// =============================================================================

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// Chooses the corner that OnRender anchors the table to. Left values place it 10 pixels from
    /// the left edge, and top values place it 30 pixels below the top.
    /// </summary>
    public enum EvriVikReconTablePosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>
    /// Selects the font size that OnRender uses. Each row is that size plus 6 pixels tall.
    /// </summary>
    public enum EvriVikReconTextSize
    {
        Normal,
        Small,
        Large
    }

    /// <summary>
    /// Period unit for each of the four added series. GetBarsPeriodType maps it to the platform's
    /// bar type, and GetTimeframeName turns it into a short label such as "15m" or "W".
    /// </summary>
    public enum EvriVikMTFPeriodType
    {
        Minute,
        Day,
        Week,
        Month
    }

    public enum EvriVikPulseTablePosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// All state lives in fields that persist between bar updates. They change only on
    /// primary-series bars, so they always describe the latest processed primary bar.
    /// </summary>
    public class EvriVikRecon : Indicator
    {
        // Indicator handles (per-series)
        #region Declarations

        private EMA baseline;
        /// <summary>
        /// Fixed 21-bar ATR that does not depend on the preset. Its smoothed copy (atrSmooth)
        /// scales the baseline slope and sets the width of the extension band.
        /// </summary>
        private ATR atrRaw;
        private EMA atrSmooth;
        /// <summary>
        /// Mean that Close is measured against in the momentum regression. Its length follows
        /// momLength.
        /// </summary>
        private SMA momSMA;
        /// <summary>
        /// RSI over momLength bars. It is read at pivot bars for divergence and at the current bar
        /// for overbought and oversold.
        /// </summary>
        private RSI rsiIndicator;
        /// <summary>
        /// Long EMA used by exhaustion to measure how far price has run, counted in multiples of
        /// atrIndicator.
        /// </summary>
        private EMA trendEma;
        /// <summary>
        /// ATR of preset length, kept separate from atrSmooth. It sizes price gaps, the distance at
        /// which a level is removed, and the distances to the nearest levels.
        /// </summary>
        private ATR atrIndicator;
        /// <summary>
        /// Together with StdDev, these build the Bollinger and Keltner bands whose nesting defines
        /// the squeeze.
        /// </summary>
        private SMA bbBasis;
        private EMA kcBasis;
        private ATR kcRange;
        private SMA volMA;

        // Calculation series -- KEY: Use Series<T> not bare variables!
        private Series<double> momentum;
        /// <summary>
        /// Average of the most recent momentum values. Its zero crossings drive trendDirection and
        /// trendAge.
        /// </summary>
        private Series<double> momSmooth;
        /// <summary>
        /// Volume-weighted position of the close within each bar's range, scaled to the range -100
        /// to 100.
        /// </summary>
        private Series<double> pressure;
        /// <summary>
        /// EMA of pressure. The narrative thresholds and the pressure divergences both read this
        /// value.
        /// </summary>
        private Series<double> pressureSmooth;

        // Parameters (private fields for performance)
        private int momLength;
        /// <summary>
        /// Every field in this group is set in Configure from the Sensitivity preset and does not
        /// change afterwards.
        /// </summary>
        private int momSmoothing;
        private int atrLength;
        private double atrMult;
        private int baselineLen;
        private int slopeLen;
        private double chopThreshold;
        private double cautionThreshold;
        private int trendLength;
        private int pivotLookback;
        private int pivotLookahead;
        private double exhaustionATRMult;
        private double obLevel;
        private double osLevel;
        private int pressureLen;
        private int pressureSmoothLen;
        private int maxDivBars;
        private int srMaxPerSide;
        private double srMinDistance;
        private double srPriceBuffer;
        private int srMaxAge;

        // Hard-coded indicator constants (match Puma)
        private const int bbLength = 20;
        private const double bbMult = 2.0;
        private const int kcLength = 20;
        private const double kcMult = 1.5;
        /// <summary>
        /// Multiple of atrSmooth that places the extension level on each side of the baseline.
        /// </summary>
        private const double bandMult = 2.0;
        private const int atrSmoothLen = 10;

        // Regime state
        private int cloudPosition;      // 1=Strike Long, -1=Strike Short, 0=Neutral
        /// <summary>
        /// Saved before the stop and flip rules run, so the summary line can tell a fresh entry
        /// from a position that is already held.
        /// </summary>
        private int prevCloudPosition;  // cloudPosition before this bar's update

        // Momentum state (Rush)
        private int trendAge;           // Bars in current momentum direction
        private int trendDirection;     // 1=up, -1=down, 0=deadband
        private int upStreak;           // Consecutive bars up
        private int downStreak;         // Consecutive bars down

        // Trend duration tracking (for statistics)
        private List<int> trendDurationsUp;
        /// <summary>
        /// Lengths in bars of completed up and down trends, oldest first, capped at 500 entries
        /// each. They feed the average and the 90th percentile shown on the Pulse line.
        /// </summary>
        private List<int> trendDurationsDn;

        // Divergence state tracking
        private double lastPivotHigh1, lastPivotHigh2;
        /// <summary>
        /// Slot 1 holds the most recent confirmed pivot and slot 2 the one before it. Each new
        /// pivot shifts slot 1 into slot 2. NaN marks a slot that has not been filled yet.
        /// </summary>
        private double lastPivotHighRsi1, lastPivotHighRsi2;
        private int lastPivotHighBar1, lastPivotHighBar2;
        private double lastPivotLow1, lastPivotLow2;
        private double lastPivotLowRsi1, lastPivotLowRsi2;
        private int lastPivotLowBar1, lastPivotLowBar2;
        /// <summary>
        /// Bars since the last RSI divergence. Both counters start at 999, so nothing counts as
        /// recent before a real divergence.
        /// </summary>
        private int barsSinceBearDiv;
        private int barsSinceBullDiv;

        // Divergence tracking (pressure-based)
        private double lastPressureHigh1, lastPressureHigh2;
        /// <summary>
        /// Separate price, pressure and bar slots for the pressure divergences. They shift exactly
        /// like the RSI slots.
        /// </summary>
        private double lastPriceHigh1, lastPriceHigh2;
        private int lastPressureHighBar1, lastPressureHighBar2;
        private double lastPressureLow1, lastPressureLow2;
        private double lastPriceLow1, lastPriceLow2;
        private int lastPressureLowBar1, lastPressureLowBar2;
        private int barsSinceBearPressureDiv;
        private int barsSinceBullPressureDiv;

        // S/R level tracking (Fangs)
        private List<double> srLevelPrices;
        /// <summary>
        /// The three lists are parallel: index i in each one describes the same level. Every add
        /// and every remove must touch all three at the same index.
        /// </summary>
        private List<int> srLevelBars;
        private List<int> srLevelTypes; // 1=support, 2=resistance, 3=supply, 4=demand, 5=swing low, 6=swing high

        // State tracking for rendering
        private int barsSinceSLHit;
        /// <summary>
        /// Set to 1 after a long stop and -1 after a short stop. barsSinceSLHit counts bars since
        /// that stop and starts at 999.
        /// </summary>
        private int lastSLDirection;

        // Rendering cache (for performance)
        private string[] cachedLines;
        /// <summary>
        /// Twelve slots written by UpdateNarrative and read by OnRender. Colour slot i belongs to
        /// text slot i.
        /// </summary>
        private SharpDX.Color[] cachedColors;

        // Plot colors (Viper palette)
        private SharpDX.Color viperCyan;      // Bullish
        private SharpDX.Color viperMagenta;   // Bearish
        private SharpDX.Color viperGold;      // Neutral/special
        private SharpDX.Color viperOrange;    // Warning
        private SharpDX.Color viperGreen;     // Safe
        private SharpDX.Color viperGray;      // Neutral info
        private SharpDX.Color viperWhite;     // High contrast
        private SharpDX.Color viperRed;       // Danger

        // MTF state tracking
        private EMA ltf1Ema;  // LTF 1 20 EMA for trend context
        private EMA ltf2Ema;  // LTF 2 20 EMA for trend context
        private EMA htf1Ema;  // HTF 1 20 EMA for trend context
        private EMA htf2Ema;  // HTF 2 20 EMA for trend context
        private int ltf1Trend;  // 1=bullish, -1=bearish, 0=neutral
        private int ltf2Trend;
        private int htf1Trend;
        private int htf2Trend;
        /// <summary>
        /// Latched to true once all four added series reach 20 bars, so their 20-bar EMAs cover a
        /// full period. It is never reset afterwards.
        /// </summary>
        private bool mtfDataReady;

        #endregion

        // State initialization
        #region Lifecycle

        /// <summary>
        /// Sets default property values and configures indicator settings.
        /// </summary>
        protected override void OnStateChange()
        {
            // SetDefaults fills only the property defaults. The parameter fields stay zero until
            // Configure copies a preset into them.
            if (State == State.SetDefaults)
            {
                Description = "EvriVik Recon - Narrative Market Intelligence";
                Name = "EvriVikRecon";
                // With OnBarClose, each update sees a completed bar, so index [0] is the bar that
                // just closed.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                
                // Defaults
                Sensitivity = EvriVikSensitivity.Normal;
                TablePosition = EvriVikReconTablePosition.TopRight;
                TextSize = EvriVikReconTextSize.Normal;
                EnableMTF = true;
                LTF1PeriodType = EvriVikMTFPeriodType.Minute;
                LTF1Value = 5;
                LTF2PeriodType = EvriVikMTFPeriodType.Minute;
                LTF2Value = 15;
                HTF1PeriodType = EvriVikMTFPeriodType.Minute;
                HTF1Value = 60;
                HTF2PeriodType = EvriVikMTFPeriodType.Week;
                HTF2Value = 1;
            }
            else if (State == State.Configure)
            {
                // Apply sensitivity preset
                switch (Sensitivity)
                {
                    case EvriVikSensitivity.High:
                        // Faster/more responsive settings (intraday, scalping)
                        momLength = 14;
                        momSmoothing = 2;
                        atrLength = 7;
                        atrMult = 2.5;
                        baselineLen = 26;
                        slopeLen = 2;
                        chopThreshold = 0.15;
                        cautionThreshold = 0.25;
                        trendLength = 30;
                        pivotLookback = 3;
                        pivotLookahead = 1;
                        exhaustionATRMult = 1.5;
                        obLevel = 65.0;
                        osLevel = 35.0;
                        pressureLen = 10;
                        pressureSmoothLen = 2;
                        maxDivBars = 150;
                        srMaxPerSide = 3;
                        srMinDistance = 0.5;
                        srPriceBuffer = 0.3;
                        srMaxAge = 150;
                        break;
                        
                    case EvriVikSensitivity.Low:
                        // Slower/more selective settings (position, swing trading)
                        momLength = 26;
                        momSmoothing = 5;
                        atrLength = 14;
                        atrMult = 3.5;
                        baselineLen = 50;
                        slopeLen = 5;
                        chopThreshold = 0.08;
                        cautionThreshold = 0.15;
                        trendLength = 75;
                        pivotLookback = 7;
                        pivotLookahead = 3;
                        exhaustionATRMult = 2.5;
                        obLevel = 75.0;
                        osLevel = 25.0;
                        pressureLen = 20;
                        pressureSmoothLen = 5;
                        maxDivBars = 75;
                        srMaxPerSide = 1;
                        srMinDistance = 2.0;
                        srPriceBuffer = 1.0;
                        srMaxAge = 75;
                        break;
                        
                    // Normal, and any value not matched above, falls through to the balanced
                    // preset, so every parameter field is set before DataLoaded.
                    default:
                    case EvriVikSensitivity.Normal:
                        // Balanced settings (swing trading)
                        momLength = 20;
                        momSmoothing = 3;
                        atrLength = 10;
                        atrMult = 3.0;
                        baselineLen = 34;
                        slopeLen = 3;
                        chopThreshold = 0.10;
                        cautionThreshold = 0.20;
                        trendLength = 50;
                        pivotLookback = 5;
                        pivotLookahead = 2;
                        exhaustionATRMult = 2.0;
                        obLevel = 70.0;
                        osLevel = 30.0;
                        pressureLen = 14;
                        pressureSmoothLen = 3;
                        maxDivBars = 100;
                        srMaxPerSide = 2;
                        srMinDistance = 1.0;
                        srPriceBuffer = 0.5;
                        srMaxAge = 100;
                        break;
                }

                // Colors (Viper palette)
                viperCyan = new SharpDX.Color(0, 255, 255, 255);
                viperMagenta = new SharpDX.Color(255, 0, 150, 255);
                viperGold = new SharpDX.Color(255, 200, 0, 255);
                viperOrange = new SharpDX.Color(255, 140, 0, 255);
                viperGreen = new SharpDX.Color(0, 255, 150, 255);
                viperGray = new SharpDX.Color(150, 150, 150, 255);
                viperWhite = new SharpDX.Color(255, 255, 255, 255);
                viperRed = new SharpDX.Color(255, 80, 80, 255);

                // Add MTF data series if enabled
                if (EnableMTF)
                {
                    // The order of these calls fixes the series indices: LTF1 is 1, LTF2 is 2,
                    // HTF1 is 3 and HTF2 is 4. Closes[1..4], CurrentBars[1..4] and the MTF EMAs
                    // rely on that order. Data series have to be added in Configure.
                    AddDataSeries(GetBarsPeriodType(LTF1PeriodType), LTF1Value);
                    AddDataSeries(GetBarsPeriodType(LTF2PeriodType), LTF2Value);
                    AddDataSeries(GetBarsPeriodType(HTF1PeriodType), HTF1Value);
                    AddDataSeries(GetBarsPeriodType(HTF2PeriodType), HTF2Value);
                }
            }
            else if (State == State.DataLoaded)
            {
                // Indicator initialization (ONCE per indicator, not per bar)
                baseline = EMA(Close, baselineLen);
                atrRaw = ATR(21);
                atrSmooth = EMA(atrRaw, atrSmoothLen);
                momSMA = SMA(Close, momLength);
                rsiIndicator = RSI(Close, momLength, 1);
                trendEma = EMA(Close, trendLength);
                atrIndicator = ATR(atrLength);
                bbBasis = SMA(Close, bbLength);
                kcBasis = EMA(Close, kcLength);
                kcRange = ATR(kcLength);
                volMA = SMA(Volume, 20);

                // Calculation series (not plots, internal only)
                momentum = new Series<double>(this, MaximumBarsLookBack.Infinite);
                // Each series has one slot per primary bar. OnBarUpdate writes to them only after
                // its warm-up guard.
                momSmooth = new Series<double>(this, MaximumBarsLookBack.Infinite);
                pressure = new Series<double>(this, MaximumBarsLookBack.Infinite);
                pressureSmooth = new Series<double>(this, MaximumBarsLookBack.Infinite);

                // Initialize state variables
                cloudPosition = 0;
                trendAge = 0;
                trendDirection = 0;
                upStreak = 0;
                downStreak = 0;
                // 999 stands for an event long ago, so the recency tests (10 bars for divergence,
                // 3 bars for a stop) start out false.
                barsSinceBearDiv = 999;
                barsSinceBullDiv = 999;
                barsSinceBearPressureDiv = 999;
                barsSinceBullPressureDiv = 999;
                barsSinceSLHit = 999;
                lastSLDirection = 0;

                trendDurationsUp = new List<int>();
                trendDurationsDn = new List<int>();
                srLevelPrices = new List<double>();
                srLevelBars = new List<int>();
                srLevelTypes = new List<int>();

                // Initialize rendering cache
                cachedLines = new string[12];
                // The slot count must match the indices that UpdateNarrative writes, which run
                // from 0 to 11.
                cachedColors = new SharpDX.Color[12];
                for (int i = 0; i < cachedLines.Length; i++)
                {
                    cachedLines[i] = "";
                    cachedColors[i] = viperGray;
                }

                // Initialize divergence tracking
                lastPivotHigh1 = double.NaN;
                // The divergence tests compare pivots only after checking that the older slot is
                // not NaN, so the first pivot on each side never produces a divergence.
                lastPivotHigh2 = double.NaN;
                lastPivotHighRsi1 = double.NaN;
                lastPivotHighRsi2 = double.NaN;
                lastPivotHighBar1 = 0;
                lastPivotHighBar2 = 0;
                lastPivotLow1 = double.NaN;
                lastPivotLow2 = double.NaN;
                lastPivotLowRsi1 = double.NaN;
                lastPivotLowRsi2 = double.NaN;
                lastPivotLowBar1 = 0;
                lastPivotLowBar2 = 0;

                // Initialize pressure divergence tracking
                lastPressureHigh1 = double.NaN;
                lastPressureHigh2 = double.NaN;
                lastPriceHigh1 = double.NaN;
                lastPriceHigh2 = double.NaN;
                lastPressureHighBar1 = 0;
                lastPressureHighBar2 = 0;
                lastPressureLow1 = double.NaN;
                lastPressureLow2 = double.NaN;
                lastPriceLow1 = double.NaN;
                lastPriceLow2 = double.NaN;
                lastPressureLowBar1 = 0;
                lastPressureLowBar2 = 0;

                // Initialize MTF indicators if enabled
                if (EnableMTF)
                {
                    // Each EMA is built on its added series, so it advances on that series' own
                    // bars rather than on primary bars.
                    ltf1Ema = EMA(Closes[1], 20);
                    ltf2Ema = EMA(Closes[2], 20);
                    htf1Ema = EMA(Closes[3], 20);
                    htf2Ema = EMA(Closes[4], 20);
                    mtfDataReady = false; // Will be set true when all data series are ready
                }
            }
        }
        #endregion

        // Main calculation loop
        #region OnBarUpdate

        /// <summary>
        /// Main calculation — called on each bar update.
        /// Computes momentum, pressure, trend state, divergences, and S/R levels.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Ignore secondary data series (like standard Viper)
            if (EnableMTF && BarsInProgress > 0)
                return;

            // Don't render until sufficient history (like all Viper indicators)
            int warmUp = Math.Max(momLength + momSmoothing, Math.Max(baselineLen + slopeLen, trendLength)) + pivotLookback + 20;
            if (CurrentBar < warmUp)
                return;

            // Check if all MTF data series are ready (if MTF enabled)
            if (EnableMTF && !mtfDataReady)
            {
                // Check if all data series have enough bars
                if (CurrentBars[1] >= 20 && CurrentBars[2] >= 20 && 
                    CurrentBars[3] >= 20 && CurrentBars[4] >= 20)
                {
                    // Once this is set, the MTF lines switch from "Waiting for data..." to live
                    // trends.
                    mtfDataReady = true;
                }
            }

            // Rush momentum calculation (full Viper Rush manual loop)
            // Calculate regression slope and intercept manually: y(t) = m*x(t) + b
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            // Least-squares fit through the last momLength values of Close minus its SMA. x is 0
            // at the current bar and grows into the past.
            for (int i = 0; i < momLength; i++)
            {
                double xVal = i;
                double yVal = Close[i] - momSMA[i];
                sumX += xVal;
                sumY += yVal;
                sumXY += xVal * yVal;
                sumX2 += xVal * xVal;
            }
            
            double n = momLength;
            // Example: deviations of 5, 4, 3, ... at x = 0, 1, 2, ... give m = -1 and b = 5. The
            // denominator is nonzero whenever momLength is at least 2.
            double m = (n * sumXY - sumX * sumY) / (n * sumX2 - sumX * sumX);
            // The intercept b is the fitted deviation at x = 0, the current bar, and that value is
            // stored as momentum.
            double b = (sumY - m * sumX) / n;

            // Store momentum value (intercept at position 0)
            momentum[0] = b;

            // Apply simple average smoothing
            double sumMom = 0;
            // momCount is at least 1 because CurrentBar is never below warmUp at this point, so
            // the division below can never be by zero.
            int momCount = Math.Min(momSmoothing, CurrentBar - warmUp + 1);
            for (int i = 0; i < momCount; i++)
            {
                sumMom += momentum[i];
            }
            // This averages the last momSmoothing momentum values. Momentum is only written after
            // the warm-up guard, so the first bars average the values written so far.
            momSmooth[0] = sumMom / momCount;

            // Calculate Venom buying/selling pressure
            // Pressure = sum of [((close - low) - (high - close)) / (high - low) * volume] / sum(volume)
            double bullPower = 0, totalVolumeWeight = 0;
            
            // Each bar scores from -1 (close at the low) to +1 (close at the high). High 10, low 8
            // and close 9.5 give (1.5 - 0.5) / 2 = 0.5. A bar whose high equals its low scores 0,
            // but its volume still counts in the total.
            for (int i = 0; i < pressureLen; i++)
            {
                double barPressure = (High[i] != Low[i]) ? ((Close[i] - Low[i]) - (High[i] - Close[i])) / (High[i] - Low[i]) : 0.0;
                bullPower += barPressure * Volume[i];
                totalVolumeWeight += Volume[i];
            }
            
            // Zero total volume yields 0 instead of dividing by zero. The x100 scale fits the ±10
            // and ±30 thresholds used by the narrative.
            double buyingPressure = (totalVolumeWeight != 0) ? bullPower / totalVolumeWeight : 0.0;
            pressure[0] = buyingPressure * 100;  // Scale for readability

            // Apply EMA smoothing to pressure
            double pressureMult = 2.0 / (pressureSmoothLen + 1);
            // The first bar after the warm-up guard has no earlier smoothed value, so it seeds the
            // EMA; later bars read pressureSmooth[1] kept from the previous processed bar.
            if (CurrentBar == warmUp)
            {
                pressureSmooth[0] = pressure[0];
            }
            else
            {
                // Example with pressureSmoothLen 3: the multiplier is 2 / (3 + 1) = 0.5, so a
                // previous value of 20 and a new pressure of 40 give 30.
                pressureSmooth[0] = (pressure[0] * pressureMult) + (pressureSmooth[1] * (1 - pressureMult));
            }

            // Rush MomentumUp/MomentumDown Detection (Manual Viper Logic)
            bool momUp = momSmooth[0] > 0 && momSmooth[1] <= 0;
            bool momDn = momSmooth[0] < 0 && momSmooth[1] >= 0;

            // Strike regime (Baseline + ATR)
            double currentBase = baseline[0];
            double currentAtr = atrSmooth[0];
            // Baseline change over slopeLen bars divided by the smoothed ATR, so the thresholds
            // are in ATR units. Baseline 100 now and 99.5 three bars ago, with atrSmooth 2, gives
            // 0.25, above the Normal chopThreshold of 0.10. A zero ATR gives a slope of 0, which
            // counts as chop.
            double baseSlope = currentBase - baseline[slopeLen];
            double normSlope = currentAtr != 0 ? baseSlope / currentAtr : 0;
            // A regime needs both a steep enough slope and a close on the matching side of the
            // baseline. IsPrevCloudBull and IsPrevCloudBear apply the same rule to the previous
            // bar.
            bool cUp = (normSlope > chopThreshold) && (Close[0] > currentBase);
            bool cDn = (normSlope < -chopThreshold) && (Close[0] < currentBase);

            // Track cloud position state (matches Strike signal logic)
            bool prevCloudIsBull = IsPrevCloudBull();
            bool prevCloudIsBear = IsPrevCloudBear();

            // Bullish exit: was in Strike Long, price crosses back below baseline
            // Bearish exit: was in Strike Short, price crosses back above baseline

            bool flipUp = cUp && !prevCloudIsBull;
            // flipUp above and flipDn here mark the first bar of a regime: true now and false on
            // the previous bar. A regime that simply continues does not open a position again.
            bool flipDn = cDn && !prevCloudIsBear;

            // Track stop-out events
            prevCloudPosition = cloudPosition;
            // Stops are checked against the position carried into this bar, before any flip. A
            // stop bar therefore always ends flat and cannot open a new position on the same bar.
            // A close back across the baseline is what triggers the stop.
            bool bullSLCondition = cloudPosition == 1 && Close[0] < currentBase;
            bool bearSLCondition = cloudPosition == -1 && Close[0] > currentBase;

            if (bullSLCondition)
            {
                lastSLDirection = 1;  // Was long
                barsSinceSLHit = 0;
                cloudPosition = 0;
            }
            else if (bearSLCondition)
            {
                lastSLDirection = -1; // Was short
                barsSinceSLHit = 0;
                cloudPosition = 0;
            }
            else if (flipUp)
            {
                // Opening a position does not reset barsSinceSLHit. If a new position opens within
                // 3 bars of a stop, the summary still reports the stop, because that check comes
                // before the position checks.
                cloudPosition = 1;
                barsSinceSLHit++;
            }
            else if (flipDn)
            {
                cloudPosition = -1;
                barsSinceSLHit++;
            }
            else
            {
                barsSinceSLHit++;
            }

            // Streak tracking (consecutive bars in same direction)
            bool closedUp = Close[0] > Close[1];
            bool closedDown = Close[0] < Close[1];

            if (closedUp)
            {
                upStreak++;
                downStreak = 0;
            }
            else if (closedDown)
            {
                downStreak++;
                upStreak = 0;
            }
            else
            {
                upStreak = 0;
                downStreak = 0;
            }

            // Momentum state tracking (Trend Extension)
            if (momUp)
            {
                // Save the completed trend duration if we were in a DOWN trend
                if (trendDirection == -1 && trendAge > 0)
                {
                    trendDurationsDn.Add(trendAge);
                    // Keep only last 500 for performance
                    if (trendDurationsDn.Count > 500)
                        trendDurationsDn.RemoveAt(0);
                }
                // The crossing bar counts as age 1. trendDirection is 0 only until the first
                // crossing and never returns to 0 after it.
                trendDirection = 1;
                trendAge = 1;
            }
            else if (momDn)
            {
                // Save the completed trend duration if we were in an UP trend
                if (trendDirection == 1 && trendAge > 0)
                {
                    trendDurationsUp.Add(trendAge);
                    // Keep only last 500 for performance
                    if (trendDurationsUp.Count > 500)
                        trendDurationsUp.RemoveAt(0);
                }
                trendDirection = -1;
                trendAge = 1;
            }
            else if (trendDirection != 0)
            {
                // Example: a crossing up followed by four bars without a crossing leaves trendAge
                // at 5, the minimum that strongBullTr requires.
                trendAge++;
            }

            // Divergence detection (momentum pivot system)
            bool isPivotHigh = IsPivotHigh(pivotLookback, pivotLookahead);
            bool isPivotLow = IsPivotLow(pivotLookback, pivotLookahead);
            int pivotBarIndex = CurrentBar - pivotLookahead;

            if (isPivotHigh)
            {
                // Move the previous pivot into the older slot before storing the new one, so slot
                // 1 always holds the latest pivot.
                lastPivotHigh2 = lastPivotHigh1;
                lastPivotHighRsi2 = lastPivotHighRsi1;
                lastPivotHighBar2 = lastPivotHighBar1;
                lastPivotHigh1 = High[pivotLookahead];
                lastPivotHighRsi1 = rsiIndicator[pivotLookahead];
                lastPivotHighBar1 = pivotBarIndex;

                // Pressure divergence tracking
                lastPriceHigh2 = lastPriceHigh1;
                lastPressureHigh2 = lastPressureHigh1;
                lastPressureHighBar2 = lastPressureHighBar1;
                lastPriceHigh1 = High[pivotLookahead];
                lastPressureHigh1 = pressureSmooth[pivotLookahead];
                lastPressureHighBar1 = pivotBarIndex;
            }

            if (isPivotLow)
            {
                lastPivotLow2 = lastPivotLow1;
                lastPivotLowRsi2 = lastPivotLowRsi1;
                lastPivotLowBar2 = lastPivotLowBar1;
                lastPivotLow1 = Low[pivotLookahead];
                lastPivotLowRsi1 = rsiIndicator[pivotLookahead];
                lastPivotLowBar1 = pivotBarIndex;

                // Pressure divergence tracking
                lastPriceLow2 = lastPriceLow1;
                lastPressureLow2 = lastPressureLow1;
                lastPressureLowBar2 = lastPressureLowBar1;
                lastPriceLow1 = Low[pivotLookahead];
                lastPressureLow1 = pressureSmooth[pivotLookahead];
                lastPressureLowBar1 = pivotBarIndex;
            }

            // Divergence detection conditions
            bool bearDiv = false;
            // Bearish divergence is a higher price high with a lower RSI at that high, where the
            // two pivots are no more than maxDivBars apart. It is tested only on the bar that
            // confirms a new pivot.
            if (isPivotHigh && !double.IsNaN(lastPivotHigh2))
            {
                bool priceHigher = lastPivotHigh1 > lastPivotHigh2;
                bool rsiLower = lastPivotHighRsi1 < lastPivotHighRsi2;
                bool withinBars = (lastPivotHighBar1 - lastPivotHighBar2) <= maxDivBars;
                bearDiv = priceHigher && rsiLower && withinBars;
            }

            bool bullDiv = false;
            if (isPivotLow && !double.IsNaN(lastPivotLow2))
            {
                bool priceLower = lastPivotLow1 < lastPivotLow2;
                bool rsiHigher = lastPivotLowRsi1 > lastPivotLowRsi2;
                bool withinBars = (lastPivotLowBar1 - lastPivotLowBar2) <= maxDivBars;
                bullDiv = priceLower && rsiHigher && withinBars;
            }

            // Pressure divergence detection
            bool bearPressureDiv = false;
            // Same comparison with smoothed pressure in place of RSI. The price slots here hold
            // the same highs as the RSI slots.
            if (isPivotHigh && !double.IsNaN(lastPriceHigh2))
            {
                bool priceHigher = lastPriceHigh1 > lastPriceHigh2;
                bool pressureLower = lastPressureHigh1 < lastPressureHigh2;
                bool withinBars = (lastPressureHighBar1 - lastPressureHighBar2) <= maxDivBars;
                bearPressureDiv = priceHigher && pressureLower && withinBars;
            }

            bool bullPressureDiv = false;
            if (isPivotLow && !double.IsNaN(lastPriceLow2))
            {
                bool priceLower = lastPriceLow1 < lastPriceLow2;
                bool pressureHigher = lastPressureLow1 > lastPressureLow2;
                bool withinBars = (lastPressureLowBar1 - lastPressureLowBar2) <= maxDivBars;
                bullPressureDiv = priceLower && pressureHigher && withinBars;
            }

            // Update divergence recency counters
            if (bearDiv)
                barsSinceBearDiv = 0;
            else
                barsSinceBearDiv++;

            // Each counter resets to 0 on a detection bar and otherwise counts up. The narrative
            // treats an RSI divergence as recent while its counter is 10 or less.
            if (bullDiv)
                barsSinceBullDiv = 0;
            else
                barsSinceBullDiv++;

            if (bearPressureDiv)
                barsSinceBearPressureDiv = 0;
            else
                barsSinceBearPressureDiv++;

            if (bullPressureDiv)
                barsSinceBullPressureDiv = 0;
            else
                barsSinceBullPressureDiv++;

            // S/R level tracking (Fangs — Support/Resistance)
            bool supportBounce = Close[2] < Open[2] && Close[1] > Open[1] && Close[0] > High[2];
            // supportBounce above needs a down bar two bars ago, an up bar one bar ago, and a
            // current close above the high of that down bar. resistBounce mirrors this. In both
            // cases the level is the extreme of the bar two back.
            bool resistBounce = Close[2] > Open[2] && Close[1] < Open[1] && Close[0] < Low[2];

            // FVG detection
            double atrVal = atrIndicator[0];
            // A gap counts only when the space between bar 0 and bar 2 exceeds a tenth of the ATR.
            // With ATR 2, a bullish gap needs Low[0] more than 0.2 above High[2].
            bool bullFVG = Low[0] > High[2] && (Low[0] - High[2]) > (atrVal * 0.1);
            bool bearFVG = High[0] < Low[2] && (Low[2] - High[0]) > (atrVal * 0.1);

            // Swing detection (2-bar right lookback confirmed)
            bool swingHigh = High[2] > High[3] && High[2] > High[1] && High[2] > High[4];
            // Bar 2 must be strictly above bars 1, 3 and 4 for swingHigh, or strictly below them
            // for swingLow. Bar 0 plays no part in the test.
            bool swingLow = Low[2] < Low[3] && Low[2] < Low[1] && Low[2] < Low[4];

            // Add S/R levels
            if (supportBounce)
                AddLevel(Low[2], CurrentBar - 2, 1);

            if (resistBounce)
                AddLevel(High[2], CurrentBar - 2, 2);

            if (bullFVG)
                AddLevel(High[2], CurrentBar - 2, 3);

            if (bearFVG)
                AddLevel(Low[2], CurrentBar - 2, 4);

            // A swing low is skipped when a bounce or a bullish gap already added a support-side
            // level this bar, so a single bar does not add two support-side levels.
            if (swingLow && !supportBounce && !bullFVG)
                AddLevel(Low[2], CurrentBar - 2, 5);

            if (swingHigh && !resistBounce && !bearFVG)
                AddLevel(High[2], CurrentBar - 2, 6);

            // Age out and compact levels
            for (int i = srLevelPrices.Count - 1; i >= 0; i--)
            {
                // Walking from the end lets RemoveAt(i) run without moving the indices still to be
                // visited.
                double levPrice = srLevelPrices[i];
                int levBar = srLevelBars[i];
                int levType = srLevelTypes[i];

                // A level is dropped after srMaxAge bars (100 with Normal) or once the close
                // breaks through it by more than half an ATR. For example, support at 100 with ATR
                // 2 goes when the close falls below 99.
                bool aged = (CurrentBar - levBar) > srMaxAge;

                // Types 1, 3 and 5 are treated as support; 2, 4 and 6 are treated as resistance.
                bool isSupportLev = (levType == 1 || levType == 3 || levType == 5);
                bool priceMoved = isSupportLev ?
                    Close[0] < (levPrice - (atrVal * 0.5)) :
                    Close[0] > (levPrice + (atrVal * 0.5));

                if (aged || priceMoved)
                {
                    srLevelPrices.RemoveAt(i);
                    srLevelBars.RemoveAt(i);
                    srLevelTypes.RemoveAt(i);
                }
            }

            // Hard cap on stored levels to prevent unbounded growth
            const int MAX_LEVELS = 30;
            // Levels are appended in bar order, so index 0 is the oldest surviving level and is
            // dropped first while more than 30 remain.
            while (srLevelPrices.Count > MAX_LEVELS)
            {
                srLevelPrices.RemoveAt(0);
                srLevelBars.RemoveAt(0);
                srLevelTypes.RemoveAt(0);
            }

            // ============================================================
            // NARRATIVE GENERATION
            // ============================================================

            UpdateNarrative();
        }

        #endregion

        // Helper methods (S/R, narrative)
        #region Helpers

        private void AddLevel(double price, int bar, int type)
        {
            // Appends to all three lists at the same index. A price already in the list is stored
            // again as a separate entry.
            srLevelPrices.Add(price);
            srLevelBars.Add(bar);
            srLevelTypes.Add(type);
        }

        /// <summary>
        /// Core narrative generation logic.
        /// Builds the narrative lines and their colors into the cache used for rendering.
        /// </summary>
        private void UpdateNarrative()
        {
            // Pre-calculate shared conditions
            double curBase = baseline[0];
            // Repeats the slope calculation from OnBarUpdate for the current bar, so the chop and
            // caution bands use the same value that decided the regime.
            double curAtr = atrSmooth[0];
            double bSlope = curBase - baseline[slopeLen];
            double normSlope = curAtr != 0 ? bSlope / curAtr : 0;
            double absSlope = Math.Abs(normSlope);
            
            // With the Normal thresholds, an absolute slope up to 0.10 is chop, above 0.10 up to
            // 0.20 is caution, and above 0.20 is clear.
            bool chopCond = absSlope <= chopThreshold;
            bool cautCond = absSlope > chopThreshold && absSlope <= cautionThreshold;
            
            // Momentum of exactly zero is neither up nor down, and an unchanged value is neither
            // rising nor falling. Those cases fall through to the flat branches below.
            bool momIsUp = momSmooth[0] > 0;
            bool momIsDn = momSmooth[0] < 0;
            bool momRising = momSmooth[0] > momSmooth[1];
            bool momFalling = momSmooth[0] < momSmooth[1];

            // Volatility / Range Compression (BB/KC)

            double bbStdDev = StdDev(Close, bbLength)[0] * bbMult;
            double bbUp = bbBasis[0] + bbStdDev;
            double bbDn = bbBasis[0] - bbStdDev;
            double kcUp = kcBasis[0] + (kcRange[0] * kcMult);
            double kcDn = kcBasis[0] - (kcRange[0] * kcMult);

            // A squeeze is a Bollinger band lying entirely inside the Keltner channel.
            bool squeeze = (bbDn > kcDn) && (bbUp < kcUp);

            // Venom Pressure

            bool pressIsBull = pressureSmooth[0] > pressureSmooth[1];
            bool pressIsBear = pressureSmooth[0] < pressureSmooth[1];
            // Heavy buying or selling needs a magnitude beyond 10 and movement in the same
            // direction on this bar. Pressure above 10 that is falling lands in the "slight"
            // branch of the Venom line.
            bool heavyBuying = pressureSmooth[0] > 10 && pressIsBull;
            bool heavySelling = pressureSmooth[0] < -10 && pressIsBear;

            bool deepPress = Math.Abs(pressureSmooth[0]) > 30;

            // This tests regime (slope plus close against the baseline). It uses the same rule as
            // the flip conditions in OnBarUpdate.
            bool bullRegime = (normSlope > chopThreshold) && Close[0] > curBase;
            bool bearRegime = (normSlope < -chopThreshold) && Close[0] < curBase;
            bool neutralRegime = !bullRegime && !bearRegime;

            // strongPH means momentum agrees with the open position and is strengthening, for
            // shorts as well as longs. fadingPH means it agrees but is weakening.
            bool strongPH = (cloudPosition == 1 && momIsUp && momRising) || (cloudPosition == -1 && momIsDn && momFalling);
            bool fadingPH = (cloudPosition == 1 && momIsUp && momFalling) || (cloudPosition == -1 && momIsDn && momRising);
            bool weakPH = (cloudPosition == 1 && momIsUp == false) || (cloudPosition == -1 && momIsDn == false);

            // Trend Extension Statistics
            double percentile90Up = GetPercentile(trendDurationsUp, 90);
            double percentile90Dn = GetPercentile(trendDurationsDn, 90);
            
            // Example: if the 90th-percentile completed up-trend lasted 12 bars, the 13th bar of
            // the current up-trend marks it exhausted.
            bool isUpExhausted = trendDirection == 1 && !double.IsNaN(percentile90Up) && trendAge > percentile90Up;
            bool isDnExhausted = trendDirection == -1 && !double.IsNaN(percentile90Dn) && trendAge > percentile90Dn;
            bool isTrendFading = isUpExhausted || isDnExhausted;

            // A strong trend needs at least 5 bars in its direction, momentum on the matching side
            // of zero and moving away from it, and no exhaustion.
            bool strongBullTr = (trendDirection == 1 && trendAge >= 5) && momIsUp && momRising && !isUpExhausted;
            bool strongBearTr = (trendDirection == -1 && trendAge >= 5) && momIsDn && momFalling && !isDnExhausted;

            // Exhaustion bounds
            double currentRsi = rsiIndicator[0];
            double currentTrend = trendEma[0];
            double currentAtr = atrIndicator[0];
            
            bool rsiOB = currentRsi > obLevel;
            bool rsiOS = currentRsi < osLevel;
            // Exhaustion needs price beyond trendEma by exhaustionATRMult ATRs and RSI past its
            // level at the same time. With trendEma 100, ATR 2 and the Normal multiplier 2.0, that
            // is a close above 104 with RSI above 70.
            bool priceBeyondTrendUp = Close[0] > currentTrend + (currentAtr * exhaustionATRMult);
            bool priceBeyondTrendDn = Close[0] < currentTrend - (currentAtr * exhaustionATRMult);
            bool exhaustionHighState = priceBeyondTrendUp && rsiOB;
            bool exhaustionLowState = priceBeyondTrendDn && rsiOS;

            // Divergence recency
            bool recentBearDiv = barsSinceBearDiv <= 10;
            bool recentBullDiv = barsSinceBullDiv <= 10;
            bool recentSLHit = barsSinceSLHit <= 3;

            // Extension zone around the baseline for the active Strike position
            double extensionOffset = curAtr * bandMult;
            // Example: baseline 100 and atrSmooth 2 put the long extension level at 104 and the
            // short one at 96.
            double longExtensionLevel = curBase + extensionOffset;
            double shortExtensionLevel = curBase - extensionOffset;

            bool longInvalidation = cloudPosition == 1 && Close[0] < longExtensionLevel;
            bool shortInvalidation = cloudPosition == -1 && Close[0] > shortExtensionLevel;
            // The warning fires on a bar whose high (or low, for shorts) reaches the extension
            // level while the close stays on the baseline side of it.
            bool invalidationWarning = (cloudPosition == 1 && longInvalidation && High[0] >= longExtensionLevel) ||
                                      (cloudPosition == -1 && shortInvalidation && Low[0] <= shortExtensionLevel);

            // S/R Nearby distances
            double nearestSupportDist = double.NaN;
            double nearestResistDist = double.NaN;
            double nearestSupport = double.NaN;
            double nearestResist = double.NaN;

            // Levels within srPriceBuffer ATRs of the close land in neither list, so a level that
            // price is sitting on is not reported.
            List<double> supportsBelow = new List<double>();
            List<double> resistsAbove = new List<double>();
            for (int i = 0; i < srLevelPrices.Count; i++)
            {
                double price = srLevelPrices[i];
                if (price < Close[0] - (currentAtr * srPriceBuffer))
                    supportsBelow.Add(price);
                else if (price > Close[0] + (currentAtr * srPriceBuffer))
                    resistsAbove.Add(price);
            }

            // Supports are sorted highest first and resistances lowest first, so index 0 of each
            // list is the level closest to the close.
            supportsBelow.Sort((a, b) => b.CompareTo(a));
            resistsAbove.Sort();

            if (supportsBelow.Count > 0)
            {
                nearestSupport = supportsBelow[0];
                // Distances are in ATR units. Close 100, ATR 2 and support 98 give a distance of
                // 1.0.
                nearestSupportDist = (Close[0] - nearestSupport) / currentAtr;
            }

            if (resistsAbove.Count > 0)
            {
                nearestResist = resistsAbove[0];
                nearestResistDist = (nearestResist - Close[0]) / currentAtr;
            }

            // The kcMult value (1.5 ATR) doubles as the "near" threshold, and 0.5 ATR is "at". In
            // the example above, 1.0 is near support but not at it.
            bool nearResistance = !double.IsNaN(nearestResistDist) && nearestResistDist < kcMult;
            bool nearSupport = !double.IsNaN(nearestSupportDist) && nearestSupportDist < kcMult;
            bool atResistance = !double.IsNaN(nearestResistDist) && nearestResistDist < 0.5;
            bool atSupport = !double.IsNaN(nearestSupportDist) && nearestSupportDist < 0.5;

            // ============================================================
            // Assign lines and update cache
            // LINE 0: CLOUD/CHOP
            // ============================================================

            if (chopCond)
            {
                // Each Coil branch picks its wording from the squeeze and its colour from the
                // slope band alone.
                cachedLines[0] = squeeze ? "Coil: CHOPPY market, coiled tight" : "Coil: CHOPPY - avoid trend trades";
                cachedColors[0] = viperGold;
            }
            else if (cautCond)
            {
                cachedLines[0] = squeeze ? "Coil: CAUTION zone, squeeze building" : "Coil: CAUTION - mixed signals";
                cachedColors[0] = viperOrange;
            }
            else
            {
                cachedLines[0] = squeeze ? "Coil: CLEAR trend, squeeze loading" : "Coil: CLEAR - trend conditions good";
                cachedColors[0] = viperGreen;
            }

            // LINE 1: Momentum
            if (momIsUp && momRising)
            {
                // The four momentum states combine sign with direction of change. Zero or
                // unchanged momentum falls through to the flat text.
                cachedLines[1] = "Rush: Momentum RISING above zero";
                cachedColors[1] = viperCyan;
            }
            else if (momIsUp && momFalling)
            {
                cachedLines[1] = "Rush: Momentum FADING but still bullish";
                cachedColors[1] = viperOrange;
            }
            else if (momIsDn && momFalling)
            {
                cachedLines[1] = "Rush: Momentum FALLING below zero";
                cachedColors[1] = viperMagenta;
            }
            else if (momIsDn && momRising)
            {
                cachedLines[1] = "Rush: Momentum RECOVERING toward zero";
                cachedColors[1] = viperOrange;
            }
            else
            {
                cachedLines[1] = "Rush: Momentum flat at zero line";
                cachedColors[1] = viperGray;
            }

            // LINE 2: Pressure (Venom)
            string pressStr = pressureSmooth[0].ToString("F1");
            // Branch order matters. Heavy buying or selling comes first, then pressure within ±10
            // counts as contested. What is left is beyond 10 but moving the other way, and counts
            // as slight.
            if (heavyBuying)
            {
                cachedLines[2] = deepPress ? $"Venom: BUYERS in control ({pressStr})" : $"Venom: Buyers pushing ({pressStr})";
                cachedColors[2] = deepPress ? viperCyan : new SharpDX.Color(100, 220, 255, 255);
            }
            else if (heavySelling)
            {
                cachedLines[2] = deepPress ? $"Venom: SELLERS in control ({pressStr})" : $"Venom: Sellers pushing ({pressStr})";
                cachedColors[2] = deepPress ? viperMagenta : new SharpDX.Color(255, 150, 200, 255);
            }
            else if (Math.Abs(pressureSmooth[0]) <= 10)
            {
                cachedLines[2] = "Venom: CONTESTED - no clear control";
                cachedColors[2] = viperGold;
            }
            else if (pressureSmooth[0] > 0)
            {
                cachedLines[2] = $"Venom: Slight buying pressure ({pressStr})";
                cachedColors[2] = new SharpDX.Color(100, 220, 255, 255);
            }
            else
            {
                cachedLines[2] = $"Venom: Slight selling pressure ({pressStr})";
                cachedColors[2] = new SharpDX.Color(255, 150, 200, 255);
            }

            // LINE 3: Strike
            if (cloudPosition == 1)
            {
                // Within a long position, the text follows strongPH, then fadingPH. Otherwise
                // momentum is at or below zero and is reported as flipped.
                if (strongPH)
                {
                    cachedLines[3] = "Strike: LONG position ● confirmed";
                    cachedColors[3] = viperCyan;
                }
                else if (fadingPH)
                {
                    cachedLines[3] = "Strike: LONG position ● watch momentum";
                    cachedColors[3] = viperOrange;
                }
                else
                {
                    cachedLines[3] = "Strike: LONG position ✕ momentum flipped";
                    cachedColors[3] = viperRed;
                }
            }
            else if (cloudPosition == -1)
            {
                if (strongPH)
                {
                    cachedLines[3] = "Strike: SHORT position ● confirmed";
                    cachedColors[3] = viperMagenta;
                }
                else if (fadingPH)
                {
                    cachedLines[3] = "Strike: SHORT position ● watch momentum";
                    cachedColors[3] = viperOrange;
                }
                else
                {
                    cachedLines[3] = "Strike: SHORT position ✕ momentum flipped";
                    cachedColors[3] = viperRed;
                }
            }
            else
            {
                // While flat, a stop from the last 3 bars is reported first. lastSLDirection keeps
                // its last value, so the text names the side of the most recent stop.
                if (recentSLHit)
                {
                    string msgDir = lastSLDirection == 1 ? "LONG" : "SHORT";
                    cachedLines[3] = $"Strike: {msgDir} STOPPED OUT";
                    cachedColors[3] = viperRed;
                }
                else if (bullRegime)
                {
                    cachedLines[3] = "Strike: Bullish (cyan)";
                    cachedColors[3] = viperCyan;
                }
                else if (bearRegime)
                {
                    cachedLines[3] = "Strike: Bearish (magenta)";
                    cachedColors[3] = viperMagenta;
                }
                else
                {
                    cachedLines[3] = "Strike: Neutral (gray) - no position";
                    cachedColors[3] = viperGray;
                }
            }

            // LINE 4: MTF Context LTFs & 5: HTFs (only once all MTF series have data)
            if (EnableMTF && mtfDataReady && BarsArray.Length > 4)
            {
                // Each time frame's trend is the sign of its latest close against its 20 EMA; a
                // close equal to the EMA is neutral. These are read from each added series' most
                // recent bar at the time of the primary update.
                ltf1Trend = Closes[1][0] > ltf1Ema[0] ? 1 : Closes[1][0] < ltf1Ema[0] ? -1 : 0;
                ltf2Trend = Closes[2][0] > ltf2Ema[0] ? 1 : Closes[2][0] < ltf2Ema[0] ? -1 : 0;
                htf1Trend = Closes[3][0] > htf1Ema[0] ? 1 : Closes[3][0] < htf1Ema[0] ? -1 : 0;
                htf2Trend = Closes[4][0] > htf2Ema[0] ? 1 : Closes[4][0] < htf2Ema[0] ? -1 : 0;

                string ltf1Name = GetTimeframeName(LTF1PeriodType, LTF1Value);
                string ltf2Name = GetTimeframeName(LTF2PeriodType, LTF2Value);
                string htf1Name = GetTimeframeName(HTF1PeriodType, HTF1Value);
                string htf2Name = GetTimeframeName(HTF2PeriodType, HTF2Value);

                // Bull and bear counts per pair run from 0 to 2 and pick the text: 2 means
                // agreement, 1 and 1 a split, 1 and 0 partial, and 0 and 0 neutral.
                int ltfBull = (ltf1Trend == 1 ? 1 : 0) + (ltf2Trend == 1 ? 1 : 0);
                int ltfBear = (ltf1Trend == -1 ? 1 : 0) + (ltf2Trend == -1 ? 1 : 0);
                int htfBull = (htf1Trend == 1 ? 1 : 0) + (htf2Trend == 1 ? 1 : 0);
                int htfBear = (htf1Trend == -1 ? 1 : 0) + (htf2Trend == -1 ? 1 : 0);

                if (ltfBull == 2)
                {
                    cachedLines[4] = $"MTF: LTFs BULLISH ({ltf1Name} + {ltf2Name})";
                    cachedColors[4] = viperCyan;
                }
                else if (ltfBear == 2)
                {
                    cachedLines[4] = $"MTF: LTFs BEARISH ({ltf1Name} + {ltf2Name})";
                    cachedColors[4] = viperMagenta;
                }
                else if (ltfBull == 1 && ltfBear == 1)
                {
                    cachedLines[4] = $"MTF: LTFs SPLIT - {ltf1Name} vs {ltf2Name}";
                    cachedColors[4] = viperGold;
                }
                else if (ltfBull == 1)
                {
                    cachedLines[4] = "MTF: 1/2 LTFs bullish";
                    cachedColors[4] = new SharpDX.Color(100, 220, 255, 255);
                }
                else if (ltfBear == 1)
                {
                    cachedLines[4] = "MTF: 1/2 LTFs bearish";
                    cachedColors[4] = new SharpDX.Color(255, 150, 200, 255);
                }
                else
                {
                    cachedLines[4] = "MTF: LTFs neutral";
                    cachedColors[4] = viperGray;
                }

                if (htfBull == 2)
                {
                    cachedLines[5] = $"MTF: HTFs BULLISH ({htf1Name} + {htf2Name})";
                    cachedColors[5] = viperCyan;
                }
                else if (htfBear == 2)
                {
                    cachedLines[5] = $"MTF: HTFs BEARISH ({htf1Name} + {htf2Name})";
                    cachedColors[5] = viperMagenta;
                }
                else if (htfBull == 1 && htfBear == 1)
                {
                    cachedLines[5] = $"MTF: HTFs SPLIT - {htf1Name} vs {htf2Name}";
                    cachedColors[5] = viperGold;
                }
                else if (htfBull == 1)
                {
                    cachedLines[5] = "MTF: 1/2 HTFs bullish";
                    cachedColors[5] = new SharpDX.Color(100, 220, 255, 255);
                }
                else if (htfBear == 1)
                {
                    cachedLines[5] = "MTF: 1/2 HTFs bearish";
                    cachedColors[5] = new SharpDX.Color(255, 150, 200, 255);
                }
                else
                {
                    cachedLines[5] = "MTF: HTFs neutral";
                    cachedColors[5] = viperGray;
                }
            }
            else if (EnableMTF && !mtfDataReady)
            {
                cachedLines[4] = "MTF: Waiting for data...";
                cachedColors[4] = viperGray;
                cachedLines[5] = "";
                cachedColors[5] = viperGray;
            }
            else
            {
                // With MTF off, both rows are empty and OnRender skips them, so the table loses
                // two rows.
                cachedLines[4] = "";
                cachedLines[5] = "";
            }

            // LINE 6: Trend Extension (Rush)
            double avgUp = trendDurationsUp.Count >= 5 ? Average(trendDurationsUp) : double.NaN;
            double avgDn = trendDurationsDn.Count >= 5 ? Average(trendDurationsDn) : double.NaN;

            string trendLine;
            if (trendDirection == 1 && trendAge > 0)
            {
                if (!double.IsNaN(avgUp) && !double.IsNaN(percentile90Up))
                    trendLine = $"Pulse: Momentum UP {trendAge} bars (avg {avgUp:F0}, 90th: {percentile90Up:F0})";
                else
                    trendLine = $"Pulse: Momentum UP {trendAge} bars";
            }
            else if (trendDirection == -1 && trendAge > 0)
            {
                if (!double.IsNaN(avgDn) && !double.IsNaN(percentile90Dn))
                    trendLine = $"Pulse: Momentum DOWN {trendAge} bars (avg {avgDn:F0}, 90th: {percentile90Dn:F0})";
                else
                    trendLine = $"Pulse: Momentum DOWN {trendAge} bars";
            }
            else
            {
                trendLine = "Pulse: No trend (momentum at zero)";
            }

            // Streak text appears from two consecutive closes in one direction. At most one streak
            // is nonzero at a time, so only one can show.
            string exhaustTxt = isTrendFading ? " ⚠ EXHAUSTED" : "";
            string streakTxt = "";
            if (upStreak >= 2) streakTxt = $" | {upStreak} bars UP";
            else if (downStreak >= 2) streakTxt = $" | {downStreak} bars DN";

            cachedLines[6] = trendLine + exhaustTxt + streakTxt;
            // Orange when exhausted; otherwise the colour follows trendDirection, with gray before
            // the first crossing.
            cachedColors[6] = isTrendFading ? viperOrange : (trendDirection == 1 ? viperCyan : (trendDirection == -1 ? viperMagenta : viperGray));

            // LINE 7: Exhaustion
            if (exhaustionHighState)
            {
                // Snap shows one condition, checked in order: exhaustion, then a recent RSI
                // divergence (bearish before bullish), then plain overbought or oversold.
                cachedLines[7] = "Snap: EXHAUSTION ZONE - overbought & overextended";
                cachedColors[7] = viperMagenta;
            }
            else if (exhaustionLowState)
            {
                cachedLines[7] = "Snap: EXHAUSTION ZONE - oversold & overextended";
                cachedColors[7] = viperCyan;
            }
            else if (recentBearDiv)
            {
                cachedLines[7] = "Snap: BEARISH DIVERGENCE detected";
                cachedColors[7] = viperMagenta;
            }
            else if (recentBullDiv)
            {
                cachedLines[7] = "Snap: BULLISH DIVERGENCE detected";
                cachedColors[7] = viperCyan;
            }
            else if (rsiOB)
            {
                cachedLines[7] = $"Snap: Overbought (RSI > {obLevel:F0})";
                cachedColors[7] = new SharpDX.Color(255, 150, 200, 255);
            }
            else if (rsiOS)
            {
                cachedLines[7] = $"Snap: Oversold (RSI < {osLevel:F0})";
                cachedColors[7] = new SharpDX.Color(100, 220, 255, 255);
            }
            else
            {
                cachedLines[7] = "Snap: No divergence or exhaustion";
                cachedColors[7] = viperGray;
            }

            // LINE 8: S/R Context (Fangs)
            string sVal = !double.IsNaN(nearestSupport) ? nearestSupport.ToString("F2") : "none";
            string rVal = !double.IsNaN(nearestResist) ? nearestResist.ToString("F2") : "none";

            if (atSupport && atResistance)
            {
                // "At" checks come before "near" checks, so the closer description wins. Being at
                // both sides at once is reported together in gold.
                cachedLines[8] = $"Fangs: AT SUPPORT ({sVal}) & RESISTANCE ({rVal})";
                cachedColors[8] = viperGold;
            }
            else if (atResistance)
            {
                cachedLines[8] = $"Fangs: AT RESISTANCE ({rVal})";
                cachedColors[8] = viperMagenta;
            }
            else if (atSupport)
            {
                cachedLines[8] = $"Fangs: AT SUPPORT ({sVal})";
                cachedColors[8] = viperCyan;
            }
            else if (nearResistance && nearSupport)
            {
                cachedLines[8] = $"Fangs: Near S/R - Support {sVal} | Resist {rVal}";
                cachedColors[8] = viperGold;
            }
            else if (nearResistance)
            {
                cachedLines[8] = $"Fangs: Approaching resistance at {rVal}";
                cachedColors[8] = new SharpDX.Color(255, 150, 200, 255);
            }
            else if (nearSupport)
            {
                cachedLines[8] = $"Fangs: Approaching support at {sVal}";
                cachedColors[8] = new SharpDX.Color(100, 220, 255, 255);
            }
            else if (!double.IsNaN(nearestSupport) || !double.IsNaN(nearestResist))
            {
                cachedLines[8] = $"Fangs: Support {sVal} | Resist {rVal}";
                cachedColors[8] = viperGray;
            }
            else
            {
                cachedLines[8] = "Fangs: No nearby S/R levels";
                cachedColors[8] = viperGray;
            }

            // LINE 9: Separator
            cachedLines[9] = "────────────────────────";
            cachedColors[9] = new SharpDX.Color(0, 255, 255, 128);

            // LINE 10: Tactical Summary
            bool lngNow = bullRegime && !IsPrevCloudBull();
            bool shrNow = bearRegime && !IsPrevCloudBear();
            bool lngEntry = lngNow && !(prevCloudPosition == 1);
            bool shrEntry = shrNow && !(prevCloudPosition == -1);

            if (exhaustionHighState || exhaustionLowState)
            {
                // The summary checks run in strict priority: exhaustion, a recent stop, extension
                // reached, new entries, held positions by momentum strength, then neutral and
                // caution states. The first match wins.
                cachedLines[10] = ">>> EXHAUSTION zone - reversal/pullback risk";
                cachedColors[10] = viperOrange;
            }
            else if (recentSLHit)
            {
                string msgDir = lastSLDirection == 1 ? "LONG" : "SHORT";
                cachedLines[10] = $">>> STRIKE {msgDir} INVALIDATED - structure threshold breached";
                cachedColors[10] = viperRed;
            }
            else if (invalidationWarning && cloudPosition != 0)
            {
                string msgDir = cloudPosition == 1 ? "LONG" : "SHORT";
                // extMom is the same test as fadingPH, and selects the orange wording.
                bool extMom = (cloudPosition == 1 && momIsUp && momFalling) || (cloudPosition == -1 && momIsDn && momRising);
                if (extMom)
                {
                    cachedLines[10] = $">>> STRIKE {msgDir} - extension zone reached, momentum fading";
                    cachedColors[10] = viperOrange;
                }
                else
                {
                    cachedLines[10] = $">>> STRIKE {msgDir} - extension zone reached";
                    cachedColors[10] = viperGreen;
                }
            }
            else if (lngEntry && strongPH)
            {
                cachedLines[10] = ">>> STRIKE LONG - structural alignment confirmed";
                cachedColors[10] = viperCyan;
            }
            else if (shrEntry && strongPH)
            {
                cachedLines[10] = ">>> STRIKE SHORT - structural alignment confirmed";
                cachedColors[10] = viperMagenta;
            }
            else if (lngEntry)
            {
                cachedLines[10] = ">>> STRIKE LONG SETUP - confirmation pending";
                cachedColors[10] = new SharpDX.Color(100, 220, 255, 255);
            }
            else if (shrEntry)
            {
                cachedLines[10] = ">>> STRIKE SHORT SETUP - confirmation pending";
                cachedColors[10] = new SharpDX.Color(255, 150, 200, 255);
            }
            else if (cloudPosition == 1 && strongPH)
            {
                if (strongBullTr)
                {
                    // Continuation wording is used only when the trend is at least 5 bars old and
                    // not exhausted. Otherwise the plain confirmation text is used.
                    cachedLines[10] = ">>> STRIKE LONG - trend strong, continuation potential";
                    cachedColors[10] = viperCyan;
                }
                else
                {
                    cachedLines[10] = ">>> STRIKE LONG - momentum confirms";
                    cachedColors[10] = viperCyan;
                }
            }
            else if (cloudPosition == -1 && strongPH)
            {
                if (strongBearTr)
                {
                    cachedLines[10] = ">>> STRIKE SHORT - trend strong, continuation potential";
                    cachedColors[10] = viperMagenta;
                }
                else
                {
                    cachedLines[10] = ">>> STRIKE SHORT - momentum confirms";
                    cachedColors[10] = viperMagenta;
                }
            }
            else if (cloudPosition == 1 && fadingPH)
            {
                cachedLines[10] = ">>> STRIKE LONG - momentum weakening";
                cachedColors[10] = viperOrange;
            }
            else if (cloudPosition == -1 && fadingPH)
            {
                cachedLines[10] = ">>> STRIKE SHORT - momentum weakening";
                cachedColors[10] = viperOrange;
            }
            else if (cloudPosition == 1 && !momIsUp)
            {
                cachedLines[10] = ">>> STRIKE LONG - momentum flipped, structure risk rising";
                cachedColors[10] = viperRed;
            }
            else if (cloudPosition == -1 && !momIsDn)
            {
                cachedLines[10] = ">>> STRIKE SHORT - momentum flipped, structure risk rising";
                cachedColors[10] = viperRed;
            }
            else if (neutralRegime && chopCond)
            {
                // Momentum word: above zero it is rising or fading, below zero recovering or
                // falling, and at zero flat. The pressure word uses the ±10 thresholds.
                string mTxt = momIsUp ? (momRising ? "rising" : "fading") : (momIsDn ? (momRising ? "recovering" : "falling") : "flat");
                string pTxt = pressureSmooth[0] > 10 ? "buying" : (pressureSmooth[0] < -10 ? "selling" : "neutral");
                cachedLines[10] = $">>> NEUTRAL - Strike flat | Coil CHOP | Rush {mTxt} | Venom {pTxt}";
                cachedColors[10] = viperGold;
            }
            else if (neutralRegime)
            {
                string mTxt = momIsUp ? (momRising ? "rising" : "fading") : (momIsDn ? (momRising ? "recovering" : "falling") : "flat");
                string pTxt = pressureSmooth[0] > 10 ? "buying" : (pressureSmooth[0] < -10 ? "selling" : "neutral");
                string cTxt = cautCond ? "caution" : "clear";
                cachedLines[10] = $">>> NEUTRAL - Strike flat | Coil {cTxt} | Rush {mTxt} | Venom {pTxt}";
                cachedColors[10] = viperGray;
            }
            else if (cautCond)
            {
                // Reached when a bullish or bearish regime holds in the caution band but no
                // position rule above matched, for example while flat after a stop more than 3
                // bars old.
                cachedLines[10] = ">>> CAUTION - needs confirmation";
                cachedColors[10] = viperOrange;
            }
            else
            {
                cachedLines[10] = ">>> Monitoring for Strike signal";
                cachedColors[10] = viperGray;
            }

            cachedLines[11] = ""; // Spare slot
            cachedColors[11] = viperGray;
        }

        /// <summary>
        /// Applies the regime rule to the previous bar: the slope from baseline[1] back to
        /// baseline[slopeLen + 1], divided by atrSmooth[1], with Close[1] above baseline[1].
        /// </summary>
        private bool IsPrevCloudBull()
        {
            double prevBase = baseline[1];
            double prevSlope = prevBase - baseline[slopeLen + 1];
            double prevNorm = atrSmooth[1] != 0 ? prevSlope / atrSmooth[1] : 0;
            return prevNorm > chopThreshold && Close[1] > prevBase;
        }

        /// <summary>
        /// Mirror of IsPrevCloudBull for the bearish side, with the slope below -chopThreshold and
        /// Close[1] below the baseline.
        /// </summary>
        private bool IsPrevCloudBear()
        {
            double prevBase = baseline[1];
            double prevSlope = prevBase - baseline[slopeLen + 1];
            double prevNorm = atrSmooth[1] != 0 ? prevSlope / atrSmooth[1] : 0;
            return prevNorm < -chopThreshold && Close[1] < prevBase;
        }

        /// <summary>
        /// Compares the bar rightBars ago with every other bar from 0 to leftBars + rightBars ago.
        /// Ties fail, so an equal high on either side rejects the pivot. With 5 and 2, bar 2 must
        /// be strictly above bars 0, 1 and 3 through 7.
        /// </summary>
        private bool IsPivotHigh(int leftBars, int rightBars)
        {
            if (CurrentBar < leftBars + rightBars)
                return false;

            double pivotPrice = High[rightBars];
            for (int i = 0; i <= leftBars + rightBars; i++)
            {
                if (i != rightBars && High[i] >= pivotPrice)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Mirror of IsPivotHigh using lows, where every other bar in the window must have a
        /// strictly higher low.
        /// </summary>
        private bool IsPivotLow(int leftBars, int rightBars)
        {
            if (CurrentBar < leftBars + rightBars)
                return false;

            double pivotPrice = Low[rightBars];
            for (int i = 0; i <= leftBars + rightBars; i++)
            {
                if (i != rightBars && Low[i] <= pivotPrice)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns NaN for an empty list. The narrative calls it only when five or more entries
        /// exist.
        /// </summary>
        private double Average(List<int> list)
        {
            if (list.Count == 0) return double.NaN;
            double sum = 0;
            foreach (int item in list) sum += item;
            return sum / list.Count;
        }

        /// <summary>
        /// Sorts a copy, so the stored oldest-first order used for trimming is kept. The index is
        /// the truncated count x pct / 100, clamped to the last entry: 10 entries give index 9 (the
        /// longest), 20 give 18, and 5 give 4.
        /// </summary>
        private double GetPercentile(List<int> list, double pct)
        {
            if (list.Count < 5) return double.NaN;
            List<int> sorted = new List<int>(list);
            sorted.Sort();
            int idx = (int)((sorted.Count * pct) / 100.0);
            idx = Math.Min(idx, sorted.Count - 1);
            return sorted[idx];
        }

        /// <summary>
        /// Forwards to the platform's StdDev with the given input and period, and returns that
        /// indicator so the caller can index it.
        /// </summary>
        private StdDev StdDev(ISeries<double> input, int period)
        {
            // Standard deviation used for the Bollinger band width
            return base.StdDev(input, period);
        }
        #endregion

        // MTF helpers (period type + name mapping)
        #region MTF Helpers

        private BarsPeriodType GetBarsPeriodType(EvriVikMTFPeriodType periodType)
        {
            // Minute is also the fallback for any value not listed.
            switch (periodType)
            {
                case EvriVikMTFPeriodType.Day: return BarsPeriodType.Day;
                case EvriVikMTFPeriodType.Week: return BarsPeriodType.Week;
                case EvriVikMTFPeriodType.Month: return BarsPeriodType.Month;
                default: return BarsPeriodType.Minute;
            }
        }

        private string GetTimeframeName(EvriVikMTFPeriodType periodType, int value)
        {
            // A value of 1 shows just the unit, so one day is "D" and two days "2D". Minutes
            // always show the number, so 60 becomes "60m".
            switch (periodType)
            {
                case EvriVikMTFPeriodType.Day: return value == 1 ? "D" : value + "D";
                case EvriVikMTFPeriodType.Week: return value == 1 ? "W" : value + "W";
                case EvriVikMTFPeriodType.Month: return value == 1 ? "M" : value + "M";
                default: return value + "m";
            }
        }
        #endregion

        // Chart rendering (TextFormat + colors)
        #region Rendering

        /// <summary>
        /// Renders the narrative table overlay on the chart panel.
        /// Uses SharpDX Direct2D text drawing.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            
            // Nothing is drawn before CurrentBar 50. Between that bar and warm-up the cache holds
            // empty strings, so only the titled box appears.
            if (CurrentBar < 50) return;

            SharpDX.Direct2D1.RenderTarget rt = RenderTarget;
            if (rt == null) return;

            // Normal is 15, Small is 10 and Large is 25.
            float textSize = (TextSize == EvriVikReconTextSize.Normal) ? 15 : (TextSize == EvriVikReconTextSize.Small) ? 10 : 25;
            // At Normal size a row is 21 pixels.
            float lineHeight = textSize + 6;

            using (var textFormat = new SharpDX.DirectWrite.TextFormat(
                NinjaTrader.Core.Globals.DirectWriteFactory,
                "Arial",
                textSize))
            {
                // Calculate dynamic width
                float maxWidth = 0;
                int activeLines = 0;
                
                // Text is measured with layouts up to 1000 pixels wide. The table width is the
                // widest measured line, including the title, plus 20.
                using (var titleLayout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, "EvriVik Recon", textFormat, 1000, lineHeight))
                {
                    maxWidth = Math.Max(maxWidth, titleLayout.Metrics.Width);
                }

                // Empty slots are skipped both here and when drawing, so the measured row count
                // matches the rows actually drawn.
                for (int i = 0; i < cachedLines.Length; i++)
                {
                    if (!string.IsNullOrEmpty(cachedLines[i]))
                    {
                        activeLines++;
                        using (var layout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, cachedLines[i], textFormat, 1000, lineHeight))
                        {
                            maxWidth = Math.Max(maxWidth, layout.Metrics.Width);
                        }
                    }
                }
                
                float tableWidth = maxWidth + 20;
                // Example: Normal size with 11 non-empty lines gives (11 + 1) x 21 + 15 = 267
                // pixels.
                float tableHeight = (activeLines + 1) * lineHeight + 15; // +1 for title

                // Right-side tables sit 10 pixels from the panel's right edge, and bottom tables
                // sit 10 pixels above its bottom.
                float startX = (TablePosition == EvriVikReconTablePosition.TopLeft || TablePosition == EvriVikReconTablePosition.BottomLeft) ? 10 : ChartPanel.W - tableWidth - 10;
                float baseY = (TablePosition == EvriVikReconTablePosition.TopLeft || TablePosition == EvriVikReconTablePosition.TopRight) ? 30 : ChartPanel.H - tableHeight - 10;

                // Background card
                using (var bgBrush = new SharpDX.Direct2D1.SolidColorBrush(rt, new SharpDX.Color(0, 0, 0, 230)))
                {
                    // Brushes belong to the render target and are disposed straight after use, so
                    // they are created again on every render.
                    using (var borderBrush = new SharpDX.Direct2D1.SolidColorBrush(rt, new SharpDX.Color(0, 255, 255, 128)))
                    {
                        // The box extends 5 pixels to the left of and above the text origin, and
                        // the same rectangle is used for both fill and border.
                        rt.FillRectangle(new SharpDX.RectangleF(startX - 5, baseY - 5, tableWidth + 10, tableHeight), bgBrush);
                        rt.DrawRectangle(new SharpDX.RectangleF(startX - 5, baseY - 5, tableWidth + 10, tableHeight), borderBrush, 2);
                    }
                }

                // Title
                using (var titleBrush = new SharpDX.Direct2D1.SolidColorBrush(rt, viperCyan))
                {
                    rt.DrawText("EvriVik Recon", textFormat, new SharpDX.RectangleF(startX, baseY, tableWidth, lineHeight), titleBrush);
                }

                // Row 0 holds the title, so lines start one row down. drawRowIdx advances only for
                // drawn lines, which closes the gaps left by empty slots.
                int drawRowIdx = 1;
                for (int i = 0; i < cachedLines.Length; i++)
                {
                    if (!string.IsNullOrEmpty(cachedLines[i]))
                    {
                        float currentY = baseY + (drawRowIdx * lineHeight);
                        using (var activeBrush = new SharpDX.Direct2D1.SolidColorBrush(rt, cachedColors[i]))
                        {
                            rt.DrawText(cachedLines[i], textFormat, new SharpDX.RectangleF(startX, currentY, tableWidth, lineHeight), activeBrush);
                        }
                        drawRowIdx++;
                    }
                }
            }
        }
        #endregion

        // User-configurable properties
        #region Properties

        [NinjaScriptProperty]
        [Display(Name = "Sensitivity", Order = 1, GroupName = "Parameters")]
        public EvriVikSensitivity Sensitivity { get; set; }

        /// <summary>
        /// Read only by OnRender to place the table.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Table Position", Order = 1, GroupName = "Display")]
        public EvriVikReconTablePosition TablePosition { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Text Size", Order = 2, GroupName = "Display")]
        public EvriVikReconTextSize TextSize { get; set; }

        /// <summary>
        /// Read in Configure to add the four series and in DataLoaded to build their EMAs.
        /// OnBarUpdate and UpdateNarrative also branch on it.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable MTF Analysis", Order = 1, GroupName = "Multi-Timeframe")]
        public bool EnableMTF { get; set; }

        /// <summary>
        /// Each period type and value pair goes to AddDataSeries in Configure and to the labels
        /// shown on the MTF lines.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "LTF 1 Period Type", Order = 2, GroupName = "Multi-Timeframe")]
        public EvriVikMTFPeriodType LTF1PeriodType { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "LTF 1 Value", Order = 3, GroupName = "Multi-Timeframe")]
        public int LTF1Value { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "LTF 2 Period Type", Order = 4, GroupName = "Multi-Timeframe")]
        public EvriVikMTFPeriodType LTF2PeriodType { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "LTF 2 Value", Order = 5, GroupName = "Multi-Timeframe")]
        public int LTF2Value { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "HTF 1 Period Type", Order = 6, GroupName = "Multi-Timeframe")]
        public EvriVikMTFPeriodType HTF1PeriodType { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "HTF 1 Value", Order = 7, GroupName = "Multi-Timeframe")]
        public int HTF1Value { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "HTF 2 Period Type", Order = 8, GroupName = "Multi-Timeframe")]
        public EvriVikMTFPeriodType HTF2PeriodType { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "HTF 2 Value", Order = 9, GroupName = "Multi-Timeframe")]
        public int HTF2Value { get; set; }

        #endregion
    }
}
