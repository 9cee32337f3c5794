using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Represents a helper class for a background task intended to be used within an office environment.
    /// <para>Contains properties used to communicate progress of the task onto the UI.</para>
    /// </summary>
    public class OfficeTask : MvxNotifyPropertyChanged
    {
        #region Properties
        /// <summary>
        /// Gets used to inform the UI about the progress of the current task in percent.
        /// </summary>
        protected int _progress;
        public int Progress
        {
            get { return _progress; }
            set
            {
                // Values above 100 are clamped; negative values are not.
                if (value > 100)
                    value = 100;
                SetProperty(ref _progress, value);
            }
        }
        /// <summary>
        /// Gets used to inform the UI about the progress of the current task with apropriate wording,
        /// e.g. "Exporting 4 of 345 measurements" in this case the NameMainPart would be "Exporting" and leave out the rest.
        /// </summary>
        public string NameMainPart { get; set; }
        /// <summary>
        /// Gets used to inform the UI about the progress of the current task with apropriate wording,
        /// e.g. "Exporting 4 (Measurement Name) of 345 measurements" in this case the NameDetailsPart would would be "(Measurement Name)" and leave out the rest.
        /// </summary>
        public string NameDetailsPartPhase1 { get; set; }

        /// <summary>
        /// Gets used to inform the UI about the progress of the current task with apropriate wording how the second part could be built,
        /// e.g. "Exporting 4 (Measurement Name) of 345 measurements indexing" in this case the NameDetailsPartPhase2 would would be "(Measurement Name) indexing" and leave out the rest.
        /// </summary>
        public string NameDetailsPartPhase2 { get; set; }

        /// <summary>
        /// Gets used to inform the UI about the progress of the current task with apropriate wording,
        /// e.g. "(Measurement Name) (part 4/10 of 343/345 measurements) waiting"
        /// the combined message is also dependent on the current ui state, which is called via the overrideable "Cancel" method
        /// </summary>
        protected string _name;
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        /// <summary>
        /// Gets used to inform the UI about the current status. See <see cref="StatusTypes"/>.
        /// </summary>
        protected StatusTypes _status;
        public StatusTypes Status { get => _status; set => SetProperty(ref _status, value); }
        /// <summary>
        /// Gets used to signal a UI component that the task should be canceled if the spot is used for something else.
        /// </summary>
        public event EventHandler TaskCanceled;
        /// <summary>
        /// Gets used to inform the UI that the Task has been canceled.
        /// </summary>
        public bool IsCanceled { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Executes an awaitable background task.
        /// </summary>
        /// <param name="arguments">An array of arguments that will be passed through to the Execute method.
        ///    This array must be kept in the right order to be able to cast whatever data the task needs correctly afterwards.</param>
        public async Task ExecuteAsync(object arguments)
        {
            // Runs Execute on a thread-pool thread, so overrides and property-changed handlers
            // must handle being called off the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    Execute(arguments);
                    // Only a status still at Running is promoted to Success, so a Failure set by
                    // Cancel during Execute is kept.
                    if (Status == StatusTypes.Running)
                        Status = StatusTypes.Success;
                }
                catch (Exception)
                {
                    // Any exception thrown by Execute is swallowed and reported only through
                    // Status.
                    Status = StatusTypes.Failure;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// This method gets called from the ExecuteAsync method and is intended to be overriden.
        /// This method will be the tasks starting point.
        /// </summary>
        public virtual void Execute(object arguments)
        {
        }

        /// <summary>
        /// Canceling is dependent on the UI elements. The UI needs to be able to query if the tasks should be canceled.
        /// This method will trigger the TaskCanceled event and needs to be overriden by the deriving class to implement
        /// own functionality for cancelling the process.
        /// So when overriding this method do not forget to call the parents base method. 
        /// </summary>
        public virtual void Cancel()
        {
            // Overrides must call this base method, or TaskCanceled is never raised and the status
            // is left unchanged.
            IsCanceled = true;
            Status = StatusTypes.Failure;
            TaskCanceled?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        public enum StatusTypes
        {
            Running,
            Success,
            Failure,
            NoIcon,
            Cancelled
        }
    }
}
