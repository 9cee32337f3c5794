/*
 * Splash window whose colours follow ThemeColor. Setting ThemeColor picks a dark or light text
 * palette from the colour's brightness and derives the progress colours, overwriting the internal
 * brush properties. Setting Image pushes the picture into the PART_Background element. Each time
 * the window becomes visible it centres itself on the screen that holds it, converting screen
 * pixels to WPF units.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using forms = System.Windows.Forms;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Views
{
    public partial class SplashScreenDialog
    {

        /// <summary>
        /// Defines the <see cref="ProgressBackgroundProperty"/> readonly dependency property.
        /// </summary>
        internal static readonly DependencyProperty ProgressBackgroundProperty =
            DependencyProperty.Register("ProgressBackground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.BrandGreenLight)));

        /// <summary>
        /// Defines the <see cref="ProgressForegroundProperty"/> readonly dependency property.
        /// </summary>
        internal static readonly DependencyProperty ProgressForegroundProperty =
            DependencyProperty.Register("ProgressForeground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.LogoBlue)));

        /// <summary>
        /// Defines the <see cref="ProgressInfoForegroundProperty"/> readonly dependency property.
        /// </summary>
        internal static readonly DependencyProperty ProgressInfoForegroundProperty =
            DependencyProperty.Register("ProgressInfoForeground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.Gray)));

        /// <summary>
        /// Defines the <see cref="CopyrightTextForegroundProperty"/> readonly dependency property.
        /// </summary>
        internal static readonly DependencyProperty CopyrightTextForegroundProperty =
            DependencyProperty.Register("CopyrightTextForeground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.Gray)));

        /// <summary>
        /// Defines the <see cref="ImageProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image",
            typeof (ImageSource), typeof (SplashScreenDialog),
            new PropertyMetadata(null, OnImagePropertyChanged));

        /// <summary>
        /// Defines the <see cref="ProgressProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress",
            typeof (double), typeof (SplashScreenDialog), new PropertyMetadata(0.0,
                OnProgressPropertyChanged));

        /// <summary>
        /// Defines the <see cref="ProgressInfoProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ProgressInfoProperty =
            DependencyProperty.Register("ProgressInfo",
                typeof (string), typeof (SplashScreenDialog), new PropertyMetadata(""));

        /// <summary>
        /// Defines the <see cref="ShowCopyrightTextProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowCopyrightTextProperty =
            DependencyProperty.Register("ShowCopyrightText",
                typeof (bool), typeof (SplashScreenDialog), new PropertyMetadata(false));

        /// <summary>
        /// Defines the <see cref="ShowCopyrightTextSytaLinProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowCopyrightTextSytaLinProperty =
            DependencyProperty.Register("ShowCopyrightTextSytaLin", typeof (bool), typeof (SplashScreenDialog), new PropertyMetadata(false));

        /// <summary>
        /// Defines the <see cref="ShowProgressBarProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowProgressBarProperty =
            DependencyProperty.Register("ShowProgressBar", typeof (bool), typeof (SplashScreenDialog), new PropertyMetadata(false));

        /// <summary>
        /// Defines the <see cref="TitleForegroundProperty"/> dependency property.
        /// </summary>
        internal static readonly DependencyProperty TitleForegroundProperty =
            DependencyProperty.Register("TitleForeground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.LogoBlue)));

        /// <summary>
        /// Defines the <see cref="SubtitleProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register("Subtitle",
            typeof (string), typeof (SplashScreenDialog), new PropertyMetadata(""));

        /// <summary>
        /// Defines the <see cref="SubtitleForegroundProperty"/> dependency property.
        /// </summary>
        internal static readonly DependencyProperty SubtitleForegroundProperty =
            DependencyProperty.Register("SubtitleForeground", typeof (SolidColorBrush), typeof (SplashScreenDialog),
                new PropertyMetadata(new SolidColorBrush(BKColors.LogoBlueCombi)));

        /// <summary>
        /// Defines the <see cref="ThemeColorProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ThemeColorProperty =
            DependencyProperty.Register("ThemeColor",
                typeof (Color), typeof (SplashScreenDialog), new PropertyMetadata(BKColors.White,
                    OnThemeColorPropertyChanged));

        /// <summary>
        /// Defines the <see cref="VersionProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version",
            typeof (string), typeof (SplashScreenDialog), new PropertyMetadata(""));

        public SplashScreenDialog()
        {
            // Loads the XAML layout, which defines the PART_Background element that the Image
            // callback writes to.
            InitializeComponent();
        }

        /// <summary>
        /// Like the other internal brushes, it starts at its metadata default and is replaced
        /// whenever ThemeColor changes.
        /// </summary>
        internal SolidColorBrush CopyrightTextForeground
        {
            get { return (SolidColorBrush)GetValue(CopyrightTextForegroundProperty); }
            set { SetValue(CopyrightTextForegroundProperty, value); }
        }

        /// <summary>
        /// Copies a new Image into PART_Background; a null value is ignored, so clearing Image
        /// leaves the previous picture shown.
        /// </summary>
        private static void OnImagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sreenSplash = (SplashScreenDialog)d;
            var newValue = (ImageSource)e.NewValue;

            if (sreenSplash != null && newValue != null)
                sreenSplash.PART_Background.Source = newValue;
        }

        /// <summary>
        /// Gets or sets the image value.
        /// </summary>
        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        private static void OnProgressPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sreenSplash = (SplashScreenDialog)d;
            var newValue = (double)e.NewValue;


            if (sreenSplash != null)
            {
                if (newValue < 0)
                    return;
            }
        }

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        internal SolidColorBrush ProgressBackground
        {
            get { return (SolidColorBrush)GetValue(ProgressBackgroundProperty); }
            set { SetValue(ProgressBackgroundProperty, value); }
        }

        internal SolidColorBrush ProgressForeground
        {
            get { return (SolidColorBrush)GetValue(ProgressForegroundProperty); }
            set { SetValue(ProgressForegroundProperty, value); }
        }

        public string ProgressInfo
        {
            get { return (string)GetValue(ProgressInfoProperty); }
            set { SetValue(ProgressInfoProperty, value); }
        }

        internal SolidColorBrush ProgressInfoForeground
        {
            get { return (SolidColorBrush)GetValue(ProgressInfoForegroundProperty); }
            set { SetValue(ProgressInfoForegroundProperty, value); }
        }

        public bool ShowCopyrightText
        {
            get { return (bool)GetValue(ShowCopyrightTextProperty); }
            set { SetValue(ShowCopyrightTextProperty, value); }
        }

        public bool ShowCopyrightTextSytaLin
        {
            get { return (bool)GetValue(ShowCopyrightTextSytaLinProperty); }
            set { SetValue(ShowCopyrightTextSytaLinProperty, value); }
        }

        public bool ShowProgressBar
        {
            get { return (bool)GetValue(ShowProgressBarProperty); }
            set { SetValue(ShowProgressBarProperty, value); }
        }

        internal SolidColorBrush TitleForeground
        {
            get { return (SolidColorBrush)GetValue(TitleForegroundProperty); }
            set { SetValue(TitleForegroundProperty, value); }
        }

        public string Subtitle
        {
            get { return (string)GetValue(SubtitleProperty); }
            set { SetValue(SubtitleProperty, value); }
        }

        internal SolidColorBrush SubtitleForeground
        {
            get { return (SolidColorBrush)GetValue(SubtitleForegroundProperty); }
            set { SetValue(SubtitleForegroundProperty, value); }
        }

        /// <summary>
        /// Chooses the palette from perceived brightness, weighting red, green and blue by 0.299,
        /// 0.587 and 0.114 against a threshold of 186 on the 0 to 255 scale. WPF does not call this
        /// for the default value, and not when ThemeColor is set to the colour it already has. So
        /// the metadata default brushes stay until ThemeColor is set to a different colour.
        /// </summary>
        private static void OnThemeColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sreenSplash = (SplashScreenDialog)d;
            var newValue = (Color)e.NewValue;

            if (sreenSplash != null)
            {
                // White gives 255, above 186, so dark NightBlue text is used; (0, 120, 215) gives
                // 0 + 70.44 + 24.51 = 94.95, so the light-text branch runs.
                if (((newValue.R * 0.299) + (newValue.G * 0.587) + (newValue.B * 0.114)) > 186)
                {
                    // Title
                    sreenSplash.TitleForeground = new SolidColorBrush(BKColors.NightBlue);
                    // On light themes the secondary texts share NightBlueCombi.
                    sreenSplash.SubtitleForeground = new SolidColorBrush(BKColors.NightBlueCombi);
                    sreenSplash.ProgressInfoForeground = new SolidColorBrush(BKColors.NightBlueCombi);
                    sreenSplash.CopyrightTextForeground = new SolidColorBrush(BKColors.NightBlueCombi);
                    sreenSplash.ProgressBackground = new SolidColorBrush(BKColors.NightBlue);
                    // Both branches set all six brushes, so the last ThemeColor change fully
                    // decides the palette.
                    sreenSplash.ProgressForeground = new SolidColorBrush(BKColors.PrimaryGreen);
                }
                else
                {
                    // Title
                    sreenSplash.TitleForeground = new SolidColorBrush(BKColors.White);
                    // White at alpha 192, about 75 percent opaque, for the secondary texts on dark
                    // themes.
                    sreenSplash.SubtitleForeground =
                        new SolidColorBrush(Color.FromArgb((byte) 192, 255, 255, 255));
                    sreenSplash.ProgressInfoForeground =
                        new SolidColorBrush(Color.FromArgb((byte) 192, 255, 255, 255));
                    sreenSplash.CopyrightTextForeground =
                        new SolidColorBrush(Color.FromArgb((byte) 192, 255, 255, 255));
                    // Halving each channel with integer division gives a darker shade of the theme
                    // colour, so (0, 120, 215) becomes (0, 60, 107).
                    sreenSplash.ProgressBackground = new SolidColorBrush(
                        Color.FromRgb((byte) (newValue.R/2), (byte) (newValue.G/2), (byte) (newValue.B/2)));
                    // The progress foreground is PrimaryGreen in both branches.
                    sreenSplash.ProgressForeground = new SolidColorBrush(BKColors.PrimaryGreen);
                }
            }
        }

        public Color ThemeColor
        {
            get { return (Color)GetValue(ThemeColorProperty); }
            set { SetValue(ThemeColorProperty, value); }
        }

        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }

        /// <summary>
        /// Centres the window on its current screen each time it becomes visible; hiding it changes
        /// nothing.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Forms Screen sizes are in physical pixels and SystemParameters sizes in WPF
            // device-independent units, so 1920 over 1280 gives a scale of 1.5. The primary
            // screen's scale is applied to whichever screen holds the window.
            var scale = forms.Screen.PrimaryScreen.WorkingArea.Width/SystemParameters.WorkArea.Width;

            // NewValue is the new IsVisible value, boxed as bool.
            if ((bool) e.NewValue)
            {
                // Screen.FromHandle gives the screen that holds the largest part of the window.
                var screen = forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                // Working area converted to units: 1040 pixels at scale 1.5 gives 693 after
                // truncation.
                var fullHeight = (int) (screen.WorkingArea.Height/scale);
                var fullwidth = (int) (screen.WorkingArea.Width/scale);

                // The primary screen's bounds start at 0,0, so no offset is added.
                if (screen.Primary)
                {
                    // With a working width of 1280 units and a Width of 600, Left is (1280 - 600)
                    // / 2 = 340.
                    Left = (fullwidth - Width)/2;
                    // Vertical centring works the same way: (693 - 400) / 2 gives a Top of 146.5.
                    Top = (fullHeight - Height)/2;
                }

                else
                {
                    // Other screens add their pixel offset converted to units, so a screen
                    // starting at pixel 1920 with scale 1.5 starts at 1280.
                    Left = (screen.Bounds.Left/scale) + ((fullwidth - Width)/2);
                    // Likewise vertically, using the screen's top pixel offset.
                    Top = (screen.Bounds.Top/scale) + ((fullHeight - Height)/2);
                }
            }
        }
    }
}
