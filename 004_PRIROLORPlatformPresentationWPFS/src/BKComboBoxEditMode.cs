/*
 * Two combo box editing modes: the default one and Overwrite.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKComboBoxEditMode
    {
        Default,
        Overwrite
    }
}
