/*
 * Shows one modal progress dialog at a time on the UI thread and feeds it a percentage, an
 * indeterminate state and detail text from worker code. ShowProgressDialog builds and configures
 * the dialog for the requested kind. It then blocks the calling thread on a semaphore until the
 * dialog closes and records whether it was cancelled. Report, SetIsIndetermined and SetDetailText
 * push updates through the dispatcher, and Close tears the dialog down and resets the task
 * counters. The stored Type decides whose updates are applied, and the dialog reference and text
 * fields are shared between the caller's thread and the UI thread.
 */
using System.Threading;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Views;

namespace DORRIBEX.Shared.WPF.Services
{
    public class ProgressService : MvxNotifyPropertyChanged, IProgressService
    {
        /// <summary>
        /// Becomes the dialog owner only when it is a BKMainWindow; any other object leaves the
        /// owner null.
        /// </summary>
        public object MainWindow { get; set; }
        public ProgressDialogType Type { get; private set; }
        private EnvProgressDialog _progressDialog;
        /// <summary>
        /// These task counters spread Report's per-task percentage over the whole job, and Close
        /// resets them to 1 and 0. NoOfTasks must stay above zero for Report's float division to
        /// give a finite value.
        /// </summary>
        public int NoOfTasks { get; set; } = 1;
        public int NoOfCompletedTasks { get; set; } = 0;
        /// <summary>
        /// The base task text of the current dialog and the detail suffix appended after it. Close
        /// does not clear the detail text, so it carries over into the next dialog.
        /// </summary>
        private string _taskText = string.Empty;
        private string _detailsText = string.Empty;

        IMvxTextProvider _textProvider;

        public ProgressService(IMvxTextProvider textProvider)
        {
            _textProvider = textProvider;
        }

