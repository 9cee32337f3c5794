/*
 * Reports whether code runs on the application's main thread. The current thread must be a live,
 * foreground, non-pool STA thread, and the current call stack must contain the entry assembly's
 * entry-point method. ExecutingScript is a settable global flag that is only stored here.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace DORRIBEX.Shared.WPF.Helpers
{
    public static class ThreadHelpers
    {
        public static bool ExecutingScript { get; set; }

        public static bool IsOnMainThread()
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA ||
                Thread.CurrentThread.IsBackground ||
                Thread.CurrentThread.IsThreadPoolThread ||
                !Thread.CurrentThread.IsAlive)
            {
                return false;
            }

            var entry = Assembly.GetEntryAssembly().EntryPoint;
            var st = new StackTrace();
            var frames = st.GetFrames();
            if (frames != null)
            {
                // The scan starts at the outermost frame, where the entry point sits.
                for (int i = frames.Length - 1; i >= 0; i--)
                {
                    var method = frames[i].GetMethod();
                    if (entry == method)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
