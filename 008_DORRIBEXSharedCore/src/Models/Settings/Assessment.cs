/*
 * Models one named assessment with change notification. It holds an ordered list of calculation
 * IDs and manual overrides for table cells, each keyed as row key, pipe, column key. Mutators
 * change the list or dictionary in place and raise PropertyChanged themselves, since an in-place
 * change notifies nobody otherwise. Override values in known columns are rewritten as
 * invariant-culture text on the way in, whether set singly or as a whole dictionary.
 */
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Models.Settings
{
	public class Assessment : MvxNotifyPropertyChanged
	{
		private string _name;
		private int _number;
		private string _id;
		private bool _zoomToDuration;

		private List<string> _calculationParts = new List<string>();
		private Dictionary<string, string> _manualOverrides = new Dictionary<string, string>();

		public const string TotalRowKey = "TOTAL";

		public string Name
		{
			get => _name;
			set => SetProperty(ref _name, value);
		}

		public int Number
		{
			get => _number;
			set
			{
				SetProperty(ref _number, value);
				// ID follows Number with at least two digits: 5 gives "05" and 123 gives "123".
				ID = Number.ToString("00");
			}
		}

		public string ID
		{
			get => _id;
			set => SetProperty(ref _id, value);
		}

		public AssessmentSettings AssessmentSettings { get; set; }

		public bool ZoomToDuration
		{
			get => _zoomToDuration;
			set => SetProperty(ref _zoomToDuration, value);
		}

		public List<string> CalculationParts
		{
			get => _calculationParts;
			set => SetProperty(ref _calculationParts, value);
		}

		public Dictionary<string, string> ManualOverrides
		{
			get => _manualOverrides;
			// Stores a new ordinal-keyed, normalized copy rather than the caller's dictionary;
			// null becomes an empty dictionary.
			set => SetProperty(ref _manualOverrides, NormalizeManualOverrides(value));
		}

		public void Add(Calculation calculation)
		{
			if(calculation == null)
				return;

			// There is no duplicate check, so one ID can appear twice; Remove later deletes every
			// copy.
			CalculationParts.Add(calculation.ID);
			RaisePropertyChanged(nameof(CalculationParts));
		}

		public void Insert(int index, Calculation calculation)
		{
			if(calculation == null)
				return;

			// Out-of-range indexes are clamped instead of throwing: -2 inserts at the front, and
			// any index past Count appends.
			if(index < 0)
				index = 0;
			if(index > CalculationParts.Count)
				index = CalculationParts.Count;

			CalculationParts.Insert(index, calculation.ID);
			RaisePropertyChanged(nameof(CalculationParts));
		}

		public bool Remove(string calculationId)
		{
			if(string.IsNullOrEmpty(calculationId))
				return false;

			var removed = CalculationParts.RemoveAll(id => id == calculationId) > 0;
			if(removed)
			{
				RaisePropertyChanged(nameof(CalculationParts));

				if(_manualOverrides != null && _manualOverrides.Count > 0)
				{
					// The trailing pipe keeps prefix matches exact: removing "A1" drops "A1|LAeq"
					// but not "A10|LAeq".
					var prefix = calculationId + "|";
					var toRemove = _manualOverrides.Keys.Where(k => k != null && k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
					if(toRemove.Count > 0)
					{
						foreach(var key in toRemove)
							_manualOverrides.Remove(key);

						RaisePropertyChanged(nameof(ManualOverrides));
					}
				}
			}
			return removed;
		}

		public bool TryGetOverride(string rowKey, string columnKey, out string value)
		{
			value = null;
			if(_manualOverrides == null || string.IsNullOrEmpty(rowKey) || string.IsNullOrEmpty(columnKey))
				return false;

			return _manualOverrides.TryGetValue(BuildKey(rowKey, columnKey), out value);
		}

		public void SetOverride(string rowKey, string columnKey, string value)
		{
			if(string.IsNullOrEmpty(rowKey) || string.IsNullOrEmpty(columnKey))
				return;

			if(_manualOverrides == null)
				_manualOverrides = new Dictionary<string, string>();

			_manualOverrides[BuildKey(rowKey, columnKey)] = NormalizeOverrideValue(columnKey, value);
			RaisePropertyChanged(nameof(ManualOverrides));
		}

		public bool ClearOverride(string rowKey, string columnKey)
		{
			if(_manualOverrides == null)
				return false;
			if(string.IsNullOrEmpty(rowKey) || string.IsNullOrEmpty(columnKey))
				return false;

			var removed = _manualOverrides.Remove(BuildKey(rowKey, columnKey));
			if(removed)
				RaisePropertyChanged(nameof(ManualOverrides));

			return removed;
		}

		private static Dictionary<string, string> NormalizeManualOverrides(Dictionary<string, string> overrides)
		{
			if(overrides == null)
				return new Dictionary<string, string>();

			var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach(var kvp in overrides)
			{
				// The column key is the text after the last pipe, so "A1|LAeq" gives "LAeq"; a key
				// with no pipe is used whole.
				var separatorIndex = kvp.Key.LastIndexOf('|');
				var columnKey = separatorIndex >= 0 ? kvp.Key.Substring(separatorIndex + 1) : kvp.Key;
				normalized[kvp.Key] = NormalizeOverrideValue(columnKey, kvp.Value);
			}

			return normalized;
		}

		private static string NormalizeOverrideValue(string columnKey, string value)
		{
			if(string.IsNullOrEmpty(value))
				return value;

			switch(columnKey)
			{
				case "Duration":
					// Parsed durations lose fractions of a second, so "1:02:03.5" becomes
					// "01:02:03". Text that does not parse is kept unchanged.
					return TryParseDuration(value, out var durationValue)
						? FormatDurationInvariant(durationValue)
						: value;
				case "LAeq":
				case "CorrDuration":
				case "CorrTonality":
				case "CorrImpulsivity":
				case "CorrManual":
				case "LA90":
				case "LAr":
					// Numbers are rewritten with round-trip "R" formatting, so 1,5 entered under a
					// comma-decimal culture is stored as 1.5.
					return TryParseDouble(value, out var numericValue)
						? numericValue.ToString("R", CultureInfo.InvariantCulture)
						: value;
				default:
					return value;
			}
		}

		private static bool TryParseDouble(string text, out double value)
		{
			// The current culture is tried first. Under a comma-decimal culture "1.234" fails that
			// parse, since NumberStyles.Float allows no group separators, and the invariant parse
			// then reads it as 1.234.
			return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
			       double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		private static bool TryParseDuration(string text, out TimeSpan value)
		{
			return TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out value) ||
			       TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value);
		}

		private static string FormatDurationInvariant(TimeSpan value)
		{
			// A positive day count adds a day prefix, so one day and two hours formats as
			// "1.02:00:00".
			var format = value.Days > 0
				? @"d\.hh\:mm\:ss"
				: @"hh\:mm\:ss";

			return value.ToString(format, CultureInfo.InvariantCulture);
		}

		private static string BuildKey(string rowKey, string columnKey) => rowKey + "|" + columnKey;
	}
}
