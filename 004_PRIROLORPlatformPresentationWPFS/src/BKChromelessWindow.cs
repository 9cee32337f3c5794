/*
 * Adds title-bar mouse tracking to a BKWindow. After the template is applied, the template's hit
 * area and window-button panel share three handlers. Entering either part sets the read-only
 * IsMouseOverTitleBar flag, and leaving clears it. Moving with the left button held starts a
 * window drag. The other three dependency properties only store values for templates and styles to
 * read, and ShowWindowButtons defaults to WhileMouseIsOverCaptionArea.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKChromelessWindow : BKWindow
    {
        private Border part_TitleBar;
        private StackPanel part_Buttons;
        /// <summary>
        /// Set once the handlers are attached. OnApplyTemplate and the finalizer check it before
        /// detaching, so a re-applied template does not stack a second set of handlers.
        /// </summary>
        private bool mouseEventsRegistered;

        public static readonly DependencyProperty ShowWindowButtonsProperty = DependencyProperty.Register("ShowWindowButtons", typeof(BKWindowButtonVisibility), typeof(BKChromelessWindow), new PropertyMetadata(BKWindowButtonVisibility.WhileMouseIsOverCaptionArea));
        public static readonly DependencyProperty IsTearOffHostProperty = DependencyProperty.Register("IsTearOffHost", typeof(bool), typeof(BKChromelessWindow), new PropertyMetadata(false));
        public static readonly DependencyProperty CanDragAnywhereProperty = DependencyProperty.Register("CanDragAnywhere", typeof(bool), typeof(BKChromelessWindow), new PropertyMetadata(false));
        /// <summary>
        /// Registered read-only, so writes need this key, which is internal.
        /// IsMouseOverTitleBarProperty exposes the same value publicly for reads and triggers.
        /// </summary>
        internal static readonly DependencyPropertyKey IsMouseOverTitleBarKey = DependencyProperty.RegisterReadOnly("IsMouseOverTitleBar", typeof(bool), typeof(BKChromelessWindow), new PropertyMetadata(false));
        public static DependencyProperty IsMouseOverTitleBarProperty = IsMouseOverTitleBarKey.DependencyProperty;

        public BKChromelessWindow() : base() { }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Parts are found by name. A template without a Border named PART_HitArea gets no
            // hover tracking and no dragging.
            part_TitleBar = GetTemplateChild("PART_HitArea") as Border;
            part_Buttons = GetTemplateChild("PART_WindowButtons") as StackPanel;

            if (part_TitleBar != null)
            {
                if (mouseEventsRegistered)
                {
                    this.part_TitleBar.MouseEnter -= Part_TitleBar_MouseEnter;
                    this.part_TitleBar.MouseLeave -= Part_TitleBar_MouseLeave;
                    this.part_TitleBar.MouseMove -= Part_TitleBar_MouseMove;

                    this.part_Buttons.MouseEnter -= Part_TitleBar_MouseEnter;
                    this.part_Buttons.MouseLeave -= Part_TitleBar_MouseLeave;
                    this.part_Buttons.MouseMove -= Part_TitleBar_MouseMove;
                    mouseEventsRegistered = false;
                }

                // Both parts get the same handlers, so hovering the window buttons also counts as
                // being over the title bar.
                this.part_TitleBar.MouseEnter += Part_TitleBar_MouseEnter;
                this.part_TitleBar.MouseLeave += Part_TitleBar_MouseLeave;
                this.part_TitleBar.MouseMove += Part_TitleBar_MouseMove;

                this.part_Buttons.MouseEnter += Part_TitleBar_MouseEnter;
                this.part_Buttons.MouseLeave += Part_TitleBar_MouseLeave;
                this.part_Buttons.MouseMove += Part_TitleBar_MouseMove;
                mouseEventsRegistered = true;
            }
        }

        ~BKChromelessWindow()
        {
            if (mouseEventsRegistered)
            {
                this.part_TitleBar.MouseEnter -= Part_TitleBar_MouseEnter;
                this.part_TitleBar.MouseLeave -= Part_TitleBar_MouseLeave;
                this.part_TitleBar.MouseMove -= Part_TitleBar_MouseMove;

                this.part_Buttons.MouseEnter -= Part_TitleBar_MouseEnter;
                this.part_Buttons.MouseLeave -= Part_TitleBar_MouseLeave;
                this.part_Buttons.MouseMove -= Part_TitleBar_MouseMove;
                mouseEventsRegistered = false;
            }
        }

        void Part_TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            // MouseMove also fires with no button down, so DragMove is called only while the left
            // button is pressed. DragMove then runs until the button is released.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void Part_TitleBar_MouseEnter(object sender, MouseEventArgs e)
        {
            this.IsMouseOverTitleBar = true;
        }

        void Part_TitleBar_MouseLeave(object sender, MouseEventArgs e)
        {
            this.IsMouseOverTitleBar = false;
        }

        public BKWindowButtonVisibility ShowWindowButtons
        {
            get { return (BKWindowButtonVisibility)GetValue(ShowWindowButtonsProperty); }
            set { SetValue(ShowWindowButtonsProperty, value); }
        }

        public bool IsTearOffHost
        {
            get { return (bool)GetValue(IsTearOffHostProperty); }
            set { SetValue(IsTearOffHostProperty, value); }
        }

        public bool CanDragAnywhere
        {
            get { return (bool)GetValue(CanDragAnywhereProperty); }
            set { SetValue(CanDragAnywhereProperty, value); }
        }

        public bool IsMouseOverTitleBar
        {
            get { return (bool)GetValue(IsMouseOverTitleBarProperty); }
            // Goes through the key, because a read-only dependency property rejects SetValue by
            // its public identifier.
            protected set { SetValue(IsMouseOverTitleBarKey, value); }
        }

        static BKChromelessWindow()
        {
            // Points the default style lookup at this type, so the theme's BKChromelessWindow
            // style replaces the inherited one.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKChromelessWindow), new FrameworkPropertyMetadata(typeof(BKChromelessWindow)));
        }
    }
}
