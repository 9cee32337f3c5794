/*
 * Radio button used as a tile tab, exposing an icon, where to place it and two flags for
 * administration and critical tasks for its style to read. HasIcon is kept in step with Icon by a
 * change callback, so templates can trigger on a plain boolean instead of testing the image for
 * null. Its default style key is its own type, so a theme style keyed by the type applies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTileTabButton : RadioButton
    {
        #region Constructors
        static BKTileTabButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTileTabButton), new FrameworkPropertyMetadata(typeof(BKTileTabButton)));
        }
        #endregion Constructors

        #region Private methods
        /// <summary>
        /// Sets HasIcon to true for any non-null icon and false when it is cleared. A value
        /// assigned to HasIcon directly stands only until Icon next changes.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tileTabButton = d as BKTileTabButton;
            if (tileTabButton != null)
                tileTabButton.HasIcon = e.NewValue != null;
        }
        #endregion Private methods

        #region Public methods
        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        /// <summary>
        /// Stays false while Icon is unset, since the callback fires only on a change.
        /// </summary>
        public bool HasIcon
        {
            get => (bool)GetValue(HasIconProperty);
            set => SetValue(HasIconProperty, value);
        }
        /// <summary>
        /// Defaults to Dock.Left.
        /// </summary>
        public Dock IconPlacement
        {
            get => (Dock)GetValue(IconPlacementProperty);
            set => SetValue(IconPlacementProperty, value);
        }
        public bool IsAdministrationTask
        {
            get => (bool)GetValue(IsAdministrationTaskProperty);
            set => SetValue(IsAdministrationTaskProperty, value);
        }
        public bool IsCritical 
        { 
            get => (bool)GetValue(IsCriticalProperty); 
            set => SetValue(IsCriticalProperty, value); 
        }
        #endregion Public methods

        #region Public dependencies
        /// <summary>
        /// Icon defaults to null, so HasIcon starts false.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKTileTabButton), new PropertyMetadata(null, new PropertyChangedCallback(OnIconPropertyChanged)));
        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKTileTabButton), new PropertyMetadata(false));
        public static readonly DependencyProperty IconPlacementProperty = DependencyProperty.Register("IconPlacement", typeof(Dock), typeof(BKTileTabButton), new PropertyMetadata(Dock.Left));
        /// <summary>
        /// Both flags default to false and have no callbacks, so they affect the tab only through
        /// its style.
        /// </summary>
        public static readonly DependencyProperty IsAdministrationTaskProperty = DependencyProperty.Register("IsAdministrationTask", typeof(bool), typeof(BKTileTabButton), new PropertyMetadata(false));
        public static readonly DependencyProperty IsCriticalProperty = DependencyProperty.Register("IsCritical", typeof(bool), typeof(BKTileTabButton), new PropertyMetadata(false));
        #endregion Public dependencies
    }
}
