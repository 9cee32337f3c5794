/*
 * Holds the application's fixed palettes as static readonly System.Drawing colors and works out a
 * color for a measurement or band name. GetBandColor first looks for a user-chosen color string in
 * one of the settable static dictionaries, unless the caller asks for the initial color. It picks
 * the post-processing, profile or spectrum settings by the shape of the name and by the index.
 * Without a usable setting it uppercases the name, strips CPB and FAST, and matches prefixes in an
 * ordered switch and then in a chain of fallback checks. Time-suffixed or moving names get the
 * inverted built-in color, and a non-negative index sends the color through Map with the band
 * position and the CpbMapMin/CpbMapMax bounds. The dictionaries start null and are read only once
 * assigned.
 */
using System.Drawing;

using DevExpress.Mvvm.Native;

using OxyPlot;

using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// Provides brand colors, plot colors, and band color logic (parsing by band name and generating colors).
/// </summary>
public static class BKColors
{
	#region Brand & UI colors

	// Brand / primary
	public static readonly Color PrimaryLogoBlue = Color.FromArgb(15, 79, 140);
	public static readonly Color PrimaryLightBlueCombi = Color.FromArgb(112, 180, 225);
	public static readonly Color PrimaryLightBlue = Color.FromArgb(35, 155, 219);
	public static readonly Color PrimaryGreyCombi = Color.FromArgb(163, 164, 163);
	public static readonly Color PrimaryGrey = Color.FromArgb(114, 114, 114);
	public static readonly Color PrimaryGreenCombi = Color.FromArgb(181, 205, 115);
	public static readonly Color PrimaryGreen = Color.FromArgb(146, 185, 56);
	public static readonly Color PrimaryGreenDark = Color.FromArgb(103, 131, 39);
	public static readonly Color PrimaryYellowCombi = Color.FromArgb(240, 236, 147);
	public static readonly Color PrimaryYellow = Color.FromArgb(242, 230, 0);
	public static readonly Color PrimaryOrangeCombi = Color.FromArgb(221, 167, 99);
	public static readonly Color PrimaryOrange = Color.FromArgb(213, 121, 31);
	public static readonly Color PrimaryLogoBlueCombi = Color.FromArgb(94, 126, 174);

	// Secondary palette (named colors)
	public static readonly Color SecondaryMarshCombi = Color.FromArgb(208, 202, 100);
	public static readonly Color SecondaryMarsh = Color.FromArgb(189, 181, 4);
	public static readonly Color SecondaryBottleCombi = Color.FromArgb(142, 154, 86);
	public static readonly Color SecondaryBottle = Color.FromArgb(98, 112, 27);
	public static readonly Color SecondaryHopeCombi = Color.FromArgb(201, 217, 146);
	public static readonly Color SecondaryHope = Color.FromArgb(179, 202, 96);
	public static readonly Color SecondaryTealCombi = Color.FromArgb(160, 186, 182);
	public static readonly Color SecondaryTeal = Color.FromArgb(122, 157, 155);
	public static readonly Color SecondaryWinterCombi = Color.FromArgb(158, 176, 191);
	public static readonly Color SecondaryWinter = Color.FromArgb(120, 143, 165);
	public static readonly Color SecondarySkyCombi = Color.FromArgb(162, 190, 221);
	public static readonly Color SecondarySky = Color.FromArgb(120, 162, 212);
	public static readonly Color SecondaryNightCombi = Color.FromArgb(73, 106, 139);
	public static readonly Color SecondaryNight = Color.FromArgb(0, 55, 90);
	public static readonly Color SecondaryPurpleCombi = Color.FromArgb(172, 142, 186);
	public static readonly Color SecondaryPurple = Color.FromArgb(143, 84, 152);
	public static readonly Color SecondaryRedCombi = Color.FromArgb(201, 112, 81);
	public static readonly Color SecondaryRed = Color.FromArgb(188, 0, 20);
	public static readonly Color SecondaryCoralCombi = Color.FromArgb(216, 149, 103);
	public static readonly Color SecondaryCoral = Color.FromArgb(205, 90, 43);
	public static readonly Color SecondarySummerCombi = Color.FromArgb(241, 217, 109);
	public static readonly Color SecondarySummer = Color.FromArgb(243, 206, 0);
	public static readonly Color SecondarySandCombi = Color.FromArgb(214, 198, 161);
	public static readonly Color SecondarySand = Color.FromArgb(202, 174, 122);
	public static readonly Color SecondaryIceCombi = Color.FromArgb(197, 213, 206);
	public static readonly Color SecondaryIce = Color.FromArgb(178, 199, 191);

