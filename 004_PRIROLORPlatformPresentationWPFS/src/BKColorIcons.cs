using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Provides access to the "Color Icon" set as application resources.
    /// </summary>
    public static class BKColorIcons
    {
        /// <summary>
        /// Gets an Image Source Asset representing the Archive Icon, with color fill.
        /// </summary>
        public static ImageSource Archive => GetDPIMatchingImageSource(nameof(Archive));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Checked Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeChecked => GetDPIMatchingImageSource(nameof(BadgeChecked));


        /// <summary>
        /// Gets an Image Source Asset representing the Badge Checked Outlined Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeCheckedOutlined => GetDPIMatchingImageSource(nameof(BadgeCheckedOutlined));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Download Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeDownload => GetDPIMatchingImageSource(nameof(BadgeDownload));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Error Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeError => GetDPIMatchingImageSource(nameof(BadgeError));


        /// <summary>
        /// Gets an Image Source Asset representing the Badge Empty Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeEmpty => GetDPIMatchingImageSource(nameof(BadgeEmpty));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Generator Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeGenerator => GetDPIMatchingImageSource(nameof(BadgeGenerator));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Info Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeInfo => GetDPIMatchingImageSource(nameof(BadgeInfo));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Info Outlined Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeInfoOutlined => GetDPIMatchingImageSource(nameof(BadgeInfoOutlined));


        /// <summary>
        /// Gets an Image Source Asset representing the Badge Locked Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeLocked => GetDPIMatchingImageSource(nameof(BadgeLocked));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Running Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeRunning => GetDPIMatchingImageSource(nameof(BadgeRunning));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Stage 1 Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeStage1 => GetDPIMatchingImageSource(nameof(BadgeStage1));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Stage 2 Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeStage2 => GetDPIMatchingImageSource(nameof(BadgeStage2));


        /// <summary>
        /// Gets an Image Source Asset representing the Badge Syncing Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeSyncing => GetDPIMatchingImageSource(nameof(BadgeSyncing));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Upload Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeUpload => GetDPIMatchingImageSource(nameof(BadgeUpload));

        /// <summary>
        /// Gets an Image Source Asset representing the Badge Warning Icon, with color fill.
        /// </summary>
        public static ImageSource BadgeWarning => GetDPIMatchingImageSource(nameof(BadgeWarning));


        /// <summary>
        /// Gets an Image Source Asset representing the Color Wheel Icon, with color fill.
        /// </summary>
        public static ImageSource ColorWheel => GetDPIMatchingImageSource(nameof(ColorWheel));

        /// <summary>
        /// Gets an Image Source Asset representing the Dut Icon, with color fill.
        /// </summary>
        public static ImageSource Dut => GetDPIMatchingImageSource(nameof(Dut));

        /// <summary>
        /// Gets an Image Source Asset representing the Favorite Icon, with color fill.
        /// </summary>
        public static ImageSource Favorite => GetDPIMatchingImageSource(nameof(Favorite));

        /// <summary>
        /// Gets an Image Source Asset representing the Favorite With Dot Icon, with color fill.
        /// </summary>
        public static ImageSource FavoriteWithDot => GetDPIMatchingImageSource(nameof(FavoriteWithDot));


        /// <summary>
        /// Gets an Image Source Asset representing the Help Icon, with color fill.
        /// </summary>
        public static ImageSource Help => GetDPIMatchingImageSource(nameof(Help));

        /// <summary>
        /// Gets an Image Source Asset representing the Not Favorite Icon, with color fill.
        /// </summary>
        public static ImageSource NotFavorite => GetDPIMatchingImageSource(nameof(NotFavorite));

        /// <summary>
        /// Gets an Image Source Asset representing the Not Favorite With Dot Icon, with color fill.
        /// </summary>
        public static ImageSource NotFavoriteWithDot => GetDPIMatchingImageSource(nameof(NotFavoriteWithDot));

        /// <summary>
        /// Gets an Image Source Asset representing the Ops Badge Icon, with color fill.
        /// </summary>
        public static ImageSource OpsBadge => GetDPIMatchingImageSource(nameof(OpsBadge));


        /// <summary>
        /// Gets an Image Source Asset representing the Placeholder Dot Icon, with color fill.
        /// </summary>
        public static ImageSource PlaceholderDot => GetDPIMatchingImageSource(nameof(PlaceholderDot));

        /// <summary>
        /// Gets an Image Source Asset representing the Record Icon, with color fill.
        /// </summary>
        public static ImageSource Record => GetDPIMatchingImageSource(nameof(Record));

        /// <summary>
        /// Gets an Image Source Asset representing the Linked Recording Icon, with color fill.
        /// </summary>
        public static ImageSource LinkedRecording => GetDPIMatchingImageSource(nameof(LinkedRecording));

        /// <summary>
        /// Gets an Image Source Asset representing the Run Icon, with color fill.
        /// </summary>
        public static ImageSource Run => GetDPIMatchingImageSource(nameof(Run));

        /// <summary>
        /// Gets an Image Source Asset representing the 2250 Icon, with color fill.
        /// </summary>
        public static ImageSource SLM2250 => GetDPIMatchingImageSource("2250");

        /// <summary>
        /// Gets an Image Source Asset representing the 2250L Icon, with color fill.
        /// </summary>
        public static ImageSource SLM2250L => GetDPIMatchingImageSource("2250L");


        /// <summary>
        /// Gets an Image Source Asset representing the 2270 Icon, with color fill.
        /// </summary>
        public static ImageSource SLM2270 => GetDPIMatchingImageSource("2270");

        /// <summary>
        /// Gets an Image Source Asset representing the Test Plan Icon, with color fill.
        /// </summary>
        public static ImageSource TestPlan => GetDPIMatchingImageSource(nameof(TestPlan));

        /// <summary>
        /// Gets an Image Source Asset representing the Thumbs Down Icon, with color fill.
        /// </summary>
        public static ImageSource ThumbsDown => GetDPIMatchingImageSource(nameof(ThumbsDown));

        /// <summary>
        /// Gets an Image Source Asset representing the Thumbs Up Icon, with color fill.
        /// </summary>
        public static ImageSource ThumbsUp => GetDPIMatchingImageSource(nameof(ThumbsUp));


        /// <summary>
        /// Gets an Image Source Asset representing the Time Data Record Icon, with color fill.
        /// </summary>
        public static ImageSource TimeDataRecord => GetDPIMatchingImageSource(nameof(TimeDataRecord));

        /// <summary>
        /// Gets an Image Source Asset representing the Tolerance Curve Icon, with color fill.
        /// </summary>
        public static ImageSource ToleranceCurve => GetDPIMatchingImageSource(nameof(ToleranceCurve));

        /// <summary>
        /// Get the DPI-Matching Image Source for the head to use as a color icon.
        /// </summary>
        /// <param name="ShortID">ShortID with no scale, but with variant (ie PlaceholderDot)</param>
        /// <returns>An ImageSource, otherwise null.</returns>
        private static ImageSource GetDPIMatchingImageSource(string ShortID)
        {
            // Every failure in the lookup is caught, so callers of any icon property get null
            // instead of an exception. Bindings to these properties must therefore allow a null
            // image.
            try
            {
                // The key is this type plus "BKIcon", the short ID and "Color". For example,
                // "PlaceholderDot" looks up "BKIconPlaceholderDotColor" and "2250" looks up
                // "BKIcon2250Color". The SLM properties pass fixed strings, so their property
                // names do not affect the key, while the other properties use nameof and change
                // key when renamed. With no current Application, the null-conditional yields null
                // without calling FindResource, and the cast of null succeeds. A missing key makes
                // FindResource throw, which the catch turns into null. A resource of a type other
                // than ImageSource makes the cast throw InvalidCastException, which is also turned
                // into null.
                ImageSource imgSource = (ImageSource)Application.Current?.FindResource(new ComponentResourceKey(typeof(BKColorIcons), $"BKIcon{ShortID}Color"));
                // The resource instance itself is frozen so it can be shared across threads and
                // cannot be changed by callers. A null result from a missing application skips the
                // call. If the source cannot be frozen, Freeze throws, and the catch returns null
                // even though the resource was found.
                imgSource?.Freeze();
                return imgSource;
            }
            catch
            {
                // Null covers all failures alike: no application, missing key, wrong type and a
                // failed freeze. The cause is not kept, so a misspelt key shows up only as an
                // empty image.
                return null;
            }
        }
    }
}
