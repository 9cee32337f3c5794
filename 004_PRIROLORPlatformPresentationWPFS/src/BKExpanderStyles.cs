using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKExpander Styles Resources
  /// </summary>
  public class BKExpanderStyles
  {
    /// <summary>
    /// The key is owned by BKExpanderStyles and resolved by the consumer.
    /// </summary>
    public static ComponentResourceKey GroupExpander { get => new ComponentResourceKey(typeof(BKExpanderStyles), "BKGroupExpander"); }
  }
}
