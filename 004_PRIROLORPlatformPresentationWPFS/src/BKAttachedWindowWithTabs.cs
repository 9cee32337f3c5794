/*
 * Subclasses BKAttachedWindow only to re-key WPF's default style lookup to this type, so a theme
 * style targeting it is applied.
 */
using System.Windows;
using System.Windows.Controls;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKAttachedWindowWithTabs : BKAttachedWindow
    {
        public BKAttachedWindowWithTabs() : base() { }

        static BKAttachedWindowWithTabs()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKAttachedWindowWithTabs), new FrameworkPropertyMetadata(typeof(BKAttachedWindowWithTabs)));
        }
    }
}
