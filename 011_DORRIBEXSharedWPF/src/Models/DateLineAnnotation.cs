/*
 * Draws a line annotation with a warning icon at ImagePosition, and moves its text past the icon
 * and up by one text height.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Models
{
    public class DateLineAnnotation : LineAnnotation
    {
        public IconsTypes ImageType { get; set; }
        public DataPoint ImagePosition { get; set; }
        public ScreenPoint ImageOffset { get; set; }
        public string ImageName { get; set; }

        public override void Render(IRenderContext rc)
        {
            if (rc == null)
                return;

            // Set on every render from the dark-mode flag, so any value assigned from outside is
            // overwritten.
            ImageType = PRIROLOR.Platform.Presentation.WPFStyles.BKApp.IsInDarkMode ? IconsTypes.WarningEventsDark : IconsTypes.WarningEvents;

            double lenth = 0;

            var p0 = Transform(ImagePosition);
            if (ImageType != IconsTypes.Empty && !double.IsInfinity(p0.X) && !double.IsInfinity(p0.Y))
            {
                var icon = new OxyImage(Icons.ImageAsByteArray(ImageType));
                rc.DrawImage(icon, p0.X + ImageOffset.X, p0.Y - icon.Height + ImageOffset.Y, icon.Width, icon.Height, 1, true);
                // The icon's width and x offset add to the text shift; the shift stays zero
                // without an icon.
                lenth = icon.Width + ImageOffset.X;
            }
            
            OxySize size = rc.MeasureText(Text, null, 10, 500);
            // The shift is made in screen units and then mapped back to data. For example, text 40
            // wide with icon 16 and offset 4 moves 40 + 5 + 20 = 65 right.
            double x = XAxis.InverseTransform(XAxis.Transform(TextPosition.X) + size.Width + 5 + lenth);
            double y = YAxis.InverseTransform(YAxis.Transform(TextPosition.Y) - size.Height);

            // TextPosition is shifted only for this render and restored afterwards, so the shift
            // does not compound across repeated renders.
            var originalTextPosition = TextPosition;
            TextPosition = new DataPoint(x, y);
            base.Render(rc);
            TextPosition = originalTextPosition;
        }

    }
}
