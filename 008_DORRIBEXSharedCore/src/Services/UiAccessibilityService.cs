/*
 * Exposes whether the UI is usable, based on the master WebXi connection's quality. It re-reads
 * that quality on every connection-quality change, then notifies bindings and event subscribers.
 */
using System;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.Services;

public class UiAccessibilityService : MvxNotifyPropertyChanged, IUiAccessibilityService
{
    private readonly IMultiWebXiService _webxiService;

    /// <summary>
    /// Accessible only when neither the Unconnected nor the ConnectionTemporarilyLost flag is set
    /// in the quality value; any other flags are ignored.
    /// </summary>
    public bool IsDorribexUiAccessible =>
        (_webxiService.Master.ConnectionQuality & (ConnectionQuality.Unconnected
            | ConnectionQuality.ConnectionTemporarilyLost)) == 0;

    public event EventHandler<bool> OnAccessibilityChanged;

    public UiAccessibilityService(
        IMultiWebXiService webxiService)
    {
        _webxiService = webxiService;
        _webxiService.Master.ConnectionQualityChanged
            += _webxiService_ConnectionQualityChanged;
    }

    private void _webxiService_ConnectionQualityChanged(object sender, SharedEventArgs.QualityChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsDorribexUiAccessible));
        OnAccessibilityChanged?.Invoke(this, IsDorribexUiAccessible);
    }
}
