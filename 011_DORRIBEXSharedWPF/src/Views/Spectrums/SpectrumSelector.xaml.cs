/*
 * Code-behind for a selector whose icon follows the light or dark theme. On first use, the icon
 * set in XAML is stored as the light-theme image. In dark mode it is replaced by an inverted copy,
 * and in light mode the stored image is put back. The switch runs when the control loads and
 * whenever the resolved program settings raise ThemeModeChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MvvmCross;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for SpectrumSelector.xaml
    /// </summary>
    public partial class SpectrumSelector : UserControl
    {
        #region Constructors

        public SpectrumSelector()
        {
            InitializeComponent();
            var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            programSettings.ThemeModeChanged += (s, e) => SwitchThemeIcons();
            Loaded += (s, e) => SwitchThemeIcons();
        }

        #endregion

        #region Methods
        private System.Windows.Media.ImageSource _lightThemeImage;
        private void SwitchThemeIcons()
        {
            // With no icon source there is nothing to store or invert.
            if (PART_Icon.Source == null) return;
            if (_lightThemeImage == null)
                _lightThemeImage = PART_Icon.Source;
            // The icon is inverted only while it is still the stored original, so a repeated
            // dark-mode event does not invert an already inverted icon.
            if (PRIROLOR.Platform.Presentation.WPFStyles.BKApp.IsInDarkMode &&
                _lightThemeImage == PART_Icon.Source)
                PART_Icon.Source = ImageHelper.InvertImage(PART_Icon.Source);
            else if (!PRIROLOR.Platform.Presentation.WPFStyles.BKApp.IsInDarkMode)
                PART_Icon.Source = _lightThemeImage;
        }
        #endregion
    }
}
