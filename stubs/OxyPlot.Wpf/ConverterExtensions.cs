// Stand-in for the OxyPlot.Wpf package, written from this repository's callers: conversions
// between WPF and OxyPlot values (colours, points, mouse, keyboard and touch input).
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public static class ConverterExtensions
    {
        public static Color ToColor(this OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        public static OxyColor ToOxyColor(this Color c) => OxyColor.FromArgb(c.A, c.R, c.G, c.B);

        /// <summary>A solid brush gives its colour (with the brush opacity); any other brush or null gives Undefined.</summary>
        public static OxyColor ToOxyColor(this Brush brush)
            => brush is SolidColorBrush solid
                ? OxyColor.FromArgb((byte)(solid.Color.A * solid.Opacity), solid.Color.R, solid.Color.G, solid.Color.B)
                : OxyColors.Undefined;

        public static ScreenPoint ToScreenPoint(this Point p) => new(p.X, p.Y);

        public static OxyMouseButton Convert(this MouseButton button) => button switch
        {
            MouseButton.Left => OxyMouseButton.Left,
            MouseButton.Middle => OxyMouseButton.Middle,
            MouseButton.Right => OxyMouseButton.Right,
            MouseButton.XButton1 => OxyMouseButton.XButton1,
            MouseButton.XButton2 => OxyMouseButton.XButton2,
            _ => OxyMouseButton.None,
        };

        /// <summary>WPF and OxyPlot name most keys alike; Return is OxyPlot's Enter, the rest is Unknown.</summary>
        public static OxyKey Convert(this Key key)
            => key == Key.Return ? OxyKey.Enter : Enum.TryParse<OxyKey>(key.ToString(), out var k) ? k : OxyKey.Unknown;

        public static OxyModifierKeys GetModifierKeys()
        {
            var m = Keyboard.Modifiers;
            var keys = OxyModifierKeys.None;
            if ((m & ModifierKeys.Alt) != 0) keys |= OxyModifierKeys.Alt;
            if ((m & ModifierKeys.Control) != 0) keys |= OxyModifierKeys.Control;
            if ((m & ModifierKeys.Shift) != 0) keys |= OxyModifierKeys.Shift;
            if ((m & ModifierKeys.Windows) != 0) keys |= OxyModifierKeys.Windows;
            return keys;
        }

        public static OxyMouseDownEventArgs ToMouseDownEventArgs(this MouseButtonEventArgs e, IInputElement relativeTo) => new()
        {
            ChangedButton = e.ChangedButton.Convert(),
            ClickCount = e.ClickCount,
            Position = e.GetPosition(relativeTo).ToScreenPoint(),
            ModifierKeys = GetModifierKeys(),
        };

        public static OxyMouseEventArgs ToMouseEventArgs(this MouseEventArgs e, IInputElement relativeTo) => new()
        {
            Position = e.GetPosition(relativeTo).ToScreenPoint(),
            ModifierKeys = GetModifierKeys(),
        };

        public static OxyMouseWheelEventArgs ToMouseWheelEventArgs(this MouseWheelEventArgs e, IInputElement relativeTo) => new()
        {
            Delta = e.Delta,
            Position = e.GetPosition(relativeTo).ToScreenPoint(),
            ModifierKeys = GetModifierKeys(),
        };

        public static OxyTouchEventArgs ToTouchEventArgs(this ManipulationDeltaEventArgs e) => new()
        {
            Position = e.ManipulationOrigin.ToScreenPoint(),
            DeltaTranslation = new ScreenVector(e.DeltaManipulation.Translation.X, e.DeltaManipulation.Translation.Y),
            DeltaScale = new ScreenVector(e.DeltaManipulation.Scale.X, e.DeltaManipulation.Scale.Y),
        };

        public static OxyTouchEventArgs ToTouchEventArgs(this ManipulationStartedEventArgs e) => new()
        {
            Position = e.ManipulationOrigin.ToScreenPoint(),
        };

        public static OxyTouchEventArgs ToTouchEventArgs(this ManipulationCompletedEventArgs e) => new()
        {
            Position = e.ManipulationOrigin.ToScreenPoint(),
        };
    }
}
