// Stand-in for the Acr.UserDialogs package (not served on the registry): the dialog service contract
// and the config classes the shared core fills in. Written from this repository's callers; the host
// (the WPF app) supplies the implementation that shows the dialogs.
namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        IDisposable Alert(string message, string title = null, string okText = null);
        IDisposable Alert(AlertConfig config);
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);
        Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null);
        IDisposable Confirm(ConfirmConfig config);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        IDisposable ActionSheet(ActionSheetConfig config);
        /// <summary>Shows the buttons and returns the text of the one chosen (cancel or destructive text included).</summary>
        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);
        Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null);
        IProgressDialog Progress(ProgressDialogConfig config);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
    }

    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public enum MaskType { Black, Gradient, Clear, None }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        /// <summary>Runs when the alert is dismissed with its button.</summary>
        public Action OnAction { get; set; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        /// <summary>Gets true for the OK button, false for cancel.</summary>
        public Action<bool> OnAction { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public string Placeholder { get; set; }
        /// <summary>The text the prompt starts with.</summary>
        public string Text { get; set; }
        public int? MaxLength { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null, string itemIcon = null)
        {
            Text = text;
            Action = action;
            ItemIcon = itemIcon;
        }
        public string Text { get; set; }
        public Action Action { get; set; }
        public string ItemIcon { get; set; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public ActionSheetOption Cancel { get; set; }
        public ActionSheetOption Destructive { get; set; }
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();
        public ActionSheetConfig SetTitle(string title) { Title = title; return this; }
        public ActionSheetConfig SetCancel(string text = null, Action action = null, string icon = null) { Cancel = new ActionSheetOption(text ?? "Cancel", action, icon); return this; }
        public ActionSheetConfig SetDestructive(string text = null, Action action = null, string icon = null) { Destructive = new ActionSheetOption(text ?? "Remove", action, icon); return this; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public string CancelText { get; set; } = "Cancel";
        /// <summary>Null: the dialog offers no cancel.</summary>
        public Action OnCancel { get; set; }
        public bool IsDeterministic { get; set; }
        /// <summary>Progress shows as soon as it is created unless this is false.</summary>
        public bool AutoShow { get; set; } = true;
        public MaskType MaskType { get; set; } = MaskType.Black;
    }
}
