namespace DORRIBEX.Shared.Core
{
    /// <summary>
    /// Keys shared by the apps. The text provider (ResxTextProvider) joins namespace, type and
    /// name with dots and looks the result up among flat resource names, so the namespace and
    /// type keys are empty: GetText(MvxLang, DORRIBEX, "SettingsLocked") finds "SettingsLocked".
    /// </summary>
    public static class Constants
    {
        public const string PostProcessingSetupLocalisationGroup = "";

        public static class App
        {
            public const string EnviroNoiseNamespace = "";
        }

        public static class TextProviderKeys
        {
            public const string MvxLang = "";
            public const string DORRIBEX = "";
        }
    }
}
