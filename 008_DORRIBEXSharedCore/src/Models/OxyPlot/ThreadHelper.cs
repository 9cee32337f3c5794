/*
 * Initialize stores a main-thread id; IsOnMainThread compares the current managed thread with it
 * and is true on every thread until Initialize runs.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using static System.Environment;
    public static class ThreadHelper
    {
        public static void Initialize(int mainThreadId)
        {
            MainThreadId = mainThreadId;
        }

        public static bool IsOnMainThread => MainThreadId == -1 || CurrentManagedThreadId == MainThreadId;

        public static int MainThreadId { get; private set; } = -1;
    }
}
