namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using System;

    /// <summary>
    /// Represents a class that consists event arguments relating to <see cref="BKPlotModel"/> axes updates caused by ProfileModel axis updates.
    /// </summary>
    public class AxisPositionChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AxisPositionChangedEventArgs"/> class.
        /// </summary>
        /// <param name="newMinimum">The new minimum.</param>
        /// <param name="newMaximum">The new maximum.</param>
        public AxisPositionChangedEventArgs(DateTime newMinimum, DateTime newMaximum)
        {
            // Both values are passed through unchanged; no order between minimum and maximum is
            // checked here.
            NewMinimum = newMinimum;
            NewMaximum = newMaximum;
        }

        /// <summary>
        /// Gets the new minimum value.
        /// </summary>
        /// <value>The new minimum.</value>
        public DateTime NewMinimum { get; }

        /// <summary>
        /// Gets the new maximum value.
        /// </summary>
        /// <value>The new maximum.</value>
        public DateTime NewMaximum { get; }
    }
}
