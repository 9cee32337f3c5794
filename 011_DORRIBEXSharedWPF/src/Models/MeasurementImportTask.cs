/*
 * Turns import events into the text and percentage that an OfficeTask shows in the UI. The
 * constructor hooks the view model's ProgressImporting and FinishedImporting events and the static
 * Measurement.ProgressImporting event. The view model reports which measurement out of how many is
 * being imported. The static event reports progress within that measurement and whether its second
 * phase has begun, and both handlers fold this into one overall percentage. Initialize resets the
 * counters for another run, and finishing or Cancel unhook the static event so it stops updating
 * this task.
 */
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.ViewModels;
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    public class MeasurementImportTask : OfficeTask
    {
        readonly ImportMeasurementViewModelWpf _importMeasurementsViewModel;
        readonly IMvxTextProvider _textProvider;

        /// <summary>
        /// measurementCount starts at 1 so the percentage formula never divides by zero before the
        /// first view model event arrives.
        /// </summary>
        int measurementProgress = 0, measurementCount = 1, currentMeasurement = 0;

        public MeasurementImportTask(ImportMeasurementViewModelWpf vm)
        {
            _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

            // Removing before adding keeps this task from being hooked twice to the static event.
            Measurement.ProgressImporting -= Measurement_ProgressImporting;
            Measurement.ProgressImporting += Measurement_ProgressImporting;

            _importMeasurementsViewModel = vm;
            _importMeasurementsViewModel.ProgressImporting += _importMeasurementsViewModel_ProgressImporting;
            _importMeasurementsViewModel.FinishedImporting += _importMeasurementsViewModel_FinishedImporting;

            Name = _textProvider.GetText("", "", "WaitingImportStart");
        }

        public void Initialize()
        {
            measurementProgress = 0;
            measurementCount = 1;
            currentMeasurement = 0;
            // Writes the backing fields directly, so these resets raise no property-change
            // notifications.
            _progress = 0;
            _status = StatusTypes.Running;
            _name = _textProvider.GetText("", "", "WaitingImportStart");

            Measurement.ProgressImporting -= Measurement_ProgressImporting;
            Measurement.ProgressImporting += Measurement_ProgressImporting;
        }

        private void _importMeasurementsViewModel_FinishedImporting(object sender, EventArgs args)
        {
            Progress = 100;
            // A Failure already set by Cancel is kept, so the canceled text is not replaced by the
            // finished text.
            if (Status != StatusTypes.Failure)
            {
                Status = StatusTypes.Success;
                Name = _textProvider.GetText("", "", "ImportFinished");
            }

            Measurement.ProgressImporting -= Measurement_ProgressImporting;
        }

        private void _importMeasurementsViewModel_ProgressImporting(object sender, ProgressImportEventArgs args)
        {
            // A count of 0 becomes 1 for the division below, while the displayed text still uses
            // the raw count.
            measurementCount = args.MeasurementCount == 0 ? 1 : args.MeasurementCount;
            currentMeasurement = args.CurrentMeasurement;
            measurementProgress = 0;
            NameMainPart = string.Format(_textProvider.GetText("", "", "ImportingMeasurements"),
                args.CurrentMeasurement + 1, args.MeasurementCount);
            NameDetailsPartPhase1 = !string.IsNullOrEmpty(args.MeasurementName) ?
                string.Format(_textProvider.GetText("", "", "ImportingMeasurementDetailTransfer"), args.MeasurementName) :
                string.Empty;
            NameDetailsPartPhase2 = !string.IsNullOrEmpty(args.MeasurementName) ? 
                string.Format(_textProvider.GetText("", "", "ImportingMeasurementDetailIndexing"), args.MeasurementName) :
                string.Empty;
            if (Progress == 100)
                Name = NameMainPart;
            else
                Name = NameMainPart + (string.IsNullOrEmpty(args.MeasurementName) ? string.Empty : " " + NameDetailsPartPhase1);
            // Integer math: with 3 measurements, the second one (index 1) at 50% gives 100/3*1 +
            // 50/3 = 33 + 16 = 49.
            Progress = 100 / measurementCount * currentMeasurement + measurementProgress / measurementCount;
        }

        private void Measurement_ProgressImporting(object sender, ProgressEventArgs args)
        {
            // Phase2 switches the detail text from the transfer wording to the indexing wording.
            Name = NameMainPart + " " + (args.Phase2 ? NameDetailsPartPhase2 : NameDetailsPartPhase1);
            measurementProgress = args.Progress;
            Progress = 100 / measurementCount * currentMeasurement + measurementProgress / measurementCount;
        }

        public override void Cancel()
        {
            Name = _textProvider.GetText("", "", "ImportCanceled");
            _importMeasurementsViewModel.CancelImporting();
            Measurement.ProgressImporting -= Measurement_ProgressImporting;
            base.Cancel();
        }
    }
}
