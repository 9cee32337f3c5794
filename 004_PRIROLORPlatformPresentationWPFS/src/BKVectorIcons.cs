/*
 * Resolves vector icons, of which only Dut is exposed, through a static dictionary keyed by short
 * name; the first read looks up "BKVectorIcon" + name under the BKVectorIcons owner type, freezes
 * it and stores it for later reads.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Reference to embedded PRIROLOR Dynamic Vector Icons
  /// </summary>
  public static class BKVectorIcons
  {
    public static ImageSource Dut         { get => GetDPIMatchingImageSource("Dut"); }

    private static Dictionary<string, ImageSource> imgCache = new Dictionary<string, ImageSource>();
    private static ComponentResourceKey GetDPIMatchingKey(string ShortID) => new ComponentResourceKey(typeof(BKVectorIcons), "BKVectorIcon" + ShortID);

    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      try
      {
        if (imgCache.ContainsKey(ShortID)) return imgCache[ShortID];
        var Value = (ImageSource)Application.Current?.FindResource(new ComponentResourceKey(typeof(BKVectorIcons), "BKVectorIcon" + ShortID));
        Value?.Freeze();
        // A null result, as when no Application exists, is stored too, so later reads return that
        // null from the cache; an exception skips this line and stores nothing.
        imgCache[ShortID] = Value;
        return Value;
      }
      catch
      {
        return null;
      }
    }
  }
}
