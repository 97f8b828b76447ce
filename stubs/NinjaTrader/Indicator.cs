// Stand-in for NinjaTrader 8's indicator base (the host is not available here): the members the
// indicators call, and the host's part of walking an indicator through its states and bars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class Indicator : ISeries<double>
    {
        private readonly List<Indicator> children = new List<Indicator>();
        private readonly List<(BarsPeriodType PeriodType, int Value)> addedSeries = new List<(BarsPeriodType, int)>();
        private readonly Dictionary<string, DateTime> lastAlertTimes = new Dictionary<string, DateTime>();
        private ISeries<double> requestedInput;
        private int followedSeries;
        private PriceSeries[] opens, highs, lows, volumes;

        public readonly List<(string Name, Brush Brush)> Plots = new List<(string, Brush)>();
        public readonly Dictionary<string, DrawingTools.DrawObject> DrawObjects = new Dictionary<string, DrawingTools.DrawObject>();
        public readonly List<AlertEvent> Alerts = new List<AlertEvent>();

        /// <summary>Creating an indicator runs its SetDefaults, as the host does.</summary>
        public Indicator()
        {
            BackBrushes = new Series<Brush>(this, MaximumBarsLookBack.Infinite);
            SetState(State.SetDefaults);
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }
        public Calculate Calculate { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public ScaleJustification ScaleJustification { get; set; }

        public Series<Brush> BackBrushes { get; private set; }
        public Brush BackBrush { get { return BackBrushes[0]; } set { BackBrushes[0] = value; } }

        public Bars[] BarsArray { get; private set; }
        public Bars Bars { get { return BarsArray == null ? null : BarsArray[0]; } }
        public int[] CurrentBars { get; private set; }
        public int BarsInProgress { get; private set; }
        public int CurrentBar { get { return CurrentBars[BarsInProgress]; } }
        /// <summary>
        /// Always true in this stub, whatever Calculate is set to; in NinjaTrader it is true only
        /// on a bar's first tick when calculating on each tick or on price change.
        /// </summary>
        public bool IsFirstTickOfBar { get { return true; } }
        // The bars file names no instrument; prices are taken as quoted in hundredths.
        public double TickSize { get { return 0.01; } }

        public ISeries<double>[] Closes { get; private set; }
        public ISeries<double> Open { get { return opens[BarsInProgress]; } }
        public ISeries<double> High { get { return highs[BarsInProgress]; } }
        public ISeries<double> Low { get { return lows[BarsInProgress]; } }
        public ISeries<double> Close { get { return Closes[BarsInProgress]; } }
        public ISeries<double> Volume { get { return volumes[BarsInProgress]; } }
        public ISeries<double> Input { get; private set; }

        public readonly List<Series<double>> Values = new List<Series<double>>();
        public readonly List<Series<Brush>> PlotBrushes = new List<Series<Brush>>();
        public Series<double> Value { get { return Values[0]; } }

        public double this[int barsAgo] { get { return Value[barsAgo]; } }
        public int Count { get { return Value.Count; } }
        public double GetValueAt(int barIndex) { return Value.GetValueAt(barIndex); }

        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public ChartBars ChartBars { get; set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
        public virtual void OnRenderTargetChanged() { }

        protected void AddPlot(Brush brush, string name)
        {
            Plots.Add((name, brush));
            Values.Add(new Series<double>(this, MaximumBarsLookBack.Infinite));
            PlotBrushes.Add(new Series<Brush>(this, MaximumBarsLookBack.Infinite));
        }

        /// <summary>
        /// The stroke's width and dash style and the plot style are dropped here, where NinjaTrader
        /// keeps them on the plot it adds.
        /// </summary>
        protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name) { AddPlot(stroke.Brush, name); }

        // Horizontal lines keep only their stroke: drawing them is the renderer's, which is not rebuilt here.
        public readonly List<Stroke> Lines = new List<Stroke>();

        protected void AddLine(Brush brush, double value, string name) { Lines.Add(new Stroke(brush, 1)); }

        protected void AddLine(Stroke stroke, double value, string name) { Lines.Add(stroke); }

        /// <summary>
        /// Only recorded here and built when Start runs, whatever the state; NinjaTrader accepts
        /// this call only during Configure.
        /// </summary>
        protected void AddDataSeries(BarsPeriodType periodType, int value) { addedSeries.Add((periodType, value)); }

        /// <summary>The same id is not raised again within rearmSeconds of the bar clock.</summary>
        protected void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush)
        {
            // The sound file and both brushes are ignored in this stub, and only the id, priority,
            // message and bar time are kept; NinjaTrader also plays the sound and colours the
            // alert.
            DateTime time = BarsArray[BarsInProgress].Times[CurrentBar];
            DateTime last;
            if (lastAlertTimes.TryGetValue(id, out last) && (time - last).TotalSeconds < rearmSeconds)
                return;
            lastAlertTimes[id] = time;
            Alerts.Add(new AlertEvent { Time = time, Id = id, Priority = priority, Message = message });
        }

        protected void RemoveDrawObject(string tag) { DrawObjects.Remove(tag); }

        protected void RemoveDrawObjects() { DrawObjects.Clear(); }

        /// <summary>
        /// Returns the indicator already made on this input with the same parameters, or makes
        /// this one: it is updated on its input's bars before its owner, and catches up first when
        /// made while bars are running.
        /// </summary>
        protected T CacheIndicator<T>(T indicator, ISeries<double> input) where T : Indicator
        {
            var parameters = typeof(T).GetProperties().Where(p => p.IsDefined(typeof(NinjaScriptPropertyAttribute), true)).ToList();
            foreach (T made in children.OfType<T>())
                if (made.requestedInput == input && parameters.All(p => Equals(p.GetValue(made), p.GetValue(indicator))))
                    return made;

            Indicator inputIndicator = input as Indicator;
            PriceSeries inputSeries = input as PriceSeries;
            Bars bars = inputIndicator != null ? inputIndicator.BarsArray[0] : inputSeries != null ? inputSeries.Bars : BarsArray[0];
            indicator.requestedInput = input;
            indicator.followedSeries = Array.IndexOf(BarsArray, bars);
            indicator.SetState(State.Configure);
            indicator.Attach(new[] { bars }, new PriceSeries(bars, input.GetValueAt, () => indicator.CurrentBars[0]));
            indicator.SetState(State.DataLoaded);
            children.Add(indicator);
            while (indicator.CurrentBars[0] < CurrentBars[indicator.followedSeries])
                indicator.Step(0);
            return indicator;
        }

        /// <summary>
        /// The host's run over the bars: Configure, the added series built, DataLoaded, then every
        /// bar in time order, the primary first and then the added series closing at that time.
        /// </summary>
        internal void Start(Bars primary)
        {
            SetState(State.Configure);
            Attach(new[] { primary }.Concat(addedSeries.Select(s => new Bars(primary, s.PeriodType, s.Value))).ToArray(), null);
            SetState(State.DataLoaded);
            SetState(State.Historical);
            for (int i = 0; i < primary.Count; i++)
            {
                Step(0);
                for (int k = 1; k < BarsArray.Length; k++)
                {
                    int next = CurrentBars[k] + 1;
                    if (next < BarsArray[k].Count && BarsArray[k].Times[next] == primary.Times[i])
                        Step(k);
                }
            }
        }

        internal void Render(ChartControl chartControl, ChartScale chartScale)
        {
            OnRender(chartControl, chartScale);
        }

        private void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        private void Attach(Bars[] barsArray, ISeries<double> input)
        {
            BarsArray = barsArray;
            CurrentBars = barsArray.Select(b => -1).ToArray();
            Func<Func<Bars, List<double>>, PriceSeries[]> prices = field =>
                barsArray.Select((b, k) => new PriceSeries(b, i => field(b)[i], () => CurrentBars[k])).ToArray();
            Closes = prices(b => b.Closes);
            opens = prices(b => b.Opens);
            highs = prices(b => b.Highs);
            lows = prices(b => b.Lows);
            volumes = prices(b => b.Volumes);
            Input = input ?? Closes[0];
        }

        private void Step(int series)
        {
            CurrentBars[series]++;
            for (int c = 0; c < children.Count; c++)
                if (children[c].followedSeries == series)
                    children[c].Step(0);
            BarsInProgress = series;
            OnBarUpdate();
            BarsInProgress = 0;
        }
    }
}
