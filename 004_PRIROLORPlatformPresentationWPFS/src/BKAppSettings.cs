using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// <see cref="BKAppSettings"/> is a settings class used for the applicaition.
    /// </summary>
    public class BKAppSettings : BKViewModelBase
    {
        #region Variables

        /// <summary>
        /// Private variable <see cref="themeColor"/>; a <see cref="BKThemeColor"/> value for the <see cref="ThemeColor"/> property.
        /// </summary>
        private BKThemeColor themeColor = BKThemeColor.NoThemeUsed;

        /// <summary>
        /// Private variable <see cref="themeMode"/>; a <see cref="BKThemeMode"/> value for the <see cref="ThemeMode"/> property.
        /// </summary>
        private BKThemeMode themeMode = BKThemeMode.Auto;

        /// <summary>
        /// Private variable <see cref="runDirection"/>; a <see cref="BKVerticalTextRunDirection"/> value for the <see cref="VerticalTextRunDirection"/> property.
        /// </summary>
        private BKVerticalTextRunDirection runDirection = BKVerticalTextRunDirection.TopToBottom;

        /// <summary>
        /// Private variable <see cref="dimensionBase"/>; a <see cref="double"/> value for the <see cref="ThemeDimensionBase"/> property.
        /// </summary>
        private double dimensionBase = 32;

        /// <summary>
        /// Private variable <see cref="gapSize"/>; a <see cref="double"/> value for the <see cref="ThemeGapSize"/> property.
        /// </summary>
        private double gapSize = 2;

        /// <summary>
        /// Private variable <see cref="gapSizeSplitters"/>; a <see cref="double"/> value for the <see cref="ThemeSplitterGapSize"/> property.
        /// </summary>
        private double gapSizeSplitters = 1;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a <see cref="BKVerticalTextRunDirection"/> value value that manages the text 
        /// direction in vertical controls.
        /// </summary>
        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return runDirection; }
            set
            {
                // There is no equality check, so every assignment raises PropertyChanged, even
                // when the value is unchanged.
                runDirection = value;
                RaisePropertyChanged(nameof(VerticalTextRunDirection));
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="BKThemeMode"/> value that is applied to controls and windows.
        /// </summary>
        public BKThemeMode ThemeMode
        {
            get { return themeMode; }
            set
            {
                themeMode = value;
                RaisePropertyChanged(nameof(ThemeMode));
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="BKThemeColor"/> value that is applied to controls and windows.
        /// </summary>
        public BKThemeColor ThemeColor
        {
            get { return themeColor; }
            set
            {
                themeColor = value;
                RaisePropertyChanged(nameof(ThemeColor));
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="double"/> value that represents the Dimension base (usually: the height of an item) to apply to controls and windows.
        /// </summary>
        public double ThemeDimensionBase
        {
            get { return dimensionBase; }
            set
            {
                // There is no range check here, unlike the gap sizes.
                dimensionBase = value;
                RaisePropertyChanged(nameof(ThemeDimensionBase));
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="double"/> value that represents the Gap size to apply to controls and windows.
        /// </summary>
        public double ThemeGapSize
        {
            get { return gapSize; }
            set
            {
                // Values outside the open range (0, 4) are silently ignored and the previous gap
                // stays. Fractions such as 1.5 are accepted.
                if (value > 0 && value < 4)
                {
                    gapSize = value;
                    RaisePropertyChanged(nameof(ThemeGapSize));
                }
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="double"/> value that represents the Splitter gap size to apply to controls and windows.
        /// </summary>
        public double ThemeSplitterGapSize
        {
            get { return gapSizeSplitters; }
            set
            {
                // Values outside the open range (0, 9) are ignored. Fractions such as 2.5 are
                // accepted, but the integer switches elsewhere then fall to their default.
                if (value > 0 && value < 9)
                {
                    gapSizeSplitters = value;
                    RaisePropertyChanged(nameof(ThemeSplitterGapSize));
                }
            }
        }

        #endregion
    }
}
