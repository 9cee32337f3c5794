/*
 * Selects which of three brand logos is drawn.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public enum BKLogoBrand
    {
        CyriRia,
        BELROFEN,
        SytaLin
    }
}
