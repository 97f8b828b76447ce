/*
 * Classifies each closed bar as clear, caution or chop by comparing how far an EMA baseline moved
 * over a few bars with a smoothed ATR, then paints the chart background, places text labels and
 * raises alerts when the state changes. During Configure, Sensitivity is turned into a baseline
 * length, a slope lookback and two ratio thresholds. DataLoaded then checks the license key and
 * builds the EMA, the ATR and its smoothing EMA from those values, and OnBarUpdate reads them on
 * every bar. currentState and prevState carry the classification from bar to bar so transitions
 * can be detected. While no valid license is recorded, OnBarUpdate returns at once and OnRender
 * draws an error box instead.
 */
#region Using declarations
using System;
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

//@EvriVik Coil - Sideways/Chop Market Detector for NT8
//@Chop detection with background coloring, labels, and alerts
namespace NinjaTrader.NinjaScript.Indicators
{
	public class EvriVikCoil : Indicator
	{
		#region Variables

		// Indicator objects
		private EMA baseline;
		/// <summary>
		/// A 21-period ATR that is never read directly in OnBarUpdate; its values reach the
		/// classifier only through atrSmooth.
		/// </summary>
		private ATR atrIndicator;
		private EMA atrSmooth;

		// Computed thresholds based on sensitivity
		private double chopThreshold;
		/// <summary>
		/// Upper bounds on the chop ratio: a ratio at or below chopThreshold is chop, and a ratio
		/// above it up to cautionThreshold is caution, so chopThreshold must stay below
		/// cautionThreshold or the caution band disappears.
		/// </summary>
		private double cautionThreshold;
		/// <summary>
		/// Period of the baseline EMA; together with slopeLen it also sets how many bars must load
		/// before classification starts.
		/// </summary>
		private int baselineLen;
		/// <summary>
		/// How many bars back the baseline is compared against when measuring its slope.
		/// </summary>
		private int slopeLen;

		// State tracking
		private int currentState;  // 0 = Clear, 1 = Caution, 2 = Chop (Sideways)
		/// <summary>
		/// Both fields start at 0 (Clear), so if the first classified bar is already chop, it
		/// counts as entering chop and fires the label and alert.
		/// </summary>
		private int prevState;     // Previous state for transition detection

		// Background colors (pre-frozen brushes for performance)
		private System.Windows.Media.Brush chopBgBrush;
		/// <summary>
		/// Built in Configure from the user's colors; a frozen WPF brush is immutable and can be
		/// used from threads other than the one that created it.
		/// </summary>
		private System.Windows.Media.Brush cautionBgBrush;

		// License validation state
		private bool licenseValid;
		/// <summary>
		/// Makes ValidateLicense run its check only once per instance; licenseValid stays false
		/// unless the server's reply matched.
		/// </summary>
		private bool licenseChecked;
		/// <summary>
		/// Text shown by OnRender in the error box; it is set back to null after a successful
		/// check.
		/// </summary>
		private string licenseError;
		/// <summary>
		/// The "Personal" special folder is the user's Documents folder on Windows; EvriVikFangs
		/// builds the same path, so a key saved by either indicator is found by the other when its
		/// LicenseKey is empty.
		/// </summary>
		private static readonly string LICENSE_FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8", "EvriVik.lic");
		private const string LICENSE_URL = "https://auth.license-server.example/";

		#endregion

		#region OnStateChange

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description				= "EvriVik Coil - Sideways/Chop Market Detector";
				Name					= "EvriVikCoil";
				// With OnBarClose, index [0] is the last finished bar, so each transition is
				// detected and alerted once per bar rather than on every tick.
				Calculate				= Calculate.OnBarClose;
				IsOverlay				= true;
				DisplayInDataBox		= true;
				DrawOnPricePanel		= true;
				PaintPriceMarkers		= false;
				ScaleJustification		= ScaleJustification.Right;
				IsSuspendedWhileInactive = true;

				// Default parameters
				Sensitivity				= EvriVikSensitivity.Normal;
				// ShowCaution is off by default, which hides the caution background and labels;
				// the caution alert below does not check it.
				ShowBackground			= true;
				ShowLabels				= false;
				ShowCaution				= false;

				// License
				LicenseKey				= string.Empty;

