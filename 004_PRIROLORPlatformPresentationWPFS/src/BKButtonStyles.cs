/*
 * Exposes style keys for button-like controls as static properties, each building a
 * ComponentResourceKey whose owner type is BKButtonStyles and whose id is "BK" plus a control
 * name. Nothing is resolved here: callers pass the key to FindResource, DynamicResource or
 * similar, and the lookup only succeeds where a style is defined under the same owner type and id.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKButton Styles Resources
  /// </summary>
  public class BKButtonStyles
  {
    /// <summary>
    /// Each read creates a new key instance, but ComponentResourceKey equality compares owner type
    /// and id, so separate instances still find the same resource.
    /// </summary>
    public static ComponentResourceKey Button                     { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKButton"); }
    public static ComponentResourceKey BrowseButton               { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKBrowseButton"); }
    public static ComponentResourceKey ButtonBack                 { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKButtonBack"); }
    public static ComponentResourceKey ButtonNext                 { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKButtonNext"); }
    public static ComponentResourceKey ToggleButton               { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKToggleButton"); }
    public static ComponentResourceKey FavoriteToggleButton       { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKFavoriteToggleButton"); }
    public static ComponentResourceKey CheckBox                   { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKCheckBox"); }
    public static ComponentResourceKey RadioButton                { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKRadioButton"); }
    public static ComponentResourceKey GroupExpanderToggleButton  { get => new ComponentResourceKey(typeof(BKButtonStyles), "BKGroupExpanderToggleButton"); }
  }
}
