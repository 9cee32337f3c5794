using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Class <see cref="BKControls"/> serves as a one-stop-shopping place for controls to be used in the application.
    /// </summary>
    public class BKControls
    {
        /// <summary>
        /// Gets the <see cref="ComponentResourceKey"/> for the <see cref="BKStatusBar"/>.
        /// </summary>
        public static ComponentResourceKey StatusBar
        {
            // A new key is made on each get, but ComponentResourceKey compares by type and id, so
            // resource lookups still match.
            get { return new ComponentResourceKey(typeof(BKControls), "BKStatusBar"); }
        }
    }
}
