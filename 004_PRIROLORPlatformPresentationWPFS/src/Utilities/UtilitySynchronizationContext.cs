namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// REMARK: Here we have a multi-threading syncronization mechanism that needs to be stablized.
    /// This class is NOT yet thread safe!!!
    /// Now this is a critical point as the application SHOULD ALWAYS perform in the Main Thread!!!
    /// </summary>
    internal static class UtilitySynchronizationContext
    {
        /// <summary>
        /// Both fields are always set as a pair. Every Execute and Post method compares syncThread
        /// with the calling thread and marshals through syncContext.
        /// </summary>
        static SynchronizationContext syncContext = null;
        static Thread syncThread = null;

        /// <summary>
        /// Static hard-coded class constructor - MUST be executed on the main thread!!
        /// </summary>
        static UtilitySynchronizationContext()
        {
            // Whatever thread first touches this class becomes the main thread here. The first use
            // must therefore happen on the UI thread, where SynchronizationContext.Current is the
            // dispatcher context.
            syncContext = SynchronizationContext.Current;
            syncThread = Thread.CurrentThread;
        }

        /// <summary>
        /// Call this only from the UI thread. It captures the calling thread when either field is
        /// null, and replaces a capture made on a different thread.
        /// </summary>
        internal static void UpdateUISyncronization()
        {
            if (syncContext == null || syncThread == null)
            {
                syncContext = SynchronizationContext.Current;
                syncThread = Thread.CurrentThread;
            }
            else
            {
                if (syncThread != Thread.CurrentThread)
                {
                    // Debug.Fail reports only in debug builds. The fields are still replaced
                    // afterwards, so from here on the calling thread counts as the main thread.
                    Debug.Fail("Provoking change of syncronization mechanism -> So be 100% sure that we are in the Main (GUI) thread!!!");

                    syncContext = SynchronizationContext.Current;
                    syncThread = Thread.CurrentThread;
                }
            }
        }

        /// <summary>
        /// Clearly declared in order to make sure it will be used everywhere everytime!!
        /// </summary>
        private static SynchronizationContext syncronizationContext
        {
            get
            {
                // Asserts only in debug builds. In release builds a null context is returned as it
                // is.
                Debug.Assert(syncContext != null, "Make sure that the syncronization is initialized correctly!!!");
                return syncContext;
            }
        }

        /// <summary>
        /// Clearly declared in order to make sure it will be used everywhere everytime!!
        /// </summary>
        private static Thread syncronizationThread
        {
            get
            {
                Debug.Assert(syncThread != null, "Make sure that the syncronization is initialized correctly!!!");
                return syncThread;
            }
        }

        /// <summary>
        /// Perform operation on UI without extra parameters.
        /// </summary>
        /// <param name="action">The action performing the changes on UI.</param>
        internal static void ExecuteActionInMainThread(Action action)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                // On the captured thread the action runs directly and synchronously, without going
                // through the context.
                action();
            }
            else
            {
                // The exact type check matches only the plain base context, which has no UI thread
                // to marshal to. The action then runs on the caller. Subclasses such as the WPF
                // dispatcher context take the Send path.
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    action();
                }
                else
                {
                    // Send blocks the caller until the action has finished on the main thread. The
                    // main thread must not be waiting on this caller at the same time.
                    syncContext.Send(
                        (a) =>
                        {
                            action();
                        },
                        null
                        );
                }
            }
        }

        /// <summary>
        /// Performs operation on UI with one extra parameter.
        /// </summary>
        /// <param name="action">The action performing on UI with a parameter.</param>
        /// <param name="arg"></param>
        internal static void ExecuteActionInMainThread<T>(Action<T> action, T arg)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                // Same three-way dispatch as the parameterless overload. The lambda captures arg,
                // and Send's state argument stays unused.
                action(arg);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    action(arg);
                }
                else
                {
                    syncContext.Send((a) =>
                    {
                        action(arg);
                    }, null);
                }
            }
        }

        /// <summary>
        /// The result comes out of the callback through a captured local. That local can be read
        /// right after Send only because Send blocks until the callback has finished.
        /// </summary>
        internal static TResult ExecuteFunctionInMainThread<TResult>(Func<TResult> fct)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                return fct();
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    return fct();
                }
                else
                {
                    // Initialised because the compiler cannot see that the lambda assigns it.
                    TResult bRetVal = default(TResult);

                    syncContext.Send((a) =>
                                         {
                                             bRetVal = fct();
                                         }, null);

                    return bRetVal;
                }
            }
        }

        /// <summary>
        /// Same dispatch as the single-function overload. The arguments are carried into the
        /// callback by the closure.
        /// </summary>
        internal static TResult ExecuteFunctionInMainThread<T, TResult>(Func<T, TResult> fct, T arg)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                return fct(arg);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    return fct(arg);
                }
                else
                {
                    TResult bRetVal = default(TResult);

                    syncContext.Send((a) =>
                    {
                        bRetVal = fct(arg);
                    }, null);

                    return bRetVal;
                }
            }
        }

        internal static TResult ExecuteFunctionInMainThread<T1, T2, TResult>(Func<T1, T2, TResult> fct, T1 arg1, T2 arg2)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                return fct(arg1, arg2);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    return fct(arg1, arg2);
                }
                else
                {
                    TResult bRetVal = default(TResult);

                    syncContext.Send((a) =>
                    {
                        bRetVal = fct(arg1, arg2);
                    }, null);

                    return bRetVal;
                }
            }
        }

        internal static TResult ExecuteFunctionInMainThread<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> fct, T1 arg1, T2 arg2, T3 arg3)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                return fct(arg1, arg2, arg3);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    return fct(arg1, arg2, arg3);
                }
                else
                {
                    TResult bRetVal = default(TResult);

                    syncContext.Send((a) =>
                    {
                        bRetVal = fct(arg1, arg2, arg3);
                    }, null);

                    return bRetVal;
                }
            }
        }

        internal static TResult ExecuteFunctionInMainThread<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> fct, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            // Always makes use of blocking mechanism for now
            if (syncThread == Thread.CurrentThread)
            {
                return fct(arg1, arg2, arg3, arg4);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    return fct(arg1, arg2, arg3, arg4);
                }
                else
                {
                    TResult bRetVal = default(TResult);

                    syncContext.Send((a) =>
                    {
                        bRetVal = fct(arg1, arg2, arg3, arg4);
                    }, null);

                    return bRetVal;
                }
            }
        }

        /// <summary>
        /// This is preferred to Send! We don't wanna be dependent on that the main thread executes 
        /// in parallall with this thread!
        /// </summary>
        internal static void PostActionToMainThread(Action action)
        {
            // Post returns at once when marshalling. The action runs later on the main thread, so
            // its effects and exceptions are not visible to the caller. On the main thread itself
            // it still runs immediately.
            if (syncThread == Thread.CurrentThread)
            {
                action();
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    action();
                }
                else
                {
                    syncContext.Post(
                        (a) =>
                        {
                            action();
                        },
                        null
                        );
                }
            }
        }

        /// <summary>
        /// The arguments are captured at posting time, so the action later sees the values passed
        /// to this call.
        /// </summary>
        internal static void PostActionToMainThread<T1>(Action<T1> action, T1 arg1)
        {
            if (syncThread == Thread.CurrentThread)
            {
                action(arg1);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    action(arg1);
                }
                else
                {
                    syncContext.Post(
                        (a) =>
                        {
                            action(arg1);
                        },
                        null
                        );
                }
            }
        }
        internal static void PostActionToMainThread<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (syncThread == Thread.CurrentThread)
            {
                action(arg1, arg2, arg3, arg4);
            }
            else
            {
                if (syncContext.GetType() == typeof(SynchronizationContext))
                {
                    action(arg1, arg2, arg3, arg4);
                }
                else
                {
                    syncContext.Post(
                        (a) =>
                        {
                            action(arg1, arg2, arg3, arg4);
                        },
                        null
                        );
                }
            }
        }

        /// <summary>
        /// Compares the calling thread's current context with the captured one by reference, not by
        /// thread identity.
        /// </summary>
        internal static bool IsExecutingInMainThread
        {
            get
            {
                return (SynchronizationContext.Current == syncronizationContext);
            }
        }

        /// <summary>
        /// Primarily used in DEBUG mode in order to ensure expectations.
        /// </summary>
        [Conditional("Debug")]
        internal static void DebugAssertMainThreadAccess()
        {
            Debug.Assert(IsExecutingInMainThread, "Method should only be invoked on the main thread! This class is NOT multi-threading safe!!");
        }
    }
}
