using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Event arguments for the BrushChanged event
    /// </summary>
    internal class BKBrushChangedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the BrushChangedEventArgs class
        /// </summary>
        /// <param name="themeBrush">Brush value</param>
        internal BKBrushChangedEventArgs(Brush themeBrush)
        {
            // The brush is stored as given. Null is not rejected.
            this.ThemeBrush = themeBrush;
        }

        /// <summary>
        /// Gets brush
        /// </summary>
        internal Brush ThemeBrush { get; private set; }
    }
}
