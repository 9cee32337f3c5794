/*
 * Shows one alert or confirm dialog at a time through a dialog service resolved from the IoC
 * container, if one is registered. ShowDialog records the title, message, button texts and
 * optional callback. UpdateConfig then closes any open dialog, opens a new one and keeps its
 * handle in TriggerDisposable. HideDialog closes the dialog and drops the callback.
 */
using System;
using MvvmCross;
using MvvmCross.Localization;
using Acr.UserDialogs;

namespace DORRIBEX.Shared.Core.Services;

public class DialogMessageService : IDialogMessageService
{
    private Action<bool>? _action;
    private readonly IBKUserDialogs? _userDialogs;
    private readonly IMvxTextProvider _textProvider;
    private string? _oktext;
    private string? _cancelText;
    private AlertConfig? _alertConfig;
    private ConfirmConfig? _confirmConfig;

    public DialogMessageService(IMvxTextProvider textProvider)
    {
        // TryResolve leaves the field null when nothing is registered. Every later use is
        // null-guarded, and UpdateConfig then shows nothing.
        Mvx.IoCProvider.TryResolve(out _userDialogs);
        _textProvider = textProvider;
    }

    public IDisposable? TriggerDisposable { get; set; }

    public string? Title { get; private set; }

    public string? Message { get; private set; }

    public void HideDialog()
    {
        _action = null;

        TriggerDisposable?.Dispose();
        TriggerDisposable = null;

        _userDialogs?.ClearCurrentAlert();
    }

    public void ShowDialog(string title = "", string? message = "", string? okText = "", string? cancelText = "",
        Action<bool>? action = null)
    {
        // A null action keeps the earlier callback. Only HideDialog or an answered dialog clears
        // it.
        if (action != null) _action = action;

        Title = title;
        Message = message;
        _oktext = okText;
        _cancelText = cancelText;

        UpdateConfig();
    }

    /// <summary>
    /// This method updates a Tittle and a Message of the shown userDialog
    /// </summary>
    /// <param name="newTitle"></param>
    /// <param name="newMessage"></param>
    public void SetTitleAndMessage(string newTitle, string newMessage)
    {
        Title = newTitle;
        Message = newMessage;
        // Also stores the texts, so a later UpdateConfig reuses them.
        _userDialogs?.ChangeAlertTitleAndMessage(Title, Message);
    }

    private void UpdateConfig()
    {
        if (_userDialogs == null) return;

        // The open dialog is closed first, so TriggerDisposable tracks only the newest dialog.
        if (TriggerDisposable != null)
        {
            TriggerDisposable?.Dispose();
            TriggerDisposable = null;
            _userDialogs?.ClearCurrentAlert();
        }

        // Without a callback, a plain alert with a localized OK button appears only if the title
        // and message are both non-blank. Otherwise nothing is shown.
        if (_action == null)
        {
            if (!string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Message))
            {
                _alertConfig = new AlertConfig { OkText = _textProvider?.GetText("", "", "OK"), Title = Title, Message = Message };
                TriggerDisposable = _userDialogs?.Alert(_alertConfig);
            }
        }
        else
        {
            // With a callback, an OK text and a blank cancel text give a one-button alert that
            // reports true, e.g. okText "Yes" with cancelText "". Every other pair, such as "Yes"
            // and "No" or two blanks, gives a confirm dialog.
            if (!string.IsNullOrWhiteSpace(_oktext) && string.IsNullOrWhiteSpace(_cancelText))
            {

                _alertConfig = new AlertConfig
                {
                    OkText = _oktext,
                    Title = Title,
                    Message = Message,
                    OnAction = () =>
                    {
                        // The callback runs first, then the dialog handle and callback are cleared
                        // so the answer is reported once, unless the callback opened another dialog.
                        var shown = TriggerDisposable;
                        _action?.Invoke(true);
                        if (TriggerDisposable != shown) return;
                        TriggerDisposable?.Dispose();
                        TriggerDisposable = null;
                        _action = null;
                    }
                };
                TriggerDisposable = _userDialogs?.Alert(_alertConfig);
            }
            else
            {
                _confirmConfig = new ConfirmConfig
                {
                    CancelText = _cancelText,
                    OkText = _oktext,
                    Message = Message,
                    Title = Title,
                    OnAction = result =>
                    {
                        var shown = TriggerDisposable;
                        _action?.Invoke(result);
                        // If the callback called ShowDialog, TriggerDisposable is now the new
                        // dialog's handle, and clearing it here would close that dialog.
                        if (TriggerDisposable != shown) return;
                        TriggerDisposable?.Dispose();
                        TriggerDisposable = null;
                        _action = null;
                    }
                };
                TriggerDisposable = _userDialogs?.Confirm(_confirmConfig);
            }
        }
    }
}
