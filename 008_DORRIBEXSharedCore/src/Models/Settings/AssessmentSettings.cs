/*
 * Holds the standard, reference period and background sum method for an assessment, raising change
 * notifications for each.
 */
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models.Settings
{
    public class AssessmentSettings : MvxNotifyPropertyChanged
    {
		private AssessmentStandards _standard;
		private ReferencePeriod _referencePeriod;
		private SumMethods _backgroundSumMethod;
			
		public AssessmentStandards Standard
		{
			get => _standard;
			set => SetProperty(ref _standard, value);
		}

		public ReferencePeriod ReferencePeriod
		{
			get => _referencePeriod;
			set
			{
				// ReferenceDuration is derived from ReferencePeriod, so its event fires only when
				// the period actually changes.
				if(SetProperty(ref _referencePeriod, value))
					RaisePropertyChanged(nameof(ReferenceDuration));
			}
		}

		public SumMethods BackgroundSumMethod
		{
			get => _backgroundSumMethod;
			set => SetProperty(ref _backgroundSumMethod, value);
		}

        /// <summary>
        /// Day maps to one hour; any other period maps to 15 minutes.
        /// </summary>
        public TimeSpan ReferenceDuration => ReferencePeriod == ReferencePeriod.Day ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15);
    }
}
