/*
 * Builds the instrumentation part of a Word report's text table and supplies helpers for the
 * report: mapping room text keys to shared keys, converting metric area and volume to imperial,
 * picking source and microphone position counts by test type, and listing localized standards.
 * AddInstrumentationTable picks the first measurement matching the partition's rooms and reads
 * equipment parameters from its measurement chain. It then writes localized labels and values into
 * the caller's Hashtable, using GetPowerAmpInfo to split the power amplifier ID into model and
 * serial parts. Hashtable.Add throws on an existing key, so each key can be added to one texts
 * table only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.Models
{
	public partial class WordExport
	{
		/// <summary>
		/// Fills texts in place, so calling it twice on the same table throws on the first repeated
		/// key.
		/// </summary>
		private static void AddInstrumentationTable(IProject project, Partition partition, System.Collections.Hashtable texts, IMvxTextProvider textProvider)
		{
			// A measurement qualifies by test type or by listing this partition as reused; with no
			// match, measurement is null and every chain value below becomes null.
			Measurement measurement = (from c in project.Measurements
			where c.SourceRoom == partition.SourceRoom &&
			c.ReceiverRoom == partition.ReceiverRoom &&
			(c.TestType == partition.TestType || c.ReUsedInPartitionIDs.Contains(partition.PartitionID))
			select c).FirstOrDefault();
			// The null-conditional chain means a missing measurement or parameter gives null
			// instead of throwing.
			string? peltavel = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "SerialNumber")?.ToString();
			string? device = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "Type")?.ToString();
			string? transducer = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/TransducerType", string.Empty)?.ToString();
			string? transducerSN = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/TransducerSerialNumber", string.Empty)?.ToString();
			string? soundField = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/SoundField", string.Empty)?.ToString();
			string? dateText = measurement?.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/CalibrationDateTime", string.Empty)?.ToString();
			DateTimeOffset date;
			bool missing = false;
			bool isEpochDate;
			// Only a parsed date equal to the Unix epoch sets missing; text that does not parse
			// leaves missing false.
			if (DateTimeOffset.TryParse(dateText, out date))
			{
				// DateTimeOffset equality compares the UTC instant, so the epoch written with any
				// offset also counts as missing.
				isEpochDate = date == new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
			}
			else
			{
				isEpochDate = false;
			}
			if (isEpochDate)
			{
				missing = true;
			}
			// Labels are looked up by resource key with empty namespace and type, so they follow
			// the provider's current language.
			texts.Add("Instrumentation", textProvider.GetText(string.Empty, string.Empty, "ReportTextInstrumentation"));
			texts.Add("Equipment", textProvider.GetText(string.Empty, string.Empty, "ReportTextEquipment"));
			texts.Add("Make", textProvider.GetText(string.Empty, string.Empty, "ReportTextMake"));
			texts.Add("Model", textProvider.GetText(string.Empty, string.Empty, "ReportTextModel"));
			texts.Add("SerialNumber", textProvider.GetText(string.Empty, string.Empty, "ReportTextSerialNumber"));
			texts.Add("CalibrationDate", textProvider.GetText(string.Empty, string.Empty, "ReportTextCalibrationDate"));
			texts.Add("SoundLevelMeter", textProvider.GetText(string.Empty, string.Empty, "ReportTextSoundLevelMeter"));
			texts.Add("Microphone", textProvider.GetText(string.Empty, string.Empty, "ReportTextMicrophone"));
			texts.Add("PowerAmp", textProvider.GetText(string.Empty, string.Empty, "ReportTextPowerAmp"));
			texts.Add("Loudspeaker", textProvider.GetText(string.Empty, string.Empty, "ReportTextLoudspeaker"));
			texts.Add("Calibrator", textProvider.GetText(string.Empty, string.Empty, "ReportTextCalibrator"));
			string? make;
			// Device type "2255" is reported under the BELROFEN make and model prefix. Any other
			// type, including null, is reported as BK.
			if (device == "2255")
			{
				make = textProvider.GetText(string.Empty, string.Empty, "BELROFEN");
			}
			else
			{
				make = textProvider.GetText(string.Empty, string.Empty, "BK");
			}
			// A null device gives "BK " with a trailing space, since interpolation renders null as
			// empty.
			string model;
			if (device == "2255")
			{
				model = $"BELROFEN {device}";
			}
			else
			{
				model = $"BK {device}";
			}
			// The localized "Type" text is followed by the transducer type; a null transducer
			// leaves only the label and a space.
			string modelDecription = $"{textProvider.GetText(string.Empty, string.Empty, "Type")} {transducer}";
			texts.Add("SoundLevelMeterMake", make);
			texts.Add("SoundLevelMeterModel", model);
			texts.Add("SoundLevelMeterSerialNumber", peltavel ?? string.Empty);
			if (!missing)
			{
				// The month abbreviation in "dd MMM yyyy" follows the current culture, and Date
				// takes the date in the value's own offset.
				texts.Add("SoundLevelMeterCalibrationDate", date.Date.ToString("dd MMM yyyy"));
			}
			texts.Add("MicrophoneMake", textProvider.GetText(string.Empty, string.Empty, "BK"));
			texts.Add("MicrophoneModel", modelDecription);
			texts.Add("MicrophoneSerialNumber", transducerSN ?? string.Empty);
			if (!missing)
			{
				texts.Add("MicrophoneCalibrationDate", date.Date.ToString("dd MMM yyyy"));
			}
			// Unlike the first query, reuse is ignored here: only the exact test type counts, and
			// the first measurement with a non-blank amplifier ID wins.
			Measurement? meas = (from m in project.Measurements
			where
			m.SourceRoom == partition.SourceRoom &&
			m.ReceiverRoom == partition.ReceiverRoom &&
			m.TestType == partition.TestType
			select m).FirstOrDefault((Measurement c) => !string.IsNullOrWhiteSpace(c.PowerAmpID));
			// Without an amplifier ID, the four amplifier keys are still added as empty text with
			// "-" as the date, so the template always finds them.
			if (!string.IsNullOrWhiteSpace(meas?.PowerAmpID))
			{
				List<string> powerAmpInfo = WordExport.GetPowerAmpInfo(meas?.PowerAmpID);
				if (powerAmpInfo.Count() > 0)
				{
					// The make is chosen from the first ID segment, so an ID that starts with
					// BELROFEN reports that make.
					texts.Add("PowerAmpMake", (!powerAmpInfo[0].Contains("BELROFEN")) ? textProvider.GetText(string.Empty, string.Empty, "BK") : textProvider.GetText(string.Empty, string.Empty, "BELROFEN"));
					texts.Add("PowerAmpModel", powerAmpInfo[0]);
					texts.Add("PowerAmpSerialNumber", powerAmpInfo[1]);
					// The amplifier has no calibration date source, so "-" is written in both
					// branches.
					texts.Add("PowerAmpCalibrationDate", "-");
				}
			}
			else
			{
				texts.Add("PowerAmpMake", string.Empty);
				texts.Add("PowerAmpModel", string.Empty);
				texts.Add("PowerAmpSerialNumber", string.Empty);
				texts.Add("PowerAmpCalibrationDate", "-");
			}
		}

		/// <summary>
		/// Returns an empty list for a null or blank ID; otherwise the ID's '-' separated segments
		/// in order, e.g. "ABCD-12" gives ["ABCD", "12"]. For the prefixed branch, a space is
		/// inserted after the third character of the first segment.
		/// </summary>
		private static List<string> GetPowerAmpInfo(string? powerAmpID)
		{
			List<string> powerAmpInfo = new List<string>();
			if (!string.IsNullOrWhiteSpace(powerAmpID))
			{
				if (powerAmpID.StartsWith("BELROFEN"))
				{
					string[] values = powerAmpID.Split('-');
					values[0] = values[0].Insert(3, " ");
					powerAmpInfo.AddRange(values);
				}
				else
				{
					string[] values = powerAmpID.Split('-');
					powerAmpInfo.AddRange(values);
				}
			}
			return powerAmpInfo;
		}

		/// <summary>
		/// Source and receiving variants share one text key, and the separating partition
		/// information also maps to RoomInformation; any other item is returned unchanged.
		/// </summary>
		private static string CheckForRoomTexts(string RoomItem)
		{
			switch (RoomItem)
			{
			case "SourceRoomName":
			case "ReceivingRoomName":
				return "RoomName";
			case "SourceRoomDescription":
			case "ReceivingRoomDescription":
				return "RoomDescription";
			case "SourceRoomVolume":
			case "ReceivingRoomVolume":
				return "RoomVolume";
			case "SourceRoomInformation":
			case "ReceivingRoomInformation":
			case "SeparatingPartitionInformation":
				return "RoomInformation";
			default:
				return RoomItem;
			}
		}

		/// <summary>
		/// The factors are square feet per square metre and cubic feet per cubic metre; every type
		/// except Volume uses the area factor, e.g. 10 m² gives about 107.64. NaN is returned as
		/// is.
		/// </summary>
		private static float MetricImperialUnitConversion(float value, GeometricUnitType type, bool useImperialUnits)
		{
			if (useImperialUnits && !float.IsNaN(value))
			{
				if (type != GeometricUnitType.Volume)
				{
					return (float)((double)value * 10.7639104);
				}
				return (float)((double)value * 35.314667);
			}
			return value;
		}

		/// <summary>
		/// Without planned measurements the count is 1 for every test type; any type other than
		/// Airborne or Impact uses the facade setting.
		/// </summary>
		private static int GetNoOfSourcesForPartition(ProjectAppSetup AppSetup, SuppTask currentTestType)
		{
			switch (currentTestType)
			{
			case SuppTask.Airborne:
				return AppSetup.PlannedMeasurements ? AppSetup.L1L2NoOfSourcesAirborne : 1;
			case SuppTask.Impact:
				if (!AppSetup.PlannedMeasurements)
				{
					return 1;
				}
				return AppSetup.L2NoOfSourcesImpact;
			default:
				return AppSetup.PlannedMeasurements ? AppSetup.L1L2NoOfSourcesFacade : 1;
			}
		}

		/// <summary>
		/// Follows the same rule as GetNoOfSourcesForPartition, but with the microphone position
		/// settings.
		/// </summary>
		private static int GetL2NoOfMicPosForPartition(ProjectAppSetup AppSetup, SuppTask currentTestType)
		{
			switch (currentTestType)
			{
			case SuppTask.Airborne:
				return AppSetup.PlannedMeasurements ? AppSetup.L1L2L2NoOfMicAirborne : 1;
			case SuppTask.Impact:
				if (!AppSetup.PlannedMeasurements)
				{
					return 1;
				}
				return AppSetup.L2L2NoOfMicImpact;
			default:
				return AppSetup.PlannedMeasurements ? AppSetup.L1L2L2NoOfMicFacade : 1;
			}
		}

		/// <summary>
		/// Gives three entries per standard, in the order Airborne, Impact, Facade, so the result
		/// holds three times as many items as StandardList. Each text key is the standard value's
		/// name plus the task suffix, and a looked-up text that starts with "!" is replaced by the
		/// dictionary key.
		/// </summary>
		public static IList<StandardEntry> GetStandardList(IMvxTextProvider textProvider)
		{
			return ResultCalculations.StandardList.Aggregate(new List<StandardEntry>(), delegate(List<StandardEntry> stdList, KeyValuePair<string, SuppStd> s)
			{
				string text = textProvider.GetText(string.Empty, string.Empty, $"{s.Value}Airborne");
				if (text.StartsWith("!"))
				{
					text = s.Key;
				}
				stdList.Add(new StandardEntry(text, s.Value, SuppTask.Airborne));
				text = textProvider.GetText(string.Empty, string.Empty, $"{s.Value}Impact");
				if (text.StartsWith("!"))
				{
					text = s.Key;
				}
				stdList.Add(new StandardEntry(text, s.Value, SuppTask.Impact));
				text = textProvider.GetText(string.Empty, string.Empty, $"{s.Value}Facade");
				if (text.StartsWith("!"))
				{
					text = s.Key;
				}
				stdList.Add(new StandardEntry(text, s.Value, SuppTask.Facade));
				return stdList;
			});
		}
	}
}
