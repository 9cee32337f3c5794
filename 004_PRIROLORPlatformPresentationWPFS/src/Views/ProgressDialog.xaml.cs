/*
 * Runs an Action or Func<object> on a BackgroundWorker behind a modal dialog that shows progress,
 * status text and optional cancellation. ExecuteInternal starts the worker and blocks in
 * ShowDialog while progress reports update the bound properties. On completion the dialog stores
 * Result, clears the private busy flag and closes, so ExecuteInternal can return Result. While
 * busy, close attempts are vetoed and, when AllowCancel is set, turned into a cancellation
 * request. With UseDialogWithoutWorker the caller drives the public IsBusy property instead, and
 * cancelling closes the dialog at once.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Views
{
    public partial class ProgressDialog : BKDialog
    {
        /// <summary>
        /// Set for the whole worker run and cleared on the UI thread just before the completion
        /// Close, so OnClosing blocks closing until the operation ends.
        /// </summary>
        private volatile bool isBusy;
        private BackgroundWorker worker;
        /// <summary>
        /// Must be an Action or a Func&lt;object&gt;; anything else makes Worker_DoWork throw
        /// InvalidOperationException.
        /// </summary>
        private object currentOperation;

        /// <summary>
        /// Like every property here it binds two-way by default; it decides whether Escape, Alt+F4
        /// and busy-time close attempts start a cancellation.
        /// </summary>
        public static readonly DependencyProperty AllowCancelProperty =
            DependencyProperty.Register("AllowCancel", typeof (bool), typeof (ProgressDialog),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty CancelProgressTextProperty =
            DependencyProperty.Register(
                "CancelProgressText",
                typeof (string),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata("Please wait while process will be cancelled...",
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Caller-set busy flag: the OnClosing override refuses to close while it or isBusy is
        /// true, and the OnClosing handler method checks it alone when UseDialogWithoutWorker is
        /// set.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(ProgressDialog), 
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsIndeterminedProperty =
            DependencyProperty.Register(
                "IsIndetermined",
                typeof (bool),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsCancellingProperty =
            DependencyProperty.Register(
                "IsCancelling",
                typeof (bool),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(
                "Progress",
                typeof (double),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata((double) 0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ProgressTextProperty =
            DependencyProperty.Register(
                "ProgressText",
                typeof (string),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata("...", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TaskTextProperty =
            DependencyProperty.Register(
                "TaskText",
                typeof (string),
                typeof (ProgressDialog),
                new FrameworkPropertyMetadata("To do ...", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Makes Cancel close the dialog directly and makes the OnClosing handler method watch
        /// IsBusy instead of isBusy.
        /// </summary>
        public static readonly DependencyProperty UseDialogWithoutWorkerProperty =
            DependencyProperty.Register(
                "UseDialogWithoutWorker",
                typeof(bool),
                typeof(ProgressDialog),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ProgressDialog()
        {
            InitializeComponent();
        }

        internal BKProgressDialogResult Result { get; private set; }

        internal BKProgressDialogResult ExecuteInternal(object operation)
        {
            // Clear result in case that dialog was previously used to execute other task
            Result = null;
            // Throws before any state changes except clearing Result, so a null operation never
            // starts a worker.
            currentOperation = operation ?? throw new ArgumentNullException("operation");

            // Raised before the worker starts so that a close attempt during ShowDialog cannot end
            // the dialog early.
            isBusy = true;

            // Create and start background worker
            worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.ProgressChanged += Worker_ProgressChanged;
            // Started before ShowDialog because ShowDialog blocks; the worker's progress and
            // completion events arrive through the dialog's message loop on the UI thread.
            worker.RunWorkerAsync();

            ShowDialog();

            return Result;
        }

        /// <summary>
        /// Runs on the worker thread: publishes a context, runs the operation and stores a Func
        /// result in e.Result. Any exception it rethrows reaches RunWorkerCompleted as the Error.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                try
                {
                    // Gives the running operation this worker and its DoWork arguments through
                    // BKProgressDialog.Current.
                    BKProgressDialog.Current = new BKProgressDialogContext(sender as BackgroundWorker, e);

                    if (currentOperation is Action)
                        ((Action)currentOperation)();
                    else if (currentOperation is Func<object>)
                        e.Result = ((Func<object>)currentOperation)();
                    else
                        throw new InvalidOperationException("Operation type is not supported");

                    BKProgressDialog.Current.CheckCancellationPending();
                }
                catch (BKProgressDialogCancellationExcpetion)
                {
                    // Cancellation exception can be consumed
                }
                catch
                {
                    // A failure is rethrown only when CheckCancellationPending returns false, so
                    // errors raised while a cancellation is pending end the run quietly.
                    if (!BKProgressDialog.Current.CheckCancellationPending())
                        throw;
                }
            }
            finally
            {
                // Cleared on every exit path, so no later code sees this run's context.
                BKProgressDialog.Current = null;
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call; reports made after a cancellation
        /// request are ignored, so CancelProgressText stays visible.
        /// </summary>
        void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!worker.CancellationPending)
            {
                ProgressText = e.UserState as string ?? string.Empty;

                // A negative percentage means indeterminate: ReportProgress(-1, "Loading") gives
                // IsIndetermined true, Progress 0 and text Loading, while ReportProgress(40, null)
                // gives Progress 40 and empty text.
                if (e.ProgressPercentage < 0)
                {
                    IsIndetermined = true;
                    Progress = 0;
                }
                else
                {
                    IsIndetermined = false;
                    Progress = e.ProgressPercentage;
                }
            }
        }

        /// <summary>
        /// Wraps the completion arguments in Result, then queues the close at Send priority; isBusy
        /// has to be cleared first or the OnClosing override would veto the Close.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Result = new BKProgressDialogResult(e);

            Dispatcher.BeginInvoke(DispatcherPriority.Send,
                new System.Threading.SendOrPostCallback(arg =>
                {
                    isBusy = false;
                    Close();
                }), null);
        }

        /// <summary>
        /// Get or set AllowCancel
        /// </summary>
        public bool AllowCancel
        {
            get { return (bool)GetValue(AllowCancelProperty); }
            set { SetValue(AllowCancelProperty, value); }
        }

        /// <summary>
        /// Get or set CancelProgressText
        /// </summary>
        public string CancelProgressText
        {
            get { return (string)GetValue(CancelProgressTextProperty); }
            set { SetValue(CancelProgressTextProperty, value); }
        }

        /// <summary>
        /// Get or set IsBusy
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        /// <summary>
        /// Get or set IsCancelling
        /// </summary>
        public bool IsCancelling
        {
            get { return (bool)GetValue(IsCancellingProperty); }
            set { SetValue(IsCancellingProperty, value); }
        }

        /// <summary>
        /// Get or set IsIndetermined
        /// </summary>
        public bool IsIndetermined
        {
            get { return (bool)GetValue(IsIndeterminedProperty); }
            set { SetValue(IsIndeterminedProperty, value); }
        }

        /// <summary>
        /// Get or set Progress
        /// </summary>
        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        /// <summary>
        /// Get or set ProgressText
        /// </summary>
        public string ProgressText
        {
            get { return (string)GetValue(ProgressTextProperty); }
            set { SetValue(ProgressTextProperty, value); }
        }

        /// <summary>
        /// Get or set TaskText
        /// </summary>
        public string TaskText
        {
            get { return (string)GetValue(TaskTextProperty); }
            set { SetValue(TaskTextProperty, value); }
        }

        public bool UseDialogWithoutWorker
        {
            get { return (bool)GetValue(UseDialogWithoutWorkerProperty); }
            set { SetValue(UseDialogWithoutWorkerProperty, value); }
        }

        private void Dialog_KeyDown(object sender, KeyEventArgs e)
        {
            if(AllowCancel && e.Key == Key.Escape)
            {
                Cancel();
            }
            else if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                // Alt+F4 arrives as Key.System with SystemKey F4; it cancels only when AllowCancel
                // is set but is marked handled either way.
                if (AllowCancel)
                    Cancel();

                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels without checking AllowCancel; marking the event handled stops it routing
        /// further.
        /// </summary>
        private void Dialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            Cancel();
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// Vetoes closing while the busy flag of the current mode is set: IsBusy with
        /// UseDialogWithoutWorker, isBusy otherwise.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if(UseDialogWithoutWorker)
                e.Cancel = IsBusy;
            else
                e.Cancel = isBusy;
        }

        /// <summary>
        /// Set by Cancel, so that a close started from code passes the OnClosing override even
        /// while a busy flag is still true.
        /// </summary>
        private bool codeInitiatedClosing = false;
        protected override void OnClosing(CancelEventArgs e)
        {
            // Reads as (!isBusy && !IsBusy) || codeInitiatedClosing. With isBusy true and no
            // cancel yet, the close is vetoed and, if AllowCancel is set, turned into a
            // cancellation request.
            if (!isBusy && !IsBusy || codeInitiatedClosing) //if not busy then worker is done, close normally
            {
                base.OnClosing(e);
            }
            else // if busy then cancel, do not close
            {
                e.Cancel = true;
                if (AllowCancel)
                    Cancel();
            }
        }

        private void Cancel()
        {
            // The IsCancelling checks make repeated calls do nothing, and before ExecuteInternal
            // there is no worker, so only the no-worker branch can run.
            if(UseDialogWithoutWorker && !IsCancelling)
            {
                ProgressText = CancelProgressText;
                IsCancelling = true;

                codeInitiatedClosing = true;
                Close();
            }
            else if (worker != null && worker.WorkerSupportsCancellation && !IsCancelling)
            {
                // With a worker only a request is made, and the dialog stays open until
                // Worker_RunWorkerCompleted closes it.
                ProgressText = CancelProgressText;
                IsCancelling = true;

                worker.CancelAsync();
                codeInitiatedClosing = true;
            }
        }
    }
}
