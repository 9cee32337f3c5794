/*
 * Implements IProgressService without showing anything. The counts and MainWindow are plain
 * settable properties, ShowProgressDialog only records the last dialog type in Type, and the other
 * calls do nothing.
 */
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Stands for the app's progress dialog (IProgressService of 011): never cancelled.</summary>
internal sealed class Progress : IProgressService
{
    public int NoOfTasks { get; set; }
    public int NoOfCompletedTasks { get; set; }
    public object MainWindow { get; set; }
    /// <summary>
    /// Always false, so any work that polls for cancellation runs to its end.
    /// </summary>
    public bool IsCancelling => false;
    public ProgressDialogType Type { get; private set; }
    public void ShowProgressDialog(ProgressDialogType type, string taskText = "") => Type = type;
    public void Close() { }
    public void Report(int progress, ProgressDialogType type = ProgressDialogType.None) { }
    public void SetIsIndetermined(bool isindetermined, ProgressDialogType type = ProgressDialogType.None) { }
    public void SetDetailText(string detailsText) { }
}