				// Default colors
				ChopColor				= System.Windows.Media.Brushes.Gold;
				// These user colors are used directly for the label text and, as translucent
				// clones, for the background brushes built in Configure.
				CautionColor			= System.Windows.Media.Brushes.Orange;
				ClearColor				= System.Windows.Media.Brushes.Cyan;
			}
			else if (State == State.Configure)
			{
				// Set parameters based on sensitivity
				switch (Sensitivity)
				{
					// Low uses the longest baseline and lookback with the lowest thresholds; High
					// uses the shortest with the highest.
					case EvriVikSensitivity.Low:
						baselineLen		= 50;
						slopeLen		= 5;
						chopThreshold	= 0.08;
						cautionThreshold = 0.15;
						break;
					case EvriVikSensitivity.Normal:
						baselineLen		= 34;
						slopeLen		= 3;
						chopThreshold	= 0.10;
						cautionThreshold = 0.20;
						break;
					case EvriVikSensitivity.High:
						baselineLen		= 26;
						slopeLen		= 2;
						chopThreshold	= 0.15;
						cautionThreshold = 0.25;
						break;
				}

				// Pre-create and freeze background brushes for performance
				chopBgBrush = ChopColor.Clone();
				chopBgBrush.Opacity = 0.15;
				chopBgBrush.Freeze();

				cautionBgBrush = CautionColor.Clone();
				cautionBgBrush.Opacity = 0.12;
				cautionBgBrush.Freeze();
			}
			else if (State == State.DataLoaded)
			{
				// Validate license on first load
				ValidateLicense();

				// Initialize indicators
				baseline = EMA(Close, baselineLen);
				// The 21 here is repeated in the warm-up check in OnBarUpdate, so the two must be
				// changed together.
				atrIndicator = ATR(21);
				// atrSmooth uses primary ATR values, not caller strategy's primary series
				atrSmooth = EMA(atrIndicator, 10);
			}
		}

		#endregion

		#region OnBarUpdate

		/// <summary>
		/// The chop ratio is |baseline now − baseline slopeLen bars ago| / smoothed ATR, so a flat
		/// baseline relative to recent range gives a small ratio and reads as sideways.
		/// </summary>
		protected override void OnBarUpdate()
		{
			// Check license on every bar update
			if (!licenseValid)
			{
				return; // Don't process anything without a valid license
			}

			// Need enough bars for indicator calculations
			if (CurrentBar < Math.Max(baselineLen, 21) + slopeLen)
				return;

			// Calculate chop ratio
			double baselineSlope = baseline[0] - baseline[slopeLen];
			// Worked example at Normal (threshold 0.10 / 0.20): the baseline rose 0.5 over 3 bars
			// and the smoothed ATR is 4.0, so the ratio is 0.125, which is above 0.10 and at most
			// 0.20, giving caution.
			double atr = atrSmooth[0];
			// A zero ATR yields a ratio of 0, so a bar with no range history is classed as chop
			// instead of causing a division by zero.
			double chopRatio = Math.Abs(atr != 0 ? (baselineSlope / atr) : 0);

			// State classification
			bool isChop = chopRatio <= chopThreshold;
			// The three flags are mutually exclusive and together cover every possible ratio, so
			// exactly one is true.
			bool isCaution = chopRatio > chopThreshold && chopRatio <= cautionThreshold;
			bool isClear = chopRatio > cautionThreshold;

			// Track previous state for transition detection
			prevState = currentState;
			currentState = isChop ? 2 : (isCaution ? 1 : 0);

			// Detect state transitions
			bool enteringChop = currentState == 2 && prevState != 2;
			bool exitingChop = currentState != 2 && prevState == 2;
			// Caution is entered only from clear; a drop from chop into caution is handled by the
			// CautionExitLabel branch instead.
			bool enteringCaution = currentState == 1 && prevState == 0;
			// Only a caution-to-clear move counts here; a move from caution into chop is reported
			// as enteringChop.
			bool exitingCaution = currentState == 0 && prevState == 1;

			// --- Chart Background ---
			if (ShowBackground)
			{
				// When ShowBackground is off, BackBrush is left untouched; when ShowCaution is
				// off, caution bars get no background at all.
				if (isChop)
					BackBrush = chopBgBrush;
				else if (isCaution && ShowCaution)
					BackBrush = cautionBgBrush;
				else
					BackBrush = null;
			}

		// --- Text Labels on bar close ---
		if (ShowLabels)
		{
			// Each tag includes CurrentBar, so every label is kept; reusing a tag would move the
			// earlier label instead.
			if (enteringChop)
			{
				// Placed two ticks above the high, with an extra upward pixel offset of 10.
				Draw.Text(this, "ChopLabel" + CurrentBar, true, "CHOP", 0, High[0] + 2 * TickSize, 10, ChopColor, new NinjaTrader.Gui.Tools.SimpleFont("Arial", 10), System.Windows.TextAlignment.Center, System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
			}
			if (enteringCaution && ShowCaution)
			{
				Draw.Text(this, "CautionLabel" + CurrentBar, true, "CAUTION", 0, High[0] + 2 * TickSize, 10, CautionColor, new NinjaTrader.Gui.Tools.SimpleFont("Arial", 10), System.Windows.TextAlignment.Center, System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
			}
			// Shows CLEAR for caution-to-clear and chop-to-clear, and also for chop-to-caution
			// when caution is hidden, because the hidden caution state is presented as clear.
			if (exitingCaution || (exitingChop && (isClear || !ShowCaution)))
			{
				// Drawn two ticks below the low, with a negative pixel offset that pushes it
				// further down.
				Draw.Text(this, "ClearLabel" + CurrentBar, true, "CLEAR", 0, Low[0] - 2 * TickSize, -10, ClearColor, new NinjaTrader.Gui.Tools.SimpleFont("Arial", 10), System.Windows.TextAlignment.Center, System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
			}
			// Chop-to-caution with caution visible gets its own tag prefix, so it never collides
			// with a CautionLabel on the same bar.
			if (exitingChop && isCaution && ShowCaution)
			{
				Draw.Text(this, "CautionExitLabel" + CurrentBar, true, "CAUTION", 0, Low[0] - 2 * TickSize, -10, CautionColor, new NinjaTrader.Gui.Tools.SimpleFont("Arial", 10), System.Windows.TextAlignment.Center, System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
			}
		}

			// --- Alerts ---
			if (enteringChop)
			{
				// Alerts fire whether or not labels are shown; the last argument before the colors
				// is the rearm time, so the same alert id is held back for 10 seconds.
				Alert("EnterChop", Priority.Low, "Market entered CHOP zone",
					Core.Globals.InstallDir + @"\sounds\Alert1.wav", 10, System.Windows.Media.Brushes.Gold, System.Windows.Media.Brushes.Black);
			}
			// Only a direct chop-to-clear move alerts here; chop-to-caution raises no alert.
			if (exitingChop && isClear)
			{
				Alert("ExitChop", Priority.Low, "Market exited chop - CLEAR",
					Core.Globals.InstallDir + @"\sounds\Alert2.wav", 10, System.Windows.Media.Brushes.Cyan, System.Windows.Media.Brushes.Black);
			}
			// Fires only on clear-to-caution and ignores ShowCaution.
			if (enteringCaution)
			{
				Alert("EnterCaution", Priority.Medium, "Market entered CAUTION zone",
					Core.Globals.InstallDir + @"\sounds\Alert3.wav", 10, System.Windows.Media.Brushes.Orange, System.Windows.Media.Brushes.Black);
			}
		}

		#endregion

			#region License Validation

			/// <summary>
			/// Validates the EvriVik license via the auth server.
			/// Call this in State.DataLoaded before any indicator logic.
			/// </summary>
			private void ValidateLicense()
			{
				// Once licenseChecked is set, later calls return without contacting the server,
				// even if the first attempt failed.
				if (licenseChecked)
					return; // Already validated this session

				licenseChecked = true;
				// Starting from false means every early return or exception below leaves the
				// indicator disabled.
				licenseValid = false;

				string key = LicenseKey;

				// Try loading saved license if parameter is empty
				if (string.IsNullOrEmpty(key))
				{
					// Returns null when the file is missing or unreadable, which the next check
					// turns into the "no key" message.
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
						// Blocking HTTP GET during DataLoaded; the body is trimmed and lowercased
						// so that "VALID" with a trailing newline still matches, and any other
						// body counts as invalid.
						string resp = wc.DownloadString(LICENSE_URL + "?key=" + key).Trim().ToLower();
						if (resp == "valid")
						{
							licenseValid = true;
							licenseError = null;
							// The key is written to disk only after the server accepts it, so
							// later loads with an empty LicenseKey can reuse it.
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
					// Network and HTTP errors end up here, and their message is shown in the
					// chart's error box.
					licenseError = "License validation failed: " + ex.Message;
				}
			}

			/// <summary>
			/// Returns the trimmed file contents, or null when the file is absent or cannot be
			/// read.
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
			/// Overwrites any earlier saved key; a write failure is ignored and does not affect the
			/// validity already recorded.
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
			/// Adds drawing only while the license is invalid; otherwise only the base rendering
			/// runs.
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
						// Centers the 500×120 box in the panel; on a panel narrower than 500
						// pixels, boxX is negative and the box is clipped.
						float boxX = (ChartPanel.W - boxW) / 2f;
						float boxY = (ChartPanel.H - boxH) / 2f;

						RenderTarget.FillRectangle(new SharpDX.RectangleF(boxX, boxY, boxW, boxH), bgBrush);
						RenderTarget.DrawRectangle(new SharpDX.RectangleF(boxX, boxY, boxW, boxH), borderBrush, 3f);
						RenderTarget.DrawText("EVRIVIK LICENSE REQUIRED", errFormat, new SharpDX.RectangleF(boxX + 10f, boxY + 15f, boxW - 20f, 30f), textBrush);

						using (SharpDX.DirectWrite.TextFormat msgFormat = new SharpDX.DirectWrite.TextFormat(Core.Globals.DirectWriteFactory, "Arial", 25))
						{
							// Falls back to a generic message when licenseError is null, for
							// example before ValidateLicense has run.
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
		/// Read only in Configure, so a change takes effect only after the indicator reloads.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="Sensitivity", Description="How sensitive chop detection is", Order=1, GroupName="Detection")]
		public EvriVikSensitivity Sensitivity { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Show Background", Description="Show colored background for chop zones", Order=1, GroupName="Visuals")]
		public bool ShowBackground { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Show Labels", Description="Show text labels on state changes", Order=2, GroupName="Visuals")]
		public bool ShowLabels { get; set; }

		[NinjaScriptProperty]
		[Display(Name="Show Caution Zones", Description="Show orange caution zones", Order=3, GroupName="Visuals")]
		public bool ShowCaution { get; set; }

		/// <summary>
		/// XmlIgnore keeps the Brush out of XML serialization; ChopColorSerializable stores it as a
		/// string instead.
		/// </summary>
		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(Name="Chop Color", Description="Color for chop zones", Order=4, GroupName="Visuals")]
		public System.Windows.Media.Brush ChopColor { get; set; }

		/// <summary>
		/// Hidden from the property grid; it exists only to save the color to a workspace and
		/// restore it from one.
		/// </summary>
		[Browsable(false)]
		public string ChopColorSerializable
		{
			get { return Serialize.BrushToString(ChopColor); }
			set { ChopColor = Serialize.StringToBrush(value); }
		}

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(Name="Caution Color", Description="Color for caution zones", Order=5, GroupName="Visuals")]
		public System.Windows.Media.Brush CautionColor { get; set; }

		[Browsable(false)]
		public string CautionColorSerializable
		{
			get { return Serialize.BrushToString(CautionColor); }
			set { CautionColor = Serialize.StringToBrush(value); }
		}

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(Name="Clear Color", Description="Color for clear/trending zones", Order=6, GroupName="Visuals")]
		public System.Windows.Media.Brush ClearColor { get; set; }

		[Browsable(false)]
		public string ClearColorSerializable
		{
			get { return Serialize.BrushToString(ClearColor); }
			set { ClearColor = Serialize.StringToBrush(value); }
		}

		/// <summary>
		/// When left empty, ValidateLicense falls back to the key saved on disk.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="License Key", Description="Enter your license key from whop.com/@me/settings/orders", Order=1, GroupName="License")]
		public string LicenseKey { get; set; }

		#endregion
	}
}