	// Black & white (also used as plot fallback)
	public static readonly Color Black = Color.FromArgb(0, 0, 0);
	public static readonly Color White = Color.FromArgb(255, 255, 255);
	public static readonly Color LightBlue = Color.FromArgb(0, 112, 192);

	// Brand green scale
	public static readonly Color BrandGreenSuperLight = Color.FromArgb(247, 251, 247);
	public static readonly Color BrandGreenVeryLight = Color.FromArgb(242, 247, 242);
	public static readonly Color BrandGreenLight = Color.FromArgb(235, 245, 235);
	public static readonly Color BrandGreenMediumLight = Color.FromArgb(214, 229, 214);
	public static readonly Color BrandGreen = Color.FromArgb(204, 222, 204);
	public static readonly Color BrandGreenDark = Color.FromArgb(195, 212, 195);
	public static readonly Color BrandMediumGreenLight = Color.FromArgb(170, 187, 172);
	public static readonly Color BrandMediumGreen = Color.FromArgb(136, 152, 140);
	public static readonly Color BrandMediumGreenDark = Color.FromArgb(102, 116, 107);
	public static readonly Color BrandDarkGreen = Color.FromArgb(68, 81, 75);
	public static readonly Color BrandDarkGreenDark = Color.FromArgb(51, 61, 56);

	// PRIROLOR greys (0–248)
	public static readonly Color BKColorGrey20 = Color.FromArgb(20, 20, 20);
	public static readonly Color BKColorGrey32 = Color.FromArgb(32, 32, 32);
	public static readonly Color BKColorGrey48 = Color.FromArgb(48, 48, 48);
	public static readonly Color BKColorGrey64 = Color.FromArgb(64, 64, 64);
	public static readonly Color BKColorGrey80 = Color.FromArgb(80, 80, 80);
	public static readonly Color BKColorGrey96 = Color.FromArgb(96, 96, 96);
	public static readonly Color BKColorGrey112 = Color.FromArgb(112, 112, 112);
	public static readonly Color BKColorGrey118 = Color.FromArgb(118, 118, 118);
	public static readonly Color BKColorGrey128 = Color.FromArgb(128, 128, 128);
	public static readonly Color BKColorGrey144 = Color.FromArgb(144, 144, 144);
	public static readonly Color BKColorGrey160 = Color.FromArgb(160, 160, 160);
	public static readonly Color BKColorGrey176 = Color.FromArgb(176, 176, 176);
	public static readonly Color BKColorGrey192 = Color.FromArgb(192, 192, 192);
	public static readonly Color BKColorGrey208 = Color.FromArgb(208, 208, 208);
	public static readonly Color BKColorGrey224 = Color.FromArgb(224, 224, 224);
	public static readonly Color BKColorGrey240 = Color.FromArgb(240, 240, 240);
	public static readonly Color BKColorGrey244 = Color.FromArgb(244, 244, 244);
	public static readonly Color BKColorGrey248 = Color.FromArgb(248, 248, 248);

	// App colors
	public static readonly Color BaseAppApplicationColor = Color.FromArgb(66, 102, 99);
	public static readonly Color BaseAppApplicationColorBottomBar = Color.FromArgb(61, 79, 78);
	public static readonly Color BaseAppApplicationColorDark = Color.FromArgb(152, 188, 185);
	public static readonly Color BaseAppApplicationColorBottomBarDark = Color.FromArgb(92, 120, 119);

	public static readonly Color EnviroApplicationColor = Color.FromArgb(110, 139, 42);
	public static readonly Color EnviroApplicationColorLight = Color.FromArgb(128, 162, 49);
	public static readonly Color EnviroApplicationColorLightDark = Color.FromArgb(162, 203, 52);

