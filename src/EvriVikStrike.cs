#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
#endregion

namespace NinjaTrader.NinjaScript
{
    public enum EvriVikSensitivity
    {
        Low,
        Normal,
        High
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class EvriVikStrike : Indicator
    {
        #region Variables
        
        private EMA baseline;
        private ATR atrRaw;
        private EMA atrSmooth;
        private SMA smaIndicator;
        private Series<double> momentum;
        private Series<double> momSmooth;
        private Series<int> trendState;
        
        #endregion

        #region Properties
        
        [NinjaScriptProperty]
        [Display(Name = "Sensitivity", Order = 1, GroupName = "Parameters")]
        public EvriVikSensitivity Sensitivity { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Allow Neutral Zone", Description = "When off, cloud is always cyan or magenta (no gray)", Order = 2, GroupName = "Parameters")]
        public bool AllowNeutral { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Entry/Exit Signals", Order = 1, GroupName = "Display")]
        public bool ShowSignals { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Momentum Confirmation", Order = 2, GroupName = "Display")]
        public bool ShowConfirm { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show SL/TP Levels", Order = 3, GroupName = "Display")]
        public bool ShowSLTP { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Cloud Fill", Order = 4, GroupName = "Display")]
        public bool ShowCloud { get; set; }
        
        #endregion

        #region Constants and State
        
        // Fixed calculation parameters
        const int atrLen = 21;                // ATR length
        const int atrSmoothLen = 10;          // EMA smoothing for ATR
        const double bandMult = 2.0;          // Band offset multiplier
        const double edgeMult = 1.5;          // Outer tube extension factor
        
        // Internal state
        private int position = 0;             // Current position: 1=long, -1=short, 0=flat
        
        // Theme Colors (WPF Brushes)
        private Brush bullishBrush = null;    // Cyan for bullish state
        private Brush bearishBrush = null;    // Magenta for bearish state
        private Brush neutralBrush = null;    // Gray for neutral state
        private Brush bullishBandBrush = null; // Cyan for bands
        private Brush bearishBandBrush = null; // Magenta for bands
        private Brush neutralBandBrush = null; // Gray for bands
        
        // DirectX Colors
        private SharpDX.Color dxBullishColor;
        private SharpDX.Color dxBearishColor;
        private SharpDX.Color dxNeutralColor;
        private SharpDX.Color dxBullishColorFade;
        private SharpDX.Color dxBearishColorFade;
        private SharpDX.Color dxNeutralColorFade;
        
        // Sensitivity parameter values (set in OnStateChange Configure)
        private int baselineLen;              // Baseline EMA length
        private int slopeLen;                 // Slope calculation length  
        private double neutralPct;            // Neutral zone threshold
        private int momLength;                // Momentum linear regression lookback
        private int momSmoothing;             // Momentum SMA smoothing
        
        #endregion
        #region OnStateChange
        
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = @"EvriVik Strike - Cloud Trading System with Entry/Exit Signals";
                Name = "EvriVikStrike";
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = true;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                
                // Default property values
                Sensitivity = EvriVikSensitivity.Normal;
                AllowNeutral = true;
                ShowSignals = true;
                ShowConfirm = true;
                ShowSLTP = true;
                ShowCloud = true;
                
                // Add plots
                AddPlot(new Stroke(Brushes.White, 3), PlotStyle.Line, "Baseline");
                AddPlot(new Stroke(Brushes.Gray, 2), PlotStyle.Line, "UpperBand");
                AddPlot(new Stroke(Brushes.Gray, 2), PlotStyle.Line, "LowerBand");
            }
            else if (State == State.Configure)
            {
                // Set parameters based on sensitivity
                switch (Sensitivity)
                {
                    // Low sensitivity uses a longer baseline and a smaller neutral band, while
                    // High uses a shorter one with a wider neutral band. All of these values feed
                    // the warm-up length in OnBarUpdate.
                    case EvriVikSensitivity.Low:
                        baselineLen = 50;
                        slopeLen = 5;
                        neutralPct = 0.08;
                        momLength = 26;
                        momSmoothing = 5;
                        break;
                        
                    case EvriVikSensitivity.High:
                        baselineLen = 26;
                        slopeLen = 2;
                        neutralPct = 0.15;
                        momLength = 14;
                        momSmoothing = 2;
                        break;
                        
                    default: // Normal
                        baselineLen = 34;
                        slopeLen = 3;
                        neutralPct = 0.10;
                        momLength = 20;
                        momSmoothing = 3;
                        break;
                }

                // Initialize theme colors - WPF Brushes (frozen for thread safety)
                bullishBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 255, 255)); // RGB(0, 255, 255) Cyan
                bullishBrush.Freeze();

                bearishBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 0, 150)); // RGB(255, 0, 150) Magenta
                bearishBrush.Freeze();

                neutralBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(150, 150, 150)); // RGB(150, 150, 150) Gray
                neutralBrush.Freeze();

                bullishBandBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(180, 0, 255, 255)); // Cyan w/ alpha
                bullishBandBrush.Freeze();

                bearishBandBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(180, 255, 0, 150)); // Magenta w/ alpha
                bearishBandBrush.Freeze();

                neutralBandBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(180, 150, 150, 150)); // Gray w/ alpha
                neutralBandBrush.Freeze();

                // Initialize DirectX colors
                // Fill colors with moderate opacity
                dxBullishColor = new SharpDX.Color(0, 180, 180, 200);
                dxBearishColor = new SharpDX.Color(180, 0, 100, 200);
                dxNeutralColor = new SharpDX.Color(100, 100, 100, 150);
                
                // Fade colors (lighter for outer pipes)
                dxBullishColorFade = new SharpDX.Color(0, 180, 180, 40);
                dxBearishColorFade = new SharpDX.Color(180, 0, 100, 40);
                dxNeutralColorFade = new SharpDX.Color(100, 100, 100, 20);
            }
            
            else if (State == State.DataLoaded)
            {
                // Initialize indicators once data is loaded
                baseline = EMA(Close, baselineLen);
                atrRaw = ATR(atrLen);
                atrSmooth = EMA(atrRaw, atrSmoothLen);
                smaIndicator = SMA(Close, momLength);
                
                // Initialize Series for stateful momentum calculation with explicit MaximumBarsLookBack
                momentum = new Series<double>(this, MaximumBarsLookBack.Infinite);
                momSmooth = new Series<double>(this, MaximumBarsLookBack.Infinite);
                trendState = new Series<int>(this, MaximumBarsLookBack.Infinite);
                
                // Initialize position tracking
                position = 0;
            }
        }
        
        #endregion

        #region OnBarUpdate
        
        protected override void OnBarUpdate()
        {
            // Warm-up guard
            int warmUp = Math.Max(baselineLen, Math.Max(31, momLength + momSmoothing));
            // Bars are skipped until every lookback below is filled: the baseline EMA, the
            // momentum regression (momLength bars of close minus SMA, then momSmoothing bars of
            // momentum), and the ATR smoothing. For Normal that is max(34, max(31, 23)) + 10 = 44
            // bars, so the earliest indexed value read, baseline[slopeLen + 1] or Close[momLength
            // - 1], always exists.
            if (CurrentBar < warmUp + atrSmoothLen)
            {
                // Warm-up bars get no band values, so the cloud is not drawn over them.
                Values[1][0] = double.NaN;
                Values[2][0] = double.NaN;
                return;
            }
            
            // ===== CORE CALCULATIONS =====
            
            // Baseline & Bands (current values)
            double baselineValue = baseline[0];
            double atrValue = atrSmooth[0];
            double offset = atrValue * bandMult;
            
            double upper = baselineValue + offset;
            double lower = baselineValue - offset;
            
            // Slope calculation
            double slope = baselineValue - baseline[slopeLen];
            // slopeNorm measures the baseline change in ATR units, so neutralPct is a fraction of
            // one ATR. With Normal (0.10) and an ATR of 4, the baseline must rise more than 0.4
            // over 3 bars to count as bullish. A zero ATR gives 0, which is neutral.
            double slopeNorm = (atrValue != 0) ? slope / atrValue : 0;
            
            // Trend classification for current bar
            bool bullTrend, bearTrend;
            if (AllowNeutral)
            {
                bullTrend = (slopeNorm > neutralPct) && (Close[0] > baselineValue);
                bearTrend = (slopeNorm < -neutralPct) && (Close[0] < baselineValue);
            }
            else
            {
                bullTrend = (Close[0] > baselineValue);
                // Without the neutral zone every bar is either bull or bear. A close exactly on
                // the baseline counts as bear, so trendState never holds 0.
                bearTrend = (Close[0] <= baselineValue);
            }
            
            // Store trend state in Series
            trendState[0] = bullTrend ? 1 : (bearTrend ? -1 : 0);
            
            // Momentum calculation - Linear regression of close minus SMA, fitted value at the current bar
            // Lookback sum over momLength bars
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            for (int i = 0; i < momLength; i++)
            {
                double x = i;
                double y = Close[i] - smaIndicator[i];
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumX2 += x * x;
            }
            
            double n = momLength;
            // Least-squares slope over x = 0..n-1, with x = 0 being the current bar. For n = 20,
            // sumX = 190 and sumX2 = 2470, so the denominator is 20*2470 - 190*190 = 13300 and
            // never zero while momLength is at least 2.
            double m = (n * sumXY - sumX * sumY) / (n * sumX2 - sumX * sumX);
            // The intercept is the fitted value at x = 0, which is the current bar because index 0
            // is the newest close. That is why b, not m, is stored as momentum.
            double b = (sumY - m * sumX) / n;
            momentum[0] = b;
            
            // Momentum smoothing: SMA of momentum over momSmoothing bars
            double momSmoothValue = 0;
            // The sum reads momentum[1..momSmoothing-1] from earlier bars. Momentum is only
            // written after warm-up, so the first smoothed values average the bars written so far.
            int momCount = Math.Min(momSmoothing, CurrentBar - warmUp - atrSmoothLen + 1);
            for (int i = 0; i < momCount; i++)
            {
                momSmoothValue += momentum[i];
            }
            momSmooth[0] = momSmoothValue / momCount;
            
            // Momentum confirmation (smoothed sign)
            bool momConfirmBull = momSmooth[0] > 0;
            bool momConfirmBear = momSmooth[0] < 0;
            
            // ===== ENTRY/EXIT SIGNALS =====
            
            // Get previous bar trend state
            double slopePrev = baseline[1] - baseline[slopeLen + 1];
            double slopeNormPrev = (atrSmooth[1] != 0) ? slopePrev / atrSmooth[1] : 0;
            
            // The previous bar's trend is recomputed here with the same rules as the current bar
            // rather than read from trendState[1]. Any change to the classification above has to
            // be copied here, or the entry signals will drift away from the cloud colours.
            bool bullTrendPrev, bearTrendPrev;
            if (AllowNeutral)
            {
                bullTrendPrev = (slopeNormPrev > neutralPct) && (Close[1] > baseline[1]);
                bearTrendPrev = (slopeNormPrev < -neutralPct) && (Close[1] < baseline[1]);
            }
            else
            {
                bullTrendPrev = (Close[1] > baseline[1]);
                bearTrendPrev = (Close[1] <= baseline[1]);
            }
            
            // An entry fires only on the bar where the trend classification flips into bull or
            // bear. A trend that simply continues produces no new signal.
            bool trendChangedLong = (bullTrend && !bullTrendPrev);
            bool trendChangedShort = (bearTrend && !bearTrendPrev);
            
            // The position check stops a repeat entry in the direction already held. When the
            // trend goes neutral, position stays unchanged; only a stop or target hit sets it
            // back to 0, at the end of this method.
            bool longEntry = trendChangedLong && (position != 1);
            bool shortEntry = trendChangedShort && (position != -1);
            
            if (longEntry) position = 1;
            if (shortEntry) position = -1;
            
            // SL/TP tracking
            bool slHit = false;
            bool tpHit = false;
            double tpLevel = double.NaN;
            // The stop always sits at the current baseline, so it trails the EMA from bar to bar
            // instead of staying fixed at the entry price.
            double slLevel = baselineValue;
            
            if (position == 1) // Long position active
            {
                // Target stays armed while close is below the upper band
                bool targetArmed = Close[0] < upper;
                if (targetArmed) tpLevel = upper;
                
                // SL: Close crosses below baseline
                slHit = (Close[0] < baselineValue && Close[1] >= baseline[1]);
                
                // TP: High reaches upper band
                tpHit = targetArmed && (High[0] >= upper);
            }
            else if (position == -1) // Short position active
            {
                // Target stays armed while close is above the lower band
                bool targetArmed = Close[0] > lower;
                if (targetArmed) tpLevel = lower;
                
                // SL: Close crosses above baseline
                slHit = (Close[0] > baselineValue && Close[1] <= baseline[1]);
                
                // TP: Low reaches lower band
                tpHit = targetArmed && (Low[0] <= lower);
            }
            
            // ===== PLOTTING =====
            
            // Store plot values
            Values[0][0] = baselineValue;
            Values[1][0] = upper;
            Values[2][0] = lower;
            
            // Plot brushes
            Brush baselineBrush = bullTrend ? bullishBrush : (bearTrend ? bearishBrush : neutralBrush);
            Brush bandBrush = bullTrend ? bullishBandBrush : (bearTrend ? bearishBandBrush : neutralBandBrush);
            
            PlotBrushes[0][0] = baselineBrush;
            PlotBrushes[1][0] = bandBrush;
            PlotBrushes[2][0] = bandBrush;
            
            // Entry markers (offset in ATR units for visual clarity)
            if (ShowSignals)
            {
                if (longEntry)
                {
                    // Each tag includes CurrentBar, so every signal keeps its own marker instead
                    // of replacing the last one.
                    Draw.ArrowUp(this, "LongEntry" + CurrentBar, false, 0, Low[0] - (atrValue * 0.5), bullishBrush);
                }
                if (shortEntry)
                {
                    Draw.ArrowDown(this, "ShortEntry" + CurrentBar, false, 0, High[0] + (atrValue * 0.5), bearishBrush);
                }
            }
            
            // Momentum confirmation dots
            if (ShowConfirm)
            {
                if (position == 1 && momConfirmBull)
                {
                    Draw.Dot(this, "BullConfirm" + CurrentBar, false, 0, baselineValue, bullishBrush);
                }
                else if (position == -1 && momConfirmBear)
                {
                    Draw.Dot(this, "BearConfirm" + CurrentBar, false, 0, baselineValue, bearishBrush);
                }
                else if ((position == 1 && !momConfirmBull) || (position == -1 && !momConfirmBear))
                {
                    // Momentum warning
                    Draw.Text(this, "MomWarn" + CurrentBar, "X", 0, baselineValue, Brushes.Red);
                }
            }
            
            // SL/TP lines
            if (ShowSLTP && position != 0)
            {
                // The fixed tags "SL" and "TP" mean each bar replaces the single line rather than
                // adding a new one.
                Draw.HorizontalLine(this, "SL", slLevel, Brushes.Red, DashStyleHelper.DashDot, 1);
                
                if (!double.IsNaN(tpLevel))
                {
                    Draw.HorizontalLine(this, "TP", tpLevel, Brushes.Green, DashStyleHelper.DashDot, 1);
                }
                else
                {
                    RemoveDrawObject("TP");
                }
            }
            else
            {
                // Lines are removed whenever the position is flat or ShowSLTP is off, which keeps
                // a stale level from lingering.
                RemoveDrawObject("SL");
                RemoveDrawObject("TP");
            }
            
            // ===== ALERTS =====
            
            // Cloud Turned Bullish (Long Entry)
            if (longEntry)
            {
                Alert("LongEntry", Priority.High, "LONG - Cloud turned bullish", 
                      NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert1.wav", 10, bullishBrush, Brushes.Black);
            }
            
            // Cloud Turned Bearish (Short Entry)
            if (shortEntry)
            {
                Alert("ShortEntry", Priority.High, "SHORT - Cloud turned bearish", 
                      NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert2.wav", 10, bearishBrush, Brushes.White);
            }
            
            // Stop Hit (Price crosses baseline)
            if (slHit)
            {
                Alert("SLHit", Priority.High, "STOP LOSS - Price crossed baseline", 
                      NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert3.wav", 10, Brushes.Red, Brushes.White);
            }
            
            // Target Hit (Price reaches band)
            if (tpHit)
            {
                Alert("TPHit", Priority.Medium, "TAKE PROFIT - Price reached target band", 
                      NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert4.wav", 10, Brushes.Green, Brushes.White);
            }
            
            // A stop or target hit closes the position after this bar is drawn.
            if (slHit || tpHit) position = 0;
        }
        
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            
            // CurrentBar < 50 is a rendering guard only. It is separate from the warm-up in
            // OnBarUpdate, whose bars have NaN bands and are skipped by RenderCloud.
            if (!ShowCloud || CurrentBar < 50) return;
            
            RenderCloud(chartControl, chartScale);
        }
        
        private void RenderCloud(ChartControl chartControl, ChartScale chartScale)
        {
            SharpDX.Direct2D1.RenderTarget renderTarget = RenderTarget;
            if (renderTarget == null) return;
            
            int fromIndex = ChartBars.FromIndex;
            int toIndex = ChartBars.ToIndex;
            
            // Loop through visible bars
            for (int chartIndex = fromIndex; chartIndex < toIndex; chartIndex++)
            {
                // barIndex is bars-ago. Excluding values >= CurrentBar drops chartIndex 0, and
                // excluding the next check drops the last bar, since each segment needs a value at
                // chartIndex + 1.
                int barIndex = CurrentBar - chartIndex;
                if (barIndex < 0 || barIndex >= CurrentBar)
                    continue;
                
                // Get current and next bar values from plot data series
                // Values[0] = Baseline, Values[1] = UpperBand, Values[2] = LowerBand
                if (chartIndex + 1 > CurrentBar)
                    continue;
                
                double baselineValue = Values[0].GetValueAt(chartIndex);
                double upperValue = Values[1].GetValueAt(chartIndex);
                double lowerValue = Values[2].GetValueAt(chartIndex);
                
                double baselineValueNext = Values[0].GetValueAt(chartIndex + 1);
                double upperValueNext = Values[1].GetValueAt(chartIndex + 1);
                double lowerValueNext = Values[2].GetValueAt(chartIndex + 1);
                
                if (double.IsNaN(upperValue) || double.IsNaN(lowerValue) ||
                    double.IsNaN(upperValueNext) || double.IsNaN(lowerValueNext))
                    continue;

                // Layer thickness derived from half the band offset
                double halfOffset = (upperValue - baselineValue) / 2.0;
                double halfOffsetNext = (upperValueNext - baselineValueNext) / 2.0;
                
                double layerStep = halfOffset * edgeMult / 3.0;
                double layerStepNext = halfOffsetNext * edgeMult / 3.0;
                
                // The colour follows the trend at the left bar of each segment, so a segment
                // spanning a trend change takes the earlier bar's colour.
                int trendValue = trendState.GetValueAt(chartIndex);
                
                // Determine cloud state and colors based on trend
                SharpDX.Color fillColor;
                if (trendValue == 1) // Bullish
                {
                    // These fully opaque colours are used only for their RGB values. DrawGlowLayer
                    // replaces the alpha for each layer, and the dx* colour fields are not used
                    // here.
                    fillColor = new SharpDX.Color(0, 255, 255, 255);
                }
                else if (trendValue == -1) // Bearish
                {
                    fillColor = new SharpDX.Color(255, 0, 150, 255);
                }
                else // Neutral
                {
                    fillColor = new SharpDX.Color(150, 150, 150, 255);
                }
                
                // Render three-layer tube system with decreasing alpha (50%, 30%, 15%)
                
                // Pixel coordinates for X
                float x1 = chartControl.GetXByBarIndex(ChartBars, chartIndex);
                // Each quad runs from one bar's centre to the next, so the band edges are joined
                // by straight slopes rather than steps.
                float x2 = chartControl.GetXByBarIndex(ChartBars, chartIndex + 1);
                
                // Upper tube (outward from the upper band)
                
                // Layer 1: Inner (50% alpha = 128)
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    upperValue, upperValue + layerStep, 
                    upperValueNext, upperValueNext + layerStepNext, 
                    fillColor, 128);
                
                // Layer 2: Middle (30% alpha = 77)
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    upperValue + layerStep, upperValue + layerStep * 2.0, 
                    upperValueNext + layerStepNext, upperValueNext + layerStepNext * 2.0, 
                    fillColor, 77);
                
                // Layer 3: Outer (15% alpha = 38)
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    upperValue + layerStep * 2.0, upperValue + layerStep * 3.0, 
                    upperValueNext + layerStepNext * 2.0, upperValueNext + layerStepNext * 3.0, 
                    fillColor, 38);
                
                // Lower tube (outward from the lower band)
                // Same three layers for symmetric lower portion
                
                // Layer 1: Inner lower
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    lowerValue, lowerValue - layerStep, 
                    lowerValueNext, lowerValueNext - layerStepNext, 
                    fillColor, 128);
                
                // Layer 2: Middle lower
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    lowerValue - layerStep, lowerValue - layerStep * 2.0, 
                    lowerValueNext - layerStepNext, lowerValueNext - layerStepNext * 2.0, 
                    fillColor, 77);
                
                // Layer 3: Outer lower
                DrawGlowLayer(renderTarget, chartScale, x1, x2, 
                    lowerValue - layerStep * 2.0, lowerValue - layerStep * 3.0, 
                    lowerValueNext - layerStepNext * 2.0, lowerValueNext - layerStepNext * 3.0, 
                    fillColor, 38);
            }
        }
        
        private void DrawGlowLayer(SharpDX.Direct2D1.RenderTarget renderTarget, ChartScale chartScale, 
            float x1, float x2, 
            double val1Start, double val1End, 
            double val2Start, double val2End, 
            SharpDX.Color baseColor, byte alpha)
        {
            float y1Start = chartScale.GetYByValue(val1Start);
            float y1End = chartScale.GetYByValue(val1End);
            float y2Start = chartScale.GetYByValue(val2Start);
            float y2End = chartScale.GetYByValue(val2End);
            
            // The geometry, sink and brush are device resources created on every call and disposed
            // straight away. Nothing is cached across renders, so a render-target change needs no
            // extra cleanup.
            using (SharpDX.Direct2D1.PathGeometry geometry = new SharpDX.Direct2D1.PathGeometry(renderTarget.Factory))
            {
                using (SharpDX.Direct2D1.GeometrySink sink = geometry.Open())
                {
                    // The quad is traced start edge, then end edge in reverse order, so the four
                    // points form a non-crossing trapezoid. It still fills correctly when the end
                    // values lie below the start values, as they do in the lower tube.
                    sink.BeginFigure(new Vector2(x1, y1Start), SharpDX.Direct2D1.FigureBegin.Filled);
                    sink.AddLine(new Vector2(x2, y2Start));
                    sink.AddLine(new Vector2(x2, y2End));
                    sink.AddLine(new Vector2(x1, y1End));
                    sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
                    sink.Close();
                }
                
                SharpDX.Color fillColor = new SharpDX.Color(baseColor.R, baseColor.G, baseColor.B, alpha);
                using (SharpDX.Direct2D1.SolidColorBrush brush = new SharpDX.Direct2D1.SolidColorBrush(renderTarget, fillColor))
                {
                    renderTarget.FillGeometry(geometry, brush);
                }
            }
        }
        
        #endregion
    }
}
