/*
 * Tracks a measurement import as an office task. The constructor subscribes to the copy-paste
 * service's start, progress and finish events, and each handler rewrites Name, Progress and Status
 * from localized texts. ExecuteAsync hands the file list to the service and awaits the copy, while
 * the handlers update the task as the service reports. Cancel marks the task failed before asking
 * the service to stop. ClearNotifications detaches the handlers; until it is called, the service's
 * events keep this task reachable.
 */
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Model for import measurement task which exceutes a long running task of importing measurements
    /// </summary>
    public class ImportMeasurementsTask : OfficeTask
    {
        private readonly ICopyPasteService _copyPasteService;
        private readonly MvvmCross.Localization.IMvxTextProvider _textProvider;
        private string _fileList;

        public ImportMeasurementsTask(ICopyPasteService copyPasteService, MvvmCross.Localization.IMvxTextProvider textProvider) : base()
        {
            _textProvider = textProvider;
            _copyPasteService = copyPasteService;
            // Subscribe to events so we get information about the progress of the import
            _copyPasteService.StartedImporting += CopyPasteServiceStartedImporting;
            _copyPasteService.ProgressImporting += CopyPasteServiceProgressImporting;
            _copyPasteService.FinishedImporting += CopyPasteServiceFinishedImporting;
            Name = _textProvider.GetText("", "", "WaitingImportStart");
        }

        private void CopyPasteServiceStartedImporting(object sender, EventArgs e)
        {
            Progress = 0;
            Name = _textProvider.GetText("", "", "Importing");
            Status = StatusTypes.Running;
        }

        private void CopyPasteServiceProgressImporting(object sender, ProgressImportEventArgs e)
        {
            // The shown count is one-based while CurrentMeasurement is zero-based.
            Name = string.Format(_textProvider.GetText("", "", "ImportingMeasurements"), e.CurrentMeasurement + 1, e.MeasurementCount);
            // Percentage of finished measurements; a zero count is replaced by 1 to avoid dividing
            // by zero. Example: index 2 of 8 gives 100*2/8 = 25, while the text reads 3 of 8.
            Progress = 100 * e.CurrentMeasurement / (e.MeasurementCount == 0 ? 1 : e.MeasurementCount);
            Status = StatusTypes.Running;
        }

        private void CopyPasteServiceFinishedImporting(object sender, EventArgs e)
        {
            Progress = 100;
            Name = _textProvider.GetText("", "", "ImportFinished");
            Status = StatusTypes.Success;
        }

        public void ClearNotifications()
        {
            _copyPasteService.StartedImporting -= CopyPasteServiceStartedImporting;
            _copyPasteService.ProgressImporting -= CopyPasteServiceProgressImporting;
            _copyPasteService.FinishedImporting -= CopyPasteServiceFinishedImporting;
        }

        public override void Cancel()
        {
            Status = StatusTypes.Failure;
            base.Cancel();
            _copyPasteService.CancelImporting();
        }

        public async Task ExecuteAsync(string arguments)
        {
            base.Execute(arguments);
            // A null argument fails the pattern and returns after base Execute has run, without
            // starting a copy.
            if (arguments is not string fileList)
                return;
            _fileList = fileList;
            await _copyPasteService.CopyMeasurementsFiles(_fileList).ConfigureAwait(true);
        }
    }
}
