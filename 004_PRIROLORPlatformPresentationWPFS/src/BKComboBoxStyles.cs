/*
 * Supplies style keys for combo box parts and related items, each a ComponentResourceKey owned by
 * BKComboBoxStyles; the properties only build keys and leave lookup to the caller.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKComboBox Styles Resources
  /// </summary>
  public class BKComboBoxStyles
  {
    public static ComponentResourceKey ComboBoxItem               { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "BKComboBoxItem"); }
    /// <summary>
    /// This id has no "PRIROLOR" prefix, unlike the other entries.
    /// </summary>
    public static ComponentResourceKey MSComboBoxItem             { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "MSComboBoxItem"); }
    /// <summary>
    /// The id here is BKToolBarSplitButtonItem, yet the owner type is still BKComboBoxStyles, so a
    /// resource defined for it must use this owner type to match.
    /// </summary>
    public static ComponentResourceKey ToolBarSplitButtonItem     { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "BKToolBarSplitButtonItem"); }
    public static ComponentResourceKey ComboBox                   { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "BKComboBox"); }
    public static ComponentResourceKey Icon                       { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "BKComboBoxIcon"); }
    public static ComponentResourceKey TextBlock                  { get => new ComponentResourceKey(typeof(BKComboBoxStyles), "BKComboBoxTextBlock"); }
  }
}
