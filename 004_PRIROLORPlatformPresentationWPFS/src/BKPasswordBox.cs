/*
 * Plain class with only an empty constructor and no members.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPasswordBox
    {
        #region Constructors
        public BKPasswordBox()
        {
        }
        #endregion Constructors
    }
}
