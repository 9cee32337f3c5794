/*
 * Resolves medium icons as frozen ImageSources from the application's resources, using ids of the
 * form "BKIcon" + name + "Medium" under the BKIcons owner type. Each property read repeats the
 * lookup, and every error turns into null rather than an exception.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the Medium PRIROLOR Icons resources
  /// </summary>
  public class BKMediumIcons
  {
    public static ImageSource Document             { get => GetDPIMatchingImageSource("Document"); }
    public static ImageSource Info                 { get => GetDPIMatchingImageSource("Info"); }
    public static ImageSource Menu                 { get => GetDPIMatchingImageSource("Menu"); }
    public static ImageSource Open                 { get => GetDPIMatchingImageSource("Open"); }
    public static ImageSource Options              { get => GetDPIMatchingImageSource("Options"); }
    public static ImageSource Save                 { get => GetDPIMatchingImageSource("Save"); }
    public static ImageSource SavePath             { get => GetDPIMatchingImageSource("SavePath"); }
    public static ImageSource TaskArea             { get => GetDPIMatchingImageSource("TaskArea"); }
    public static ImageSource TeamServer           { get => GetDPIMatchingImageSource("TeamServer"); }

    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      try
      {
        // The suffix keeps shared names apart: Menu here builds BKIconMenuMedium while
        // BKLargeIcons.Menu builds BKIconMenuLarge, and SavePath builds BKIconSavePathMedium.
        ImageSource Value = (ImageSource)Application.Current.FindResource(new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID + "Medium"));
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