	// UI component colors
	public static readonly Color InstantaneousBarBelow = Color.FromArgb(39, 50, 51);
	public static readonly Color InstantaneousBarBelowDark = Color.FromArgb(119, 131, 130);
	/// <summary>
	/// Static readonly initializers run in declaration order, so an alias like this must refer to a
	/// field declared above it; a field declared below would still hold the default empty Color
	/// when read here.
	/// </summary>
	public static readonly Color InstantaneousBarAbove = BrandMediumGreenLight;
	public static readonly Color InstantaneousBarAboveDark = BrandMediumGreenDark;
	public static readonly Color BigParameterInner = Color.FromArgb(232, 237, 232);
	public static readonly Color BigParameterInnerDark = BKColorGrey48;
	public static readonly Color BigParameterBorder = Color.FromArgb(218, 232, 221);
	public static readonly Color BigParameterBorderDark = BKColorGrey64;
	public static readonly Color TotalSpectrumText = BKColorGrey20;
	public static readonly Color TotalSpectrumTextDark = BKColorGrey208;
	/// <summary>
	/// This four-argument form puts alpha first, so the 255 makes it opaque like the three-argument
	/// colors around it.
	/// </summary>
	public static readonly Color DetailsLabelText = Color.FromArgb(255, 159, 158, 161);
	public static readonly Color DetailsLabelTextDark = BKColorGrey160;
	public static readonly Color LightGreen = Color.FromArgb(228, 242, 231);
	public static readonly Color LightGrey = BKColorGrey240;

	// Top bar
	public static readonly Color TopBarRecording = PrimaryGreen;
	public static readonly Color TopBarRecordingDark = Color.FromArgb(129, 163, 50);
	public static readonly Color TopBarPause = SecondarySummer;
	public static readonly Color TopBarPauseDark = Color.FromArgb(213, 181, 0);
	public static readonly Color TopBarResultMeasured = SecondaryTeal;
	public static readonly Color TopBarResultMeasuredDark = Color.FromArgb(99, 135, 133);

	// Cell / table
	public static readonly Color TableHeaderArrowColor = Color.FromArgb(153, 167, 153);
	public static readonly Color TableHeaderArrowColorDark = BKColorGrey224;
	public static readonly Color BaseAnnotationCellButtonBackground = Color.FromArgb(131, 166, 50);
	public static readonly Color BaseAnnotationCellButtonBackgroundDark = TopBarRecordingDark;
	public static readonly Color CellBackgroundColor = Color.FromArgb(255, 255, 255);
	public static readonly Color CellBackgroundColorDark = Color.FromArgb(28, 28, 28);

	// Edit image tint
	public static readonly Color EditImageTint = Color.FromArgb(47, 87, 135);
	public static readonly Color EditImageTintDark = Color.FromArgb(160, 188, 222);

	#endregion

	#region Plot colors (for plot lines/series)

	/// <summary>
	/// The first entry has the same RGB as LightBlue. SecondaryRedCombi and PrimaryGreen must stay
	/// declared above this array for the initializer to see their values.
	/// </summary>
	private static Color[] _plotColors =
		new Color[] { Color.FromArgb(0, 112, 192), SecondaryRedCombi, PrimaryGreen };

	/// <summary>
	/// Indexes 0 to 2 return their own entry, and any index of 3 or more falls back to the first
	/// entry, e.g. index 5 gives (0, 112, 192).
	/// </summary>
	public static Color GetPlotColor(int index) =>
		index < _plotColors.Length ? _plotColors[index] : _plotColors[0];

	public static readonly Color PlotGridLines = Color.FromArgb(213, 222, 214);
	public static readonly Color PlotGridLinesDark = BKColorGrey64;
	public static readonly Color PlotAxisLines = Color.FromArgb(196, 204, 197);
	public static readonly Color AxisTextColor = Color.FromArgb(136, 152, 140);
	public static readonly Color AxisTextColorDark = BKColorGrey144;

	#endregion

	#region Band color logic

