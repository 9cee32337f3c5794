/*
 * Provides focus visual style keys and one resolved Style. The key properties build
 * ComponentResourceKeys owned by BKFocusStyles with "BK"-prefixed ids and do no lookup, while
 * ToolBarButton goes through KeyToStyle, which searches the running application's resources on
 * every read.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKFocus Styles Resources
  /// </summary>
  public static class BKFocusStyles
  {
    public static ComponentResourceKey FocusVisualStyle       { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKFocusVisualStyle"); }
    public static ComponentResourceKey FocusVisualStyleError  { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKFocusVisualStyleError"); }
    public static ComponentResourceKey ButtonFocusVisualStyle { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKButtonFocusVisualStyle"); }
    public static ComponentResourceKey RadioButtonFocusVisualStyle { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKRadioButtonFocusVisualStyle"); }
    public static ComponentResourceKey CheckBoxFocusVisualStyle { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKCheckBoxFocusVisualStyle"); }
    public static ComponentResourceKey TabFocusVisualStyle { get => new ComponentResourceKey(typeof(BKFocusStyles), "BKTabFocusVisualStyle"); }
    /// <summary>
    /// Resolves "PRIROLORToolBarButtonFocusVisualStyle", with an "PRIROLOR" prefix instead of
    /// "PRIROLOR".
    /// </summary>
    public static Style ToolBarButton                         { get => KeyToStyle("ToolBarButton"); }

    /// <summary>
    /// Returns null when there is no Application. There is no try/catch, so a missing key makes
    /// FindResource throw and a resource that is not a Style fails the cast, both reaching whoever
    /// reads ToolBarButton.
    /// </summary>
    private static Style KeyToStyle(string ShortID)
    {
      Application current = Application.Current;
      return current != null ? (Style)current.FindResource(new ComponentResourceKey(typeof(BKFocusStyles), "PRIROLOR" + ShortID + "FocusVisualStyle")) : (Style)null;
    }
  }
}
