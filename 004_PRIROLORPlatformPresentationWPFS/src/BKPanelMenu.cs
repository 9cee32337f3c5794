/*
 * Adds two boolean dependency properties, both false by default, to the BKMenuBase menu, and gives
 * the menu a default style keyed by its own type. ShowCompact is public, so callers and styles can
 * set it. PanelHasFocus has an internal wrapper and an internal field, so only code in this
 * assembly reaches it through them.
 */
using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Panel menu can contain many sub menus that can be collapsed in favor of a main items dropdown menu.
    /// </summary>
    public class BKPanelMenu : BKMenuBase
    {
        #region Ctor

        public BKPanelMenu()
        {
        }

        static BKPanelMenu()
        {
            // Both registrations run in the static constructor, so the readonly fields declared
            // further down are set before any instance exists.
            ShowCompactProperty = DependencyProperty.Register("ShowCompact", typeof(bool), typeof(BKPanelMenu), new PropertyMetadata(false));
            PanelHasFocusProperty = DependencyProperty.Register("PanelHasFocus", typeof(bool), typeof(BKPanelMenu), new PropertyMetadata(false));

            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelMenu), new FrameworkPropertyMetadata(typeof(BKPanelMenu)));
        }

        #endregion

        #region Properties

        public bool ShowCompact
        {
            get { return (bool)this.GetValue(ShowCompactProperty); }
            set { this.SetValue(ShowCompactProperty, value); }
        }

        internal bool PanelHasFocus
        {
            get { return (bool)this.GetValue(PanelHasFocusProperty); }
            set { this.SetValue(PanelHasFocusProperty, value); }
        }

        #endregion

        #region Fields

        public static readonly DependencyProperty ShowCompactProperty;
        internal static readonly DependencyProperty PanelHasFocusProperty;

        #endregion
    }
}
