/*
 * Seven data grid column kinds, from TemplateBased through Text and Numeric to HyperLink.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKDataGridColumnType
    {
        TemplateBased,
        Text,
        Numeric,
        ComboBox,
        CheckBox,
        ToggleButton,
        HyperLink
    }
}
