/*
 * Three task states: Default, Attention, and Done.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKTaskStatus 
    {
        Default,
        Attention,
        Done
    }
}
