/*
 * A MenuItem with its own default style key and an inherited, attached UseMinimumItemWidth flag.
 * When its template is applied, the item walks up the visual tree to the nearest BKContextMenu or
 * BKPanelMenu and binds its flag one-way to that ancestor's UseMinimumItemWidth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMenuItem : MenuItem
    {
        public static readonly DependencyProperty UseMinimumItemWidthProperty;        

        #region public constructor methods
        public BKMenuItem()
        {
        }
        #endregion


        static BKMenuItem()
        {
            // Registered as attached with Inherits, so a value flows down to descendants that set
            // none of their own; the binding set in OnApplyTemplate is a local value and outranks
            // any inherited one.
            UseMinimumItemWidthProperty = DependencyProperty.RegisterAttached("UseMinimumItemWidth", typeof(bool), typeof(BKMenuItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMenuItem), new FrameworkPropertyMetadata(typeof(BKMenuItem)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            DependencyObject parent = VisualTreeHelper.GetParent(this);

            // Stops at the first BKContextMenu or BKPanelMenu; if neither is an ancestor, the loop
            // ends at the root with parent null and no binding is made.
            while (parent != null && !(parent is BKContextMenu) && !(parent is BKPanelMenu) )
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null)
            {
                Binding b = new Binding();
                b.Source = parent;
                // The path is resolved by name at run time, so the ancestor must expose a property
                // called UseMinimumItemWidth.
                b.Path = new PropertyPath("UseMinimumItemWidth");
                b.Mode = BindingMode.OneWay;
                this.SetBinding(UseMinimumItemWidthProperty, b);
            }
        }


        public static bool GetUseMinimumItemWidth(DependencyObject target)
        {
            return (bool)target.GetValue(UseMinimumItemWidthProperty);
        }

        public static void SetUseMinimumItemWidth(DependencyObject target, bool value)
        {
            target.SetValue(UseMinimumItemWidthProperty, value);
        }


        public bool UseMinimumItemWidth
        {
            get
            {
                return (bool)GetValue(UseMinimumItemWidthProperty);
            }
            set
            {
                SetValue(UseMinimumItemWidthProperty, value);
            }
        }
    }
}
