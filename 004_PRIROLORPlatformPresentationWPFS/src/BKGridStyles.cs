using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKGrid Styles Resources
  /// </summary>
  public class BKGridStyles
  {
    /// <summary>
    /// The key is owned by BKGridStyles and resolved by the consumer.
    /// </summary>
    public static ComponentResourceKey GridSplitter { get => new ComponentResourceKey(typeof(BKGridStyles), "BKGridSplitter"); }
  }
}
