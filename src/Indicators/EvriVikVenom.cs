/*
 * Computes a volume-weighted buying-versus-selling pressure oscillator and draws it in its own
 * panel, with a gradient fill and a status table. OnStateChange picks three window lengths from
 * Sensitivity and allocates the series. OnBarUpdate fills those series bar by bar and copies the
 * latest readings into the table fields. OnRender reads those fields and the smoothed series to
 * paint the fill and the table, using brushes that OnRenderTargetChanged rebuilds. The ATR, SMA
 * and EMA classes and the factory methods at the end supply the 20-bar volume average that the
 * oscillator uses.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

// ═══════════════════════════════════════════════════════════════════════════════════════════
// EvriVik Venom for NinjaTrader 8
// Version: 1.0.0
// ═══════════════════════════════════════════════════════════════════════════════════════════
//
// Volume pressure analysis indicator that combines technical analysis
// (Money Flow Volume and A/D Line) to measure buyer vs seller control.
//
// KEY FEATURES:
// - Volume Pressure Oscillator: Shows who controls price with smooth oscillator
// - Buyer/Seller Control Status: Shown in the info table
// - High Volume Status: Flags volume spikes in the info table
// - Divergence Detection: Warns when price and pressure diverge (reversal signals)
// - Pressure Gradient Coloring: Visual intensity overlay showing control strength
// - Alerts when pressure crosses the zero line
//
// VISUAL ELEMENTS:
// - Cyan gradient fill: Positive pressure (buyers controlling)
// - Magenta gradient fill: Negative pressure (sellers controlling)
// - Pressure line: Smoothed pressure colored by sign and direction
// - MA line: Moving average of pressure
// - Horizontal lines at ±20: Control level markers
// - Info table: Control status, pressure reading, flow direction, volume status, divergence
//
// USAGE:
// 1. Enable pressure oscillator to see real-time control shifts
// 2. Watch for zero-line crosses for Long/Short signals
// 3. Confirm signals with high volume status
// 4. Monitor divergence warnings for potential reversals
// 5. Use pressure gradient for trend strength confirmation
//
// ═══════════════════════════════════════════════════════════════════════════════════════════

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Table fields are written only in OnBarUpdate and read only in OnRender, so the table shows
    /// the most recent bar that reached the plotting stage. The brushes and text format belong to
    /// this instance and are rebuilt for each render target.
    /// </summary>
    public class EvriVikVenom : Indicator
    {
        #region Parameters
        // Calculated values based on sensitivity
        private int pressureLen;
        private int smoothLen;
        private int maLen;
        
        // Series for calculations
        private Series<double> mfVolume;
        private Series<double> adLine;
        /// <summary>
        /// Raw pressure as a percentage, between -100 and +100 while closes lie within their bars.
        /// </summary>
        private Series<double> pressure;
        /// <summary>
        /// Smoothed pressure; it feeds the plot, the MA, the control test, divergence, alerts and
        /// the gradient drawn in OnRender.
        /// </summary>
        private Series<double> pressureSmooth;
        /// <summary>
        /// 20-bar average of Volume, created in State.DataLoaded.
        /// </summary>
        private SMA volMA;
        
        // Table display values
        private string tableControlText;
        private string tablePressureText;
        private string tableFlowText;
        private string tableVolumeText;
        private string tableDivergenceText;
        private bool tableBuyersInControl;
        private bool tableSellersInControl;
        private bool tablePressurePositive;
        private bool tablePressureRising;
        private bool tableHighVol;
        private bool tableBullDiv;
        private bool tableBearDiv;
        
        // DirectX resources
        private TextFormat textFormat;
        private SharpDX.Direct2D1.SolidColorBrush cyanBrush;
        private SharpDX.Direct2D1.SolidColorBrush magentaBrush;
        private SharpDX.Direct2D1.SolidColorBrush goldBrush;
        private SharpDX.Direct2D1.SolidColorBrush greenBrush;
        private SharpDX.Direct2D1.SolidColorBrush grayBrush;
        private SharpDX.Direct2D1.SolidColorBrush blackBrush;
        private SharpDX.Direct2D1.SolidColorBrush whiteBrush;
        #endregion

        #region OnStateChange
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "EvriVik Venom - Volume Pressure Analysis";
                Name = "EvriVikVenom";
                // With OnBarClose each bar is processed once after it closes, so readings and
                // alerts refer to the last closed bar, not the forming one.
                Calculate = Calculate.OnBarClose;
                IsOverlay = false;
                DisplayInDataBox = true;
                DrawOnPricePanel = false;
                PaintPriceMarkers = true;
                ScaleJustification = ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                
                #region Default values assignement
                // Parameter defaults
                Sensitivity = EvriVikSensitivity.Normal;
                ShowMA = true;
                ShowZeroLine = true;
                ShowTable = true;
                #endregion
                
                #region Plots
                // Plot order matters: Values[0] is the pressure and Values[1] the MA, and
                // PlotBrushes uses the same indexes.
                AddPlot(new Stroke(Brushes.White, 2), PlotStyle.Line, "Pressure");
                AddPlot(new Stroke(Brushes.Gray, 1), PlotStyle.Line, "PressureMA");
                #endregion
                
                #region Lines
                // Lines[0] has to remain the zero line because State.Configure hides it by index.
                AddLine(Brushes.DimGray, 0, "Zero");
                AddLine(new Stroke(Brushes.Cyan, Gui.DashStyleHelper.Solid, 1), 20, "+20");
                AddLine(new Stroke(Brushes.Magenta, Gui.DashStyleHelper.Solid, 1), -20, "-20");
                #endregion
            }
            else if (State == State.Configure)
            {
                // A hidden zero line keeps its place among the lines and is drawn transparent.
                if (!ShowZeroLine) Lines[0].Brush = Brushes.Transparent;
                
                // Set calculation parameters based on sensitivity
                switch (Sensitivity)
                {
                    // Higher sensitivity shortens every window. The resulting EMA factor is 2/3
                    // with High, 0.5 with Normal and 1/3 with Low.
                    case EvriVikSensitivity.Low:
                        pressureLen = 20;
                        smoothLen = 5;
                        maLen = 16;
                        break;
                    case EvriVikSensitivity.High:
                        pressureLen = 10;
                        smoothLen = 2;
                        maLen = 8;
                        break;
                    default: // Normal
                        pressureLen = 14;
                        smoothLen = 3;
                        maLen = 12;
                        break;
                }
            }
            else if (State == State.DataLoaded)
            {
                // Infinite lookback lets OnRender read any visible bar through GetValueAt, and
                // lets the pivot search reach 29 bars back.
                mfVolume = new Series<double>(this, MaximumBarsLookBack.Infinite);
                adLine = new Series<double>(this, MaximumBarsLookBack.Infinite);
                pressure = new Series<double>(this, MaximumBarsLookBack.Infinite);
                pressureSmooth = new Series<double>(this, MaximumBarsLookBack.Infinite);
                
                // Volume is the input series, so this requests the cached 20-period SMA of volume
                // from the factory methods below.
                volMA = SMA(Volume, 20);
            }
        }
        #endregion

        #region OnBarUpdate
        /// <summary>
        /// Runs once per closed bar. It records the bar's signed volume, and once pressureLen bars
        /// exist it computes raw and smoothed pressure. From bar pressureLen + maLen on it also
        /// sets plots, colors, table fields and alerts.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Calculate Money Flow and A/D Line (technical analysis preprocessing)
            double mfMultiplier = High[0] != Low[0] ? (Close[0] - Low[0] - (High[0] - Close[0])) / (High[0] - Low[0]) : 0;
            // With High 10, Low 8 and Close 9.5 the multiplier is (1.5 − 0.5) / 2 = 0.5, so a
            // volume of 1000 gives 500. A bar with no range counts as zero.
            mfVolume[0] = mfMultiplier * Volume[0];
            // Running total that starts at the first bar's value; each later bar adds its signed
            // volume to the previous total.
            adLine[0] = (CurrentBar == 0 ? 0 : adLine[1]) + mfVolume[0];
            
            // Bars 0 through pressureLen − 1 are held at zero in both series. That zero is what
            // pressureSmooth[1] supplies to the EMA on bar pressureLen, so smoothing starts from
            // zero.
            if (CurrentBar < pressureLen)
            {
                pressure[0] = 0;
                pressureSmooth[0] = 0;
                return;
            }
            
            // Calculate Pressure
            double netFlow = 0, volSum = 0;
            // Sums over the current bar and the pressureLen − 1 bars before it.
            for (int i = 0; i < pressureLen; i++)
            {
                netFlow += mfVolume[i];
                volSum += Volume[i];
            }
            // Ratio of net signed volume to total volume, with a window of no volume giving zero.
            // Example: a net 3000 over 10000 traded is 0.3, stored as 30.
            double rawPressure = volSum != 0 ? netFlow / volSum : 0;
            pressure[0] = rawPressure * 100;
            
            // EMA smoothing
            double mult = 2.0 / (smoothLen + 1);
            // Standard EMA recursion. With Normal sensitivity mult is 0.5, so a pressure of 30
            // after a previous smoothed 10 gives 20.
            pressureSmooth[0] = pressure[0] * mult + pressureSmooth[1] * (1 - mult);
            
            // Calculate MA
            if (CurrentBar >= pressureLen + maLen)
            {
                // The guard above ensures each of the maLen smoothed values averaged here comes
                // from a bar after the zero warmup. Before it, neither plot is assigned.
                double sum = 0;
                for (int i = 0; i < maLen; i++)
                    sum += pressureSmooth[i];
                double maVal = sum / maLen;
                
                // Set plot values
                Values[0][0] = pressureSmooth[0];
                // With the MA hidden, NaN is written so no MA value is drawn.
                Values[1][0] = ShowMA ? maVal : double.NaN;
                
                // Color by sign and direction: brighter when pressure is rising
                bool pressureAbove = pressureSmooth[0] > 0;
                // Rising versus the previous bar. Below zero, rising is drawn DeepPink and falling
                // Magenta.
                bool pressureRising = pressureSmooth[0] > pressureSmooth[1];
                
                // Exactly zero counts as not above, so it takes the pink or magenta colors.
                if (pressureAbove)
                {
                    PlotBrushes[0][0] = pressureRising ? Brushes.Cyan : Brushes.DarkCyan;
                }
                else
                {
                    PlotBrushes[0][0] = pressureRising ? Brushes.DeepPink : Brushes.Magenta;
                }
                
                // MA coloring
                if (ShowMA)
                {
                    // The MA line turns cyan when smoothed pressure is strictly above its average,
                    // and magenta otherwise, including ties.
                    PlotBrushes[1][0] = pressureSmooth[0] > maVal ? Brushes.Cyan : Brushes.Magenta;
                }
                
                // Volume status
                double volRatio = volMA[0] > 0 ? Volume[0] / volMA[0] : 1.0;
                // Volume is compared with its 20-bar average, which includes this bar. 3000
                // against an average of 2000 gives 1.5 and counts as high; a ratio below 0.7 is
                // low. A zero average falls back to a ratio of 1, which is normal.
                bool highVol = volRatio >= 1.5;
                bool lowVol = volRatio < 0.7;
                
                // Control determination
                bool buyersInControl = pressureSmooth[0] > 10 && pressureSmooth[0] > pressureSmooth[1];
                // Buyers need smoothed pressure above 10 and strictly rising; sellers need it
                // below −10 and flat or falling. So −15 that ticks up is neither, and anything
                // from −10 to 10 is contested.
                bool sellersInControl = pressureSmooth[0] < -10 && pressureSmooth[0] <= pressureSmooth[1];
                
                // Divergence detection
                bool bearDiv = false, bullDiv = false;
                // The pivot checks read High and Low up to 29 bars back (index 24 plus 5), and
                // this guard keeps that inside the loaded bars.
                if (CurrentBar > 30)
                {
                    // Simple divergence detection
                    int pivotLeft = 5;
                    
                    // Find recent high pivot
                    int highPivot = -1, prevHighPivot = -1;
                    double highPriceVal = 0, prevHighPriceVal = 0;
                    double highPressVal = 0, prevHighPressVal = 0;
                    
                    // Scans bars 5 to 24 back, newest first. A bar is a swing high when its high
                    // is strictly above each of the 5 bars on either side; ties disqualify it. The
                    // first hit becomes the newer pivot, and the next hit more than 5 bars older
                    // becomes the older one, which ends the scan.
                    for (int i = pivotLeft; i < 25; i++)
                    {
                        bool isPivot = true;
                        for (int j = 1; j <= pivotLeft; j++)
                        {
                            if (High[i] <= High[i-j] || High[i] <= High[i+j])
                            {
                                isPivot = false;
                                break;
                            }
                        }
                        if (isPivot)
                        {
                            if (highPivot < 0)
                            {
                                highPivot = i;
                                highPriceVal = High[i];
                                highPressVal = pressureSmooth[i];
                            }
                            else if (prevHighPivot < 0 && i - highPivot > pivotLeft)
                            {
                                prevHighPivot = i;
                                prevHighPriceVal = High[i];
                                prevHighPressVal = pressureSmooth[i];
                                break;
                            }
                        }
                    }
                    
                    // Pivot indexes start at 5, so a positive index means that pivot was found.
                    if (highPivot > 0 && prevHighPivot > 0)
                    {
                        // Bearish divergence means the newer high is higher in price while its
                        // pressure is more than 10% of the older one's size below it. An older
                        // pressure of 40 sets the threshold at 36, so 35 qualifies and 37 does not;
                        // an older −30 sets it at −33.
                        bearDiv = highPriceVal > prevHighPriceVal && highPressVal < prevHighPressVal - Math.Abs(prevHighPressVal) * 0.1;
                    }
                    
                    // Find recent low pivot
                    int lowPivot = -1, prevLowPivot = -1;
                    double lowPriceVal = 0, prevLowPriceVal = 0;
                    double lowPressVal = 0, prevLowPressVal = 0;
                    
                    // Same scan mirrored for swing lows: a low strictly below each of the 5 bars
                    // on either side.
                    for (int i = pivotLeft; i < 25; i++)
                    {
                        bool isPivot = true;
                        for (int j = 1; j <= pivotLeft; j++)
                        {
                            if (Low[i] >= Low[i-j] || Low[i] >= Low[i+j])
                            {
                                isPivot = false;
                                break;
                            }
                        }
                        if (isPivot)
                        {
                            if (lowPivot < 0)
                            {
                                lowPivot = i;
                                lowPriceVal = Low[i];
                                lowPressVal = pressureSmooth[i];
                            }
                            else if (prevLowPivot < 0 && i - lowPivot > pivotLeft)
                            {
                                prevLowPivot = i;
                                prevLowPriceVal = Low[i];
                                prevLowPressVal = pressureSmooth[i];
                                break;
                            }
                        }
                    }
                    
                    if (lowPivot > 0 && prevLowPivot > 0)
                    {
                        // Bullish divergence means a lower low whose pressure is more than 10% of
                        // the older low's size above it. An older pressure of −30 sets the
                        // threshold at −27, so −26 qualifies and −32 does not.
                        bullDiv = lowPriceVal < prevLowPriceVal && lowPressVal > prevLowPressVal + Math.Abs(prevLowPressVal) * 0.1;
                    }
                }
                
                // Update table data
                if (ShowTable)
                {
                    // The two control conditions cannot both hold, since one needs more than 10
                    // and the other less than −10.
                    tableControlText = buyersInControl ? "BUYERS ▲" : sellersInControl ? "SELLERS ▼" : "CONTESTED";
                    tablePressureText = pressureSmooth[0].ToString("0.0");
                    tableFlowText = pressureSmooth[0] > pressureSmooth[1] ? "RISING ↑" : "FALLING ↓";
                    tableVolumeText = highVol ? "HIGH ●" : lowVol ? "LOW ●" : "NORMAL";
                    // If both divergences fire on one bar, the bearish one is shown.
                    tableDivergenceText = bearDiv ? "BEAR DIV ⚠" : bullDiv ? "BULL DIV ⚠" : "None";
                    
                    // The flags mirror the strings so OnRender can choose brushes without parsing
                    // text.
                    tableBuyersInControl = buyersInControl;
                    tableSellersInControl = sellersInControl;
                    tablePressurePositive = pressureSmooth[0] > 0;
                    tablePressureRising = pressureSmooth[0] > pressureSmooth[1];
                    tableHighVol = highVol;
                    tableBullDiv = bullDiv;
                    tableBearDiv = bearDiv;
                }
                
                // Alerts
                if (CurrentBar > 1)
                {
                    // Bullish cross
                    if (pressureSmooth[0] > 0 && pressureSmooth[1] <= 0)
                    {
                        // A bullish cross needs the previous smoothed value at or below zero and
                        // the current one above it, so 0 followed by 2 fires. The id and the
                        // 10-second rearm keep the same alert from repeating within that time.
                        Alert("PressureBull", Priority.High, "Pressure crossed BULLISH", NinjaTrader.Core.Globals.InstallDir+@"\sounds\Alert1.wav", 10, Brushes.Cyan, Brushes.Black);
                    }
                    // Bearish cross
                    if (pressureSmooth[0] < 0 && pressureSmooth[1] >= 0)
                    {
                        // Mirror case: the current value is below zero after a previous value at
                        // or above zero, so 0 followed by −2 fires.
                        Alert("PressureBear", Priority.High, "Pressure crossed BEARISH", NinjaTrader.Core.Globals.InstallDir+@"\sounds\Alert2.wav", 10, Brushes.Magenta, Brushes.Black);
                    }
                }
            }
        }
        #endregion

        #region Rendering
        /// <summary>
        /// Direct2D brushes and text formats belong to one render target, so every cached resource
        /// is disposed and recreated whenever the target changes. With no target they stay null,
        /// and the table step in OnRender then exits on the null text format.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            if (cyanBrush != null) { cyanBrush.Dispose(); cyanBrush = null; }
            if (magentaBrush != null) { magentaBrush.Dispose(); magentaBrush = null; }
            if (goldBrush != null) { goldBrush.Dispose(); goldBrush = null; }
            if (greenBrush != null) { greenBrush.Dispose(); greenBrush = null; }
            if (grayBrush != null) { grayBrush.Dispose(); grayBrush = null; }
            if (blackBrush != null) { blackBrush.Dispose(); blackBrush = null; }
            if (whiteBrush != null) { whiteBrush.Dispose(); whiteBrush = null; }
            if (textFormat != null) { textFormat.Dispose(); textFormat = null; }
            
            if (RenderTarget != null)
            {
                // Colors are RGBA bytes; this magenta uses the same (255, 0, 150) as the gradient
                // fill.
                cyanBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(0, 255, 255, 255));
                magentaBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 0, 150, 255));
                goldBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 200, 0, 255));
                greenBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(0, 255, 150, 255));
                grayBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(150, 150, 150, 255));
                blackBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(0, 0, 0, 255));
                whiteBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 255, 255, 255));
                
                // 25-DIP Consolas text, drawn inside the 40-pixel rows laid out in OnRender.
                textFormat = new TextFormat(Core.Globals.DirectWriteFactory, 
                    "Consolas", 
                    25f);
            }
        }

        /// <summary>
        /// Draws the default plots and lines first, then one filled quad per pair of adjacent
        /// visible bars, then the table on top.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            
            if (RenderTarget == null || Bars == null || chartControl == null || ChartBars == null)
                return;

            // Visible bar range. The fill loop stops one short of ToIndex because each step also
            // uses the next bar.
            int firstBarIndex = ChartBars.FromIndex;
            int lastBarIndex = ChartBars.ToIndex;
            
            // Get zero line position
            float zeroLineY = chartScale.GetYByValue(0);
            
            // Draw pressure gradient fill between the pressure line and the zero line
            for (int barIndex = firstBarIndex; barIndex < lastBarIndex; barIndex++)
            {
                // Skips pairs whose second bar has no stored value yet.
                if (barIndex < 0 || barIndex + 1 >= pressureSmooth.Count)
                    continue;
                    
                double pressureVal0 = pressureSmooth.GetValueAt(barIndex);
                double pressureVal1 = pressureSmooth.GetValueAt(barIndex + 1);
                
                // Warmup bars are held at zero, so pairs that sit flat on zero draw nothing.
                if (pressureVal0 == 0 && pressureVal1 == 0)
                    continue;
                
                float x0 = chartControl.GetXByBarIndex(ChartBars, barIndex);
                float x1 = chartControl.GetXByBarIndex(ChartBars, barIndex + 1);
                
                float y0 = chartScale.GetYByValue(pressureVal0);
                float y1 = chartScale.GetYByValue(pressureVal1);
                
                // Each quad is widened by one pixel on both sides, so neighbouring quads overlap
                // by two pixels.
                float barWidth = 1f;
                
                // Gradient from plot to zero line
                bool isPositive = (pressureVal0 + pressureVal1) / 2 >= 0;
                
                // The fill color comes from the pair's average, so a segment that crosses zero is
                // painted in one color: 10 then −4 averages 3 and fills cyan.
                SharpDX.Color gradientStart;
                SharpDX.Color gradientEnd;
                
                if (isPositive)
                {
                    gradientStart = new SharpDX.Color(0, 255, 255, 100); // Cyan
                    gradientEnd = new SharpDX.Color(0, 255, 255, 0);    // Transparent cyan
                }
                else
                {
                    gradientStart = new SharpDX.Color(255, 0, 150, 100); // Magenta
                    gradientEnd = new SharpDX.Color(255, 0, 150, 0);    // Transparent magenta
                }
                
                // Create path geometry
                SharpDX.Direct2D1.PathGeometry pathGeometry = new SharpDX.Direct2D1.PathGeometry(RenderTarget.Factory);
                // The figure runs from the first pressure point to the next, then to the zero line
                // under the second bar, then back under the first, and closes.
                SharpDX.Direct2D1.GeometrySink geometrySink = pathGeometry.Open();
                
                geometrySink.BeginFigure(new Vector2(x0 - barWidth, y0), FigureBegin.Filled);
                geometrySink.AddLine(new Vector2(x1 + barWidth, y1));
                geometrySink.AddLine(new Vector2(x1 + barWidth, zeroLineY));
                geometrySink.AddLine(new Vector2(x0 - barWidth, zeroLineY));
                geometrySink.EndFigure(FigureEnd.Closed);
                geometrySink.Close();
                
                // Calculate gradient points
                float minY = Math.Min(Math.Min(y0, y1), zeroLineY);
                float maxY = Math.Max(Math.Max(y0, y1), zeroLineY);
                
                // Create linear gradient
                SharpDX.Direct2D1.GradientStop[] gradientStops = new SharpDX.Direct2D1.GradientStop[2];
                // Stop 0 has alpha 100 of 255 at the pressure end and fades to fully transparent
                // at the zero line.
                gradientStops[0] = new SharpDX.Direct2D1.GradientStop { Color = gradientStart, Position = 0.0f };
                gradientStops[1] = new SharpDX.Direct2D1.GradientStop { Color = gradientEnd, Position = 1.0f };
                
                // The stop collection and brush are created and disposed inside using blocks for
                // every segment.
                using (var gradientStopCollection = new SharpDX.Direct2D1.GradientStopCollection(RenderTarget, gradientStops))
                {
                    Vector2 startPoint;
                    Vector2 endPoint;
                    
                    // Screen y grows downward. Above zero the pressure end is the smaller y
                    // (minY); below zero it is the larger (maxY). The gradient therefore always
                    // starts at the pressure end and ends at the zero line.
                    if (isPositive)
                    {
                        startPoint = new Vector2(x0, minY);
                        endPoint = new Vector2(x0, zeroLineY);
                    }
                    else
                    {
                        startPoint = new Vector2(x0, maxY);
                        endPoint = new Vector2(x0, zeroLineY);
                    }
                    
                    using (var gradientBrush = new SharpDX.Direct2D1.LinearGradientBrush(RenderTarget, new LinearGradientBrushProperties { 
                        StartPoint = startPoint, 
                        EndPoint = endPoint }, gradientStopCollection))
                    {
                        RenderTarget.FillGeometry(pathGeometry, gradientBrush);
                    }
                }
                
                // The geometry and sink are created for every segment and released here on each
                // pass.
                pathGeometry.Dispose();
                geometrySink.Dispose();
            }
            
            // Draw table
            if (!ShowTable || textFormat == null)
                return;
            
            // The table has six 40-pixel rows (a title plus five readings) inside 20-pixel
            // padding: 6 × 40 + 2 × 20 = 280 pixels tall and 380 wide, placed 10 pixels in from
            // the panel's top-right corner.
            float padding = 20;
            float rowHeight = 40;
            float tableWidth = 380f;
            float tableHeight = rowHeight * 6 + padding * 2;
            float tableX = ChartPanel.X + ChartPanel.W - tableWidth - 10;
            float tableY = ChartPanel.Y + 10;
            
            // Background
            SharpDX.RectangleF tableRect = new SharpDX.RectangleF(tableX, tableY, tableWidth, tableHeight);
            // Opaque black background, then a 1-pixel cyan border.
            RenderTarget.FillRectangle(tableRect, blackBrush);
            RenderTarget.DrawRectangle(tableRect, cyanBrush, 1);
            
            float rowY = tableY + padding;
            float textX = tableX + padding;
            
            // Title
            RenderTarget.DrawText("EvriVik Venom", textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), whiteBrush);
            rowY += rowHeight;
            
            // Control
            SharpDX.Direct2D1.SolidColorBrush controlColor = tableBuyersInControl ? cyanBrush : (tableSellersInControl ? magentaBrush : goldBrush);
            // Before the first plotted bar the text shows "---" and both flags are false, so the
            // row is gold.
            RenderTarget.DrawText("Control: " + (tableControlText ?? "---"), textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), controlColor);
            rowY += rowHeight;
            
            // Pressure
            SharpDX.Direct2D1.SolidColorBrush pressColor = tablePressurePositive ? cyanBrush : magentaBrush;
            RenderTarget.DrawText("Pressure: " + (tablePressureText ?? "---"), textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), pressColor);
            rowY += rowHeight;
            
            // Flow
            SharpDX.Direct2D1.SolidColorBrush flowColor = tablePressureRising ? cyanBrush : magentaBrush;
            RenderTarget.DrawText("Flow: " + (tableFlowText ?? "---"), textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), flowColor);
            rowY += rowHeight;
            
            // Volume
            SharpDX.Direct2D1.SolidColorBrush volColor = tableHighVol ? greenBrush : grayBrush;
            // Only high volume is highlighted; low and normal volume both use gray.
            RenderTarget.DrawText("Volume: " + (tableVolumeText ?? "---"), textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), volColor);
            rowY += rowHeight;
            
            // Divergence
            SharpDX.Direct2D1.SolidColorBrush divColor = tableBearDiv ? magentaBrush : (tableBullDiv ? cyanBrush : grayBrush);
            // Bearish is checked first for the brush, matching the text priority.
            RenderTarget.DrawText("Divergence: " + (tableDivergenceText ?? "---"), textFormat, new SharpDX.RectangleF(textX, rowY, tableWidth - padding * 2, rowHeight), divColor);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Read only in State.Configure, so the lengths follow the value present when the indicator
        /// is configured.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Sensitivity", Order=1, GroupName="Parameters")]
        public EvriVikSensitivity Sensitivity
        { get; set; }
        
        /// <summary>
        /// Read every bar: when off, the MA plot gets NaN and its coloring is skipped.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Show MA", Order=2, GroupName="Parameters")]
        public bool ShowMA
        { get; set; }
        
        /// <summary>
        /// Read once in State.Configure to make Lines[0] transparent.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Show Zero Line", Order=3, GroupName="Parameters")]
        public bool ShowZeroLine
        { get; set; }
        
        /// <summary>
        /// When off, this stops both the table-field updates in OnBarUpdate and the table drawing
        /// in OnRender.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Show Table", Order=4, GroupName="Parameters")]
        public bool ShowTable
        { get; set; }
        #endregion
    }


    // ============================================================================
    // HELPER INDICATORS (Simplified implementations for EvriVik Venom)
    // ============================================================================

    // ATR (Average True Range) Indicator
    public class ATR : Indicator
    {
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionATR;
                Name = NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR;
                IsSuspendedWhileInactive = true;

                Period = 14;
                AddPlot(Brushes.DarkCyan, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR);
            }
        }

        /// <summary>
        /// The first bar uses its own range. Later bars take the true range and average it with
        /// weight 1/n, where n grows from 1 up to Period.
        /// </summary>
        protected override void OnBarUpdate()
        {
            double high = High[0];
            double low = Low[0];
            
            if (CurrentBar == 0)
            {
                Value[0] = high - low;
                return;
            }

            double prevClose = Close[1];
            // The true range is the largest of high − low and the two gaps from the previous
            // close. With high 12, low 10 and previous close 9, the gap 3 exceeds the range 2, so
            // tr is 3.
            double tr = Math.Max(Math.Abs(low - prevClose), Math.Max(high - low, Math.Abs(high - prevClose)));
            
            // With Period 14 on bar 2, n is 3, so the value is (2 × previous + tr) / 3. From bar
            // 13 on, n stays 14.
            Value[0] = ((Math.Min(CurrentBar + 1, Period) - 1) * Value[1] + tr) / Math.Min(CurrentBar + 1, Period);
        }

        #region Properties
        [Range(1, int.MaxValue), NinjaScriptProperty]
        [Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
        public int Period { get; set; }
        #endregion
    }

    // SMA (Simple Moving Average) Indicator
    public class SMA : Indicator
    {
        /// <summary>
        /// Running sum for bar types without remove-last-bar support. priorSum holds the sum as of
        /// the previous bar, so each tick of the current bar recomputes from it.
        /// </summary>
        private double priorSum;
        private double sum;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionSMA;
                Name = NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameSMA;
                IsOverlay = true;
                IsSuspendedWhileInactive = true;

                Period = 14;
                AddPlot(Brushes.Goldenrod, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameSMA);
            }
            else if (State == State.Configure)
            {
                priorSum = 0;
                sum = 0;
            }
        }

        protected override void OnBarUpdate()
        {
            // Bar types that can remove their last bar rebuild the sum from the previous average
            // instead of keeping a running total.
            if (BarsArray[0].BarsType.IsRemoveLastBarSupported)
            {
                if (CurrentBar == 0)
                {
                    Value[0] = Input[0];
                    return;
                }

                // Multiplying the previous average by the count it used recovers the previous sum:
                // with Period 3 on bar 2, a previous average of 5 over 2 bars gives 10.
                double priorValue = Value[1] * Math.Min(CurrentBar, Period);

                if (CurrentBar >= Period)
                {
                    // Full window: add the new input, drop the one Period bars back, and divide by
                    // Period.
                    Value[0] = (priorValue + Input[0] - Input[Period]) / Math.Min(CurrentBar, Period);
                }
                else
                {
                    // During warmup the window grows, so bar 2 with Period 3 divides 10 plus the
                    // new input by 3.
                    Value[0] = (priorValue + Input[0]) / (Math.Min(CurrentBar, Period) + 1);
                }
            }
            else
            {
                // Captured once per bar, so later ticks of the same bar replace this bar's input
                // rather than adding to it.
                if (IsFirstTickOfBar)
                {
                    priorSum = sum;
                }

                sum = priorSum + Input[0] - (CurrentBar >= Period ? Input[Period] : 0);
                // The divisor is the number of bars so far until Period is reached, then Period.
                Value[0] = sum / (CurrentBar < Period ? CurrentBar + 1 : Period);
            }
        }

        #region Properties
        [Range(1, int.MaxValue), NinjaScriptProperty]
        [Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
        public int Period { get; set; }
        #endregion
    }

    // EMA (Exponential Moving Average) Indicator
    public class EMA : Indicator
    {
        private double constant1;
        private double constant2;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionEMA;
                Name = NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA;
                IsOverlay = true;
                IsSuspendedWhileInactive = true;

                Period = 14;
                AddPlot(Brushes.Goldenrod, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA);
            }
            else if (State == State.Configure)
            {
                // For Period 14 the weights are 2/15 ≈ 0.133 on the new input and 13/15 on the
                // previous value.
                constant1 = 2.0 / (1 + Period);
                constant2 = 1 - 2.0 / (1 + Period);
            }
        }

        protected override void OnBarUpdate()
        {
            // Seeded with the first input, then the usual weighted recursion.
            Value[0] = (CurrentBar == 0) ? Input[0] : Input[0] * constant1 + constant2 * Value[1];
        }

        #region Properties
        [Range(1, int.MaxValue), NinjaScriptProperty]
        [Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
        public int Period { get; set; }
        #endregion
    }

    // Factory methods for the helper indicators: the same input and period give the same instance.
    public partial class Indicator
    {
        /// <summary>
        /// ATR uses this indicator's own Input; SMA and EMA use the series passed in.
        /// </summary>
        public ATR ATR(int period)
        {
            return CacheIndicator(new ATR() { Period = period }, Input);
        }

        /// <summary>
        /// The oscillator calls this with Volume and 20 in State.DataLoaded.
        /// </summary>
        public SMA SMA(ISeries<double> input, int period)
        {
            return CacheIndicator(new SMA() { Period = period }, input);
        }

        public EMA EMA(ISeries<double> input, int period)
        {
            return CacheIndicator(new EMA() { Period = period }, input);
        }
    }
}
