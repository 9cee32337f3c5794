/*
 * Runs an async callback repeatedly on a background task until cancelled. After the due time, each
 * iteration invokes TimerAction and then waits whatever remains of Period, measured from the start
 * of that iteration. Work begins in the constructor. Cancel stops the loop at its next check, and
 * an exception from the callback is logged through the MvvmCross-resolved ILogger and ends the
 * loop. IsRunning is true while the loop is active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MvvmCross;

namespace DORRIBEX.Shared.Core.Models
{
    public class PeriodicTimer
    {

        private readonly CancellationTokenSource _cancellationSource;
        private readonly Task _task;
        private readonly TimeSpan _dueTime;

        public TimeSpan Period { get; set; }
        public Func<Task> TimerAction { get; protected set; }
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Both integers are milliseconds.
        /// </summary>
        public PeriodicTimer(Func<Task> timerAction, int dueTime, int period)
            : this(timerAction, new TimeSpan(0, 0, 0, 0, dueTime), new TimeSpan(0, 0, 0, 0, period)) { }

        public PeriodicTimer(Func<Task> timerAction, TimeSpan dueTime, TimeSpan period)
        {
            TimerAction = timerAction;
            Period = period;
            _dueTime = dueTime;

            _cancellationSource = new CancellationTokenSource();
            // The timer starts at construction; the continuation only logs when the task faulted.
            _task = Task.Run(TimerTask, _cancellationSource.Token)
                        .ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                Mvx.IoCProvider.Resolve<ILogger>().LogError("PeriodicTimer: PeriodicTimer failed with message ex: {0}", task.Exception?.ToString());
                            }
                        });
        }

        protected async void TimerTask()
        {
            IsRunning = true;

            try
            {
                await Task.Delay(_dueTime).ConfigureAwait(false);
                while (!_cancellationSource.IsCancellationRequested)
                {
                    var startTime = DateTime.Now;

                    // Cancellation is checked before and after each callback; the thrown exception
                    // is swallowed below.
                    if (_cancellationSource.IsCancellationRequested)
                        _cancellationSource.Token.ThrowIfCancellationRequested();

                    await TimerAction.Invoke().ConfigureAwait(false);

                    if (_cancellationSource.IsCancellationRequested)
                        _cancellationSource.Token.ThrowIfCancellationRequested();

                    // Example: with a Period of 1000 ms and a callback taking 300 ms, the loop
                    // waits 700 ms; a 1200 ms callback means no wait. Period is read on each
                    // iteration, so changes to it apply to the next wait.
                    TimeSpan timeLeft = Period - (DateTime.Now - startTime);
                    if (timeLeft > TimeSpan.Zero)
                        await Task.Delay(timeLeft).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError("PeriodicTimer: PeriodicTimer failed with message ex: {0}", ex.ToString());
            }
            finally
            {
                // This runs on cancellation, failure or normal exit.
                IsRunning = false;
            }
        }

        public void Cancel()
        {
            // The delays do not take the token, so the loop ends only after the current wait or
            // callback has finished.
            _cancellationSource?.Cancel();
        }

    }
}
