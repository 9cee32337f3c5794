/*
 * A plain Grid subclass that adds no members or behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDialogContentGrid : Grid
    {
        public BKDialogContentGrid() : base() { }
    }
}
