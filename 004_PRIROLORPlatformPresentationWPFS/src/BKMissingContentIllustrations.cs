/*
 * Resolves placeholder illustrations from the application's resources, building ids as
 * "BKIllustration" + name under the BKMissingContentIllustrations owner type and freezing the
 * result. Most entries come in ForDark and ForLight pairs that resolve separate resources, and
 * nothing here picks between them. Unlike the icon classes, lookup failures are not caught.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public static class BKMissingContentIllustrations
    {
        public static ImageSource PhotoAndVideoGallery { get => GetIllustrationSource("PhotoAndVideoGallery"); }
        public static ImageSource AppletForDark     { get => GetIllustrationSource("AppletForDark"); }
        public static ImageSource AppletForLight    { get => GetIllustrationSource("AppletForLight"); }
        public static ImageSource DatabaseForDark   { get => GetIllustrationSource("DatabaseForDark"); }
        public static ImageSource DatabaseForLight  { get => GetIllustrationSource("DatabaseForLight"); }
        public static ImageSource ImportForDark     { get => GetIllustrationSource("ImportForDark"); }
        public static ImageSource ImportForLight    { get => GetIllustrationSource("ImportForLight"); }
        public static ImageSource LicensesForDark   { get => GetIllustrationSource("LicensesForDark"); }
        public static ImageSource LicensesForLight  { get => GetIllustrationSource("LicensesForLight"); }
        public static ImageSource NewProjectForDark { get => GetIllustrationSource("NewProjectForDark"); }
        public static ImageSource NewProjectForLight{ get => GetIllustrationSource("NewProjectForLight"); }
        public static ImageSource RecentProjectsForDark { get => GetIllustrationSource("RecentProjectsForDark"); }
        public static ImageSource RecentProjectsForLight { get => GetIllustrationSource("RecentProjectsForLight"); }
        public static ImageSource TemplateForDark   { get => GetIllustrationSource("TemplateForDark"); }
        public static ImageSource TemplateForLight  { get => GetIllustrationSource("TemplateForLight"); }

        private static ImageSource GetIllustrationSource(string ShortID)
        {
            // No try/catch and no null check: with no Application this throws
            // NullReferenceException, a missing id makes FindResource throw, and a resource that
            // is not an ImageSource fails the cast, all reaching the property's caller.
            ImageSource Value = (ImageSource)Application.Current.FindResource(new ComponentResourceKey(typeof(BKMissingContentIllustrations), "BKIllustration" + ShortID));
            // Freeze throws InvalidOperationException if the image cannot be frozen.
            Value.Freeze();
            return Value;
        }
    }
}
