/*
 * Carries one boolean, fixed at construction, that event handlers read as IsVisible.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKOverlayChangedEventArgs
    {
        public BKOverlayChangedEventArgs(bool newValue)
        {
            this.IsVisible = newValue;
        }

        public bool IsVisible { get; private set; }
    }
}
