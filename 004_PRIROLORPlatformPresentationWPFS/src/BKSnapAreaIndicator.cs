namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// The snap area indicator used by the dock drag manager.
    /// </summary>
    internal class BKSnapAreaIndicator : Border
    {
        /// <summary>
        /// The dependency property used for the splitter orientation.
        /// </summary>
        internal static readonly DependencyProperty SplitterOrientationProperty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BKSnapAreaIndicator"/> class.
        /// </summary>
        internal BKSnapAreaIndicator()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKSnapAreaIndicator"/> class.
        /// </summary>
        static BKSnapAreaIndicator()
        {
            // Vertical is the default, so an indicator with no orientation set is drawn for a
            // vertical splitter.
            SplitterOrientationProperty = DependencyProperty.Register("SplitterOrientation", typeof(Orientation), typeof(BKSnapAreaIndicator), new PropertyMetadata(Orientation.Vertical));

            // Border has no built-in template, so this key only selects an implicit style keyed by
            // this type.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKSnapAreaIndicator), new FrameworkPropertyMetadata(typeof(BKSnapAreaIndicator)));
        }

        /// <summary>
        /// Gets or sets the splitter orientation.
        /// </summary>
        internal Orientation SplitterOrientation
        {
            get
            {
                return (Orientation)this.GetValue(SplitterOrientationProperty);
            }

            set
            {
                this.SetValue(SplitterOrientationProperty, value);
            }
        }
    }
}
