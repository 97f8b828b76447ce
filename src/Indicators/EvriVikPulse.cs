/*
 * Draws a chart overlay that, on each closed primary bar, counts how often up and down
 * close-to-close streaks of each length continue, tracks trend durations defined by momentum, and
 * reads the last-bar direction of three added higher-timeframe series. OnBarUpdate first updates
 * the streak counters and the trend state. CacheDisplayValues then turns those counts into
 * probabilities and scores stored in cached fields. OnRender only reads the cached fields and
 * draws up to two tables with Direct2D. All of this is gated by the license flag that
 * ValidateLicense sets once when data loads; while that flag is false, only a notice is drawn.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public class EvriVikPulse : Indicator
	{
		#region Core Knoweldge Variables
		// Trend/Momentum calculations below
		private EMA baseline;
		/// <summary>
		/// A 21-bar ATR. Its EMA (atrSmooth) is the divisor that scales the baseline slope in the
		/// chop test.
		/// </summary>
		private ATR atrRaw;
		private EMA atrSmooth;
		/// <summary>
		/// The mean that the momentum regression measures closes against. The regression's y values
		/// are the residuals Close minus momSMA on the same bar.
		/// </summary>
		private SMA momSMA;
		/// <summary>
		/// These lengths and thresholds are filled in State.Configure from Sensitivity and stay
		/// fixed for the run.
		/// </summary>
		private int momLength;
		private int momSmoothing;
		private int baselineLen;
		private int slopeLen;
		private double chopThreshold;
		private double cautionThreshold;
		/// <summary>
		/// Per-bar regression intercept; momSmooth is its short simple average. Infinite lookback
		/// keeps older values readable, and CacheDisplayValues reads momSmooth up to 100 bars back.
		/// </summary>
		private NinjaTrader.NinjaScript.Series<double> momentum;
		private NinjaTrader.NinjaScript.Series<double> momSmooth;

		// Squeeze/Volume calculations below
		private SMA bbBasis;
		private EMA kcBasis;
		/// <summary>
		/// bbBasis, kcBasis and kcRange together give the Bollinger and Keltner bands whose nesting
		/// decides the squeeze flag.
		/// </summary>
		private ATR kcRange;
		/// <summary>
		/// Average volume. The current bar's volume divided by it gives the ratio shown as LOW,
		/// NORMAL or HIGH, with HIGH starting at highVolThreshold (1.5x).
		/// </summary>
		private SMA volMA;
		private const int bbLength = 20;
		private const double bbMult = 2.0;
		private const int kcLength = 20;
		private const double kcMult = 1.5;
		private const int volLength = 20;
		private const double highVolThreshold = 1.5;

		// Constants
		private const int atrSmoothLen = 10;
		/// <summary>
		/// Longest streak length tracked on its own. Streaks of 10 or more are all counted at index
		/// 10, so each streak array has 11 slots.
		/// </summary>
		private const int maxStreakLen = 10;
		/// <summary>
		/// How many occurrences a streak length needs before its continuation rate is used or
		/// shown. minTrendSamples is the same floor for trend-duration statistics.
		/// </summary>
		private const int minSamples = 50;
		private const int minTrendSamples = 20;

		// Streak tracking
		private int upStreak;
		/// <summary>
		/// Together with upStreak, the length of the current run of higher or lower closes. At most
		/// one of the two is nonzero, and an unchanged close resets both.
		/// </summary>
		private int downStreak;
		/// <summary>
		/// Indexed by streak length 1..maxStreakLen. Index 0 is never written because counting only
		/// happens when a streak is above 0.
		/// </summary>
		private int[] streakContUp;     // How many times continued
		private int[] streakTotalUp;    // Total times this streak occurred
		private int[] streakContDn;     // How many times continued
		private int[] streakTotalDn;    // Total times this streak occurred

		// Trend duration tracking
		private int trendAge;                   // Bars since current trend started
		/// <summary>
		/// Set only when smoothed momentum crosses zero, so it stays 0 until the first crossing
		/// after warm-up. trendAge then counts bars, including the crossing bar.
		/// </summary>
		private int trendDirection;             // 1 = up trend, -1 = down trend, 0 = no trend
		/// <summary>
		/// Each list holds finished trend lengths. An entry is appended when the opposite crossing
		/// ends a trend, and the list is capped at 500 by removing the oldest entry.
		/// </summary>
		private List<int> trendDurationsUp;    // Historical up trend durations
		private List<int> trendDurationsDn;    // Historical down trend durations

		// HTF states
		private int htf1Trend;
		/// <summary>
		/// htf1Trend to htf3Trend hold 1, -1 or 0 from comparing the last two closes of added
		/// series 1, 2 and 3. htfDataReady turns true once all three have at least two bars and is
		/// never reset.
		/// </summary>
		private int htf2Trend;
		private int htf3Trend;
		private bool htfDataReady;

		// Cached calculations for display (calculated in OnBarUpdate, not OnRender)
		private bool cachedIsChop;
		/// <summary>
		/// Cached fields are written by CacheDisplayValues at the end of each primary bar that
		/// passes warm-up, and OnRender only reads them. Rendering therefore does no statistics;
		/// cachedDataReady tells it the fields have been filled at least once.
		/// </summary>
		private bool cachedMomPositive;
		private bool cachedMomNegative;
		private bool cachedMomRising;
		private bool cachedMomFalling;
		private double cachedMomStrengthPct;
		private bool cachedSqzOn;
		private double cachedVolRatio;
		private int cachedCurrStreak;
		private double cachedStreakContProb;
		private double cachedAvgUp;
		private double cachedAvgDn;
		private int cachedTrendSamplesUp;
		private int cachedTrendSamplesDn;
		private bool cachedDataReady;

		// Additional cached values to eliminate OnRender calculations
		private double cachedPReach5;
		private double cachedPReach7;
		private int cachedHtfAligned;
		private int cachedMomConfirmScore;
		private double cachedTermPressure;
		private double cachedMarketBias;
		private double cachedTypicalRun;
		private double cachedExpectedUp;
		private double cachedExpectedDn;
		private int cachedQuantScore;
		private double cachedTrendPctile;
		private double cachedTypicalTrend;
		/// <summary>
		/// Holds one of the maturity words set in CacheDisplayValues, or a dash when there is no
		/// trend or too few samples. OnRender matches these exact strings to pick a color, so
		/// renaming a word means changing both places.
		/// </summary>
		private string cachedTrendSignal;
		#endregion

		#region Colors
		/// <summary>
		/// Assigned in State.Configure. SharpDX.Color arguments are red, green, blue and alpha.
		/// </summary>
		private SharpDX.Color viperCyan;
		private SharpDX.Color viperMagenta;
		private SharpDX.Color viperGold;
		private SharpDX.Color viperOrange;
		private SharpDX.Color viperGreen;
		private SharpDX.Color viperGray;
		private SharpDX.Color viperWhite;
		private SharpDX.Color viperRed;
		private SharpDX.Color viperLime;
		private SharpDX.Color viperYellow;
		private SharpDX.Color colHeaderBg;
		private SharpDX.Color colDefaultBg;
		#endregion

		#region License Validation
		/// <summary>
		/// Starts false and becomes true only when the validation reply is the word valid.
		/// OnBarUpdate and OnRender both check it.
		/// </summary>
		private bool licenseValid;
		/// <summary>
		/// Makes ValidateLicense run at most once per indicator instance, so a failed check stays
		/// failed for the life of that instance.
		/// </summary>
		private bool licenseChecked;
		private string licenseError;
		/// <summary>
		/// Key file in the NinjaTrader 8 folder under the user's Documents folder. It is read when
		/// the LicenseKey property is empty and rewritten after each successful check.
		/// </summary>
		private static readonly string LICENSE_FILE = System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Personal),
			"NinjaTrader 8", "EvriVik.lic");
		private const string LICENSE_URL = "https://license.vendor.example/";
		#endregion
		/// <summary>
		/// Chooses one of three parameter sets applied in State.Configure. Low uses longer
		/// lookbacks and a 0.08 chop threshold; High uses shorter ones and 0.15.
		/// </summary>
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Sensitivity", Order=1, GroupName="Parameters")]
		public NinjaTrader.NinjaScript.EvriVikSensitivity Sensitivity { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Text Size", Order=1, GroupName="Display")]
		public NinjaTrader.NinjaScript.EvriVikReconTextSize TextSize { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Show Context Table", Order=2, GroupName="Display")]
		public bool ShowContextTable { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Show Streak Table", Order=3, GroupName="Display")]
		public bool ShowStreakTable { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Show Chop State", Order=4, GroupName="Display")]
		public bool ShowChopState { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Context Table Position", Order=5, GroupName="Display")]
		public NinjaTrader.NinjaScript.EvriVikPulseTablePosition ContextTablePosition { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="Streak Table Position", Order=6, GroupName="Display")]
		public NinjaTrader.NinjaScript.EvriVikPulseTablePosition StreakTablePosition { get; set; }
		
		/// <summary>
		/// Each HTF period type and value pair becomes one added data series in State.Configure, in
		/// the order 1, 2, 3. That order fixes the series' BarsInProgress index.
		/// </summary>
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 1 Period Type", Order=1, GroupName="Higher Timeframes")]
		public NinjaTrader.NinjaScript.EvriVikMTFPeriodType HTF1PeriodType { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 1 Value", Order=2, GroupName="Higher Timeframes")]
		public int HTF1Value { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 2 Period Type", Order=3, GroupName="Higher Timeframes")]
		public NinjaTrader.NinjaScript.EvriVikMTFPeriodType HTF2PeriodType { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 2 Value", Order=4, GroupName="Higher Timeframes")]
		public int HTF2Value { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 3 Period Type", Order=5, GroupName="Higher Timeframes")]
		public NinjaTrader.NinjaScript.EvriVikMTFPeriodType HTF3PeriodType { get; set; }
		
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="HTF 3 Value", Order=6, GroupName="Higher Timeframes")]
		public int HTF3Value { get; set; }
		
		/// <summary>
		/// May be left empty, in which case ValidateLicense falls back to the saved key file.
		/// </summary>
		[NinjaTrader.NinjaScript.NinjaScriptProperty]
		[Display(Name="License Key", Description="Enter your license key from whop.com/@me/settings/orders", Order=1, GroupName="License")]
		public string LicenseKey { get; set; }
		/// <summary>
		/// Follows NinjaTrader's lifecycle. SetDefaults fills the user-visible defaults. Configure
		/// turns Sensitivity into lengths and adds the three higher-timeframe series, since
		/// NinjaTrader expects AddDataSeries there. DataLoaded validates the license and builds the
		/// indicators, series and counters that OnBarUpdate reads.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description						= "EvriVik Pulse - Streak Analysis & Probability Tracking";
				Name							= "EvriVikPulse";
				// With OnBarClose, OnBarUpdate runs once per completed bar, so every
				// close-to-close comparison and streak count uses finished bars.
				Calculate						= Calculate.OnBarClose;
				IsOverlay						= true;
				DisplayInDataBox				= false;
				DrawOnPricePanel				= true;
				PaintPriceMarkers				= false;
				ScaleJustification				= NinjaTrader.Gui.Chart.ScaleJustification.Right;
				IsSuspendedWhileInactive		= true;

				// Updated properties with EvriVik-specific types
				Sensitivity						= EvriVikSensitivity.Normal;
				TextSize						= EvriVikReconTextSize.Normal;
				ShowContextTable				= true;
				ShowStreakTable					= true;
				ShowChopState					= true;
				ContextTablePosition			= EvriVikPulseTablePosition.TopRight;
				StreakTablePosition				= EvriVikPulseTablePosition.BottomLeft;
				HTF1PeriodType					= EvriVikMTFPeriodType.Minute;
				HTF1Value						= 60;
				HTF2PeriodType					= EvriVikMTFPeriodType.Minute;
				HTF2Value						= 240;
				HTF3PeriodType					= EvriVikMTFPeriodType.Day;
				HTF3Value						= 1;
				LicenseKey						= string.Empty;
			}
			else if (State == State.Configure)
			{
				// Apply EvriVik sensitivity settings
				if (Sensitivity == EvriVikSensitivity.Low)
				{
					// Low sensitivity uses longer momentum and baseline windows, a 5-bar slope
					// span and a 0.08 chop threshold.
					momLength = 26;
					momSmoothing = 5;
					baselineLen = 50;
					slopeLen = 5;
					chopThreshold = 0.08;
					cautionThreshold = 0.15;
				}
				else if (Sensitivity == EvriVikSensitivity.High)
				{
					// High sensitivity uses shorter windows, a 2-bar slope span and a 0.15 chop
					// threshold.
					momLength = 14;
					momSmoothing = 2;
					baselineLen = 26;
					slopeLen = 2;
					chopThreshold = 0.15;
					cautionThreshold = 0.25;
				}
				else // Normal
				{
					momLength = 20;
					momSmoothing = 3;
					baselineLen = 34;
					slopeLen = 3;
					chopThreshold = 0.10;
					cautionThreshold = 0.20;
				}

				// Set colors
				viperCyan = new SharpDX.Color(0, 255, 255, 255);
				viperMagenta = new SharpDX.Color(255, 0, 150, 255);
				viperGold = new SharpDX.Color(255, 200, 0, 255);
				viperOrange = new SharpDX.Color(255, 140, 0, 255);
				viperGreen = new SharpDX.Color(0, 255, 200, 255);
				viperGray = new SharpDX.Color(150, 150, 150, 255);
				viperWhite = new SharpDX.Color(255, 255, 255, 255);
				viperRed = new SharpDX.Color(255, 80, 80, 255);
				viperLime = new SharpDX.Color(0, 255, 0, 255);
				viperYellow = new SharpDX.Color(255, 255, 0, 255);

				colHeaderBg = new SharpDX.Color(0, 0, 0, 255);  // Solid black header
				colDefaultBg = new SharpDX.Color(0, 0, 0, 200);

				// These three calls create BarsInProgress 1, 2 and 3, which OnBarUpdate checks.
				// Changing their order changes which htfTrend each series feeds.
				AddDataSeries(GetBarsPeriodType(HTF1PeriodType), HTF1Value);
				AddDataSeries(GetBarsPeriodType(HTF2PeriodType), HTF2Value);
				AddDataSeries(GetBarsPeriodType(HTF3PeriodType), HTF3Value);
			}
			else if (State == State.DataLoaded)
			{
				// Validate license on load
				ValidateLicense();

				// Initialize indicators
				baseline = EMA(Close, baselineLen);
				// The indicators are created whatever ValidateLicense decided, so the objects
				// exist even while calculations stay blocked.
				atrRaw = ATR(21);
				atrSmooth = EMA(atrRaw, atrSmoothLen);
				momSMA = SMA(Close, momLength);
				bbBasis = SMA(Close, bbLength);
				kcBasis = EMA(Close, kcLength);
				kcRange = ATR(kcLength);
				volMA = SMA(Volume, volLength);

				// Initialize series
				momentum = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
				momSmooth = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);

				// Initialize tracking variables
				upStreak = 0;
				// Counters start from zero each time data loads.
				downStreak = 0;
				trendAge = 0;
				trendDirection = 0;

				// Initialize arrays
				streakContUp = new int[maxStreakLen + 1];
				// The arrays have maxStreakLen + 1 slots so that index maxStreakLen, which holds
				// the capped longest streaks, can be used; index 0 stays unused.
				streakTotalUp = new int[maxStreakLen + 1];
				streakContDn = new int[maxStreakLen + 1];
				streakTotalDn = new int[maxStreakLen + 1];

				// Initialize lists
				trendDurationsUp = new List<int>();
				trendDurationsDn = new List<int>();
			}
		}


		/// <summary>
		/// Maps the indicator's own period enum to NinjaTrader's. Day, Week and Month map one to
		/// one; every other value, Minute included, becomes minutes.
		/// </summary>
		private BarsPeriodType GetBarsPeriodType(EvriVikMTFPeriodType periodType)
		{
			switch (periodType)
			{
				case EvriVikMTFPeriodType.Day:
					return BarsPeriodType.Day;
				case EvriVikMTFPeriodType.Week:
					return BarsPeriodType.Week;
				case EvriVikMTFPeriodType.Month:
					return BarsPeriodType.Month;
				default:
					return BarsPeriodType.Minute;
			}
		}

		/// <summary>
		/// Builds the short label for an HTF row. Minutes show the bare count (60 gives 60). Day,
		/// Week and Month add a letter and drop a count of 1, so 1 Day gives D and 2 Day gives 2D.
		/// </summary>
		private string GetTimeframeName(EvriVikMTFPeriodType periodType, int value)
		{
			switch (periodType)
			{
				case EvriVikMTFPeriodType.Day:
					return value == 1 ? "D" : value + "D";
				case EvriVikMTFPeriodType.Week:
					return value == 1 ? "W" : value + "W";
				case EvriVikMTFPeriodType.Month:
					return value == 1 ? "M" : value + "M";
				default:
					return value.ToString();
			}
		}

		#region License Validation Methods

		/// <summary>
		/// Decides licenseValid once. It takes the property key, or else the saved one, sends it as
		/// the key query parameter of a GET request, and accepts only a reply that trims and
		/// lowercases to valid. Every failure path leaves licenseValid false and puts a message in
		/// licenseError for OnRender to show. DownloadString is synchronous, so DataLoaded waits
		/// for the reply.
		/// </summary>
		private void ValidateLicense()
		{
			// licenseChecked is set before any other work, so no path, including an exception,
			// causes a second attempt.
			if (licenseChecked) return;
			licenseChecked = true;
			licenseValid = false;

			// The property takes precedence. The saved file is read only when the property is null
			// or empty.
			string key = LicenseKey;
			if (string.IsNullOrEmpty(key))
				key = LoadSavedLicense();

			if (string.IsNullOrEmpty(key))
			{
				licenseError = "No license key entered. Please enter your license key in the indicator settings.";
				return;
			}

			try
			{
				using (WebClient client = new WebClient())
				{
					// Any network or HTTP error thrown here goes to the catch below and becomes
					// the displayed message.
					string response = client.DownloadString(LICENSE_URL + "?key=" + key);
					// Surrounding whitespace and case are ignored. Any other reply body counts as
					// an invalid key.
					if (response.Trim().ToLower() == "valid")
					{
						licenseValid = true;
						licenseError = null;
						// Only a key the server accepted is written to disk, replacing any key
						// saved earlier.
						SaveLicense(key);
					}
					else
					{
						licenseError = "Invalid license key. Please check your key at whop.com/@me/settings/orders";
					}
				}
			}
			catch (Exception ex)
			{
				licenseError = "License validation failed: " + ex.Message;
			}
		}

		/// <summary>
		/// Returns the trimmed file contents, or null when the file is missing or cannot be read.
		/// Read errors are swallowed, so validation then reports that no key was entered.
		/// </summary>
		private string LoadSavedLicense()
		{
			try
			{
				if (System.IO.File.Exists(LICENSE_FILE))
					return System.IO.File.ReadAllText(LICENSE_FILE).Trim();
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Write failures are ignored. Validation has already succeeded when this runs, so a failed
		/// write only loses the fallback key for the next load.
		/// </summary>
		private void SaveLicense(string key)
		{
			try
			{
				System.IO.File.WriteAllText(LICENSE_FILE, key);
			}
			catch { }
		}

		#endregion

		/// <summary>
		/// Called for the primary series and for each added series. Calls for an added series only
		/// refresh its htfTrend value and return. Primary calls update the streak counters from the
		/// first bar on; after a warm-up they also compute regression momentum, track zero-crossing
		/// trends and refresh the cache. The streak update runs before the warm-up return, so
		/// streak statistics cover the whole history while momentum and trend values start later.
		/// </summary>
		protected override void OnBarUpdate()
		{
			// Block all calculations if license is invalid
			if (!licenseValid)
			{
				// Returning here leaves every counter and cached value untouched, so nothing
				// accumulates while the license is invalid.
				return;
			}

			// Handle secondary series (HTF updates)
			if (BarsInProgress > 0)
			{
				// Here CurrentBar counts bars of the series in progress, so each HTF needs two of
				// its own bars before Close[1] can be read. Its trend is 1, -1 or 0 for a higher,
				// lower or equal close.
				if (BarsInProgress == 1 && CurrentBar >= 1)
				{
					htf1Trend = Close[0] > Close[1] ? 1 : (Close[0] < Close[1] ? -1 : 0);
				}
				else if (BarsInProgress == 2 && CurrentBar >= 1)
				{
					htf2Trend = Close[0] > Close[1] ? 1 : (Close[0] < Close[1] ? -1 : 0);
				}
				else if (BarsInProgress == 3 && CurrentBar >= 1)
				{
					htf3Trend = Close[0] > Close[1] ? 1 : (Close[0] < Close[1] ? -1 : 0);
				}
				// Returning here keeps the streak and momentum code running on primary bars only.
				return;
			}

			// Primary series logic
			if (BarsArray.Length > 3 && 
				CurrentBars[1] >= 1 && 
				CurrentBars[2] >= 1 && 
				CurrentBars[3] >= 1)
			{
				// CurrentBars holds each series' own bar index. All three must have two bars,
				// matching the checks above, before alignment is shown. BarsArray.Length > 3
				// guards the read of index 3.
				htfDataReady = true;
			}

			// Track streaks based on bar direction
			if (CurrentBar >= 1)
			{
				// Equal closes make both flags false, which resets both streaks below.
				bool barUp = Close[0] > Close[1];
				bool barDn = Close[0] < Close[1];

				// Count continuations using PREVIOUS streak
				// Pine: if upStreak[1] > 0 → upStreakTotal[streakIdx]++, if barUp → upStreakCont[streakIdx]++
				if (CurrentBar >= 2)
				{
					// upStreak and downStreak still hold the previous bar's values here, because
					// they are updated further down. So each count records whether a streak of
					// length k was followed by another bar in the same direction. Example with
					// closes 100, 101, 102, 101: the bar at 102 sees prevUpStreak 1 and increments
					// both total and continued at index 1. The final bar at 101 sees prevUpStreak
					// 2 and increments only total at index 2.
					int prevUpStreak = upStreak;  // Previous bar's streak value
					int prevDownStreak = downStreak;

					if (prevUpStreak > 0)
					{
						// Streaks of maxStreakLen or longer all land in the last slot, so index 10
						// mixes every length from 10 up.
						int key = Math.Min(prevUpStreak, maxStreakLen);
						streakTotalUp[key]++;
						if (barUp) streakContUp[key]++;  // Did it CONTINUE?
					}

					if (prevDownStreak > 0)
					{
						int key = Math.Min(prevDownStreak, maxStreakLen);
						streakTotalDn[key]++;
						if (barDn) streakContDn[key]++;  // Did it CONTINUE?
					}
				}

				// Update streaks AFTER counting
				if (barUp)
				{
					// A higher close extends the up run and ends any down run, so only one
					// direction is ever active.
					upStreak = upStreak + 1;
					downStreak = 0;
				}
				else if (barDn)
				{
					downStreak = downStreak + 1;
					upStreak = 0;
				}
				else
				{
					// An unchanged close ends both runs, so the next move starts a new streak at
					// 1.
					upStreak = 0;
					downStreak = 0;
				}
			}

			// === MOMENTUM CALCULATION ===
			if (CurrentBar < Math.Max(momLength + momSmoothing, Math.Max(baselineLen + slopeLen, 20)) + atrSmoothLen)
				return;

			// Linear regression on residuals (deviation from SMA)
			// Math: slope and intercept give us the trend direction and average deviation

			double sumX, sumY, sumXY, sumX2;
			// Code from here runs only after the warm-up return above. For Normal sensitivity the
			// threshold is max(20 + 3, max(34 + 3, 20)) + 10 = 47 bars; it is 38 for High and 65
			// for Low.
			double slope, intercept;

			// Calculate linear regression over the residuals
			sumX  = 0;
			sumY  = 0;
			sumXY = 0;
			sumX2 = 0;

			// Fits a least-squares line through the last momLength residuals. x is 0 at the
			// current bar and i for the bar i back; y is the close minus the SMA on the same bar.
			for (int i = 0; i < momLength; i++)
			{
				double x = i;
				double y = Close[i] - momSMA[i];

				sumX  += x;
				sumY  += y;
				sumXY += x * y;
				sumX2 += x * x;
			}

			// Standard least-squares slope. The denominator depends only on momLength and is
			// positive for any length of 2 or more. For momLength 20, sumX is 190 and sumX2 is
			// 2470, so the denominator is 20 * 2470 - 190 * 190 = 13300.
			slope = ((momLength * sumXY) - (sumX * sumY)) / ((momLength * sumX2) - (sumX * sumX));

			// The intercept is the fitted residual at x = 0, the current bar. The stored momentum
			// is therefore the line's value now, not the plain average residual.
			intercept = (sumY - slope * sumX) / momLength;

			// Current momentum value (regression value at the current bar, x = 0)
			momentum[0] = intercept;

			// Smooth momentum with SMA
			double sum = 0;
			// Simple average of the latest momSmoothing intercepts, the current one included.
			for (int i = 0; i < momSmoothing; i++) { sum += momentum[i]; }
			momSmooth[0] = sum / momSmoothing;

			// Detect zero crossings for trend duration tracking
			bool mzUp = momSmooth[0] > 0 && momSmooth[1] <= 0;
			// A crossing needs the previous smoothed value to be on the other side of zero or
			// exactly on it. A move from exactly zero to positive counts as an up crossing.
			bool mzDn = momSmooth[0] < 0 && momSmooth[1] >= 0;

			// An up crossing closes a running down trend and starts an up trend. The first
			// crossing after warm-up finds trendDirection 0 and records nothing.
			if (mzUp)
			{
				// Record previous trend duration
				if (trendDirection == -1 && trendAge > 0)
				{
					// trendAge here is the full length of the down trend that is ending, including
					// its own crossing bar.
					trendDurationsDn.Add(trendAge);
					// Trim to keep bounded
					if (trendDurationsDn.Count > 500)
						trendDurationsDn.RemoveAt(0);
				}
				trendDirection = 1;
				// The crossing bar counts as bar 1, so a trend that reverses on the very next bar
				// is recorded with length 1.
				trendAge = 1;  // Reset age to 1 at the crossing bar
			}
			else if (mzDn)
			{
				// Record the ENDING trend before switching
				if (trendDirection == 1 && trendAge > 0)
				{
					trendDurationsUp.Add(trendAge);
					// Trim to keep bounded
					if (trendDurationsUp.Count > 500)
						trendDurationsUp.RemoveAt(0);
				}
				trendDirection = -1;
				trendAge = 1;  // Reset age to 1 at the crossing bar
			}
			else
			{
				// Increment age if we have a trend (not 0)
				if (trendDirection != 0)
				{
					// Before the first crossing the direction is 0 and the age stays 0, since
					// there is no trend to age.
					trendAge++;
				}
			}

			// Cache all display values (only when we have enough data and conditions are met)
			CacheDisplayValues();
		}

		/// <summary>
		/// Returns the percentage of recorded streaks of this length and direction that were
		/// followed by another bar the same way. Example: 30 continued out of 50 gives 60. Returns
		/// NaN when the length has never occurred, and length 0 reads the unused slot, which also
		/// gives NaN. It does not check minSamples, so callers pair it with HasEnoughSamplesFor.
		/// </summary>
		private double GetStreakContRate(bool isUp, int streak)
		{
			// Cap at maxStreakLen (array bounds safety)
			int key = Math.Min(streak, maxStreakLen);
			int total;
			if (isUp)
			{
				total = streakTotalUp[key];
				// Pine: streakTotal > 0 ? (streakCont / streakTotal) * 100 : na
				// Return continuation rate (how often the streak continues)
				return total == 0 ? double.NaN : ((double)streakContUp[key] / total) * 100;
			}
			else
			{
				total = streakTotalDn[key];
				// Pine: streakTotal > 0 ? (streakCont / streakTotal) * 100 : na
				// Return continuation rate (how often the downstreak continues)
				return total == 0 ? double.NaN : ((double)streakContDn[key] / total) * 100;
			}
		}

		// Pine: hasEnoughSamples = streakTotal >= minSamples
		private bool HasEnoughSamplesFor(bool isUp, int streak)
		{
			// Uses the same capping as GetStreakContRate, so both read the same slot.
			int key = Math.Min(streak, maxStreakLen);
			int total = isUp ? streakTotalUp[key] : streakTotalDn[key];
			return total >= minSamples;
		}

		// Pine: calc_expectedStreakLen function
		// Calculates probability-weighted expected streak length
		// Uses base chance + (cumulative probability × probability of continuation)
		// Sums for all streaks where we have sufficient data (>= minSamples)
		private double CalcExpectedStreakLen(bool isUp)
		{
			// Computes an expected run length as 1 plus the chance of reaching each further
			// length. At each step the running product of continuation rates from length 1 upward
			// is added to the total. The loop stops at the first length lacking data, and fewer
			// than three usable lengths gives NaN. Example with rates of 50, 40 and 30 percent:
			// the products 0.5, 0.2 and 0.06 sum to 0.76, so the result is 1.76.
			double totalWeightedLen = 0;
			double cumulativeProb = 1.0;
			int validStreaks = 0;

			// Sum probability-weighted lengths for streaks with sufficient data
			for (int streak = 1; streak <= maxStreakLen; streak++)
			{
				double contRate = GetStreakContRate(isUp, streak);
				bool hasEnoughSamples = HasEnoughSamplesFor(isUp, streak);

				if (double.IsNaN(contRate) || !hasEnoughSamples)
					break;

				// After step k, cumulativeProb is the estimated chance that a fresh streak reaches
				// length k + 1.
				cumulativeProb *= (contRate / 100.0);
				totalWeightedLen += cumulativeProb;
				validStreaks++;
			}

			// The loop breaks on the first gap, so validStreaks counts consecutive usable lengths
			// starting at 1.
			if (validStreaks < 3)
				return double.NaN;

			return 1 + totalWeightedLen;  // Base chance (1) + weighted lengths
		}

		/// <summary>
		/// Plain mean of the continuation rates for lengths 1 to 7 that have at least minSamples
		/// occurrences. Unlike CalcExpectedStreakLen, it skips gaps instead of stopping. It needs
		/// three usable lengths, otherwise it returns NaN.
		/// </summary>
		private double CalcAvgContRate(bool isUp)
		{
			double sum = 0;
			int count = 0;
			for (int streak = 1; streak <= 7; streak++)
			{
				double contRate = GetStreakContRate(isUp, streak);
				bool hasEnoughSamples = HasEnoughSamplesFor(isUp, streak);
				if (!double.IsNaN(contRate) && hasEnoughSamples)
				{
					sum += contRate;
					count++;
				}
			}
			return count < 3 ? double.NaN : sum / count;
		}

		// Helper method: Calculate trend duration percentile
		// Pine: Compare current age against ALL historical trend durations of that type
		private double CalcTrendPercentile(bool isUp, int currentAge)
		{
			// Returns the share of recorded trends in the same direction that were strictly
			// shorter than the current age, from 0 to 100. Example: with 20 recorded up trends, 15
			// of them shorter than the current age, the result is 75. Returns NaN until
			// minTrendSamples trends are recorded.
			List<int> history = isUp ? trendDurationsUp : trendDurationsDn;

			if (history.Count < minTrendSamples)
				return double.NaN;

			int countLess = 0;
			foreach (int duration in history)
			{
				if (duration < currentAge)
					countLess++;
			}

			return ((double)countLess / history.Count) * 100.0;
		}

		// Helper method: Calculate median trend duration (Typical)
		// Pine: Sort all historical durations, calculate median from those
		// Used for "Typical" display (trend duration comparison)
		private double CalcMedianTrendDuration(bool isUp)
		{
			// Median of the recorded durations for one direction. Returns NaN with fewer than
			// minTrendSamples entries.
			List<int> history = isUp ? trendDurationsUp : trendDurationsDn;

			if (history.Count < minTrendSamples)
				return double.NaN;

			// Sort the list
			List<int> sorted = new List<int>(history);
			// Sorts a copy, so the recorded list keeps its insertion order, which the 500-entry
			// trim needs in order to drop the oldest entry.
			sorted.Sort();

			int totalSamples = sorted.Count;
			int midPoint = totalSamples / 2;

			// Example: 21 sorted values give midPoint 10 and return the 11th value. 20 values
			// average indices 9 and 10, so durations 7 and 8 give 7.5.
			if (totalSamples % 2 != 0)
			{
				// Odd count - return exact middle
				return sorted[midPoint];
			}
			else
			{
				// Even count - average the two middle values
				return (sorted[midPoint - 1] + sorted[midPoint]) / 2.0;
			}
		}

		/// <summary>
		/// Turns the current bar's indicators and the streak and trend counts into the values
		/// OnRender shows. The sections run in dependency order: momentum flags and strength,
		/// squeeze and volume, streak probabilities, HTF alignment, confirmation score, termination
		/// pressure, bias, expected lengths, quant score, then trend maturity. Later sections read
		/// cached fields set earlier in the same call, so reordering them changes results. It ends
		/// by setting cachedDataReady.
		/// </summary>
		private void CacheDisplayValues()
		{
			// Calculate chop state (Pine-accurate)
			// Pine: spread = baseline - baseline[slopeLen], then normalized by ATR
			double baselineValue = baseline[0];
			double atrValue = atrSmooth[0];
			double spread = baselineValue - baseline[slopeLen];
			// Divides the baseline's change over slopeLen bars by smoothed ATR to make it relative
			// to volatility; a zero ATR gives 0, which counts as chop. Example: a 0.5 point rise
			// with ATR 10 gives 0.05, which is at or below the Normal threshold of 0.10, so the
			// bar is chop.
			double normalized = Math.Abs(atrValue != 0 ? spread / atrValue : 0);
			cachedIsChop = normalized <= chopThreshold;

			// Cache momentum stats
			cachedMomPositive = momSmooth[0] > 0;
			cachedMomNegative = momSmooth[0] < 0;
			// Rising and falling compare with the previous smoothed value; equal values leave both
			// false.
			cachedMomRising = momSmooth[0] > momSmooth[1];
			cachedMomFalling = momSmooth[0] < momSmooth[1];

			// Cache momentum strength as percentage
			double maxMom = 0;
			// Finds the largest absolute smoothed momentum over the last min(100, CurrentBar)
			// bars, the current bar included. The ratio below therefore never exceeds 1 in
			// magnitude, and strength runs from 0 to 100.
			for (int i = 0; i < Math.Min(100, CurrentBar); i++)
				maxMom = Math.Max(maxMom, Math.Abs(momSmooth[i]));
			// Example: a current value of -2 against a 100-bar peak of 8 gives 25 percent
			// strength; the sign is dropped.
			double momNormalized = maxMom != 0 ? momSmooth[0] / maxMom : 0;
			cachedMomStrengthPct = Math.Min(Math.Abs(momNormalized) * 100, 100);

			// Cache squeeze state
			// Pine: bbLength = 20, bbMult = 2.0, kcLength = 20, kcMult = 1.5
			double stdev = CalculateStdDev(Close, bbLength) * bbMult;
			// The Bollinger bands are 2 times the population standard deviation of the last 20
			// closes around the 20-bar SMA. The Keltner bands are the 20-bar EMA plus or minus 1.5
			// ATR.
			double sqzBBUpper = bbBasis[0] + stdev;
			double sqzBBLower = bbBasis[0] - stdev;
			double sqzKCUpper = kcBasis[0] + kcRange[0] * kcMult;
			double sqzKCLower = kcBasis[0] - kcRange[0] * kcMult;
			// The squeeze is on only when both Bollinger bands sit strictly inside the Keltner
			// bands.
			cachedSqzOn = sqzBBLower > sqzKCLower && sqzBBUpper < sqzKCUpper;

			// Cache volume ratio
			cachedVolRatio = volMA[0] > 0 ? Volume[0] / volMA[0] : 1.0;

			// Cache streak context
			cachedCurrStreak = upStreak > 0 ? upStreak : (downStreak > 0 ? -downStreak : 0);
			// cachedCurrStreak is signed: positive for up, negative for down, and 0 when the last
			// close was unchanged.
			int absStreak = Math.Abs(cachedCurrStreak);
			bool streakUp   = cachedCurrStreak > 0;
			bool streakFlat = cachedCurrStreak == 0;
			// Pine: hasEnoughSamples = streakTotal >= minSamples (AND condition, not OR)
			// Calculate actual samples for the current streak
			int cacheKey = Math.Min(absStreak, maxStreakLen);
			// Number of recorded occurrences for the current length and direction. A flat streak
			// gets 0, so it never passes the minSamples test.
			int samplesForCurrentStreak = (cachedCurrStreak > 0) ? streakTotalUp[cacheKey] :
			                               (cachedCurrStreak < 0) ? streakTotalDn[cacheKey] : 0;
			bool streakHasEnoughSamples = samplesForCurrentStreak >= minSamples;

			// Cache streak continuation probability (Pine: displayContRateShort)
			cachedStreakContProb = double.NaN;
			// A probability is stored only once the current length has minSamples occurrences.
			// Until then it stays NaN and is shown as a dash.
			if (cachedCurrStreak != 0 && samplesForCurrentStreak >= minSamples)
			{
				int key = Math.Min(absStreak, maxStreakLen);
				if (cachedCurrStreak > 0)
					cachedStreakContProb = streakTotalUp[key] > 0 ?
						((double)streakContUp[key] / streakTotalUp[key]) * 100.0 : double.NaN;
				else
					cachedStreakContProb = streakTotalDn[key] > 0 ?
						((double)streakContDn[key] / streakTotalDn[key]) * 100.0 : double.NaN;
			}

			// Cache P[reach 5] and P[reach 7] (cumulative continuation probabilities)
			cachedPReach5 = double.NaN;
			cachedPReach7 = double.NaN;
			// The chance of reaching length 5 is the product of the continuation rates from the
			// current length through 4, each step moving one bar further. Starting from 100 keeps
			// the result in percent. Example: at length 3 with rates of 60 and 50 percent, the
			// result is 100 * 0.6 * 0.5 = 30. Any step lacking data leaves it NaN, and lengths of
			// 5 or more skip this block.
			if (!streakFlat && absStreak >= 1 && absStreak < 5)
			{
				double pReach5 = 100.0;
				bool computeP5 = true;
				for (int target = absStreak; target <= 4; target++)
				{
					double contRate = GetStreakContRate(streakUp, target);
					bool hasEnoughSamples = HasEnoughSamplesFor(streakUp, target);
					if (!double.IsNaN(contRate) && hasEnoughSamples)
						pReach5 *= (contRate / 100.0);
					else
					{
						computeP5 = false;
						break;
					}
				}
				if (computeP5)
					cachedPReach5 = pReach5;
			}
			// The same product for reaching length 7, running through length 6.
			if (!streakFlat && absStreak >= 1 && absStreak < 7)
			{
				double pReach7 = 100.0;
				bool computeP7 = true;
				for (int target = absStreak; target <= 6; target++)
				{
					double contRate2 = GetStreakContRate(streakUp, target);
					bool hasEnoughSamples2 = HasEnoughSamplesFor(streakUp, target);
					if (!double.IsNaN(contRate2) && hasEnoughSamples2)
						pReach7 *= (contRate2 / 100.0);
					else
					{
						computeP7 = false;
						break;
					}
				}
				if (computeP7)
					cachedPReach7 = pReach7;
			}

			// Cache HTF alignment
			int alignedCount = 0;
			// Counts how many of the three higher timeframes last closed in the streak's
			// direction, from 0 to 3. It stays 0 while flat or before every HTF series has two
			// bars.
			if (!streakFlat && htfDataReady)
			{
				if (streakUp)
				{
					if (htf1Trend == 1) alignedCount++;
					if (htf2Trend == 1) alignedCount++;
					if (htf3Trend == 1) alignedCount++;
				}
				else
				{
					if (htf1Trend == -1) alignedCount++;
					if (htf2Trend == -1) alignedCount++;
					if (htf3Trend == -1) alignedCount++;
				}
			}
			cachedHtfAligned = alignedCount;

			// Cache momentum confirmation score (Pine: momentumScore = consistencyScore + strengthScore + accelerationScore)
			int confirmScore = 0;
			// Scores one point each for a momentum sign that matches the streak, strength above 30
			// percent, and momentum moving in the streak's direction. The score is 0 when flat.
			if (!streakFlat)
			{
				bool consistencyOk = (streakUp && cachedMomPositive) ||
				                      (cachedCurrStreak < 0 && cachedMomNegative);
				bool accelOk = (streakUp && cachedMomRising) ||
				               (cachedCurrStreak < 0 && cachedMomFalling);
				if (consistencyOk) confirmScore++;
				if (cachedMomStrengthPct > 30) confirmScore++;
				if (accelOk) confirmScore++;
			}
			cachedMomConfirmScore = confirmScore;

			// Cache termination pressure (Pine: termPressure formula)
			cachedTermPressure = double.NaN;
			// Starts from the reversal chance and scales it up for contrary or weak momentum, few
			// aligned timeframes and an active squeeze, then caps it at 100. Example: continuation
			// 55 gives a base of 45. Contrary momentum (1.3), two aligned timeframes (0.9) and a
			// squeeze (1.2) give 45 * 1.3 * 0.9 * 1.2 = 63.18.
			if (!streakFlat && streakHasEnoughSamples && !double.IsNaN(cachedStreakContProb))
			{
				double baseTerm = 100 - cachedStreakContProb;
				bool momContra = (streakUp && cachedMomFalling) || (cachedCurrStreak < 0 && cachedMomRising);
				bool momWeak = cachedMomStrengthPct < 30;
				// Contrary momentum takes precedence over weakness. Only momentum that is neither
				// contrary nor weak gets the 0.8 reduction.
				double momentumPenalty = momContra ? 1.3 : (momWeak ? 1.1 : 0.8);
				double htfBoost = cachedHtfAligned == 0 ? 1.4 :
				                    cachedHtfAligned == 1 ? 1.2 :
				                    cachedHtfAligned == 2 ? 0.9 : 0.7;
				double squeezeBoost = cachedSqzOn ? 1.2 : 1.0;
				cachedTermPressure = Math.Min(100, baseTerm * momentumPenalty * htfBoost * squeezeBoost);
			}

			// Cache market bias (Pine: marketBias = avgContUp - avgContDn)
			double avgUp = CalcAvgContRate(true);
			// Bias is the average up continuation rate minus the average down rate, in percentage
			// points. It is NaN unless both directions have three usable lengths.
			double avgDn = CalcAvgContRate(false);
			cachedMarketBias = double.NaN;
			if (!double.IsNaN(avgUp) && !double.IsNaN(avgDn))
				cachedMarketBias = avgUp - avgDn;

			// Cache expected streak lengths (Pine: expectedUp/expectedDn)
			cachedExpectedUp = CalcExpectedStreakLen(true);
			// Both expected lengths are computed on every bar, even when flat, and the Exp row
			// shows both.
			cachedExpectedDn = CalcExpectedStreakLen(false);

			// Cache typical run for current streak
			cachedTypicalRun = double.NaN;
			// The typical run follows the current streak's direction. When flat it stays NaN.
			if (streakUp)
				cachedTypicalRun = cachedExpectedUp;
			else if (cachedCurrStreak < 0)
				cachedTypicalRun = cachedExpectedDn;

			// Cache quant score (market structure confirmation: term < 40, market bias aligned, run within expected)
			cachedQuantScore = 0;
			// The quant score adds one for termination pressure under 40, one for a bias beyond 3
			// points in the streak's direction, and one for a current length not above the
			// expected run. It is 0 when flat.
			if (!streakFlat)
			{
				if (!double.IsNaN(cachedTermPressure) && cachedTermPressure < 40)
					cachedQuantScore++;
				if (!double.IsNaN(cachedMarketBias))
				{
					// && binds tighter than ||, so this reads as (up and bias above 3) or (down
					// and bias below -3).
					bool biasAligned = streakUp && cachedMarketBias > 3 ||
					                    (cachedCurrStreak < 0) && cachedMarketBias < -3;
					if (biasAligned) cachedQuantScore++;
				}
				if (!double.IsNaN(cachedTypicalRun) && absStreak <= cachedTypicalRun)
					cachedQuantScore++;
			}

			// Cache trend duration stats
			cachedAvgUp = trendDurationsUp.Count >= minTrendSamples ? Average(trendDurationsUp) : double.NaN;
			// The averages need minTrendSamples recorded trends. The raw counts are cached
			// regardless, so the Samples row always shows them.
			cachedAvgDn = trendDurationsDn.Count >= minTrendSamples ? Average(trendDurationsDn) : double.NaN;
			cachedTrendSamplesUp = trendDurationsUp.Count;
			cachedTrendSamplesDn = trendDurationsDn.Count;

			// Cache trend maturity section values
			bool currIsUp = trendDirection == 1;
			bool currIsDn = trendDirection == -1;
			// Both the percentile and the median look only at the history for the current trend's
			// direction.
			cachedTrendPctile = trendDirection != 0 ? CalcTrendPercentile(currIsUp, trendAge) : double.NaN;
			cachedTypicalTrend = trendDirection != 0 ? CalcMedianTrendDuration(currIsUp) : double.NaN;

			// Cache trend maturity signal
			cachedTrendSignal = "—";
			// The signal is bucketed by percentile: 90 and up, 75 to 90, 50 to 75, and below 50.
			// In each band the word also depends on whether momentum matches the trend direction.
			// Strength above 50 percent matters in every band except 75 to 90.
			if (trendDirection != 0 && !double.IsNaN(cachedTrendPctile))
			{
				bool sameDir = (currIsUp && cachedMomPositive) || (currIsDn && cachedMomNegative);
				bool isStrong = cachedMomStrengthPct > 50;
				
				if (cachedTrendPctile >= 90)
					cachedTrendSignal = sameDir && isStrong ? "EXTENDED" : "EXHAUSTED";
				else if (cachedTrendPctile >= 75)
					cachedTrendSignal = sameDir ? "MATURING" : "FADING";
				else if (cachedTrendPctile >= 50)
					cachedTrendSignal = sameDir && isStrong ? "HEALTHY" : "HOLDING";
				else
					cachedTrendSignal = sameDir && isStrong ? "FRESH" : "STARTING";
			}

			// Mark cache as ready
			cachedDataReady = true;
		}

		/// <summary>
		/// Draws from cached fields only. When licenseValid is false it draws a centered license
		/// notice; otherwise it draws whichever of the context and streak tables are enabled.
		/// Nothing is drawn until CacheDisplayValues has run once. Brushes and text formats are
		/// created and disposed within each call.
		/// </summary>
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			base.OnRender(chartControl, chartScale);

			RenderTarget rt = RenderTarget;

			// Skips drawing when either is null, since every call below uses both.
			if (rt == null || ChartPanel == null)
				return;

			// License validation failed - show warning and don't render
			if (!licenseValid)
			{
				// The notice box is 500 by 120 pixels, centered in the panel, with the title and
				// the licenseError text drawn inside it.
				using (TextFormat errorFont = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", 24))
				using (SolidColorBrush errorBg = new SolidColorBrush(rt, new SharpDX.Color(40, 0, 0, 240)))
				using (SolidColorBrush errorBorder = new SolidColorBrush(rt, new SharpDX.Color(255, 80, 80, 255)))
				using (SolidColorBrush infoText = new SolidColorBrush(rt, new SharpDX.Color(255, 100, 100, 255)))
				using (SolidColorBrush errorText = new SolidColorBrush(rt, new SharpDX.Color(255, 50, 50, 255)))
				{
					float noticeWidth = 500;
					float noticeHeight = 120;
					float noticeX = (ChartPanel.W - noticeWidth) / 2;
					float noticeY = (ChartPanel.H - noticeHeight) / 2;

					rt.FillRectangle(new RectangleF(noticeX, noticeY, noticeWidth, noticeHeight), errorBg);
					rt.DrawRectangle(new RectangleF(noticeX, noticeY, noticeWidth, noticeHeight), errorBorder, 3);
					rt.DrawText("EVRIVIK LICENSE REQUIRED", errorFont, new RectangleF(noticeX + 10, noticeY + 15, noticeWidth - 20, 30), errorText);

					using (TextFormat msgFont = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", 25))
					{
						// Falls back to a generic message when licenseError is null.
						string msg = licenseError ?? "License validation failed";
						rt.DrawText(msg, msgFont, new RectangleF(noticeX + 10, noticeY + 55, noticeWidth - 20, 50), infoText);
					}
				}
				return;  // Stop rendering - license invalid
			}

			// Validate cached data is ready before rendering
			if (!cachedDataReady || (!ShowContextTable && !ShowStreakTable))
				return;

			// Use cached calculation values (calculated in OnBarUpdate)
			bool isChop = cachedIsChop;
			bool momPositive = cachedMomPositive;
			bool momNegative = cachedMomNegative;
			bool momRising = cachedMomRising;
			bool momFalling = cachedMomFalling;
			double momStrengthPct = cachedMomStrengthPct;
			bool sqzOn = cachedSqzOn;
			double volRatio = cachedVolRatio;
			int currStreak = cachedCurrStreak;
			double streakContProb = cachedStreakContProb;
			// Direction word shared by several rows and by the streak table.
			string currDir = currStreak > 0 ? "UP" : currStreak < 0 ? "DOWN" : "FLAT";
			int absStreak = Math.Abs(currStreak);
			bool streakIsUp = currStreak > 0;
			bool streakIsFlat = currStreak == 0;

			// Font size by TextSize: Normal gives 15, Small gives 20, and any other value gives
			// 25. Row height adds 6 pixels to the font size.
			float fontSize = TextSize == EvriVikReconTextSize.Normal ? 15 : (TextSize == EvriVikReconTextSize.Small ? 20 : 25);
			float rowHeight = fontSize + 6;

			// Calculate table widths - Streak table needs more width for 3 columns
			float timRowWidth = TextSize == EvriVikReconTextSize.Normal ? 320 : (TextSize == EvriVikReconTextSize.Small ? 400 : 480);
			// Table widths follow the same setting: 320, 400 or 480 for the context table, and
			// 380, 480 or 580 for the streak table.
			float streakRowWidth = TextSize == EvriVikReconTextSize.Normal ? 380 : (TextSize == EvriVikReconTextSize.Small ? 480 : 580);

			// Render context table
			using (TextFormat textFormat = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", fontSize))
			{
				if (ShowContextTable)
				{
					// Calculate table height
					float tableHeight = 34 * rowHeight + 20;

					// Position based on selection
					float templateX = ContextTablePosition == EvriVikPulseTablePosition.TopLeft || ContextTablePosition == EvriVikPulseTablePosition.BottomLeft ?
						10 : ChartPanel.W - timRowWidth - 10;
					// The background height is fixed at 34 rows plus padding, however many rows
					// are drawn. TopLeft and BottomLeft anchor 10 pixels from the left edge, other
					// positions from the right. TopLeft and TopRight start 30 pixels down; the
					// others sit 10 pixels above the bottom.
					float templateY = ContextTablePosition == EvriVikPulseTablePosition.TopLeft || ContextTablePosition == EvriVikPulseTablePosition.TopRight ?
						30 : ChartPanel.H - tableHeight - 10;
					// rowCount advances after each drawn row, so each row's y is templateY +
					// rowCount * rowHeight. Rows that are skipped shift everything below them up.
					int rowCount = 0;

					// Background with border
					using (SolidColorBrush bg = new SolidColorBrush(rt, new SharpDX.Color(0, 0, 0, 220)))
					using (SolidColorBrush border = new SolidColorBrush(rt, new SharpDX.Color(0, 255, 255, 128)))
					{
						rt.FillRectangle(new RectangleF(templateX - 5, templateY - 5, timRowWidth + 10, tableHeight), bg);
						rt.DrawRectangle(new RectangleF(templateX - 5, templateY - 5, timRowWidth + 10, tableHeight), border, 2);
					}

					// Title
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "EVRIVIK", "PULSE", viperCyan, viperMagenta, timRowWidth);
					rowCount++;

					// Market State
					if (ShowChopState)
					{
						// CHOP means the volatility-scaled baseline move was at or under the
						// sensitivity's chop threshold.
						string marketState = isChop ? "CHOP" : "CLEAR";
						SharpDX.Color marketColor = isChop ? viperGold : viperGreen;
						DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Market:", marketState + " ●", viperWhite, marketColor, timRowWidth);
						rowCount++;
					}

					// Current Streak - color based on direction when active
					SharpDX.Color streakColor = streakIsFlat ? viperGray : (streakIsUp ? viperCyan : viperMagenta);
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Streak:",
						absStreak + " " + currDir, viperWhite, streakColor, timRowWidth);
					rowCount++;

					// Continuation Probability - shows the more likely outcome (continuation or reversal)
					string pnWhat = "—";
					// Shows whichever outcome is more likely: continuation when it is 50 percent
					// or more, otherwise the reversal chance. Example: a down streak with 38
					// percent continuation shows 62.0% UP in cyan.
					SharpDX.Color entCond = viperGray;
					if (!double.IsNaN(streakContProb))
					{
						if (streakContProb >= 50)
						{
							// Continuation is more likely - show that probability in current streak direction color
							pnWhat = streakContProb.ToString("F1") + "% " + currDir;
							entCond = streakIsUp ? viperCyan : viperMagenta;
						}
						else
						{
							// Reversal is more likely - show reversal probability (100 - continuation)
							double revProb = 100 - streakContProb;
							string revDir = streakIsUp ? "DOWN" : "UP";
							pnWhat = revProb.ToString("F1") + "% " + revDir;
							// Color for the probable outcome: magenta for down-move, cyan for up-move
							entCond = streakIsUp ? viperMagenta : viperCyan;
						}
					}
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Next:",
						pnWhat, viperWhite, entCond, timRowWidth);
					rowCount++;

					// P[reach 5] - checkmark once reached, else cumulative probability of reaching streak 5
					string reach5Str = "—";
					SharpDX.Color reach5Col = viperGray;
					// A target already reached shows a check instead of a probability. Otherwise
					// the cached product is shown, or a dash when it is NaN.
					if (absStreak >= 5)
					{
						reach5Str = "✓";
						reach5Col = streakIsUp ? viperCyan : viperMagenta;
					}
					else if (!double.IsNaN(cachedPReach5))
					{
						reach5Str = cachedPReach5.ToString("F1") + "%";
						reach5Col = streakIsUp ? viperCyan : viperMagenta;
					}
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Reach 5:", reach5Str, viperWhite, reach5Col, timRowWidth);
					rowCount++;

					// P[reach 7] - checkmark once reached, else cumulative probability of reaching streak 7
					string reach7Str = "—";
					SharpDX.Color reach7Col = viperGray;
					if (absStreak >= 7)
					{
						reach7Str = "✓";
						reach7Col = streakIsUp ? viperCyan : viperMagenta;
					}
					else if (!double.IsNaN(cachedPReach7))
					{
						reach7Str = cachedPReach7.ToString("F1") + "%";
						reach7Col = streakIsUp ? viperCyan : viperMagenta;
					}
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Reach 7:", reach7Str, viperWhite, reach7Col, timRowWidth);
					rowCount++;

					// Separator: TIMEFRAME INTELLIGENCE
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "────────", "────────", viperGray, viperGray, timRowWidth);
					rowCount++;

					// HTF Alignment - Color matches Pine's hdColor logic
					// In FLAT mode (currStreak = 0): gray
					// Otherwise: based on how many HTFs agree with the streak direction
					SharpDX.Color htfColor = streakIsFlat ? viperGray :
					                          (cachedHtfAligned == 3 ? viperLime :
					                           (cachedHtfAligned >= 2 ? viperYellow :
					                            (cachedHtfAligned == 1 ? viperOrange : viperRed)));
					// Colors run lime for 3 aligned, yellow for 2, orange for 1 and red for 0, and
					// gray when flat.
					string htfText = streakIsFlat || !htfDataReady ? "—" : cachedHtfAligned.ToString() + "/3 aligned";
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "HTF:",
						htfText, viperWhite, htfColor, timRowWidth);
					rowCount++;

					// Individual timeframe trends (only show if data is ready)
					if (htfDataReady)
					{
						// The three per-timeframe rows appear only once htfDataReady is true, so
						// the table has three fewer rows before that.
						string htf1Label = GetTimeframeName(HTF1PeriodType, HTF1Value) + ":";
						string htf1Arrow = htf1Trend == 1 ? "▲" : (htf1Trend == -1 ? "▼" : "—");
						// Color matches Pine's trendColor: lime when trend WITH the streak, else red
						// In FLAT mode (currStreak = 0): gray
						SharpDX.Color htf1Color = streakIsFlat ? viperGray :
						                           ((streakIsUp && htf1Trend == 1) || (!streakIsUp && htf1Trend == -1) ? viperLime : viperRed);
						DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, htf1Label,
							htf1Arrow, viperWhite, htf1Color, timRowWidth);
						rowCount++;

						string htf2Label = GetTimeframeName(HTF2PeriodType, HTF2Value) + ":";
						string htf2Arrow = htf2Trend == 1 ? "▲" : (htf2Trend == -1 ? "▼" : "—");
						SharpDX.Color htf2Color = streakIsFlat ? viperGray :
						                           ((streakIsUp && htf2Trend == 1) || (!streakIsUp && htf2Trend == -1) ? viperLime : viperRed);
						DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, htf2Label,
							htf2Arrow, viperWhite, htf2Color, timRowWidth);
						rowCount++;

						string htf3Label = GetTimeframeName(HTF3PeriodType, HTF3Value) + ":";
						string htf3Arrow = htf3Trend == 1 ? "▲" : (htf3Trend == -1 ? "▼" : "—");
						SharpDX.Color htf3Color = streakIsFlat ? viperGray :
						                           ((streakIsUp && htf3Trend == 1) || (!streakIsUp && htf3Trend == -1) ? viperLime : viperRed);
						DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, htf3Label,
							htf3Arrow, viperWhite, htf3Color, timRowWidth);
						rowCount++;
					}


					// Separator
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "────────", "────────", viperGray, viperGray, timRowWidth);
					rowCount++;

					// Volume
					SharpDX.Color volColor = volRatio >= highVolThreshold ? viperLime : (volRatio >= 1.0 ? viperYellow : viperRed);
					// Volume bands: 1.5x the average and up is HIGH, 1.0x up to that is NORMAL,
					// and below 1.0x is LOW.
					string volCondition = volRatio >= highVolThreshold ? "HIGH" : (volRatio >= 1.0 ? "NORMAL" : "LOW");
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Volume:",
						volCondition + " (" + volRatio.ToString("F1") + "x)", viperWhite, volColor, timRowWidth);
					rowCount++;

					// Separator
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "────────", "────────", viperGray, viperGray, timRowWidth);
					rowCount++;

					// Momentum
					string momCondition = momPositive ? "BULLISH" : (momNegative ? "BEARISH" : "NEUTRAL");
					// When a streak is active, the color shows agreement with it; when flat, the
					// color shows only the momentum sign.
					bool momAligned = (streakIsUp && momPositive) ||
					                  (currStreak < 0 && momNegative);
					SharpDX.Color momColor = streakIsFlat ? (momPositive ? viperCyan : (momNegative ? viperMagenta : viperGray)) :
					                          (momAligned ? viperLime : viperRed);
					string momCheck = streakIsFlat ? "" : (momAligned ? " ✓" : " ✗");
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Mom:",
						momCondition + momCheck, viperWhite, momColor, timRowWidth);
					rowCount++;

					// Momentum Strength
					string momStrengthCondition = momStrengthPct > 60 ? "STRONG" : (momStrengthPct > 30 ? "MODERATE" : "WEAK");
					// Strength bands: above 60 is STRONG, above 30 is MODERATE, and anything else
					// is WEAK. The 30 cut matches the one used in the confirmation and termination
					// scores.
					SharpDX.Color momStrengthColor = momStrengthPct > 60 ? viperLime : (momStrengthPct > 30 ? viperYellow : viperRed);
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Strength:",
						momStrengthCondition + " (" + momStrengthPct.ToString("F0") + "%)", viperWhite, momStrengthColor, timRowWidth);
					rowCount++;

					// Momentum Acceleration
					string momAccel = momRising ? "RISING" : (momFalling ? "FALLING" : "FLAT");
					bool accelAligned = (streakIsUp && momRising) ||
					                    (currStreak < 0 && momFalling);
					SharpDX.Color accelColor = streakIsFlat ? (momRising ? viperCyan : (momFalling ? viperMagenta : viperGray)) :
					                            (accelAligned ? viperLime : ((momRising || momFalling) ? viperYellow : viperGray));
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Accel:",
						momAccel, viperWhite, accelColor, timRowWidth);
					rowCount++;

					// Squeeze State
					string sqzCondition = sqzOn ? "COILED" : "RELEASED";
					SharpDX.Color sqzColor = sqzOn ? viperGold : viperCyan;
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Squeeze:",
						sqzCondition, viperWhite, sqzColor, timRowWidth);
					rowCount++;

					// Momentum Confirmation
					string confirmCondition = streakIsFlat ? "—" : (cachedMomConfirmScore == 3 ? "STRONG" : (cachedMomConfirmScore == 2 ? "MODERATE" : (cachedMomConfirmScore == 1 ? "WEAK" : "NONE")));
					// Label and color follow the 0 to 3 confirmation score from
					// CacheDisplayValues; flat shows a gray dash.
					SharpDX.Color confirmColor = streakIsFlat ? viperGray : (cachedMomConfirmScore == 3 ? viperLime : (cachedMomConfirmScore == 2 ? viperYellow : (cachedMomConfirmScore == 1 ? viperOrange : viperRed)));
					string confirmScoreDisp = streakIsFlat ? "—" : confirmCondition + " (" + cachedMomConfirmScore.ToString() + "/3)";
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Confirm:",
						confirmScoreDisp, viperWhite, confirmColor, timRowWidth);
					rowCount++;

					// Separator: INSTITUTIONAL METRICS (neon style spanning full width)
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "════════", "════════", viperGold, viperGold, timRowWidth);
					rowCount++;

					// Termination Pressure
					string termStr = double.IsNaN(cachedTermPressure) ? "—" : cachedTermPressure.ToString("F0") + "%";
					// Termination bands: 70 and up is HIGH, 40 up to 70 is MOD, and below 40 is
					// LOW. The 40 cut matches the quant score's test.
					string termCond = double.IsNaN(cachedTermPressure) ? "" : (cachedTermPressure >= 70 ? " (HIGH)" : (cachedTermPressure >= 40 ? " (MOD)" : " (LOW)"));
					SharpDX.Color termColor = double.IsNaN(cachedTermPressure) ? viperGray : (cachedTermPressure >= 70 ? viperMagenta : (cachedTermPressure >= 40 ? viperYellow : viperCyan));
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Term:",
						termStr + termCond, viperWhite, termColor, timRowWidth);
					rowCount++;

					// Market Bias
					string biasCondition = (cachedMarketBias > 3 ? "BULL" : (cachedMarketBias < -3 ? "BEAR" : "NEUTRAL"));
					// A NaN bias fails both comparisons, so it gets gray, and its text is a dash.
					SharpDX.Color biasColor = cachedMarketBias > 3 ? viperCyan : (cachedMarketBias < -3 ? viperMagenta : viperGray);
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Bias:",
						double.IsNaN(cachedMarketBias) ? "—" : biasCondition, viperWhite, biasColor, timRowWidth);
					rowCount++;

					// Run (Typical)
					string typStr = double.IsNaN(cachedTypicalRun) ? "—" : cachedTypicalRun.ToString("F1");
					string paceCond = "";
					SharpDX.Color paceColor = viperGray;
					if (!double.IsNaN(cachedTypicalRun) && !streakIsFlat)
					{
						// Pace compares the current length with the expected run. More than 1 bar
						// over is EXT; from half a bar below up to 1 bar over is LIM; anything
						// shorter is OK. Example: with an expected run of 2.4, length 3 gives LIM
						// and length 4 gives EXT.
						if (absStreak > cachedTypicalRun + 1) { paceCond = " EXT"; paceColor = viperMagenta; }
						else if (absStreak >= cachedTypicalRun - 0.5) { paceCond = " LIM"; paceColor = viperYellow; }
						else { paceCond = " OK"; paceColor = viperCyan; }
					}
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Run:", typStr + paceCond, viperWhite, paceColor, timRowWidth);
					rowCount++;

					// Expected (Exp) - Pine formats as "%.1f/%.1f" no units
					string expUpStr = double.IsNaN(cachedExpectedUp) ? "—" : cachedExpectedUp.ToString("F1");
					// Exp shows the expected up and down lengths as up/down, each a dash when NaN.
					string expDnStr = double.IsNaN(cachedExpectedDn) ? "—" : cachedExpectedDn.ToString("F1");
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Exp:",
						expUpStr + "/" + expDnStr, viperWhite, viperGray, timRowWidth);
					rowCount++;

					// Quant Score (Pine: quantScore = termOk + biasOk + runOk)
					string quantCondition = streakIsFlat ? "—" : (cachedQuantScore == 3 ? "FAVOR" : (cachedQuantScore == 2 ? "NEUT" : (cachedQuantScore == 1 ? "CAUT" : "DNGR")));
					// Quant labels: 3 is FAVOR, 2 is NEUT, 1 is CAUT, 0 is DNGR, and a dash when
					// flat.
					SharpDX.Color quantColor = streakIsFlat ? viperGray : (cachedQuantScore == 3 ? viperLime : (cachedQuantScore == 2 ? viperYellow : (cachedQuantScore == 1 ? viperOrange : viperRed)));
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Quant:",
						quantCondition, viperGold, quantColor, timRowWidth);
					rowCount++;

					// Separator: TREND MATURITY (blue neon, no dashes)
					SharpDX.Color neonBlue = new SharpDX.Color(100, 200, 255, 255);
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "════════", "════════", neonBlue, neonBlue, timRowWidth);
					rowCount++;

					// Current Trend
					string trendStr = trendDirection == 1 ? "UPTREND" : (trendDirection == -1 ? "DOWNTREND" : "NO TREND");
					// The trend color is reused for the Age row below.
					SharpDX.Color trendColor = trendDirection == 1 ? viperCyan : (trendDirection == -1 ? viperMagenta : viperGray);
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Trend:", trendStr, viperWhite, trendColor, timRowWidth);
					rowCount++;

					// Trend Age
					string ageStr = trendDirection == 0 ? "—" : trendAge.ToString() + " bars";
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Age:", ageStr, viperWhite, trendColor, timRowWidth);
					rowCount++;

					// Typical Trend Duration (median)
					string typTrendStr = double.IsNaN(cachedTypicalTrend) ? "—" : cachedTypicalTrend.ToString("F0") + " bars";
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Typical:", typTrendStr, viperWhite, viperWhite, timRowWidth);
					rowCount++;

					// Trend Percentile (use cached)
					string pctileStr = double.IsNaN(cachedTrendPctile) ? "—" : cachedTrendPctile.ToString("F0") + "%";
					// Percentile bands mirror the signal bands: 90 and up is AGED, 75 and up is
					// MATURE, 50 and up is MID, and below is YOUNG.
					string pctileCond = "";
					SharpDX.Color pctileColor = viperGray;
					if (!double.IsNaN(cachedTrendPctile))
					{
						if (cachedTrendPctile >= 90) { pctileCond = " AGED"; pctileColor = viperMagenta; }
						else if (cachedTrendPctile >= 75) { pctileCond = " MATURE"; pctileColor = viperYellow; }
						else if (cachedTrendPctile >= 50) { pctileCond = " MID"; pctileColor = viperWhite; }
						else { pctileCond = " YOUNG"; pctileColor = viperCyan; }
					}
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Pctile:", pctileStr + pctileCond, viperWhite, pctileColor, timRowWidth);
					rowCount++;

					// Average Durations (use cached)
					string avgUpStr = double.IsNaN(cachedAvgUp) ? "—" : cachedAvgUp.ToString("F0");
					string avgDnStr = double.IsNaN(cachedAvgDn) ? "—" : cachedAvgDn.ToString("F0");
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Avg:", "↑" + avgUpStr + " / ↓" + avgDnStr, viperWhite, viperGray, timRowWidth);
					rowCount++;

					// Sample counts (use cached)
					string samplesStr = cachedTrendSamplesUp.ToString() + "↑ / " + cachedTrendSamplesDn.ToString() + "↓";
					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Samples:", samplesStr, viperWhite, viperGray, timRowWidth);
					rowCount++;

					// Trend signal (use cached)
					SharpDX.Color signalColor = viperGray;
					// Colors key off the exact strings set in CacheDisplayValues. The dash matches
					// none of them and stays gray.
					if (cachedTrendSignal == "FRESH" || cachedTrendSignal == "STARTING") signalColor = viperCyan;
					else if (cachedTrendSignal == "HEALTHY" || cachedTrendSignal == "HOLDING") signalColor = viperLime;
					else if (cachedTrendSignal == "MATURING" || cachedTrendSignal == "FADING") signalColor = (cachedTrendSignal == "MATURING" ? viperYellow : viperOrange);
					else if (cachedTrendSignal == "EXTENDED" || cachedTrendSignal == "EXHAUSTED") signalColor = viperMagenta;

					DrawTableRow(rt, textFormat, templateX, templateY + rowCount * rowHeight, "Signal:", cachedTrendSignal, neonBlue, signalColor, timRowWidth);
				}

				// Render streak-based probability table
				if (ShowStreakTable)
				{
					// The streak table is 14 rows tall: the header at row 0, lengths 1 to 10 at
					// rows 1 to 10, YOU at row 11 and Next at row 12.
					float streakTableHeight = 14 * rowHeight + 20;

					// Position based on selection
					float streakTemplateX = StreakTablePosition == EvriVikPulseTablePosition.TopLeft || StreakTablePosition == EvriVikPulseTablePosition.BottomLeft ?
						10 : ChartPanel.W - streakRowWidth - 10;
					float streakTemplateY = StreakTablePosition == EvriVikPulseTablePosition.TopLeft || StreakTablePosition == EvriVikPulseTablePosition.TopRight ?
						30 : ChartPanel.H - streakTableHeight - 10;

					// Column widths scaled by TextSize multiplier
					float textSizeRatio = (TextSize == EvriVikReconTextSize.Normal ? 1.0f : (TextSize == EvriVikReconTextSize.Small ? 1.25f : 1.50f));
					// Column widths are 50, 120, 120 and 90 times the size ratio. At Normal they
					// add up to 380, the streak table width.
					float streakCol1Width = 50 * textSizeRatio;
					float streakCol2Width = 120 * textSizeRatio;
					float streakCol3Width = 120 * textSizeRatio;
					float streakCol4Width = 90 * textSizeRatio;

					// Background
					using (SolidColorBrush bg = new SolidColorBrush(rt, new SharpDX.Color(0, 0, 0, 220)))
					using (SolidColorBrush border = new SolidColorBrush(rt, new SharpDX.Color(0, 255, 255, 128)))
					{
						rt.FillRectangle(new RectangleF(streakTemplateX - 5, streakTemplateY - 5, streakRowWidth + 10, streakTableHeight), bg);
						rt.DrawRectangle(new RectangleF(streakTemplateX - 5, streakTemplateY - 5, streakRowWidth + 10, streakTableHeight), border, 2);
					}

					// Title with proper column alignment using DrawStreakTableRow
					DrawStreakTableRow(rt, textFormat, streakTemplateX, streakTemplateY,
						"Streak",
						"After UP",
						"After DN",
						"Samples",
						viperCyan, viperCyan, viperMagenta, viperWhite,
						streakCol1Width, streakCol2Width, streakCol3Width, streakCol4Width);

					// Streak probability table (streaks 1-10, capped at maxStreakLen)
					for (int streakLvl = 1; streakLvl <= maxStreakLen; streakLvl++)
					{
						// Row y comes from the length itself, so length k is always row k below
						// the header.
						float rowY = streakTemplateY + streakLvl * rowHeight;
						// Highlights the row that matches the current length. A flat streak of 0
						// highlights no row, and neither does a length over 10.
						bool isCurrent = (absStreak == streakLvl);

						// Sample counts for this streak level
						int samplesUp = streakTotalUp[streakLvl];
						// Reads slots 1 to 10 directly, so the row for 10 holds every streak of 10
						// or more.
						int samplesDn = streakTotalDn[streakLvl];

						// Probability of continuation
						double contRateUp = samplesUp > 0 ? ((double)streakContUp[streakLvl] / samplesUp) * 100 : double.NaN;
						double contRateDn = samplesDn > 0 ? ((double)streakContDn[streakLvl] / samplesDn) * 100 : double.NaN;

						// Uses the same minSamples rule as the context table. Below it a dash is
						// shown, while the sample counts still appear.
						bool hasSamplesUp = samplesUp >= minSamples && !double.IsNaN(contRateUp);
						bool hasSamplesDn = samplesDn >= minSamples && !double.IsNaN(contRateDn);

						// Probability display with direction
						string probStrUp = "—";
						SharpDX.Color probColorUp = viperGray;
						// For an up streak of this length, a continuation of 50 percent or more
						// shows as a % UP value; otherwise the reversal shows as % DN. The down
						// column mirrors this.
						if (hasSamplesUp)
						{
							if (contRateUp >= 50)
							{
								probStrUp = contRateUp.ToString("F1") + "% UP";
								probColorUp = viperCyan;
							}
							else
							{
								probStrUp = (100 - contRateUp).ToString("F1") + "% DN";
								probColorUp = viperMagenta;
							}
						}

						string probStrDn = "—";
						SharpDX.Color probColorDn = viperGray;
						if (hasSamplesDn)
						{
							if (contRateDn >= 50)
							{
								probStrDn = contRateDn.ToString("F1") + "% DN";
								probColorDn = viperMagenta;
							}
							else
							{
								probStrDn = (100 - contRateDn).ToString("F1") + "% UP";
								probColorDn = viperCyan;
							}
						}

						// Background highlight for current streak
						if (isCurrent)
						{
							using (SolidColorBrush rowBg = new SolidColorBrush(rt, new SharpDX.Color(50, 50, 100, 200)))
								rt.FillRectangle(new RectangleF(streakTemplateX - 3, rowY - 2, streakRowWidth + 6, rowHeight), rowBg);
						}

						// Use DrawStreakTableRow for proper column alignment
						DrawStreakTableRow(rt, textFormat, streakTemplateX, rowY,
							streakLvl.ToString(),
							probStrUp,
							probStrDn,
							samplesUp.ToString() + "/" + samplesDn.ToString(),
							viperWhite, probColorUp, probColorDn, viperWhite,
							streakCol1Width, streakCol2Width, streakCol3Width, streakCol4Width);
					}

					// Current streak
					float youY = streakTemplateY + 11 * rowHeight;
					// The YOU row color follows direction: cyan for up, magenta for down, white
					// for flat.
					DrawStreakTableRow(rt, textFormat, streakTemplateX, youY,
						"YOU:",
						absStreak.ToString() + " " + currDir,
						"",
						"",
						viperGold, (currStreak > 0 ? viperCyan : (currStreak < 0 ? viperMagenta : viperWhite)), viperGray, viperGray,
						streakCol1Width, streakCol2Width, streakCol3Width, streakCol4Width);

					float nextY = streakTemplateY + 12 * rowHeight;
					// The Next row repeats the context table's Next logic from the same cached
					// probability.
					string nextWhat = "—";
				SharpDX.Color nextColor = viperGray;
				if (!double.IsNaN(streakContProb))
				{
					if (streakContProb >= 50)
					{
						// Continuation is more likely - show that probability in current streak direction color
						nextWhat = streakContProb.ToString("F1") + "% " + currDir;
						nextColor = streakIsUp ? viperCyan : viperMagenta;
					}
					else
					{
						// Reversal is more likely - show reversal probability (100 - continuation)
					double revProb2 = 100 - streakContProb;
					string revDir = streakIsUp ? "DOWN" : "UP";
						nextWhat = revProb2.ToString("F1") + "% " + revDir;
						// Color for the probable outcome: magenta for down-move, cyan for up-move
						nextColor = streakIsUp ? viperMagenta : viperCyan;
					}
				}
					DrawStreakTableRow(rt, textFormat, streakTemplateX, nextY,
						"Next:",
						nextWhat,
						"",
						"",
						viperGold, nextColor, viperGray, viperGray,
						streakCol1Width, streakCol2Width, streakCol3Width, streakCol4Width);
				}
			}
		}

		/// <summary>
		/// Draws the label in the left half and the value in the right half of the given width.
		/// Each cell is 30 pixels tall whatever the font size, and two brushes are created and
		/// disposed per row.
		/// </summary>
		private void DrawTableRow(RenderTarget renderTarget, TextFormat textFormat, float x, float y, string label, string value, SharpDX.Color labelColor, SharpDX.Color valueColor, float width)
		{
			using (SolidColorBrush labelBrush = new SolidColorBrush(renderTarget, labelColor))
			using (SolidColorBrush valueBrush = new SolidColorBrush(renderTarget, valueColor))
			{
				renderTarget.DrawText(label, textFormat, new RectangleF(x, y, width / 2, 30), labelBrush);
				renderTarget.DrawText(value, textFormat, new RectangleF(x + width / 2, y, width / 2, 30), valueBrush);
			}
		}

		/// <summary>
		/// Draws four cells side by side, each starting where the previous width ends. One brush
		/// per cell is created and disposed on each call.
		/// </summary>
		private void DrawStreakTableRow(RenderTarget renderTarget, TextFormat textFormat, float x, float y, string col1, string col2, string col3, string col4, SharpDX.Color c1, SharpDX.Color c2, SharpDX.Color c3, SharpDX.Color c4, float w1, float w2, float w3, float w4)
		{
			using (SolidColorBrush b1 = new SolidColorBrush(renderTarget, c1))
			using (SolidColorBrush b2 = new SolidColorBrush(renderTarget, c2))
			using (SolidColorBrush b3 = new SolidColorBrush(renderTarget, c3))
			using (SolidColorBrush b4 = new SolidColorBrush(renderTarget, c4))
			{
				float currX = 0;
				renderTarget.DrawText(col1, textFormat, new RectangleF(x + currX, y, w1, 30), b1);
				currX += w1;
				renderTarget.DrawText(col2, textFormat, new RectangleF(x + currX, y, w2, 30), b2);
				currX += w2;
				renderTarget.DrawText(col3, textFormat, new RectangleF(x + currX, y, w3, 30), b3);
				currX += w3;
				renderTarget.DrawText(col4, textFormat, new RectangleF(x + currX, y, w4, 30), b4);
			}
		}

		/// <summary>
		/// Arithmetic mean of the list, or 0 for an empty list. Callers use it only after the
		/// minTrendSamples check.
		/// </summary>
		private double Average(List<int> list)
		{
			if (list.Count == 0)
				return 0;

			double sum = 0;
			foreach (int value in list)
				sum += value;

			return sum / list.Count;
		}

		/// <summary>
		/// Population standard deviation of the last period values, computed as the mean of squares
		/// minus the squared mean. Returns 0 before period bars exist and when rounding makes the
		/// variance zero or negative. Example: values 1, 2 and 3 give mean 2 and variance 14/3 - 4
		/// = 0.667, so the result is about 0.816.
		/// </summary>
		private double CalculateStdDev(ISeries<double> input, int period)
		{
			if (CurrentBar < period)
				return 0;

			double sum = 0;
			double sumSq = 0;

			for (int i = 0; i < period; i++)
			{
				double val = input[i];
				sum += val;
				sumSq += val * val;
			}

			double mean = sum / period;
			double variance = (sumSq / period) - (mean * mean);
			return variance > 0 ? Math.Sqrt(variance) : 0;
		}
	}
}