        public void ShowProgressDialog(ProgressDialogType type, string taskText)
        {
            // Only SelectingMeasurements is kept as the type; every other kind is stored as
            // UnknownProgress, which lets Report and SetIsIndetermined accept updates of any type.
            // While SelectingMeasurements is shown, only updates tagged with that type get
            // through.
            Type = type == ProgressDialogType.SelectingMeasurements ? type : ProgressDialogType.UnknownProgress;
            IsCancelling = false;

            // Starts at zero, so the Wait at the end blocks until the UI callback releases it
            // after ShowDialog returns.
            var semaphore = new SemaphoreSlim(0);
            InvokeOnMainThread(() =>
            {
                // A dialog still open from an earlier call is closed before its replacement is
                // created.
                if (_progressDialog != null)
                {
                    _progressDialog.Close();
                }

                _progressDialog = new EnvProgressDialog();
                _progressDialog.Owner = MainWindow as BKMainWindow;
                _progressDialog.AllowCancel = false;
                
                // Each case sets the icon, title, task text and whether cancel is allowed. A type
                // with no case, such as UnknownProgress, gets a dialog with none of these set and
                // cancel disabled.
                switch (type)
                {
                    case ProgressDialogType.Save:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Save);
                        _progressDialog.Title = _textProvider.GetText("", "", "Saving");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "SavingProject"), taskText);
                        _progressDialog.AllowCancel = false;
                        break;
                    case ProgressDialogType.Load:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Open);
                        _progressDialog.Title = _textProvider.GetText("", "", "Loading");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "LoadingProjectWpf"), taskText);
                        _progressDialog.AllowCancel = false;
                        break;
                    case ProgressDialogType.Process:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Calculator);
                        _progressDialog.Title = _textProvider.GetText("", "", "Processing");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "ProcessingDetails"), taskText);
                        _progressDialog.AllowCancel = false;
                        break;
                    case ProgressDialogType.Mail:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Mail);
                        _progressDialog.Title = _textProvider.GetText("", "", "Mailing");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "MailingProject"), taskText);
                        _progressDialog.AllowCancel = false;
                        break;
                    case ProgressDialogType.Search:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Search);
                        _progressDialog.Title = _textProvider.GetText("", "", "Searching");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "SearchingDetails"), taskText);
                        _progressDialog.AllowCancel = true;
                        break;
                    case ProgressDialogType.AnalyzeForTones:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Search);
                        _progressDialog.Title = _textProvider.GetText("", "", "Searching");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "TonesCalculating"), taskText);
                        _progressDialog.AllowCancel = true;
                        break;
                    case ProgressDialogType.AnalyzeForImpulses:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Search);
                        _progressDialog.Title = _textProvider.GetText("", "", "Searching");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "ImpulsesCalculating"), taskText);
                        _progressDialog.AllowCancel = true;
                        break;
                    // The device search starts in indeterminate mode, with a waiting message
                    // instead of a percentage.
                    case ProgressDialogType.SearchForSLM:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Info);
                        _progressDialog.Title = _textProvider.GetText("", "", "SearchForSLM");
                        _progressDialog.TaskText = taskText;
                        _progressDialog.AllowCancel = true;
                        _progressDialog.ProgressText = _textProvider.GetText("", "", "WaitingForConnection");
                        _progressDialog.IsIndetermined = true;
                        break;
                    case ProgressDialogType.Cut:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Cut);
                        _progressDialog.Title = _textProvider.GetText("", "", "CreatingMeasurement");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "CreatingMeasurementFiles"), taskText);
                        _progressDialog.AllowCancel = true;
                        break;
                    case ProgressDialogType.SelectingMeasurements:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Select);
                        _progressDialog.Title = _textProvider.GetText("", "", "SelectingMeasurements");
                        _progressDialog.TaskText = string.Format(_textProvider.GetText("", "", "SelectingMeasurementsExplanation"), taskText);
                        _progressDialog.AllowCancel = true;
                        break;
                    case ProgressDialogType.Delete:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.Delete);
                        _progressDialog.Title = _textProvider.GetText("", "", "Deleting");
                        _progressDialog.TaskText = _textProvider.GetText("", "", "Deleting");
                        _progressDialog.AllowCancel = false;
                        _progressDialog.IsIndetermined = true;
                        break;
                    case ProgressDialogType.InstallDemodata:
                        _progressDialog.Icon = ImageHelper.InvertImage(BKIcons.SwPackage);
                        _progressDialog.Title = _textProvider.GetText("", "", "InstallingDemoData");
                        _progressDialog.TaskText = taskText;
                        _progressDialog.AllowCancel = true;
                        _progressDialog.IsIndetermined = false;
                        break;
                }

                // Keeps the composed base text so SetDetailText can rebuild TaskText as base plus
                // details; any detail text stored earlier is appended at once.
                _taskText = _progressDialog.TaskText;
                _progressDialog.TaskText = _taskText + _detailsText;

                _progressDialog.CanClose = false;
                _progressDialog.ShowInTaskbar = false;
                _progressDialog.UseDialogWithoutWorker = true;
                // ShowDialog is modal and returns only after the dialog closes, so the lines below
                // run once the dialog is gone.
                _progressDialog.ShowDialog();
                // The field may already be null if Close cleared it, and then the cancel flag
                // stays false.
                if (_progressDialog != null
                    && _progressDialog.IsCancelling)
                {
                    IsCancelling = true;
                }
                semaphore.Release();
            }, true);
            // Blocks the calling thread until the dialog has closed and the callback has released
            // the semaphore.
            semaphore.Wait();
        }

        public void Close()
        {
            // Runs asynchronously on the UI thread, so the dialog may still be open when Close
            // returns.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _progressDialog?.Close();
                _progressDialog = null;
                NoOfTasks = 1;
                NoOfCompletedTasks = 0;
            });
        }

        public bool IsCancelling { get; private set; }

        public void SetIsIndetermined(bool isindetermined, ProgressDialogType type = ProgressDialogType.UnknownProgress)
        {

            // Updates are dropped when a specific dialog type is active and the caller's type
            // differs.
            if (Type != ProgressDialogType.UnknownProgress
                && Type != type)
            {
                return;
            }

            if (_progressDialog != null 
                && !IsCancelling)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Checked again inside the callback because Close may have cleared the field
                    // before the queued work ran.
                    if (_progressDialog != null)
                    {
                        if (_progressDialog != null) 
                            _progressDialog.IsIndetermined = isindetermined;
                    }
                });
            }
        }

        private int _progress = 0;
        private int _realProgress = 0;
        public void Report(int progress, ProgressDialogType type = ProgressDialogType.UnknownProgress)
        {

            if (Type != ProgressDialogType.UnknownProgress
                && Type != type)
            {
                return;
            }

            if (_progressDialog != null && !IsCancelling)
            {
                // Maps a 0–100 per-task value to an overall percentage, rounded by adding 0.5
                // before truncating. With NoOfTasks 4, NoOfCompletedTasks 1 and progress 50, the
                // value is 12.5 + 25 + 0.5 = 38.
                _realProgress = (int)((float)progress / NoOfTasks + NoOfCompletedTasks * 100f / NoOfTasks + 0.5);
                // Dispatches only when the rounded percentage changes. Because _progress is
                // updated on the UI thread, several equal values can be queued before it catches
                // up, and each callback shows the _realProgress current when it runs.
                if (_realProgress != _progress)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (_progressDialog != null)
                        {
                            _progress = _realProgress;
                            _progressDialog.Progress = _realProgress;
                            _progressDialog.ProgressText = $"{_progress}%";
                        }
                    });
                }
            }
        }

        public void SetDetailText(string detailsText)
        {
            // The text is stored even when no dialog is open, so it appears in the next dialog
            // that ShowProgressDialog builds.
            _detailsText = detailsText;
            if (_progressDialog != null && !IsCancelling)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (_progressDialog != null)
                        _progressDialog.TaskText = _taskText + _detailsText;
                });
            }
        }
    }
}
