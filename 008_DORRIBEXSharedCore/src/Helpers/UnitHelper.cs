using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;

namespace DORRIBEX.Shared.Core.Helpers;

public class VibrationUnitItem
{
	public VibrationUnitItem(VibrationUnitType unit, string name)
	{
		Unit = unit;
		Name = name;
	}
	public VibrationUnitType Unit { get; private set; }
	public string Name { get; private set; }
}

public static class UnitHelper
{
	private static readonly ISettings _settings;

	// Sound unit constants with µPa: 20e-6 Pa2, used for logs
	public const string dBunitSound = "20 µPa";

	// Sound unit constants with pPa2: 400e-12 Pa2 (TIC calculations)
	public const string dBunitSoundPWR = "400 pPa²";

	// Sound unit constants for Power spectral density
	public const string dBunitSoundPSD = "400 pPa²/Hz";

	// Sound unit constants for Energy spectral density
	public const string dBunitSoundESD = "400 pPa²s/Hz";

	// Unit constants without reference values
	public const string UnitSound = "dB";

	// Reference values
	public const double dBreference20uPa = 20e-6;
	/// <summary>
	/// (20e-6)² = 4e-10 Pa², i.e. 400 pPa², the power reference.
	/// </summary>
	public const double dBreference400pPa = 20e-6 * 20e-6;
	public const double dBreferenceVibration = 1e-6;

	/// <summary>
	/// Conversion factor for PhysicalScale values between Metric (m/s²) and Imperial (g).
	/// Imperial value = Metric value / ImperialConversionFactor  (i.e. 1 g = 9.80665 m/s²)
	/// </summary>
	private const double ImperialConversionFactor = 9.80665;

	public static readonly VibrationUnitItem[] VibrationUnitItems = [
			new(VibrationUnitType.Metric, "SI"),
			new(VibrationUnitType.Imperial, "US/UK")
		];
	
	private static VibrationUnitType _vibrationUnit;

	#region Unit strings

	public static string UnitVibration => VibrationUnit == VibrationUnitType.Imperial ? "g" : "m/s²";
	public static string UnitVibrationPWR => VibrationUnit == VibrationUnitType.Imperial ? "g²" : "(m/s²)²";
	public static string UnitVibrationPSD => VibrationUnit == VibrationUnitType.Imperial ? "g²/Hz" : "(m/s²)²/Hz";
	public static string UnitVibrationESD => VibrationUnit == VibrationUnitType.Imperial ? "g²s/Hz" : "(m/s²)²s/Hz";

	#endregion Unit strings

	/// <summary>
	/// Returns the conversion factor for PhysicalScale values: 1 (Metric) or 9.80665 (Imperial).
	/// </summary>
	public static double GetUnitConversionFactor(VibrationUnitType vibrationUnit) => vibrationUnit == VibrationUnitType.Metric ? 1d : ImperialConversionFactor;

	/// <summary>
	/// Cached conversion factor of the active <see cref="VibrationUnit"/>.
	/// Hot-path friendly: property getter avoids a switch on every value.
	/// </summary>
	public static double UnitConversionFactor { get; private set; } = 1d;

	/// <summary>
	/// Runs on first use of any UnitHelper member, so the MvvmCross IoC container must already be
	/// set up by then.
	/// </summary>
	static UnitHelper()
	{
		var ioc = Mvx.IoCProvider;
		_settings = ioc.Resolve<ISettings>();
		if (_settings != null)
		{
			// The stored "VibrationUnit" flag is a bool: true means Imperial, and a missing value
			// means Metric.
			VibrationUnit = _settings.GetValue("VibrationUnit", false) ? VibrationUnitType.Imperial : VibrationUnitType.Metric;
		}
	}

	/// <summary>
	/// Updates the vibration unit according to the settings. Call after the settings have been changed.
	/// </summary>
	public static void UpdateVibrationUnit()
	{
		// Without settings, the unit keeps its current value.
		if (_settings != null)
		{
			VibrationUnit = _settings.GetValue("VibrationUnit", false) ? VibrationUnitType.Imperial : VibrationUnitType.Metric;
		}
	}

	public static VibrationUnitType VibrationUnit
	{
		get => _vibrationUnit;
		set
		{
			_vibrationUnit = value;
			// Always go through this setter so the cached factor stays in step; e.g. in Imperial,
			// 19.6133 m/s² / 9.80665 = 2 g.
			UnitConversionFactor = _vibrationUnit == VibrationUnitType.Metric ? 1d : ImperialConversionFactor;
		}
	}
}
