/*
 * Shows a modal progress dialog while a caller-supplied Action or Func<object> runs on a
 * BackgroundWorker, then returns how that run ended. ExecuteInternal starts the worker and blocks
 * in ShowDialog. The worker publishes a BKProgressDialogContext through BKProgressDialog.Current
 * so the operation can report progress and check for cancellation, and progress reports update the
 * bound dependency properties. Completion stores a BKProgressDialogResult, clears the busy flag
 * and closes the window. Closing is refused while busy unless Cancel started it, and Cancel either
 * asks the worker to stop or, when UseDialogWithoutWorker is set, closes at once.
 */
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows.Threading;
using System.Threading;
using System;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for EnvProgressDialog.xaml
    /// </summary>
    public partial class EnvProgressDialog : BKDialog
	{
		/// <summary>
		/// Busy flag for worker mode. ExecuteInternal sets it, and the completion callback clears
		/// it on the dispatcher. It is separate from the IsBusy dependency property.
		/// </summary>
		private volatile bool isBusy;
		private BackgroundWorker worker;
		/// <summary>
		/// Holds an Action or a Func&lt;object&gt;; any other type makes Worker_DoWork throw
		/// InvalidOperationException.
		/// </summary>
		private object currentOperation;
		/// <summary>
		/// Reset to null at the start of each ExecuteInternal and filled in only when the worker
		/// completes.
		/// </summary>
		internal BKProgressDialogResult Result { get; private set; }

		public EnvProgressDialog()
		{
			InitializeComponent();
		}

		#region // union code flow/context same as Framework 4.5

		/// <summary>
		/// Result is cleared before the null check, so a null operation throws with Result already
		/// null. The call blocks in ShowDialog until the completion callback closes the window.
		/// </summary>
		internal BKProgressDialogResult ExecuteInternal(object operation)
		{
			Result = null;

			currentOperation = operation ?? throw new ArgumentNullException("operation");
			isBusy = true;

			// A new worker is created on each call, so handlers attach to that instance only.
			worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			worker.DoWork += Worker_DoWork;
			worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
			worker.ProgressChanged += Worker_ProgressChanged;
			worker.RunWorkerAsync();

			ShowDialog();

			return Result;
		}

		void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				var backgroundWorker = sender as BackgroundWorker;
				// Lets the running operation reach this worker and its event args through
				// BKProgressDialog.Current; the finally block clears it again.
				BKProgressDialog.Current = new BKProgressDialogContext(backgroundWorker, e);
				if (currentOperation as Action != null)
				{
					((Action)currentOperation)();
				}
				else if (currentOperation as Func<object> != null)
				{
					// Only a Func<object> supplies e.Result; an Action leaves it unset.
					e.Result = ((Func<object>)currentOperation)();
				}
				else
					throw new InvalidOperationException("Operation type is not supported");

				// Any BKProgressDialogCancellationExcpetion thrown in this try block is swallowed,
				// so the worker ends normally instead of with an error.
				BKProgressDialog.Current.CheckCancellationPending();
			}
			catch (BKProgressDialogCancellationExcpetion) { }
			catch
			{
				// Other exceptions are rethrown, and so reach the completion args as the error,
				// only when no cancellation is pending. Once cancellation is pending they are
				// dropped.
				if (!BKProgressDialog.Current.CheckCancellationPending())
					throw;
			}
			finally
			{
				BKProgressDialog.Current = null;
			}
		}

		void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Reports that arrive after cancellation has begun are ignored, so the
			// CancelProgressText shown by Cancel is not overwritten.
			if (worker.CancellationPending)
				return;

			ProgressText = e.UserState as string ?? string.Empty;
			// A negative percentage means indeterminate. For example, -1 gives IsIndetermined true
			// and Progress 0, while 40 gives IsIndetermined false and Progress 40.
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

		void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Result is set before the close is queued, so ExecuteInternal reads it after
			// ShowDialog returns.
			Result = new BKProgressDialogResult(e);
			Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback((a) => 
			{
				// isBusy is cleared before Close, so the closing checks let this close through.
				isBusy = false;
				Close();

			}), null);
		}

		#endregion

		#region Dependency Properties

		/// <summary>
		/// Gates Escape, Alt+F4 and window-close attempts made while busy. The Cancel button and
		/// close button call Cancel regardless of it.
		/// </summary>
		public static readonly DependencyProperty AllowCancelProperty =
			DependencyProperty.Register("AllowCancel", propertyType: typeof(bool), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public bool AllowCancel
		{
			get => (bool)GetValue(AllowCancelProperty);
			set => SetValue(AllowCancelProperty, value);
		}

		/// <summary>
		/// Copied into ProgressText when a cancel begins.
		/// </summary>
		public static readonly DependencyProperty CancelProgressTextProperty =
			DependencyProperty.Register("CancelProgressText", propertyType: typeof(string), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata("Please wait while process will be cancelled...", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public string CancelProgressText
		{
			get => (string)GetValue(CancelProgressTextProperty);
			set => SetValue(CancelProgressTextProperty, value);
		}

		/// <summary>
		/// Not set in this class. Like isBusy, it blocks closing, and it is the only busy flag the
		/// closing handler checks when UseDialogWithoutWorker is true.
		/// </summary>
		public static readonly DependencyProperty IsBusyProperty =
		   DependencyProperty.Register("IsBusy", propertyType: typeof(bool), ownerType: typeof(EnvProgressDialog),
			   typeMetadata: new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}		

		/// <summary>
		/// Set by the first Cancel, which makes any later Cancel call do nothing.
		/// </summary>
		public static readonly DependencyProperty IsCancellingProperty =
			DependencyProperty.Register("IsCancelling", propertyType: typeof(bool), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public bool IsCancelling
		{
			get => (bool)GetValue(IsCancellingProperty);
			set => SetValue(IsCancellingProperty, value);
		}

		public static readonly DependencyProperty IsIndeterminedProperty =
			DependencyProperty.Register("IsIndetermined", propertyType: typeof(bool), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public bool IsIndetermined
		{
			get => (bool)GetValue(IsIndeterminedProperty);
			set => SetValue(IsIndeterminedProperty, value);
		}

		public static readonly DependencyProperty ProgressProperty =
			DependencyProperty.Register("Progress", propertyType: typeof(double), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public double Progress
		{
			get => (double)GetValue(ProgressProperty);
			set => SetValue(ProgressProperty, value);
		}

		public static readonly DependencyProperty ProgressTextProperty =
			DependencyProperty.Register("ProgressText", propertyType: typeof(string), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata("...", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public string ProgressText
		{
			get => (string)GetValue(ProgressTextProperty);
			set => SetValue(ProgressTextProperty, value);
		}

		public static readonly DependencyProperty TaskTextProperty =
		   DependencyProperty.Register("TaskText", propertyType: typeof(string), ownerType: typeof(EnvProgressDialog),
			   typeMetadata: new FrameworkPropertyMetadata("To do ...", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string TaskText
		{
			get => (string)GetValue(TaskTextProperty);
			set => SetValue(TaskTextProperty, value);
		}

		/// <summary>
		/// When true, Cancel closes the window directly and the closing handler uses IsBusy instead
		/// of isBusy.
		/// </summary>
		public static readonly DependencyProperty UseDialogWithoutWorkerProperty =
			DependencyProperty.Register("UseDialogWithoutWorker", propertyType: typeof(bool), ownerType: typeof(EnvProgressDialog),
				typeMetadata: new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public bool UseDialogWithoutWorker
		{
			get => (bool)GetValue(UseDialogWithoutWorkerProperty);
			set => SetValue(UseDialogWithoutWorkerProperty, value);
		}

		#endregion

		/// <summary>
		/// Alt+F4 arrives as Key.System with SystemKey F4. It is always marked handled, so the
		/// shortcut never closes the window itself; it cancels only when AllowCancel is true.
		/// </summary>
		private void Dialog_KeyDown(object sender, KeyEventArgs e)
		{
			if (AllowCancel && e.Key == Key.Escape)
			{
				Cancel();
			}
			else if (e.Key == Key.System && e.SystemKey == Key.F4)
			{
				if (AllowCancel)
					Cancel();

				e.Handled = true;
			}
		}

		/// <summary>
		/// The event is marked handled, and the click becomes a cancel request rather than a direct
		/// close.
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
		/// Cancels the close while the busy flag for the current mode is set.
		/// </summary>
		private void OnClosing(object sender, CancelEventArgs e)
		{
			if (UseDialogWithoutWorker)
				e.Cancel = IsBusy;
			else
				e.Cancel = isBusy;
		}

		/// <summary>
		/// Set by Cancel so the override below lets the next close through even while busy; it
		/// stays true once set.
		/// </summary>
		bool codeInitiatedClosing = false;
		protected override void OnClosing(CancelEventArgs e)
		{
			// A close goes ahead when both busy flags are clear or Cancel has started it.
			// Otherwise it is refused and, if AllowCancel, turned into a cancel request.
			if ((!isBusy && !IsBusy) || codeInitiatedClosing)		
			{
				base.OnClosing(e);
				return;
			}

			e.Cancel = true;
			if (AllowCancel)
				Cancel();
		}

		/// <summary>
		/// In worker mode the window stays open until the worker completes and the completion
		/// callback closes it. In UseDialogWithoutWorker mode it closes right away.
		/// </summary>
		private void Cancel()
		{
			if (UseDialogWithoutWorker && !IsCancelling)
			{
				ProgressText = CancelProgressText;
				IsCancelling = true;
				codeInitiatedClosing = true;

				Close();
			}
			else if (worker != null && worker.WorkerSupportsCancellation && !IsCancelling)
			{
				ProgressText = CancelProgressText;
				IsCancelling = true;
				worker.CancelAsync();
				codeInitiatedClosing = true;
			}
		}
    }
}
