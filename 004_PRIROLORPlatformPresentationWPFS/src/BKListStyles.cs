using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKList Styles Resources
  /// </summary>
  public class BKListStyles
  {
    /// <summary>
    /// Keys are owned by BKListStyles. Each id is "PRIROLOR" + property name; these are keys only,
    /// never resolved here.
    /// </summary>
    public static ComponentResourceKey ListBoxItem                { get => new ComponentResourceKey(typeof(BKListStyles), "BKListBoxItem"); }
    public static ComponentResourceKey ListViewItem               { get => new ComponentResourceKey(typeof(BKListStyles), "BKListViewItem"); }
    public static ComponentResourceKey ListViewItemWithLines      { get => new ComponentResourceKey(typeof(BKListStyles), "BKListViewItemWithLines"); }
    public static ComponentResourceKey PropertyListBoxItem        { get => new ComponentResourceKey(typeof(BKListStyles), "BKPropertyListBoxItem"); }
  }
}
