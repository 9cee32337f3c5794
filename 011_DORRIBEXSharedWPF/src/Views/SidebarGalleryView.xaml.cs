/*
 * Keeps the gallery at a 4:3 height-to-width ratio above its MinHeight.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Logic for the SidebarGalleryView.xaml
    /// </summary>
    public partial class SidebarGalleryView : UserControl
    {
        public SidebarGalleryView()
        {
            InitializeComponent();
        }

        private void SidebarGallery_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Width 400 gives height 300, applied only when it exceeds MinHeight.
            if (ActualWidth / 4 * 3 > MinHeight)
                Height = ActualWidth / 4 * 3;
        }

        private void BKMediaElement_MouseMove(object sender, MouseEventArgs e)
        {
            // Handling the event stops its routing while the left button is held.
            if (e.LeftButton == MouseButtonState.Pressed)
                e.Handled = true;
        }

    }
}
