/*
 * Puts the shared core's dialog requests onto the desktop's BK windows. Each dialog is queued to
 * the application's dispatcher, so the call returns at once; the async variants return a task that
 * a callback completes when the user answers. Alerts remember their title and message, which lets
 * ChangeAlertMessage reuse the title and ClearCurrentAlert find the alert's window. Progress and
 * loading run as a BKProgressDialog whose operation waits until Hide is called.
 */
using System.Windows;
using System.Windows.Controls;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Services;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// The dialog service of the shared core on the desktop: alerts and confirmations in
    /// BKMessageBox, progress in BKProgressDialog, choices and text input in a small BKDialog.
    /// Calls may come from any thread; the dialogs open on the UI thread without blocking the caller.
    /// </summary>
    public class BKUserDialogs : IBKUserDialogs
    {
        /// <summary>
        /// Title and message of the last alert shown. ClearCurrentAlert sets both to null, and a
        /// null title means there is no alert to close.
        /// </summary>
        private string _alertTitle;
        private string _alertMessage;
        /// <summary>
        /// The one loading dialog that ShowLoading holds. A new ShowLoading disposes the previous
        /// one first.
        /// </summary>
        private IProgressDialog _loading;

        private static Window Owner => Application.Current?.MainWindow;

        /// <summary>
        /// BeginInvoke queues without waiting, so a caller off the UI thread is not blocked. When
        /// there is no current Application, nothing is queued.
        /// </summary>
        private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

        private sealed class Disposable : IDisposable
        {
            private readonly Action _dispose;
            public Disposable(Action dispose) => _dispose = dispose;
            public void Dispose() => _dispose();
        }

        public IDisposable Alert(string message, string title = null, string okText = null) =>
            Alert(new AlertConfig { Message = message, Title = title, OkText = okText });

        public IDisposable Alert(AlertConfig config)
        {
            // These are stored on the caller's thread before the box opens. ChangeAlertMessage and
            // ClearCurrentAlert can then see this alert while its window is still queued.
            _alertTitle = config.Title ?? string.Empty;
            _alertMessage = config.Message;
            OnUi(() =>
            {
                BKMessageBox.Show(Owner, config.Message, config.Title ?? string.Empty, MessageBoxButton.OK, BKMessageBoxIcons.Information);
                // This runs after BKMessageBox.Show returns, and AlertAsync relies on that to
                // complete its task.
                config.OnAction?.Invoke();
            });
            return new Disposable(ClearCurrentAlert);
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null) =>
            AlertAsync(new AlertConfig { Message = message, Title = title, OkText = okText }, cancelToken);

        public Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null)
        {
            var done = new TaskCompletionSource<bool>();
            var onAction = config.OnAction;
            // The caller's own OnAction is kept and runs first. The config object is changed in
            // place, so from here on it carries the wrapped callback.
            config.OnAction = () => { onAction?.Invoke(); done.TrySetResult(true); };
            Alert(config);
            return done.Task;
        }

        public IDisposable Confirm(ConfirmConfig config)
        {
            OnUi(() =>
            {
                var result = BKMessageBox.Show(Owner, config.Message, config.Title ?? string.Empty, MessageBoxButton.OKCancel, BKMessageBoxIcons.Question);
                // Only OK counts as consent. Cancel, or any other result, passes false.
                config.OnAction?.Invoke(result == MessageBoxResult.OK);
            });
            return new Disposable(() => { });
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
        {
            var done = new TaskCompletionSource<bool>();
            var onAction = config.OnAction;
            config.OnAction = ok => { onAction?.Invoke(ok); done.TrySetResult(ok); };
            Confirm(config);
            return done.Task;
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            OnUi(() =>
            {
                var options = config.Options.ToList();
                if (config.Destructive != null) options.Add(config.Destructive);
                if (config.Cancel != null) options.Add(config.Cancel);
                var chosen = Choose(config.Title, config.Message, options.Select(o => o.Text).ToList(), null);
                // The option is found by its text. If two options share a text, the first one's
                // action runs. If the dialog is closed without a button, nothing runs.
                options.FirstOrDefault(o => o.Text == chosen)?.Action?.Invoke();
            });
            return new Disposable(() => { });
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var done = new TaskCompletionSource<string>();
            OnUi(() =>
            {
                var texts = buttons.ToList();
                if (destructive != null) texts.Add(destructive);
                if (cancel != null) texts.Add(cancel);
                // Closing the dialog without pressing a button yields null, which falls back to
                // the cancel text. For example, buttons "A" and "B" with cancel "Cancel" and the
                // window closed give "Cancel".
                done.TrySetResult(Choose(title, null, texts, null) ?? cancel);
            });
            return done.Task;
        }

        public Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
        {
            var done = new TaskCompletionSource<PromptResult>();
            OnUi(() =>
            {
                // A missing MaxLength becomes 0, which a WPF TextBox treats as no limit.
                var box = new TextBox { Text = config.Text ?? string.Empty, MaxLength = config.MaxLength ?? 0, ToolTip = config.Placeholder };
                var chosen = Choose(config.Title, config.Message, new List<string> { config.OkText, config.CancelText }, box);
                // Ok is true only when the pressed button carries the OK text. The box's text is
                // returned either way.
                done.TrySetResult(new PromptResult(chosen == config.OkText, box.Text));
            });
            return done.Task;
        }

        /// <summary>Shows a dialog with a message, an optional input and one button per text; returns the text of the button pressed.</summary>
        private static string Choose(string title, string message, List<string> buttons, UIElement input)
        {
            string chosen = null;
            var dialog = new BKDialog { Title = title ?? string.Empty, Owner = Owner, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(12) };
            if (!string.IsNullOrEmpty(message)) panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            if (input != null) panel.Children.Add(input);
            // Each handler captures its own text, because foreach gives a fresh variable on each
            // pass. ShowDialog keeps this method waiting until a handler or the window's close
            // button ends the dialog.
            foreach (var text in buttons)
            {
                var button = new Button { Content = text, Margin = new Thickness(0, 6, 0, 0) };
                button.Click += (_, _) => { chosen = text; dialog.Close(); };
                panel.Children.Add(button);
            }
            dialog.Content = panel;
            dialog.ShowDialog();
            return chosen;
        }

        public IProgressDialog Progress(ProgressDialogConfig config)
        {
            var dialog = new ProgressDialog(config);
            if (config.AutoShow) dialog.Show();
            return dialog;
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            HideLoading();
            // A null OnCancel passes false as the cancel flag to BKProgressDialog.Execute.
            _loading = Progress(new ProgressDialogConfig { Title = title, OnCancel = null });
        }

        public void HideLoading()
        {
            _loading?.Dispose();
            _loading = null;
        }

        public void ChangeAlertTitleAndMessage(string title, string message)
        {
            // Both steps go through OnUi in this order, so the old alert's window is closed before
            // the new one is queued to open.
            ClearCurrentAlert();
            Alert(message, title);
        }

        public void ChangeAlertMessage(string message) => ChangeAlertTitleAndMessage(_alertTitle, message);

        /// <summary>Closes the open alert, found by its title among the application's windows.</summary>
        public void ClearCurrentAlert()
        {
            // The title is captured before the fields are cleared, because the closing runs later
            // on the UI thread. The main window is skipped even when its title matches.
            var title = _alertTitle;
            if (title == null) return;
            _alertTitle = null;
            _alertMessage = null;
            OnUi(() =>
            {
                foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible && w.Title == title && w != Owner).ToList())
                    window.Close();
            });
        }

        /// <summary>The BK dialogs take the application's theme resources, so they follow a theme change by themselves.</summary>
        public void UpdateCurrentTheme(DORRIBEX.Shared.Core.Enums.ThemeMode? theme)
        {
        }

        /// <summary>
        /// A progress dialog that stays open, without blocking its caller, until it is hidden: its
        /// operation waits for Hide. Cancelling runs the configuration's OnCancel.
        /// </summary>
        private sealed class ProgressDialog : IProgressDialog
        {
            private readonly ProgressDialogConfig _config;
            private ManualResetEventSlim _hidden;

            public ProgressDialog(ProgressDialogConfig config)
            {
                _config = config;
                Title = config.Title;
            }

            public string Title { get; set; }

            public bool IsShowing => _hidden != null;

            public void Show()
            {
                if (IsShowing) return;
                // The lambda keeps this local event, so Hide may null the field while the
                // operation still waits on the event it set.
                var hidden = _hidden = new ManualResetEventSlim();
                OnUi(() =>
                {
                    var result = BKProgressDialog.Execute(Owner, null, Title ?? string.Empty, Title ?? string.Empty, string.Empty,
                        _config.OnCancel != null, _config.CancelText, () =>
                        {
                            // The operation ends when Hide sets the event, checked every 100 ms,
                            // or when the dialog reports a pending cancellation.
                            while (!hidden.Wait(100))
                            {
                                if (BKProgressDialog.Current?.CheckCancellationPending() == true) return;
                            }
                        });
                    // OnCancel runs only for a cancelled dialog, not when Hide ended it.
                    if (result.Cancelled) _config.OnCancel?.Invoke();
                });
            }

            public void Hide()
            {
                _hidden?.Set();
                _hidden = null;
            }

            public void Dispose() => Hide();
        }
    }
}
