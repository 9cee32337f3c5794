/*
 * A toolbar radio button that adds to BKRadioButton an icon with a placement, an inheriting
 * inverted flag and three brushes for the checked state. The Icon change callback derives HasIcon
 * from Icon. The toggled brushes default to null. A nested automation peer makes UI Automation
 * treat the button as a control element.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarRadioButton : BKRadioButton
    {
        public static readonly DependencyProperty HasIconProperty = 
            DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKToolBarRadioButton), new PropertyMetadata(false));
 
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKToolBarRadioButton), new PropertyMetadata(null, OnIconPropertyChanged));
 
        /// <summary>
        /// Defaults to Dock.Left. The value only stores a side; this class does not position the
        /// icon itself.
        /// </summary>
        public static readonly DependencyProperty IconPlacementProperty =
            DependencyProperty.Register("IconPlacement", typeof(Dock), typeof(BKToolBarRadioButton), new PropertyMetadata(Dock.Left));

        /// <summary>
        /// Reuses BKToolBar's IsInvertedProperty through AddOwner, so BKToolBar.SetIsInverted on
        /// this button and the IsInverted property here read and write the same value. Unlike
        /// BKToolBar's metadata, this owner's metadata marks the property as inheriting.
        /// </summary>
        public static readonly DependencyProperty IsInvertedProperty =
            BKToolBar.IsInvertedProperty.AddOwner(typeof(BKToolBarRadioButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
 
        public static readonly DependencyProperty ToggledBackgroundProperty = 
            DependencyProperty.Register("ToggledBackground", typeof(Brush), typeof(BKToolBarRadioButton), new PropertyMetadata(null));
 
        public static readonly DependencyProperty ToggledBorderBrushProperty = 
            DependencyProperty.Register("ToggledBorderBrush", typeof(Brush), typeof(BKToolBarRadioButton), new PropertyMetadata(null));
 
        public static readonly DependencyProperty ToggledForegroundProperty = 
            DependencyProperty.Register("ToggledForeground", typeof(Brush), typeof(BKToolBarRadioButton), new PropertyMetadata(null));
 
        public BKToolBarRadioButton()
        {
        }
 
        static BKToolBarRadioButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarRadioButton), new FrameworkPropertyMetadata(typeof(BKToolBarRadioButton)));
        }
 
        public bool HasIcon
        {
            get { return (bool)GetValue(HasIconProperty); }
            set { SetValue(HasIconProperty, value); }
        }
 
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKToolBarRadioButton button = d as BKToolBarRadioButton;
            // Assigning null to Icon sets HasIcon to false. A direct set of HasIcon lasts only
            // until Icon next changes, because this callback overwrites it.
            if (button != null)
                button.HasIcon = e.NewValue != null;
        }
 
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
 
        public Dock IconPlacement
        {
            get { return (Dock)GetValue(IconPlacementProperty); }
            set { SetValue(IconPlacementProperty, value); }
        }
 
        public bool IsInverted
        {
            get { return (bool)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }
 
        public Brush ToggledBackground
        {
            get { return (Brush)GetValue(ToggledBackgroundProperty); }
            set { SetValue(ToggledBackgroundProperty, value); }
        }
 
        public Brush ToggledBorderBrush
        {
            get { return (Brush)GetValue(ToggledBorderBrushProperty); }
            set { SetValue(ToggledBorderBrushProperty, value); }
        }

        public Brush ToggledForeground
        {
            get { return (Brush)GetValue(ToggledForegroundProperty); }
            set { SetValue(ToggledForegroundProperty, value); }
        }

        /// <summary>
        /// Replaces the default RadioButton peer with the nested peer below. WPF creates the peer
        /// when UI Automation clients ask for it.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BKToolBarRadioButtonAutomationPeer(this);
        }
 
        private class BKToolBarRadioButtonAutomationPeer : RadioButtonAutomationPeer
        {
            public BKToolBarRadioButtonAutomationPeer(BKToolBarRadioButton radiobutton)
                : base(radiobutton)
            {
            }
 
            /// <summary>
            /// Returning true keeps the button in the control view of the automation tree whatever
            /// the base peer would decide. All other answers come from RadioButtonAutomationPeer.
            /// </summary>
            protected override bool IsControlElementCore()
            {
                return true;
            }
        }
    }
}
