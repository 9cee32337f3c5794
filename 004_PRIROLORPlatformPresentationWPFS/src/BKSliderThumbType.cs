/*
 * Slider thumb shapes: round, or pointed below/right, above/left, or on both sides.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKSliderThumbType
    {
        Round,
        PointyBelowRight,
        PointyAboveLeft,
        PointyBothSides
    }
}
