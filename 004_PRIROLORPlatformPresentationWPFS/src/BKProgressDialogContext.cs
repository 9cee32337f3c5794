/*
 * Types that carry the BackgroundWorker run of a progress dialog. A context wraps the worker and
 * its DoWorkEventArgs for cancellation checks. A result is built from RunWorkerCompletedEventArgs.
 * A serializable exception type provides the standard constructors. The result keeps a single
 * outcome: a cancellation takes precedence over an error, and Result is set only when neither
 * applies.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    [Serializable]
    public class BKProgressDialogCancellationExcpetion : Exception
    {
        public BKProgressDialogCancellationExcpetion() { }
        public BKProgressDialogCancellationExcpetion(string message) : base(message) { }
        public BKProgressDialogCancellationExcpetion(string message, Exception innerException) : base(message, innerException) { }

        protected BKProgressDialogCancellationExcpetion(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    public class BKProgressDialogResult
    {
        public Object Result { get; private set; }

        public Boolean Cancelled { get; private set; }

        public Exception Error { get; private set; }

        /// <summary>
        /// Because this is derived from Error, it is false for a cancelled run even when that run
        /// also reported an error.
        /// </summary>
        public Boolean OperationFailed { get { return Error != null; } }

        public BKProgressDialogResult(RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
                this.Cancelled = true;
            else if (e.Error != null)
                this.Error = e.Error;
            else
                this.Result = e.Result;
        }
    }

    /// <summary>
    /// The worker and its event args of the operation that a progress dialog runs, reached by the
    /// operation through BKProgressDialog.Current.
    /// </summary>
    public class BKProgressDialogContext
    {
        readonly BackgroundWorker worker;
        readonly DoWorkEventArgs args;

        public BKProgressDialogContext(BackgroundWorker worker, DoWorkEventArgs args)
        {
            this.worker = worker;
            this.args = args;
        }

        /// <summary>
        /// True when the user asked to cancel; the run is then marked cancelled.
        /// </summary>
        public bool CheckCancellationPending()
        {
            // A null worker skips the pending check, so only a Cancel already set on args counts.
            // Once Cancel is set, it stays true and every later call returns true.
            if (worker != null && worker.CancellationPending)
                args.Cancel = true;
            return args.Cancel;
        }
    }
}
