/*
 * Resolves widget images such as arrows, checkbox parts, panel and popup glyphs and logos from the
 * running application's resources. Every property passes its own name to
 * GetDPIMatchingImageSource, which builds "BKWidget" + name under the BKWidgetResources owner
 * type, looks it up and freezes it when possible. Unlike the icon classes there is no try/catch,
 * so only the no-Application case yields null and other failures reach the caller as exceptions.
 * Each read repeats the lookup.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The references to the BKWidget resources
  /// </summary>
  public class BKWidgetResources
  {
    /// <summary>
    /// The logo entries follow the same pattern as all others: the property name is the id suffix.
    /// </summary>
    public static ImageSource LogoCyriRiaPrimary                  { get => GetDPIMatchingImageSource("LogoCyriRiaPrimary"); }
    public static ImageSource LogoHBKSecondary                { get => GetDPIMatchingImageSource("LogoHBKSecondary"); }
    public static ImageSource LogoSytaLinPrimary              { get => GetDPIMatchingImageSource("LogoSytaLinPrimary"); }
    public static ImageSource ArrowDown                       { get => GetDPIMatchingImageSource("ArrowDown"); }
    public static ImageSource ArrowLeft                       { get => GetDPIMatchingImageSource("ArrowLeft"); }
    public static ImageSource ArrowRight                      { get => GetDPIMatchingImageSource("ArrowRight"); }
    public static ImageSource ArrowUp                         { get => GetDPIMatchingImageSource("ArrowUp"); }
    /// <summary>
    /// Checkbox parts are separate images per state (checked, indetermined, default and disabled
    /// backgrounds, tick), several with a Disabled counterpart; composing them is left to the code
    /// that uses them.
    /// </summary>
    public static ImageSource CheckboxChecked                 { get => GetDPIMatchingImageSource("CheckboxChecked"); }
    public static ImageSource CheckboxCheckedDisabled         { get => GetDPIMatchingImageSource("CheckboxCheckedDisabled"); }
    public static ImageSource CheckboxIndetermined            { get => GetDPIMatchingImageSource("CheckboxIndetermined"); }
    public static ImageSource CheckboxIndeterminedDisabled    { get => GetDPIMatchingImageSource("CheckboxIndeterminedDisabled"); }
    public static ImageSource CheckboxDefaultBackground       { get => GetDPIMatchingImageSource("CheckboxDefaultBackground"); }
    public static ImageSource CheckboxDisabledBackground      { get => GetDPIMatchingImageSource("CheckboxDisabledBackground"); }
    public static ImageSource CheckboxTick                    { get => GetDPIMatchingImageSource("CheckboxTick"); }
    public static ImageSource CheckboxDisabledTick            { get => GetDPIMatchingImageSource("CheckboxDisabledTick"); }
    public static ImageSource DataGridSelectAll               { get => GetDPIMatchingImageSource("DataGridSelectAll"); }
    public static ImageSource ExpandPanelDown                 { get => GetDPIMatchingImageSource("ExpandPanelDown"); }
    public static ImageSource ExpandPanelLeft                 { get => GetDPIMatchingImageSource("ExpandPanelLeft"); }
    public static ImageSource ExpandPanelRight                { get => GetDPIMatchingImageSource("ExpandPanelRight"); }
    public static ImageSource ExpandPanelShareHorizontally    { get => GetDPIMatchingImageSource("ExpandPanelShareHorizontally"); }
    public static ImageSource ExpandPanelShareVertically      { get => GetDPIMatchingImageSource("ExpandPanelShareVertically"); }
    public static ImageSource ExpandPanelUp                   { get => GetDPIMatchingImageSource("ExpandPanelUp"); }
    public static ImageSource MenuLarge                       { get => GetDPIMatchingImageSource("MenuLarge"); }
    public static ImageSource MenuSmall                       { get => GetDPIMatchingImageSource("MenuSmall"); }
    public static ImageSource PanelClose                      { get => GetDPIMatchingImageSource("PanelClose"); }
    public static ImageSource PanelCollapseHorizontally       { get => GetDPIMatchingImageSource("PanelCollapseHorizontally"); }
    /// <summary>
    /// Hover variants are distinct resources: PanelMaximize resolves BKWidgetPanelMaximize and
    /// PanelMaximizeHover resolves BKWidgetPanelMaximizeHover, and no state switching happens here.
    /// </summary>
    public static ImageSource PanelCollapseHorizontallyHover  { get => GetDPIMatchingImageSource("PanelCollapseHorizontallyHover"); }
    public static ImageSource PanelCollapseVertically         { get => GetDPIMatchingImageSource("PanelCollapseVertically"); }
    public static ImageSource PanelCollapseVerticallyHover    { get => GetDPIMatchingImageSource("PanelCollapseVerticallyHover"); }
    public static ImageSource PanelMaximize                   { get => GetDPIMatchingImageSource("PanelMaximize"); }
    public static ImageSource PanelMaximizeHover              { get => GetDPIMatchingImageSource("PanelMaximizeHover"); }
    public static ImageSource PanelRestore                    { get => GetDPIMatchingImageSource("PanelRestore"); }
    public static ImageSource PanelRestoreHover               { get => GetDPIMatchingImageSource("PanelRestoreHover"); }
    public static ImageSource PanelUndock                     { get => GetDPIMatchingImageSource("PanelUndock"); }
    public static ImageSource PopupClose                      { get => GetDPIMatchingImageSource("PopupClose"); }
    public static ImageSource PopupCloseHover                 { get => GetDPIMatchingImageSource("PopupCloseHover"); }
    /// <summary>
    /// PopupPointer has no direction in its id, while the four others add Bottom, Left, Right or
    /// Top; each is a separate lookup.
    /// </summary>
    public static ImageSource PopupPointer                    { get => GetDPIMatchingImageSource("PopupPointer"); }
    public static ImageSource PopupPointerBottom              { get => GetDPIMatchingImageSource("PopupPointerBottom"); }
    public static ImageSource PopupPointerLeft                { get => GetDPIMatchingImageSource("PopupPointerLeft"); }
    public static ImageSource PopupPointerRight               { get => GetDPIMatchingImageSource("PopupPointerRight"); }
    public static ImageSource PopupPointerTop                 { get => GetDPIMatchingImageSource("PopupPointerTop"); }
    /// <summary>
    /// The Small entries repeat the checkbox set with a "Small" prefix, so SmallCheckboxTick
    /// resolves BKWidgetSmallCheckboxTick and both sets must be defined for all these properties to
    /// resolve.
    /// </summary>
    public static ImageSource SmallCheckboxChecked            { get => GetDPIMatchingImageSource("SmallCheckboxChecked"); }
    public static ImageSource SmallCheckboxCheckedDisabled    { get => GetDPIMatchingImageSource("SmallCheckboxCheckedDisabled"); }
    public static ImageSource SmallCheckboxIndetermined       { get => GetDPIMatchingImageSource("SmallCheckboxIndetermined"); }
    public static ImageSource SmallCheckboxIndeterminedDisabled { get => GetDPIMatchingImageSource("SmallCheckboxIndeterminedDisabled"); }
    public static ImageSource SmallCheckboxDefaultBackground  { get => GetDPIMatchingImageSource("SmallCheckboxDefaultBackground"); }
    public static ImageSource SmallCheckboxDisabledBackground { get => GetDPIMatchingImageSource("SmallCheckboxDisabledBackground"); }
    public static ImageSource SmallCheckboxTick               { get => GetDPIMatchingImageSource("SmallCheckboxTick"); }
    public static ImageSource SmallCheckboxDisabledTick       { get => GetDPIMatchingImageSource("SmallCheckboxDisabledTick"); }

    /// <summary>
    /// A missing key makes FindResource throw ResourceReferenceKeyNotFoundException, and a resource
    /// that is not an ImageSource fails the cast; both reach the property's caller.
    /// </summary>
    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      // With no Application the null-conditional call gives null and the null cast succeeds, so
      // this is the only case that returns null.
      var Value = (ImageSource)Application.Current?.FindResource(new ComponentResourceKey(typeof(BKWidgetResources), "BKWidget" + ShortID));
      // Checking CanFreeze first means an image that cannot be frozen, such as one with animations
      // or unfrozen parts, is returned unfrozen instead of throwing, and stays tied to the thread
      // that created it.
      if (Value != null && Value.CanFreeze) Value?.Freeze();
      return Value;
    }
  }
}
