/*
 * Provides a toolbar button with size, icon, tint, critical-flag and shortcut-text properties for
 * its template, and it reports timed clicks through the event notifier. Setting Icon drives
 * HasIcon through a change callback, so templates can bind to HasIcon instead of testing Icon for
 * null. Tracking happens only when the notifier's interception is not disabled and
 * UsageTrackingName is non-empty. In that case OnClick times the base click handling and hands a
 * BTN_-prefixed name to TrackRequest. Otherwise it only runs the base click.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;

#endregion Using Directives



namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarButton : Button
    {

        #region Public Properties

        #region UsageTrackingName

        /// <summary>
        /// Plain field rather than a dependency property, so it cannot be bound or styled. The
        /// empty default leaves clicks untracked until a name is assigned.
        /// </summary>
        private string m_usageTrackingName = string.Empty;

        public string UsageTrackingName
        {
            get { return m_usageTrackingName; }
            set { m_usageTrackingName = value; }
        }

        #endregion UsageTrackingName

        public BKToolBarButtonSize Size
        {
            get { return (BKToolBarButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Keeps HasIcon in step with Icon: any non-null image sets it true, and setting Icon back
        /// to null sets it false. HasIcon also has a public setter, so a direct assignment holds
        /// only until Icon next changes.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKLargeToolBarButton btn = d as BKLargeToolBarButton;
            if (btn != null)
                btn.HasIcon = (e.NewValue != null);
        }

        public bool HasIcon
        {
            get { return (bool)GetValue(HasIconProperty); }
            set { SetValue(HasIconProperty, value); }
        }

        public bool TintIcon
        {
            get { return (bool)GetValue(TintIconProperty); }
            set { SetValue(TintIconProperty, value); }
        }

        public Color IconTintColor
        {
            get { return (Color)GetValue(IconTintColorProperty); }
            set { SetValue(IconTintColorProperty, value); }
        }

        public bool IsCritical
        {
            get { return (bool)GetValue(IsCriticalProperty); }
            set { SetValue(IsCriticalProperty, value); }
        }

        public string InputGestureText
        {
            get { return (string)GetValue(InputGestureTextProperty); }
            set { SetValue(InputGestureTextProperty, value); }
        }

        #endregion Public Properties



        #region Dependency Properties

        /// <summary>
        /// With no value set, the size reads as Large.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(BKToolBarButtonSize), typeof(BKLargeToolBarButton),
                                                                                           new PropertyMetadata(BKToolBarButtonSize.Large));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKLargeToolBarButton),
            new PropertyMetadata(null, OnIconPropertyChanged));

        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKLargeToolBarButton),
                                                                                    new PropertyMetadata(false));

        public static readonly DependencyProperty TintIconProperty = DependencyProperty.Register("TintIcon", typeof(bool), typeof(BKLargeToolBarButton),
                                                                                           new PropertyMetadata(false));

        /// <summary>
        /// The default tint is the BKColors.LogoBlue value captured when this property is
        /// registered.
        /// </summary>
        public static readonly DependencyProperty IconTintColorProperty = DependencyProperty.Register("IconTintColor", typeof(Color), typeof(BKLargeToolBarButton),
                                                                                             new PropertyMetadata(BKColors.LogoBlue));

        public static readonly DependencyProperty IsCriticalProperty = DependencyProperty.Register("IsCritical", typeof(bool), typeof(BKLargeToolBarButton),
                                                                                        new PropertyMetadata(false));

        public static readonly DependencyProperty InputGestureTextProperty = DependencyProperty.Register("InputGestureText", typeof(string), typeof(BKLargeToolBarButton),
                                                                                               new PropertyMetadata(""));

        #endregion Dependency Properties


        #region Constructors

        static BKLargeToolBarButton()
        {
            // Makes WPF look up a style keyed by BKLargeToolBarButton instead of the one keyed by
            // Button.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarButton), new FrameworkPropertyMetadata(typeof(BKLargeToolBarButton)));
        }

        /// <summary>
        /// Either path ends up calling base.OnClick exactly once, so the Click event and any
        /// command still run whether or not tracking applies.
        /// </summary>
        protected override void OnClick()
        {
            // Both conditions must hold to track: the notifier's DisableBKButtonIntercept flag is
            // false, and the name is neither null nor empty.
            if (!EventNotifierFactory.GetEventNotifierInstance().DisableBKButtonIntercept && null != UsageTrackingName 
                && UsageTrackingName != string.Empty)
            {
                // The start time is taken before base.OnClick, so the measured duration covers the
                // Click handlers and any bound command, which run synchronously inside it.
                DateTimeOffset requestStartTime = DateTimeOffset.UtcNow;

                Exception exception = null;
                    
                base.OnClick();
                TimeSpan duration = DateTimeOffset.UtcNow - requestStartTime;

                string name = UsageTrackingName;

                // Example: a name of Save is reported as BTN_Save, while a name already given as
                // BTN_Save is passed unchanged, so the prefix is never doubled.
                if (!name.StartsWith("BTN_"))
                {
                    name = "BTN_" + name;
                }

                // The notifier is fetched from the factory again here rather than reusing the
                // instance from the condition check.
                EventNotifierFactory.GetEventNotifierInstance().TrackRequest(name, requestStartTime, duration, exception);
            }
            else
            {
                // Untracked clicks behave like a plain Button click.
                base.OnClick();
            }
        }
        #endregion Constructors
    }
}
