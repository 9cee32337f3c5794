namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// Represents a button for expanding and collapsing a side panel.
    /// </summary>
    public class BKSidePanelExpandCollapseButton : BKToolBarToggleButton
    {
        /// <summary>
        /// Identifies the dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalExpandingDirectionProperty;

        /// <summary>
        /// Initializes static members of the <see cref="BKSidePanelExpandCollapseButton"/> class.
        /// </summary>
        static BKSidePanelExpandCollapseButton()
        {
            // The default direction is Left, so a button with no direction set assumes the panel
            // expands to the left.
            HorizontalExpandingDirectionProperty = DependencyProperty.Register("HorizontalExpandingDirection", typeof(BKHorizontalExpandingDirection), typeof(BKSidePanelExpandCollapseButton), new PropertyMetadata(BKHorizontalExpandingDirection.Left));

            // Overriding the default style key makes WPF look up this type's own theme style
            // instead of the toggle button style it derives from.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSidePanelExpandCollapseButton),
                new FrameworkPropertyMetadata(typeof(BKSidePanelExpandCollapseButton)));
        }

        /// <summary>
        /// Gets or sets the horizontal expanding direction.
        /// </summary>
        public BKHorizontalExpandingDirection HorizontalExpandingDirection
        {
            get
            {
                return (BKHorizontalExpandingDirection)GetValue(HorizontalExpandingDirectionProperty);
            }

            set
            {
                SetValue(HorizontalExpandingDirectionProperty, value);
            }
        }
    }
}
