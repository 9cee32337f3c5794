/*
 * Represents one averaged row of an overview, reading the value and status at the selected
 * frequency band from its own spectrum, and coordinates the per-position rows shown beneath it.
 * Setting Frequency pushes the same band down to every position row, so the rows and the average
 * always show the same band. It attaches handlers to each position row. It turns an Excluded
 * change into AverageNeedsCalculationEvent, a Selected change into SelectedPositionChanged, and a
 * row's status click into its own StatusClickedEvent. Replacing OverViewPositions detaches the old
 * rows before attaching the new ones.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections.Specialized;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class OverviewAverageModel : MvxNotifyPropertyChanged
    {
        private string _localizedAverage;
        private string _frequency;
        private CPBSpectrum _spectrum;
        private int _numberOfDecimals;
        private string _unit;
        private SuppFunc _function;
        private MvxCommand _statusClickedCommand;
        private MvxCommand _averageClickedCommand;
        private MvxObservableCollection<OverviewPositionModel> _overViewPositions;

        public event EventHandler<long> StatusClickedEvent;
        public event EventHandler<ReCalculateNeededEventArgs> AverageNeedsCalculationEvent;
        public event EventHandler SelectedPositionChanged;
        public event EventHandler AverageClickedEvent;

        public string LocalizedAverage
        {
            get => _localizedAverage;
            set => SetProperty(ref _localizedAverage, value);
        }
        public string Frequency
        {
            get => _frequency;
            set
            {
                _frequency = value;
                // OverViewPositions must already be assigned before Frequency is set, because this
                // loop dereferences it.
                foreach(var position in OverViewPositions)
                    position.Frequency = value;
                // There is no equality check, so every assignment notifies, and FrequencyValue and
                // Status are notified too because both are computed from Frequency.
                RaisePropertyChanged(nameof(Frequency));
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }
        public CPBSpectrum Spectrum
        {
            get => _spectrum;
            set
            {
                _spectrum = value;
                // Only the values derived from the spectrum are announced; they are recomputed
                // from the new spectrum on their next read.
                RaisePropertyChanged(nameof(FrequencyValue));
                RaisePropertyChanged(nameof(Status));
            }
        }
        public float FrequencyValue
        {
            get
            {
                // NaN makes a missing spectrum, a missing axis or an unset band display as "no
                // value" rather than as a number.
                if (Spectrum?.AxisDescriptor == null || string.IsNullOrEmpty(Frequency))
                    return float.NaN;

                // IndexFromFrequency gives an absolute band index, and subtracting FirstValue
                // turns it into an offset into Values. For example, with FirstValue 10 and index
                // 13 the value read is Values[3].
                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);

                // float.MinValue is treated as an empty band and reported as NaN.
                return Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] == float.MinValue ? float.NaN : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }
        public int NumberOfDecimals
        {
            get => _numberOfDecimals;
            set => SetProperty(ref _numberOfDecimals, value);
        }
        public long Status
        {
            get
            {
                // Status reports 0 when there is no axis or no band selected.
                if (Spectrum?.AxisDescriptor == null || string.IsNullOrEmpty(Frequency))
                    return 0;

                var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);

                return Spectrum.Status[index - Spectrum.AxisDescriptor.FirstValue];
            }
        }
        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }
        public SuppFunc Function
        {
            get => _function;
            set => SetProperty(ref _function, value);
        }

        /// <summary>
        /// The command is created once on first access. It reads Status when it runs, not when it
        /// is created.
        /// </summary>
        public MvxCommand StatusClickedCommand => _statusClickedCommand ??= new MvxCommand(() => StatusClicked(Status));
        public MvxCommand AverageClickedCommand => _averageClickedCommand ??= new MvxCommand(() => AverageClicked());

        public MvxObservableCollection<OverviewPositionModel> OverViewPositions
        {
            get => _overViewPositions;
            set
            {
                // The handlers on the previous rows are removed first, so discarded rows no longer
                // raise events through this model.
                UnsubscribeEvents(_overViewPositions);
                SetProperty(ref _overViewPositions, value);
                // A synthetic Add event listing the whole new collection reuses the collection
                // handler to attach handlers to the rows that already exist.
                OverViewPositions_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value));

                _overViewPositions.CollectionChanged += OverViewPositions_CollectionChanged;
            }
        }

        /// <summary>
        /// Plain property: its rows are not subscribed, so their changes raise none of this model's
        /// events.
        /// </summary>
        public MvxObservableCollection<OverviewPositionModel> LFPositions { get; set; }

        /// <summary>
        /// Detaches the handlers from removed rows and attaches them to added rows.
        /// </summary>
        private void OverViewPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (item is OverviewPositionModel position)
                    {
                        position.PropertyChanged -= Position_PropertyChanged;
                        position.StatusClickedEvent -= Position_StatusClickedEvent;
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    if (item is OverviewPositionModel position)
                    {
                        // Removing the handler before adding it keeps a row from being subscribed
                        // twice, for example when the synthetic Add and a real Add both list it.
                        position.PropertyChanged -= Position_PropertyChanged;
                        position.PropertyChanged += Position_PropertyChanged;
                        position.StatusClickedEvent -= Position_StatusClickedEvent;
                        position.StatusClickedEvent += Position_StatusClickedEvent;
                    }
                }
            }
        }

        private void Position_StatusClickedEvent(object sender, long e)
        {
            StatusClicked(e);
        }

        private void Position_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Toggling a row's exclusion asks the owner to recalculate the average for that row's
            // function and position name.
            if (e.PropertyName == nameof(OverviewPositionModel.Excluded) && sender is OverviewPositionModel position)
                AverageNeedsCalculationEvent?.Invoke(this, new ReCalculateNeededEventArgs(position.Function, position.PositionName));

            if(e.PropertyName == nameof(OverviewPositionModel.Selected))
                SelectedPositionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Public, so an owner can detach every row before discarding the collection.
        /// </summary>
        public void UnsubscribeEvents(MvxObservableCollection<OverviewPositionModel> positions)
        {
            if (positions == null) return;

            foreach (var item in positions)
            {
                item.PropertyChanged -= Position_PropertyChanged;
                item.StatusClickedEvent -= Position_StatusClickedEvent;
            }
        }
        private void StatusClicked(long status)
        {
            StatusClickedEvent?.Invoke(this, status);
        }

        private void AverageClicked()
        {
            AverageClickedEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
