/*
 * Extends measurement metadata with list-display state, defines progress arguments for an import,
 * and orders annotation info by time stamp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class MeasurementMetadataEx : MeasurementMetadata
	{
		bool _isLoaded = false;

		public DateTime DayDate { get; set; }
		public Int32 Index { get; set; }
		/// <summary>
		/// Each set, even to the same value, runs LoadMeasurementList with this item and then
		/// rebuilds the count text.
		/// </summary>
		public bool IsLoaded
		{
			get => _isLoaded;
			set
			{
				_isLoaded = value;
				LoadMeasurementList?.Execute(this);

				var measurementCount = (MeasurementData == null ? 0 : MeasurementData.MeasurementCount) + AnnotationCount;
				// The count is the measurement count (0 without MeasurementData) plus
				// AnnotationCount; e.g. 3 + 2 shows "(5)" while not loaded, and the text is empty
				// once loaded or when the sum is -1.
				MeasurementCountText = !_isLoaded && measurementCount != -1 ? $"({measurementCount})" : "";
			}
		}

		String _measurementCountText = null;
		public String MeasurementCountText
		{
			get => _measurementCountText;
			set
			{
				SetProperty(ref _measurementCountText, value);
			}
		}

		public MeasurementData MeasurementData { get; set; }
		public Models.Annotation Annotation { get; set; }
		public ICommand LoadMeasurementList { get; set; }

		public bool ValidData { get; set; }

		public bool ValidMeasurementNumber => ValidData && MeasurementData != null;

		/// <summary>
		/// TimeSpan.MinValue marks an elapsed time that is not set.
		/// </summary>
		public bool ElapsedTimeValid => ElapsedTime != TimeSpan.MinValue;
		public int AnnotationCount { get; set; }
	}

	public class ProgressImportEventArgs : EventArgs
	{
		public int CurrentMeasurement { get; set; }
		public int MeasurementCount { get; set; }

		public String MeasurementName { get; set; } = string.Empty;
	}

	public class AnnotationsFromSlmInfoComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			// Returns 1 whichever side is null.
			if (x == null || y == null)
				return 1;
			AnnotationsFromSlmInfo slmFirst = (AnnotationsFromSlmInfo)x;
			AnnotationsFromSlmInfo slmSecond = (AnnotationsFromSlmInfo)y;

			// Compares the second with the first, so later time stamps sort first; any other
			// argument type fails the casts above.
			return DateTime.Compare(slmSecond.AnnotationTimeStamp, slmFirst.AnnotationTimeStamp);
		}
	}
}
