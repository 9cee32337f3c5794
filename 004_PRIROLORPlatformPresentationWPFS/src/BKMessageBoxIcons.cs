/*
 * Resolves message box icons as frozen ImageSources under this class's own owner type, with ids
 * "BKMsgBoxIcon" + short name; a lookup failure returns null.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKMessage Box Icons Resources
  /// </summary>
  public class BKMessageBoxIcons
  {
    /// <summary>
    /// Several properties share one resource: Asterisk and Information use "Information",
    /// Exclamation and Warning use "Warning", and Hand, Stop and Error use "Error", so ten
    /// properties reach six ids. Changing one of these strings splits an alias group.
    /// </summary>
    public static ImageSource Asterisk     { get => GetDPIMatchingImageSource("Information"); }

    public static ImageSource Download     { get => GetDPIMatchingImageSource("Download"); }

    public static ImageSource Error        { get => GetDPIMatchingImageSource("Error"); }

    public static ImageSource Exclamation  { get => GetDPIMatchingImageSource("Warning"); }

    public static ImageSource Hand         { get => GetDPIMatchingImageSource("Error"); }

    public static ImageSource Information  { get => GetDPIMatchingImageSource("Information"); }

    public static ImageSource OK           { get => GetDPIMatchingImageSource("OK"); }

    public static ImageSource Question     { get => GetDPIMatchingImageSource("Question"); }

    public static ImageSource Stop         { get => GetDPIMatchingImageSource("Error"); }

    public static ImageSource Warning      { get => GetDPIMatchingImageSource("Warning"); }


    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      try
      {
        ImageSource Value = (ImageSource)Application.Current.FindResource(new ComponentResourceKey(typeof(BKMessageBoxIcons), "BKMsgBoxIcon" + ShortID));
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