	/// <summary>
	/// Gets the color for a band that fits the given name.
	/// </summary>
	public static Color GetBandColor(string name)
	{
		// Uses index -1, so the result never goes through Map and the band count 33 has no effect.
		// Custom settings are still consulted, but without a parameter order the post-processing
		// dictionary is never used.
		return GetBandColor(name, -1, 33, false, null);
	}

	/// <summary>Lower bound of the band color mapping.</summary>
	private const double CpbMapMin = 0.25;

	/// <summary>Upper bound of the band color mapping.</summary>
	private const double CpbMapMax = 0.75;

	/// <summary>
	/// Gets a dictionary of the current color settings for graphs with line graphs.
	/// </summary>
	public static Dictionary<string, GraphSettings> LineGraphStyles { get; set; }

	/// <summary>
	/// Gets a dictionary of the current color settings in the post-processing.
	/// </summary>
	public static Dictionary<string, GraphSettings> PostProcessingGraphColors { get; set; }

	/// <summary>
	/// Gets a dictionary of the current color settings in a profile.
	/// </summary>
	public static Dictionary<string, GraphSettingsParameter> ProfileGraphColors { get; set; }

	/// <summary>
	/// Gets a dictionary of the current color settings in a spectrum.
	/// </summary>
	public static Dictionary<string, GraphSettingsParameter> SpectrumGraphColors { get; set; }

