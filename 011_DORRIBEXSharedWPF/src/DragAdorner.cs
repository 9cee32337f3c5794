/*
 * Draws a see-through copy of one element over another element while it is being dragged. The copy
 * moves by the distance the mouse has travelled since the start point. The caller passes that
 * start point to the constructor, then calls UpdatePosition on each mouse move. That call stores
 * the point and forces OnRender to draw again.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

public class DragAdorner : Adorner
{
    private readonly UIElement _adorningElement;
    private readonly VisualBrush _visualBrush;
    private readonly Point _startmousePosition;
    private Point _mousePosition;

    // Methode zum Aktualisieren der Position
    public void UpdatePosition(Point mousePosition)
    {
        _mousePosition = mousePosition;
        InvalidateVisual(); // Neuzeichnen des Adorners
    }

    public DragAdorner(UIElement adornedElement, UIElement adorningElement, Point startPoint) : base(adornedElement)
    {
        _startmousePosition = startPoint;
        _adorningElement = adorningElement;
        _visualBrush = new VisualBrush(_adorningElement)
        {
            Opacity = 0.6 // Transparenz des Adorners
        };
        IsHitTestVisible = false; // Der Adorner empfängt keine Mausereignisse
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Example: start (10,5) and mouse (50,25) put the copy's top-left corner at (40,20).
        // Before the first UpdatePosition, the mouse position is (0,0), so the copy is drawn at
        // minus the start point.
        Point position = new Point(_mousePosition.X - _startmousePosition.X, _mousePosition.Y - _startmousePosition.Y);

        base.OnRender(drawingContext);

        // Zeichne das Rechteck, während das Element gezogen wird
        drawingContext.DrawRectangle(_visualBrush, null, new Rect(position, _adorningElement.RenderSize));
    }
}
