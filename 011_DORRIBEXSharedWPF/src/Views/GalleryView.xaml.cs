/*
 * Passes mouse input on a gallery image to the GalleryViewModel held in DataContext. The wheel
 * zooms at the cursor position, and a left-button drag pans the photo. The image's rendered size
 * is copied to the view model whenever it changes.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for GalleryView.xaml
    /// </summary>
    public partial class GalleryView : BKPanel
    {
        /// <summary>
        /// The cast throws if DataContext is not a GalleryViewModel.
        /// </summary>
        private GalleryViewModel ViewModel => (GalleryViewModel)DataContext;

        public GalleryView()
        {
            InitializeComponent();
        }

        private void Image_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The zoom position is relative to the sender image, while pan positions are taken
            // relative to ImageView.
            Point mousePosition = e.GetPosition(sender as Image);
            ViewModel.ZoomPhoto(e.Delta, mousePosition);
        }

        private void Image_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image image = (Image)sender;
            Point mousePosition = e.GetPosition(ImageView);
            // Capturing the mouse keeps move and button-up events coming to the image even after
            // the cursor leaves it, so EndPhotoPan still runs.
            image.CaptureMouse();
            ViewModel.StartPhotoPan(mousePosition);
            
        }

        private void Image_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image image = (Image)sender;
            image.ReleaseMouseCapture();
            ViewModel.EndPhotoPan();
        }

        private void Mouse_OnMouseMove(object sender, MouseEventArgs e)
        {
            Image image = (Image)sender;
            // Mouse capture serves as the drag flag, so moving without a press does not pan.
            if (image.IsMouseCaptured)
                ViewModel.PanPhoto(e.GetPosition(ImageView));
        }

        private void Image_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Image image = (Image)sender;
            ViewModel.ImageWidth = image.ActualWidth;
            ViewModel.ImageHeight = image.ActualHeight;
        }
    }
}
