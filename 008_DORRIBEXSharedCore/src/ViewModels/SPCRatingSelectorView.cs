/*
 * Holds one averaged row of a rating overview together with the per-position rows beneath it, and
 * relays their events upward. Setting OverViewPositions detaches handlers from the old collection,
 * attaches them to every position already in the new one, and keeps attaching as items are added
 * later. A position's Selected change becomes SelectedPositionChanged, and a position's status
 * click is re-raised as this model's StatusClickedEvent, the same event a click on the row's own
 * status raises. Frequency is copied down to every position, while FrequencyValue and Status are
 * looked up in Spectrum at that frequency, so a change to Frequency, Spectrum or SPCResultValue
 * re-notifies both.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCOverviewAverageModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Carries the status code of whichever row was clicked, this average row or one of its
        /// positions.
        /// </summary>
        public event EventHandler<long> StatusClickedEvent;
        public event EventHandler SelectedPositionChanged;
        public event EventHandler AverageClickedEvent;

        private string _localizedAverage;
        public string LocalizedAverage
        {
            get => _localizedAverage;
            set => SetProperty(ref _localizedAverage, value);
        }

        string _frequency;
        public string Frequency
        {
            get => _frequency;
            set
            {
                // OverViewPositions must already be set, because the new frequency is copied to
                // each position before any notification; FrequencyValue and Status are re-raised
                // since both are looked up by this frequency.
                _frequency = value;
                foreach (var overView in OverViewPositions)
                    overView.Frequency = value;

                RaisePropertyChanged();
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }

        private CPBSpectrum _spectrum;
        public CPBSpectrum Spectrum
        {
            get => _spectrum;
            set
            {
                _spectrum = value;
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }

        private SPCResultValue _sPCResultValue;
        public SPCResultValue SPCResultValue
        {
            get => _sPCResultValue;
            set
            {
                _sPCResultValue = value;
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }

        public float FrequencyValue
        {
            get
            {
                // Without an axis descriptor or a frequency there is nothing to look up, so NaN is
                // returned instead of a number.
                if (Spectrum?.AxisDescriptor == null || string.IsNullOrEmpty(Frequency)) return float.NaN;
                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
                // Values begins at band AxisDescriptor.FirstValue, so the absolute band index is
                // shifted; for example FirstValue 10 and index 13 read Values[3]. A stored
                // float.MinValue marks an empty band and is reported as NaN.
                return Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] == float.MinValue ? float.NaN : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }

        private int _numberOfDecimals;
        public int NumberOfDecimals
        {
            get => _numberOfDecimals;
            set => SetProperty(ref _numberOfDecimals, value);
        }

        public long Status
        {
            get
            {
                // Returns 0 in the same cases where FrequencyValue gives NaN; otherwise it reads
                // Status with the same FirstValue offset.
                if (Spectrum?.AxisDescriptor == null || string.IsNullOrEmpty(Frequency)) return 0;
                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
                return Spectrum.Status[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }

        private string _unit;
        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        private SPCSingleValue _type;
        public SPCSingleValue Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        private MvxCommand _statusClickedCommand;
        /// <summary>
        /// Created once on first access; the lambda reads Status when it runs, so the status for
        /// the current frequency is sent, not the one at creation.
        /// </summary>
        public MvxCommand StatusClickedCommand => _statusClickedCommand ?? (_statusClickedCommand = new MvxCommand(() => StatusClicked(Status)));

        private MvxCommand _averageClickedCommand;
        public MvxCommand AverageClickedCommand => _averageClickedCommand ?? (_averageClickedCommand = new MvxCommand(() => AverageClicked()));


        private MvxObservableCollection<SPCOverviewPositionModel> _overViewPositions;
        public MvxObservableCollection<SPCOverviewPositionModel> OverViewPositions
        {
            get => _overViewPositions;
            set
            {
                // Handlers come off the previous collection's items before it is replaced, so old
                // positions no longer reach this model.
                UnsubscribeEvents(_overViewPositions);
                SetProperty(ref _overViewPositions, value);
                // Replays the whole new collection as a single Add; because the collection is an
                // IList, each position lands in NewItems and gets handlers, and later additions
                // arrive through CollectionChanged.
                OverViewPositions_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value));
                _overViewPositions.CollectionChanged += OverViewPositions_CollectionChanged;
            }
        }

        public MvxObservableCollection<SPCOverviewPositionModel> LFPositions { get; set; }

        private void OverViewPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (item is SPCOverviewPositionModel pos)
                    {
                        pos.PropertyChanged -= Position_PropertyChanged;
                        pos.StatusClickedEvent -= Position_StatusClickedEvent;
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    if (item is SPCOverviewPositionModel pos)
                    {
                        // Removing before adding keeps one subscription per position, even when an
                        // item is reported as new more than once.
                        pos.PropertyChanged -= Position_PropertyChanged;
                        pos.PropertyChanged += Position_PropertyChanged;
                        pos.StatusClickedEvent -= Position_StatusClickedEvent;
                        pos.StatusClickedEvent += Position_StatusClickedEvent;
                    }
                }
            }
        }

        private void Position_StatusClickedEvent(object sender, long e)
        {
            StatusClicked(e);
        }

        private void Position_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Selected is relayed; other position property changes are ignored here.
            if (e.PropertyName == nameof(SPCOverviewPositionModel.Selected))
                SelectedPositionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Public so an owner can detach this model from its positions before dropping it; a null
        /// collection is ignored.
        /// </summary>
        public void UnsubscribeEvents(MvxObservableCollection<SPCOverviewPositionModel> positions)
        {
            if (positions == null) return;
            foreach (var pos in positions)
            {
                pos.PropertyChanged -= Position_PropertyChanged;
                pos.StatusClickedEvent -= Position_StatusClickedEvent;
            }
        }

        void StatusClicked(long status)
        {
            StatusClickedEvent?.Invoke(this, status);
        }
        void AverageClicked()
        {
            AverageClickedEvent?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Pairs a single-value function with a position name for an event.
    /// </summary>
    public class SPCReCalculateNeededEventArgs : EventArgs
    {
        public SPCSingleValue Function { get; set; }
        public string PositionName { get; set; }
        public SPCReCalculateNeededEventArgs(SPCSingleValue function, string positionName)
        {
            Function = function;
            PositionName = positionName;
        }
    }
}
