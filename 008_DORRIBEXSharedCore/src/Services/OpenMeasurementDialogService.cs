/*
 * Shows a cancellable progress dialog through the resolved user-dialog service and keeps lists of
 * token sources and actions to run when the user cancels. ShowDialog records the tokens, actions
 * and title only while no dialog exists, then UpdateConfig hides any current dialog and creates
 * and shows a new one built from the current state. Changing tokens or the title rebuilds the
 * dialog only while one exists. HideDialog empties both lists before dropping the dialog, so a
 * later cancel finds nothing to run.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.Core.Services
{
    public class OpenMeasurementDialogService : IOpenMeasurementDialogService
    {
        private IProgressDialog _dialog;
        private readonly IBKUserDialogs _userDialogs;
        private readonly List<Action> _cancellationActions = new();
        /// <summary>
        /// Static, so a single lock is shared by every instance of this service.
        /// </summary>
        private static object _internalCollectionLock = new object();
        private List<CancellationTokenSource> _cancellationTokens = new List<CancellationTokenSource>();
        private IImportService _importService;

        private readonly IMvxTextProvider _textProvider;

        public System.IDisposable TriggerWarningDisposable { get; set; }
        private string _title;
        private ProgressDialogConfig _config;

        public OpenMeasurementDialogService(IMvxTextProvider textProvider)
        {
            // If no dialog service is registered, this field stays null and UpdateConfig returns
            // early, so no dialog is ever shown.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _textProvider = textProvider;
        }

        public void HideDialog()
        {
            lock (_internalCollectionLock)
            {
                _cancellationActions.Clear();
                _cancellationTokens.Clear();
            }
            _dialog?.Hide();
            _dialog = null;
        }

        public void ShowDialog(List<CancellationTokenSource> cancellationTokenSources = null, List<Action> OnCancelActions = null, string title = "")
        {
            // A second call while a dialog exists is ignored, including its tokens and actions;
            // AddToken is the way to register more with an open dialog.
            if (_dialog == null)
            {
                if (_userDialogs != null)
                    Mvx.IoCProvider.TryResolve(out _importService);

                lock (_internalCollectionLock)
                {
                    if (cancellationTokenSources != null)
                        _cancellationTokens.AddRange(cancellationTokenSources);
                    if (OnCancelActions != null)
                        _cancellationActions.AddRange(OnCancelActions);
                }
                _title = title;
                UpdateConfig();
            }
        }

        public void RemoveToken(CancellationTokenSource token)
        {
            lock (_internalCollectionLock)
            {
                if (_cancellationTokens.Contains(token))
                    _cancellationTokens.Remove(token);
            }
            // Rebuilding lets the cancel behaviour follow the new count, e.g. removing the last
            // token with no actions left switches to the hide-only config.
            if (_dialog != null)
                UpdateConfig();
        }

        public void RemoveTokens()
        {
            _cancellationTokens.Clear();
            if (_dialog != null)
                UpdateConfig();
        }

        public void AddToken(CancellationTokenSource token)
        {
            _cancellationTokens.Add(token);
            if (_dialog != null)
                UpdateConfig();
        }

        /// <summary>
        /// Calls Show again only when the dialog is already showing; it does nothing when the
        /// dialog is hidden or has not been created.
        /// </summary>
        public void UpdateShow()
        {
            if (_dialog == null)
                return;

            if (_dialog.IsShowing)
                _dialog.Show();
        }

        public void SetTitle(string newTitle)
        {
            _title = newTitle;
            if (_dialog != null)
                UpdateConfig();
        }

        private void UpdateConfig()
        {
            if (_userDialogs == null)
                return;

            if (_importService == null)
                Mvx.IoCProvider.TryResolve(out _importService);

            // Progress creates a fresh dialog each time, so the old one is hidden first to avoid
            // two on screen.
            if (_dialog != null)
                _dialog.Hide();

            // With nothing to cancel, Cancel only hides the dialog. With, say, one token or one
            // action, the handler below runs instead.
            if (_cancellationTokens.Count == 0 && _cancellationActions.Count == 0)
            {
                _config = new ProgressDialogConfig()
                {
                    CancelText = _textProvider?.GetText("", "", "Cancel"),
                    Title = _title,
                    OnCancel = () =>
                    {
                        // Runs after _dialog has been assigned below, so it refers to the dialog
                        // created from this config, or to none once HideDialog has run.
                        _dialog?.Hide();
                    },
                    AutoShow = false
                };
            }
            else
            {
                _config = new ProgressDialogConfig()
                {
                    CancelText = _textProvider?.GetText("", "", "Cancel"),
                    Title = _title,
                    OnCancel = () =>
                    {
                        // Actions run first, then each token not yet cancelled is cancelled, and
                        // both lists are cleared, so a second cancel press does nothing.
                        lock (_internalCollectionLock)
                        {
                            foreach (var d in _cancellationActions)
                            {
                                d.Invoke();
                            }
                            foreach (var token in _cancellationTokens.Where(p => !p.IsCancellationRequested))
                            {
                                token.Cancel();
                                // The import service is notified once per token cancelled here,
                                // without waiting for its task.
                                _importService.TokenWasCancelledAsync();
                                // Hiding happens inside the loop, so this handler hides the dialog
                                // only when at least one token was still pending.
                                _dialog?.Hide();
                            }

                            _cancellationActions.Clear();
                            _cancellationTokens.Clear();
                        }
                    },
                    AutoShow = false
                };
            }

            // AutoShow is false in both configs, so the dialog appears only through the explicit
            // Show that follows.
            _dialog = _userDialogs.Progress(_config);
            _dialog.Show();
        }
    }
}
