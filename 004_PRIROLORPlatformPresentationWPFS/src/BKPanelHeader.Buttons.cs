/*
 * Defines the buttons of a panel header, each of which takes its look from a theme style keyed by
 * its own concrete type, because every static constructor overrides DefaultStyleKey. Close and
 * undock derive from a Button base. Minimize and maximize derive from a ToggleButton base, so they
 * also carry a checked state. Each base registers its own IsRightMost flag, false by default, for
 * styles and templates to read. The two registrations are separate properties, so a binding or
 * setter must name the base of the button it targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPanelButtonBase : Button
    {
        public static readonly DependencyProperty IsRightMostProperty;
        static BKPanelButtonBase()
        {
            // This is registered with owner BKPanelButtonBase, so it does not clash with the
            // IsRightMost of BKPanelToggleButtonBase. WPF keys each registration by both name and
            // owner type.
            BKPanelButtonBase.IsRightMostProperty = DependencyProperty.Register("IsRightMost", typeof(bool), typeof(BKPanelButtonBase), new PropertyMetadata(false));
            // Subclasses override this metadata again, so a plain BKPanelButtonBase and each
            // subclass look up different style keys.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelButtonBase), new FrameworkPropertyMetadata(typeof(BKPanelButtonBase)));
        }

        public bool IsRightMost
        {
            get { return (bool)this.GetValue(BKPanelButtonBase.IsRightMostProperty); }
            set { this.SetValue(BKPanelButtonBase.IsRightMostProperty, value); }
        }
    }

    public class BKPanelCloseButton : BKPanelButtonBase
    {
        static BKPanelCloseButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelCloseButton), new FrameworkPropertyMetadata(typeof(BKPanelCloseButton)));
        }
    }

    public class BKPanelUndockButton : BKPanelButtonBase
    {
        static BKPanelUndockButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelUndockButton), new FrameworkPropertyMetadata(typeof(BKPanelUndockButton)));
        }
    }

    public class BKPanelToggleButtonBase : ToggleButton
    {
        public static readonly DependencyProperty IsRightMostProperty;
        static BKPanelToggleButtonBase()
        {
            // This is a separate property from BKPanelButtonBase.IsRightMostProperty. Setting one
            // never changes the other.
            BKPanelToggleButtonBase.IsRightMostProperty = DependencyProperty.Register("IsRightMost", typeof(bool), typeof(BKPanelToggleButtonBase), new PropertyMetadata(false));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelToggleButtonBase), new FrameworkPropertyMetadata(typeof(BKPanelToggleButtonBase)));
        }

        public bool IsRightMost
        {
            get { return (bool)this.GetValue(BKPanelToggleButtonBase.IsRightMostProperty); }
            set { this.SetValue(BKPanelToggleButtonBase.IsRightMostProperty, value); }
        }
    }

    public class BKPanelMinimizeButton : BKPanelToggleButtonBase
    {
        static BKPanelMinimizeButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelMinimizeButton), new FrameworkPropertyMetadata(typeof(BKPanelMinimizeButton)));
        }
    }

    public class BKPanelMaximizeButton : BKPanelToggleButtonBase
    {
        static BKPanelMaximizeButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelMaximizeButton), new FrameworkPropertyMetadata(typeof(BKPanelMaximizeButton)));
        }
    }
}
