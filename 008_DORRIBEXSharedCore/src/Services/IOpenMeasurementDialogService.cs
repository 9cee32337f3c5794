/*
 * Manages an open-measurement dialog that holds cancellation token sources and cancel actions;
 * tokens can be added or removed individually or all at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IOpenMeasurementDialogService
    {
        /// <summary>
        /// Both lists default to null and the title to an empty string.
        /// </summary>
        void ShowDialog(List<CancellationTokenSource> cancellationTokenSources = null,
                         List<Action> OnCancelActions = null,
                         String title = "");
        void HideDialog();
        void RemoveToken(CancellationTokenSource token);
        void RemoveTokens();
        void AddToken(CancellationTokenSource token);
        void UpdateShow();
        void SetTitle(string newTitle);
        IDisposable TriggerWarningDisposable { get; set; }
    }
}
