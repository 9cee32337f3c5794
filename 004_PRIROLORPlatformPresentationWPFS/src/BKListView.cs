namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a list view.
    /// </summary>
    public class BKListView : ListView
    {
        /// <summary>
        /// Identifies the PanelType dependency property.
        /// </summary>
        public static readonly DependencyProperty PanelTypeProperty;

        /// <summary>
        /// Identifies the RowStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty RowStyleProperty;

        /// <summary>
        /// Initializes static members of the <see cref="BKListView"/> class.
        /// </summary>
        static BKListView()
        {
            // StackPanel is the default panel type; the style reads this to choose the items
            // panel.
            PanelTypeProperty = DependencyProperty.Register("PanelType", typeof(BKListViewPanelType), typeof(BKListView), new PropertyMetadata(BKListViewPanelType.StackPanel));
            // Alternating is the default row style; the style decides what each style value draws.
            RowStyleProperty = DependencyProperty.Register("RowStyle", typeof(BKListViewRowStyle), typeof(BKListView), new PropertyMetadata(BKListViewRowStyle.Alternating));

            // Without this the view would fall back to the standard ListView style and ignore
            // panel type and row style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKListView),
                new FrameworkPropertyMetadata(typeof(BKListView)));
        }

        /// <summary>
        /// Gets or sets the panel type.
        /// </summary>
        /// <value>The type of the panel.</value>
        public BKListViewPanelType PanelType
        {
            get
            {
                return (BKListViewPanelType)this.GetValue(PanelTypeProperty);
            }

            set
            {
                this.SetValue(PanelTypeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the type of BKListView row style. Default value is BKListViewRowStyle.Alternating.
        /// </summary>
        /// <value>The type of row.</value>
        public BKListViewRowStyle RowStyle
        {
            get
            {
                return (BKListViewRowStyle)this.GetValue(RowStyleProperty);
            }

            set
            {
                this.SetValue(RowStyleProperty, value);
            }
        }
    }
}
