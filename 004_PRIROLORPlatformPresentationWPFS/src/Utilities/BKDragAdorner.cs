/*
 * Wraps a dragged element in an adorner on its owner. With useVisualBrush it paints a live copy of
 * the element, at the given opacity, into a rounded rectangle sized to the element's DesiredSize,
 * and notes its centre. Otherwise the element itself becomes the child.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class BKDragAdorner : Adorner
    {

        private UIElement _child;
        private UIElement _owner;
        private double XCenter;
        private double YCenter;

        public BKDragAdorner(UIElement owner, UIElement adornElement, bool useVisualBrush, double opacity)
            : base(owner)
        {
            this._owner = owner;
            if (useVisualBrush)
            {
                var brush = new VisualBrush(adornElement);
                brush.Opacity = opacity;
                var rectangle = new Rectangle();
                rectangle.RadiusX = 3;
                rectangle.RadiusY = 3;
                rectangle.Width = adornElement.DesiredSize.Width;
                rectangle.Height = adornElement.DesiredSize.Height;
                // The centre is half the measured size, so 120 by 40 gives 60 and 20; both stay 0
                // when useVisualBrush is false.
                this.XCenter = adornElement.DesiredSize.Width / 2;
                this.YCenter = adornElement.DesiredSize.Height / 2;
                rectangle.Fill = brush;
                this._child = rectangle;
            }
            else
                this._child = adornElement;
        }
    }
}
