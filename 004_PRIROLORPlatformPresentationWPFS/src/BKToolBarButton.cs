/*
 * A BKButton for toolbars that registers its own default style key. It exposes the base
 * UsageTrackingName on this type, forwarding get and set to BKButton without storing a value.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarButton : BKButton
    {
        public BKToolBarButton()
        {
        }
 
        static BKToolBarButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarButton), new FrameworkPropertyMetadata(typeof(BKToolBarButton)));
        }
        
        public string UsageTrackingName
        {
            get { return base.UsageTrackingName; }
            set { base.UsageTrackingName = value; }
        }
    }
}