	/// <summary>
	/// Gets the color for a band that fits the given name.
	/// </summary>
	public static Color GetBandColor(string name, int index, int noOfBands, bool isGettingInitialBandColor = false, Dictionary<string, string> PostProcessingParameterOrder = null)
	{
		// All channels start at 0, so a name that no rule matches comes out black (0, 0, 0), and
		// that black also skips the inversion step further down.
		var r = (byte)0x00;
		var g = (byte)0x00;
		var b = (byte)0x00;
		// Only the switch default clears this, and it decides whether the fallback prefix checks
		// run.
		var FoundBand = true;

		#region Check for user settings with custom graph colors.

		// GetInitialBandColor skips this whole block, so it gets the built-in color whatever the
		// user has configured.
		if (!isGettingInitialBandColor)
		{
			var colStringCombined = string.Empty;

			// The slice takes the eight characters that end just before the last one, so a name
			// longer than 10 whose characters before its final one are "12:30:00" qualifies. Names
			// with "$" or "Mov" (case-sensitive here) qualify too, but only when a parameter order
			// is passed; otherwise they go to the profile/spectrum lookup below.
			if (((name.Length > 10 && TimeSpan.TryParse(name[(name.Length - 9)..(name.Length - 1)], out _))
				|| name.Contains("$") || name.Contains("Mov")) && PostProcessingParameterOrder != null)
			{
				// The predicate form of IndexOf gives the name's position among the dictionary's
				// entries in enumeration order. The code treats -1 as not found, which leaves no
				// custom color.
				var itemIndex = PostProcessingParameterOrder.IndexOf(c => c.Key == name);
				if (itemIndex != -1)
				{
					// Positions become one-based and are capped at ten: position 0 reads
					// "Parameter1" and position 12 reads "Parameter10", so every parameter past
					// the tenth shares that setting.
					var checkIndex = itemIndex + 1 <= 10 ? itemIndex + 1 : 10;
					var labelForColor = $"Parameter{checkIndex}";

					// A non-blank Value wins over DefaultValue. A null dictionary or a missing key
					// leaves the string empty, which hands over to the built-in rules.
					colStringCombined = PostProcessingGraphColors != null && PostProcessingGraphColors.TryGetValue(labelForColor, out var graphSettings)
							 ? string.IsNullOrWhiteSpace(graphSettings.Value)
							   ? graphSettings.DefaultValue : graphSettings.Value
							 : string.Empty;
				}
			}
			else
			{
				// Removing the case-sensitive "Fast" and "2nd" lets variants share one settings
				// key, e.g. "X2nd" looks up "X".
				var sTemp = name.Replace("Fast", "").Replace("2nd", "");
				// Unbanded names (index -1) without "CPB" read the profile settings. Any banded
				// call or CPB name reads the spectrum settings, with the same
				// Value-over-DefaultValue rule.
				colStringCombined = index == -1 && sTemp.Contains("CPB") == false
						? ProfileGraphColors != null && ProfileGraphColors.TryGetValue(sTemp, out var graphSettings)
						  ? string.IsNullOrWhiteSpace(graphSettings.GraphSetting.Value)
							? graphSettings.GraphSetting.DefaultValue : graphSettings.GraphSetting.Value
						  : string.Empty
						: SpectrumGraphColors != null && SpectrumGraphColors.TryGetValue(sTemp, out var graphSettings2)
						  ? string.IsNullOrWhiteSpace(graphSettings2.GraphSetting.Value)
							? graphSettings2.GraphSetting.DefaultValue : graphSettings2.GraphSetting.Value
						  : string.Empty;
			}

			if (colStringCombined != string.Empty)
			{
				// Get the channel combinations, colors.
				var combinedColor = GeneralHelper.ToColor(colStringCombined, ',');
				// The channels are copied so Map can rebuild an OxyColor, and whatever alpha
				// ToColor produced survives only on the unbanded return just below.
				r = combinedColor.R;
				g = combinedColor.G;
				b = combinedColor.B;
				if (index <= -1) return combinedColor;
				// The top of the range is noOfBands - 1, e.g. 33 bands map indexes 0 to 32; for a
				// single band it stays 1 rather than 0, so that range is not zero-wide. Map's
				// alpha is dropped and the returned color is opaque.
				var c = OxyColor.FromRgb(r, g, b).Map(index, 0, noOfBands > 1 ? noOfBands - 1 : noOfBands, CpbMapMin, CpbMapMax);
				return Color.FromArgb(c.R, c.G, c.B);
			}
		}
		#region Broadband
		// Because name is reassigned, the switch, the fallback checks and the inversion test all
		// see the uppercased name without CPB or FAST, e.g. "LAeqCPB" becomes "LAEQ".
		name = name.ToUpperInvariant().Replace("CPB", "").Replace("FAST", "");
		// Cases are tried top to bottom and the first match wins, so order decides overlapping
		// prefixes: "WINDSPEEDMIN" stops at the MIN case, while a plain "WINDSPEED" reaches the
		// generic wind-speed case.
		switch (name)
		{
			case "NONE":
				r = 255;
				g = 255;
				b = 255;
				break;
			case "DUMMYID":
				return White;
			// && binds tighter than ||, so this matches a wind-speed name containing MIN or any
			// LN1 name. LN1 to LN7 step through greys from 50 to 200.
			case var s when s.StartsWith("WINDSPEED") && s.Contains("MIN") || s.StartsWith("LN1"):
				r = 50;
				g = 50;
				b = 50;
				break;
			case var s when s.StartsWith("WINDSPEED") && s.Contains("MAX") || s.StartsWith("LN2"):
				r = 75;
				g = 75;
				b = 75;
				break;
			case var s when s.StartsWith("WINDSPEED") && s.Contains("AVG") || s.StartsWith("LN3"):
				r = 100;
				g = 100;
				b = 100;
				break;
			case var s when s.StartsWith("WINDSPEED") || s.StartsWith("LN4"):
				r = 120;
				g = 125;
				b = 125;
				break;
			case var s when s.StartsWith("LN5"):
				r = 150;
				g = 150;
				b = 150;
				break;
			case var s when s.StartsWith("LN6"):
				r = 175;
				g = 175;
				b = 175;
				break;
			case var s when s.StartsWith("LN7"):
				r = 200;
				g = 200;
				b = 200;
				break;
			case var s when s.StartsWith("LAPEAK") || s.StartsWith("LBPEAK") || s.StartsWith("LCPEAK")
						 || s.StartsWith("LGPEAK") || s.StartsWith("LZPEAK") || s.StartsWith("PRESSURE") || s.StartsWith("PEAKVIBRATION"):
				r = 178;
				g = 162;
				b = 199;
				break;
			// LAFMIN and LASMIN (MIN right after the prefix) are left to their own cases below.
			case var s when (s.StartsWith("LAFMAX") || s.StartsWith("LBFMAX") || s.StartsWith("LCFMAX")
						 || s.StartsWith("LGFMAX") || s.StartsWith("LZFMAX") || s.StartsWith("T20ROOM")
						 || s.StartsWith("SOUNDPOWER") || s.StartsWith("TEMPERATURE")
						 || s.StartsWith("LAF") || s.StartsWith("LBF") || s.StartsWith("LCF")
						 || s.StartsWith("LGF") || s.StartsWith("LZF") || s.StartsWith("FMAXVIBRATION")
						 || s.StartsWith("FVIBRATION")) && s.IndexOf("MIN") != 3:
				r = 192;
				// Apart from the MAX forms, the short LAF to LZF prefixes send any other fast name
				// here too, e.g. "LAFEQ" gets (192, 80, 77), as do T20ROOM, SOUNDPOWER and
				// TEMPERATURE names.
				g = 80;
				b = 77;
				break;
			// The same guard on MIN at index 3 applies: "LASMAX" gets (99, 36, 35), while "LASMIN"
			// skips this case and reaches the (0, 64, 64) case below.
			case var s when (s.StartsWith("LASMAX") || s.StartsWith("LBSMAX") || s.StartsWith("LCSMAX")
						 || s.StartsWith("LGSMAX") || s.StartsWith("LZSMAX") || s.StartsWith("LAS")
						 || s.StartsWith("LBS") || s.StartsWith("LCS") || s.StartsWith("LGS") || s.StartsWith("LZS")
						 || s.StartsWith("SMAXVIBRATION") || s.StartsWith("SVIBRATION")) && s.IndexOf("MIN") != 3:
				r = 99;
				g = 36;
				b = 35;
				break;
			// "LAIMAX" starts with "LA" but matches none of the earlier prefixes, so it reaches
			// this case. Its color equals the SIL fallback below.
			case var s when s.StartsWith("LAIMAX") || s.StartsWith("LG10MAX"):
				r = 95;
				g = 73;
				b = 122;
				break;
			case var s when s.StartsWith("LAFMIN") || s.StartsWith("LBFMIN") || s.StartsWith("LCFMIN")
						 || s.StartsWith("LGFMIN") || s.StartsWith("LZFMIN") || s.StartsWith("FMINVIBRATION"):
				r = 45;
				g = 211;
				b = 45;
				break;
			case var s when s.StartsWith("LASMIN") || s.StartsWith("LBSMIN") || s.StartsWith("LCSMIN")
						 || s.StartsWith("LGSMIN") || s.StartsWith("LZSMIN") || s.StartsWith("HUMIDITY")
						 || s.StartsWith("SMINVIBRATION"):
				r = 0;
				g = 64;
				b = 64;
				break;
			case var s when s.StartsWith("LG10MIN") || s.StartsWith("LAIMIN"):
				r = 0;
				g = 128;
				b = 128;
				break;
			case var s when s.StartsWith("LAEQ") || s.StartsWith("LBEQ") || s.StartsWith("LCEQ")
						 || s.StartsWith("LGEQ") || s.StartsWith("LZEQ") || s.StartsWith("RAINFALL")
						 || s.StartsWith("LINEARVIBRATION"):
				r = 0;
				g = 112;
				b = 192;
				break;
			case var s when s.StartsWith("REPORT"):
				r = 0;
				g = 64;
				b = 64;
				break;
			case var s when s.StartsWith("CUMULATIVE"):
				r = 0;
				g = 32;
				b = 96;
				break;
			case var s when s.StartsWith("LEVEL"):
				r = 192;
				g = 0;
				b = 0;
				break;
			case var s when s.StartsWith("T30ROOM"):
				r = 79;
				g = 129;
				b = 189;
				break;
			case var s when s.StartsWith("EDTROOM"):
				r = 118;
				g = 146;
				b = 60;
				break;
			// Any other name leaves the channels at 0 and goes on to the fallback checks.
			default:
				FoundBand = false;
				break;
		}
		#endregion

		// These are separate ifs, not else-ifs, so a later match overwrites an earlier one.
		// Several set only g and b and keep r from an earlier match or from 0, e.g. "FMAXX"
		// becomes (0, 154, 51).
		if (!FoundBand)
		{
			// "100 MS" is matched with its space, so the stripped, uppercased name must contain
			// exactly that text at its start.
			var startsWith100Ms = name.ToUpperInvariant().StartsWith("100 MS");

			if (startsWith100Ms)
			{
				r = 0;
				g = 96;
				b = 96;
			}

			if (name.ToUpperInvariant().StartsWith("LA"))
			{
				r = 238;
				g = 0;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("LZ"))
			{
				r = 186;
				g = 0;
				b = 0;
			}

			// (0, 0, 0) is the same as the unmatched value, so LC fallback names come out black
			// and are never inverted.
			if (name.ToUpperInvariant().StartsWith("LC"))
			{
				r = 0;
				g = 0;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("SMAX"))
			{
				r = 0;
				g = 64;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("FMAX"))
			{
				g = 154;
				b = 51;
			}

			if (name.ToUpperInvariant().StartsWith("IMAX"))
			{
				g = 204;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("SMIN"))
			{
				g = 0;
				b = 204;
			}

			if (name.ToUpperInvariant().StartsWith("FMIN"))
			{
				g = 0;
				b = 102;
			}

			if (name.ToUpperInvariant().StartsWith("IMIN"))
			{
				g = 102;
				b = 255;
			}

			if (name.ToUpperInvariant().StartsWith("PEAK"))
			{
				g = 255;
				b = 153;
			}

			// "EQ", "IEQ" and "LEQ" are distinct prefixes, so each sets its own color. "EQX" keeps
			// r at 0 and gives (0, 153, 0).
			if (name.ToUpperInvariant().StartsWith("EQ"))
			{
				g = 153;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("IEQ"))
			{
				g = 0;
				b = 170;
			}

			if (name.ToUpperInvariant().StartsWith("LEQ"))
			{
				r = 170;
				g = 32;
				b = 0;
			}

			if (name.ToUpperInvariant().StartsWith("SIL"))
			{
				r = 95;
				g = 73;
				b = 122;
			}

			if (name.ToUpperInvariant().StartsWith("PSIL"))
			{
				r = 146;
				g = 205;
				b = 220;
			}

			if (name.ToUpperInvariant().StartsWith("FFT"))
			{
				r = 0;
				g = 32;
				b = 96;
			}
			// A name starting with "MAX" gets (192, 0, 0), the same color as LEVEL names.
			if (name.ToUpperInvariant().StartsWith("MAX"))
			{
				r = 192;
				g = 0;
				b = 0;
			}
		}
		// Inversion runs only for a non-black color whose name passes the same time-suffix test as
		// above or contains "$MOVING$" or "MOV" in the uppercased name. Unlike the settings
		// lookup, it does not need a parameter order. For example, LAEQ (0, 112, 192) with a time
		// suffix becomes (255, 143, 63).
		if (r != 0 || g != 0 || b != 0)
			if ((name.Length > 10 && TimeSpan.TryParse(name[(name.Length - 9)..(name.Length - 1)], out _)) || name.Contains("$MOVING$") || name.Contains("MOV"))
			{
				// 255 minus a byte stays within 0 to 255, so these casts never wrap.
				r = (byte)(255-r);
				g = (byte)(255-g);
				b = (byte)(255-b);
			}
		// Unbanded calls return the opaque built-in color directly, and any index below -1 takes
		// this path too.
		if (index <= -1) return Color.FromArgb(r, g, b);
		// This follows the same range rule as the custom path: 10 bands map indexes 0 to 9 with
		// CpbMapMin and CpbMapMax as the bounds, and only R, G and B of the result are kept.
		var col = OxyColor.FromRgb(r, g, b).Map(index, 0, noOfBands > 1 ? noOfBands - 1 : noOfBands, CpbMapMin, CpbMapMax);
		return Color.FromArgb(col.R, col.G, col.B);

		#endregion
	}

	// Band color logic ends here

	/// <summary>
	/// Gets the default color for a band that fits the given name,
	/// ignoring any custom graph color settings.
	/// </summary>
	public static Color GetInitialBandColor(string name)
	{
		// Passing index -1 returns the base color unmapped. The result equals GetBandColor(name)
		// whenever no custom setting exists for the name.
		return GetBandColor(name, -1, 33, true);
	}
#endregion
}
