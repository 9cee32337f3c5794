/*
 * Resolves the two medium color icons, Exit and Help, by looking up "BKIcon" + name +
 * "MediumColor" under the BKIcons owner type and freezing the result; any failure, including no
 * running Application, returns null.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the Medium PRIROLOR Color Icons resources
  /// </summary>
  public class BKMediumColorIcons
  {
    public static ImageSource Exit             { get => GetDPIMatchingImageSource("Exit"); }
    public static ImageSource Help             { get => GetDPIMatchingImageSource("Help"); }

    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      try
      {
        ImageSource Value = (ImageSource)Application.Current.FindResource(new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID + "MediumColor"));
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
