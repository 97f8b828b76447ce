/*
 * Detects order-block, fair-value-gap and swing (breaker-block) price levels on each closed bar,
 * keeps them in three parallel lists, drops the ones price has broken or that have aged out, and
 * redraws the nearest supports below price and resistances above it as dashed lines. During
 * Configure, Sensitivity is turned into a per-side line count, a level spacing, a price buffer and
 * a maximum age. DataLoaded checks the license, builds a 14-period ATR and creates the lists,
 * which OnBarUpdate then grows, prunes and draws from on every bar. Every distance rule is a
 * multiple of the current ATR. The license check and key file match those of EvriVikCoil.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

//@EvriVik Fangs - Order Block & FVG Support/Resistance for NT8
//@OB/FVG detection and S/R zone maintenance
namespace NinjaTrader.NinjaScript.Indicators
{
	public class EvriVikFangs : Indicator
	{
		#region Variables
		/// <summary>
		/// The 14-period ATR sets the scale for the minimum gap size, the break distance, the price
		/// buffer and the line spacing.
		/// </summary>
		private ATR atrIndicator;

		// Level tracking arrays
		private List<double> levelPrices;
		/// <summary>
		/// The three lists are parallel: index i in each describes the same level, so every Add and
		/// RemoveAt must touch all three.
		/// </summary>
		private List<int> levelBars;
		/// <summary>
		/// levelBars holds the absolute bar index of the bar a level came from, which is always
		/// CurrentBar − 2 at detection time.
		/// </summary>
		private List<int> levelTypes; // 1 = support, 2 = resistance, 3 = bullish FVG, 4 = bearish FVG, 5 = breaker block low, 6 = breaker block high


		// Level parameters based on sensitivity
		private int maxPerSide;
		/// <summary>
		/// Minimum spacing between drawn levels on one side, in ATR multiples.
		/// </summary>
		private double minDistance;
		/// <summary>
		/// Levels within this many ATRs of the close are drawn on neither side.
		/// </summary>
		private double priceBuffer;
		/// <summary>
		/// Number of bars after which a level is removed, whether or not price has broken it.
		/// </summary>
		private int maxAge;

		
			// Drawing tag counter for unique tags
		private int lineCounter;

			// License validation state
			private bool licenseValid;
			private bool licenseChecked;
			private string licenseError;
			/// <summary>
			/// Same path as in EvriVikCoil, so both indicators share one saved key.
			/// </summary>
			private static readonly string LICENSE_FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8", "EvriVik.lic");
			private const string LICENSE_URL = "https://auth.license-server.example/";

			protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description				= "EvriVik Fangs - Order Block & FVG Support/Resistance";
				Name					= "EvriVikFangs";
				Calculate				= Calculate.OnBarClose;
				IsOverlay				= true;
				DisplayInDataBox		= true;
				DrawOnPricePanel		= true;
				PaintPriceMarkers		= false;
				ScaleJustification		= ScaleJustification.Right;
				IsSuspendedWhileInactive = true;


				// Default parameters
				Sensitivity				= EvriVikSensitivity.Normal;
				LineWidth				= 2;
				ShowLabels				= true;

				// The counter only grows, by one or two for each line drawn on every bar, so every
				// drawing tag is new.
				lineCounter				= 0;

				LicenseKey				= string.Empty;
			}
			else if (State == State.Configure)
			{
				// Set parameters based on sensitivity
				switch (Sensitivity)
				{
					// Low: one level per side with the widest spacing and buffer and the shortest
					// life; High reverses each of these.
					case EvriVikSensitivity.Low:
						maxPerSide	= 1;
						minDistance = 2.0;
						priceBuffer = 1.0;
						maxAge		= 75;
						break;
					case EvriVikSensitivity.Normal:
						maxPerSide	= 2;
						minDistance = 1.0;
						priceBuffer = 0.5;
						maxAge		= 100;
						break;
					case EvriVikSensitivity.High:
						maxPerSide	= 3;
						minDistance = 0.5;
						priceBuffer = 0.3;
						maxAge		= 150;
						break;
				}
			}
			else if (State == State.DataLoaded)
			{
					// Validate license on first load
					ValidateLicense();

					// Created after the license check but whether or not it passed; OnBarUpdate
					// uses it only when the license is valid.
					atrIndicator = ATR(14);
				// Creating the lists here means each load starts with no levels.
				levelPrices = new List<double>();
				levelBars = new List<int>();
				levelTypes = new List<int>();
			}
		}

		#endregion

		#region OnBarUpdate

		/// <summary>
		/// Runs once per closed bar: detect new levels, prune broken or stale ones, then clear and
		/// redraw the nearest levels on each side.
		/// </summary>
		protected override void OnBarUpdate()
		{
			// Check license on every bar update
			if (!licenseValid)
			{
				return; // Don't process anything without a valid license
			}

				// Need enough bars
				if (CurrentBar < 5)
					return;

				// The bar-count check above makes sure Low[4] and High[4] exist; with a zero ATR,
				// every ATR-scaled test would have zero width, so the whole bar is skipped,
				// including the redraw.
				double atr = atrIndicator[0];
			if (atr == 0)
				return;

			// ----------------------------------------------------------
			// OB/FVG Detection (FVG threshold = 10% of ATR)
			// ----------------------------------------------------------
			bool bullishOB = Close[2] < Open[2] && Close[1] > Open[1] && Close[0] > High[2];
			// An order block is a bar two back that closed against the move, followed by a bar one
			// back that closed with it, with the current close beyond that earlier bar's far
			// extreme; the bullish and bearish cases cannot both hold on one bar.
			bool bearishOB = Close[2] > Open[2] && Close[1] < Open[1] && Close[0] < Low[2];
			// Worked example: High[2] = 100, Low[0] = 100.5 and ATR = 4 give a gap of 0.5, which
			// is above 0.4, so a bullish FVG level is added at 100.
			bool bullishFVG = Low[0] > High[2] && (Low[0] - High[2]) > atr * 0.1;
			// The bearish gap is measured from the current high up to the low two bars back.
			bool bearishFVG = High[0] < Low[2] && (Low[2] - High[0]) > atr * 0.1;

			// ----------------------------------------------------------
			// Breaker Block Detection (swing low = support, swing high = resistance)
			// ----------------------------------------------------------
			bool breakerBlockLow = Low[2] < Low[3] && Low[2] < Low[1] && Low[2] < Low[4];
			// The bar two back must be strictly lower (or higher) than bars 1, 3 and 4; the
			// current bar is not compared.
			bool breakerBlockHigh = High[2] > High[3] && High[2] > High[1] && High[2] > High[4];

			// ----------------------------------------------------------
			// Add NEW levels (OB/FVG takes priority over breaker block)
			// ----------------------------------------------------------
			if (bullishOB)
			{
				// A bullish order-block level sits at the low of the down bar two back.
				levelPrices.Add(Low[2]);
				// Stored as an absolute index, so later bars can compute barsAgo for drawing.
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(1);
			}

			if (bearishOB)
			{
				levelPrices.Add(High[2]);
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(2);
			}

			if (bullishFVG)
			{
				// An FVG level is placed at the edge of the gap on the bar two back.
				levelPrices.Add(High[2]);
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(3);
			}

			if (bearishFVG)
			{
				levelPrices.Add(Low[2]);
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(4);
			}

			// Breaker blocks (only if no OB/FVG at this bar)
			if (breakerBlockLow && !bullishOB && !bullishFVG)
			{
				// Only bullish detections on the same bar suppress a swing-low level, and only
				// bearish ones suppress a swing-high level.
				levelPrices.Add(Low[2]);
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(5);
			}

			if (breakerBlockHigh && !bearishOB && !bearishFVG)
			{
				levelPrices.Add(High[2]);
				levelBars.Add(CurrentBar - 2);
				levelTypes.Add(6);
			}

			// ----------------------------------------------------------
			// Remove broken or stale levels
			// ----------------------------------------------------------
			for (int r = levelPrices.Count - 1; r >= 0; r--)
			{
				// Walking backward means RemoveAt never shifts an entry that has not been visited
				// yet.
				double lvlPrice = levelPrices[r];
				int lvlBar = levelBars[r];
				int lvlType = levelTypes[r];

				// At Normal (maxAge 100), a level from bar 200 is removed at bar 301.
				bool isStale = (CurrentBar - lvlBar) > maxAge;
				// Types 1, 3 and 5 are supports; every other type is treated as resistance.
				bool isSupport = (lvlType == 1 || lvlType == 3 || lvlType == 5);
				// A level is broken only when the close passes it by more than half an ATR: for
				// support at 100 with ATR 4, a close of 97.9 breaks it but 98.0 does not.
				bool broken = isSupport ? (Close[0] < lvlPrice - atr * 0.5) : (Close[0] > lvlPrice + atr * 0.5);

				if (isStale || broken)
				{
					levelPrices.RemoveAt(r);
					levelBars.RemoveAt(r);
					levelTypes.RemoveAt(r);
				}
			}

			// Cap total tracked levels
			while (levelPrices.Count > 30)
			{
				// Add always appends, so index 0 is the oldest surviving level, and that is what
				// the cap removes first.
				levelPrices.RemoveAt(0);
				levelBars.RemoveAt(0);
				levelTypes.RemoveAt(0);
			}

		// ----------------------------------------------------------
		// Clear drawing objects and redraw all levels
		// ----------------------------------------------------------
		RemoveDrawObjects();
		
			// Sort levels by proximity to current price
			List<KeyValuePair<double, int>> aboveLevels = new List<KeyValuePair<double, int>>();
			List<KeyValuePair<double, int>> belowLevels = new List<KeyValuePair<double, int>>();

			// RemoveDrawObjects above clears every drawing this indicator made, so only the levels
			// drawn on this bar remain on the chart.
			for (int i = 0; i < levelPrices.Count; i++)
			{
				double lvlPrice = levelPrices[i];
				int lvlBar = levelBars[i];

				// Levels near price fall into neither list: at Normal with ATR 4 and a close of
				// 100, anything from 98 to 102 is skipped.
				if (lvlPrice < Close[0] - atr * priceBuffer)
					belowLevels.Add(new KeyValuePair<double, int>(lvlPrice, lvlBar));
				else if (lvlPrice > Close[0] + atr * priceBuffer)
					aboveLevels.Add(new KeyValuePair<double, int>(lvlPrice, lvlBar));
			}

			// Sort: support descending (closest below first), resistance ascending (closest above first)
			belowLevels.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b) { return b.Key.CompareTo(a.Key); });
			// After sorting, index 0 on each side is the level nearest to price, which
			// FilterLevels and the draw loops rely on.
			aboveLevels.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b) { return a.Key.CompareTo(b.Key); });

			// Filter by minimum distance
			List<KeyValuePair<double, int>> filteredBelow = FilterLevels(belowLevels, atr);
			List<KeyValuePair<double, int>> filteredAbove = FilterLevels(aboveLevels, atr);

			// Draw support levels
			int supDrawn = Math.Min(maxPerSide, filteredBelow.Count);
			// Draws at most maxPerSide of the nearest levels that survived the filter.
			for (int s = 0; s < supDrawn; s++)
			{
				double supPrice = filteredBelow[s].Key;
				int supBar = filteredBelow[s].Value;
				// The line starts at the level's origin bar and runs to −10, that is ten bars to
				// the right of the current bar.
				int barsAgo = CurrentBar - supBar;

				string supTag = "FangsSup" + (lineCounter++);
				Draw.Line(this, supTag, false, barsAgo, supPrice, -10, supPrice, System.Windows.Media.Brushes.Cyan, DashStyleHelper.Dash, LineWidth);

				if (ShowLabels)
				{
					string supLblTag = "FangsSupLbl" + (lineCounter++);
					// The "S" label sits three bars to the right of the current bar, at the
					// level's price.
					Draw.Text(this, supLblTag, "S", -3, supPrice, System.Windows.Media.Brushes.Cyan);
				}
			}

			// Draw resistance levels
			int resDrawn = Math.Min(maxPerSide, filteredAbove.Count);
			for (int rr = 0; rr < resDrawn; rr++)
			{
				double resPrice = filteredAbove[rr].Key;
				int resBar = filteredAbove[rr].Value;
				int barsAgo = CurrentBar - resBar;

				string resTag = "FangsRes" + (lineCounter++);
				Draw.Line(this, resTag, false, barsAgo, resPrice, -10, resPrice, System.Windows.Media.Brushes.Magenta, DashStyleHelper.Dash, LineWidth);

				if (ShowLabels)
				{
					string resLblTag = "FangsResLbl" + (lineCounter++);
					Draw.Text(this, resLblTag, "R", -3, resPrice, System.Windows.Media.Brushes.Magenta);
				}
			}

			// ----------------------------------------------------------
			// Alerts
			// ----------------------------------------------------------
			if (bullishOB || bullishFVG)
			{
				// Alerts fire on detection, whether or not the new level ends up drawn.
				Alert("BullZone", Priority.Medium, "New bullish OB/FVG zone",
					Core.Globals.InstallDir + @"\sounds\Alert1.wav", 10, System.Windows.Media.Brushes.Cyan, System.Windows.Media.Brushes.Black);
			}

			if (bearishOB || bearishFVG)
			{
				Alert("BearZone", Priority.Medium, "New bearish OB/FVG zone",
					Core.Globals.InstallDir + @"\sounds\Alert2.wav", 10, System.Windows.Media.Brushes.Magenta, System.Windows.Media.Brushes.Black);
			}
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Walks a list already sorted nearest-first, keeps the first level, and keeps each later
		/// one only if it is more than minDistance ATRs from the last level kept; with ATR 4 and
		/// minDistance 1, supports at 99, 98, 96.5 and 94 reduce to 99 and 94.
		/// </summary>
		private List<KeyValuePair<double, int>> FilterLevels(List<KeyValuePair<double, int>> levels, double atr)
		{
			List<KeyValuePair<double, int>> filtered = new List<KeyValuePair<double, int>>();

			// An empty side returns an empty list, which makes the draw loop count zero.
			if (levels.Count == 0)
				return filtered;

			filtered.Add(levels[0]);
			double lastFiltered = levels[0].Key;

			for (int i = 1; i < levels.Count; i++)
			{
				double currentPrice = levels[i].Key;

				// The distance is measured against the last kept level, not the previous element,
				// so a dense cluster reduces to a single line.
				if (Math.Abs(currentPrice - lastFiltered) > atr * minDistance)
				{
					filtered.Add(levels[i]);
					lastFiltered = currentPrice;
				}
			}

			return filtered;
		}

		#endregion

			#region License Validation

			/// <summary>
			/// Validates the EvriVik license via the auth server.
			/// Call this in State.DataLoaded before any indicator logic.
			/// </summary>
			private void ValidateLicense()
			{
				// Runs its check at most once per instance.
				if (licenseChecked)
					return; // Already validated this session

				licenseChecked = true;
				// Any early return or exception below leaves licenseValid false.
				licenseValid = false;

				string key = LicenseKey;

				// Try loading saved license if parameter is empty
				if (string.IsNullOrEmpty(key))
				{
					key = LoadSavedLicense();
				}

				if (string.IsNullOrEmpty(key))
				{
					licenseError = "No license key entered. Please enter your license key in the indicator settings.";
					return;
				}

				// Check against license server
				try
				{
					using (WebClient wc = new WebClient())
					{
						// Blocking request whose trimmed, lowercased body must equal "valid".
						string resp = wc.DownloadString(LICENSE_URL + "?key=" + key).Trim().ToLower();
						if (resp == "valid")
						{
							licenseValid = true;
							licenseError = null;
							// The key is saved only after the server accepts it.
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
			/// Returns the trimmed saved key, or null when the file is missing or unreadable.
			/// </summary>
			private string LoadSavedLicense()
			{
				try
				{
					if (File.Exists(LICENSE_FILE))
					{
						return File.ReadAllText(LICENSE_FILE).Trim();
					}
				}
				catch { }
				return null;
			}

			/// <summary>
			/// A failed write is ignored.
			/// </summary>
			private void SaveLicense(string key)
			{
				try
				{
					File.WriteAllText(LICENSE_FILE, key);
				}
				catch { }
			}

			#endregion

			#region Chart Render Override

			/// <summary>
			/// Draws the centered error box only while the license is invalid.
			/// </summary>
			protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
			{
				base.OnRender(chartControl, chartScale);

				// Must have valid render target and panel
				if (RenderTarget == null || ChartPanel == null)
					return;

				// Show error overlay on chart if license is not valid
				if (!licenseValid)
				{
					using (SharpDX.DirectWrite.TextFormat errFormat = new SharpDX.DirectWrite.TextFormat(Core.Globals.DirectWriteFactory, "Arial", 24))
					using (SharpDX.Direct2D1.SolidColorBrush bgBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(40, 0, 0, 240)))
					using (SharpDX.Direct2D1.SolidColorBrush borderBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 80, 80, 255)))
					using (SharpDX.Direct2D1.SolidColorBrush msgBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 100, 100, 255)))
					using (SharpDX.Direct2D1.SolidColorBrush textBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 50, 50, 255)))
					{
						float boxW = 500f;
						float boxH = 120f;
						// The box is centered in the panel, and boxX goes negative on panels
						// narrower than 500 pixels.
						float boxX = (ChartPanel.W - boxW) / 2f;
						float boxY = (ChartPanel.H - boxH) / 2f;

						RenderTarget.FillRectangle(new SharpDX.RectangleF(boxX, boxY, boxW, boxH), bgBrush);
						RenderTarget.DrawRectangle(new SharpDX.RectangleF(boxX, boxY, boxW, boxH), borderBrush, 3f);
						RenderTarget.DrawText("EVRIVIK LICENSE REQUIRED", errFormat, new SharpDX.RectangleF(boxX + 10f, boxY + 15f, boxW - 20f, 30f), textBrush);

						using (SharpDX.DirectWrite.TextFormat msgFormat = new SharpDX.DirectWrite.TextFormat(Core.Globals.DirectWriteFactory, "Arial", 25))
						{
							string err = licenseError ?? "License validation failed";
							RenderTarget.DrawText(err, msgFormat, new SharpDX.RectangleF(boxX + 10f, boxY + 55f, boxW - 20f, 50f), msgBrush);
						}
					}
					return;
				}
			}

			#endregion

		#region Properties

		/// <summary>
		/// Read only in Configure, so a change applies after the indicator reloads.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Sensitivity", Description="How many levels to show", Order=1, GroupName="Parameters")]
		public EvriVikSensitivity Sensitivity { get; set; }

		/// <summary>
		/// Passed straight to Draw.Line as the stroke width of each level line.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, 5)]
		[Display(Name="Line Width", Order=2, GroupName="Parameters")]
		public int LineWidth { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Show Labels", Order=3, GroupName="Parameters")]
		public bool ShowLabels { get; set; }

		/// <summary>
		/// When empty, the key saved on disk is used instead.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="License Key", Description="Enter your license key from whop.com/@me/settings/orders", Order=1, GroupName="License")]
		public string LicenseKey { get; set; }

		#endregion
	}
}
