using System;

namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// Helper class handling calling code on main thread.
/// Use <see cref="IsOnMainThread"/> to execute code only when already on main thread.
/// </summary>
public static class ThreadHelper
{
    public static void Initialize(int mainThreadId)
    {
        MainThreadId = mainThreadId;
    }
    /// <summary>
    /// Gets a value indicating whether this code is on the main thread.
    /// </summary>
    /// <value><c>true</c> if code is on the main thread; otherwise, <c>false</c>.</value>
    public static bool IsOnMainThread => MainThreadId == -1 || Environment.CurrentManagedThreadId == MainThreadId;

    public static int MainThreadId { get; private set; } = -1;
}
