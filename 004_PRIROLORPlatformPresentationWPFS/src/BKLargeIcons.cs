/*
 * Resolves large icons as frozen ImageSources, each property passing a short name that
 * GetDPIMatchingImageSource turns into "BKIcon" + name + "Large" under the BKIcons owner type.
 * Several names also occur in BKLargeColorIcons, but Measure here resolves BKIconMeasureLarge
 * rather than BKIconMeasureLargeColor, so the two classes reach different resources. Each read
 * repeats the lookup.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the Large PRIROLOR Icons resources
  /// </summary>
  public class BKLargeIcons
  {
    public static ImageSource Measure               { get => GetDPIMatchingImageSource("Measure"); }
    public static ImageSource Accept                { get => GetDPIMatchingImageSource("Accept"); }
    public static ImageSource Record                { get => GetDPIMatchingImageSource("Record"); }
    public static ImageSource Help                  { get => GetDPIMatchingImageSource("Help"); }
    public static ImageSource Run                   { get => GetDPIMatchingImageSource("Run"); }
    public static ImageSource RunFilled             { get => GetDPIMatchingImageSource("RunFilled"); }
    public static ImageSource Pause                 { get => GetDPIMatchingImageSource("Pause"); }
    public static ImageSource Play                  { get => GetDPIMatchingImageSource("Play"); }
    public static ImageSource Stop                  { get => GetDPIMatchingImageSource("Stop"); }
    public static ImageSource Calibration           { get => GetDPIMatchingImageSource("Calibration"); }
    public static ImageSource TimeDataRecord        { get => GetDPIMatchingImageSource("TimeDataRecord"); }
    public static ImageSource Save                  { get => GetDPIMatchingImageSource("Save"); }
    public static ImageSource TaskArea              { get => GetDPIMatchingImageSource("TaskArea"); }
    public static ImageSource RotateClockwise       { get => GetDPIMatchingImageSource("RotateClockwise"); }
    public static ImageSource RotateAnticlockwise   { get => GetDPIMatchingImageSource("RotateAnticlockwise"); }
    public static ImageSource Menu                  { get => GetDPIMatchingImageSource("Menu"); }
    public static ImageSource TeamServer            { get => GetDPIMatchingImageSource("TeamServer"); }

    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      try
      {
        // Application.Current is used without a null check; with no Application the
        // NullReferenceException, like a missing key or a wrong resource type, is caught below.
        ImageSource Value = (ImageSource)Application.Current.FindResource(new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID + "Large"));
        // A null Value makes Freeze throw, which is also caught, so the method returns either a
        // frozen image or null.
        Value.Freeze();
        return Value;
      }
      catch
      {
        return null;
      }
    }
  }
}
