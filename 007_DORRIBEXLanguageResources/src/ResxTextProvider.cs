/*
 * Supplies localized strings to MvvmCross from the assembly's resource manager. On construction it
 * first narrows the thread's UI and formatting culture from a two-letter language prefix to one
 * specific culture. It then captures the resulting UI culture as CurrentLanguage, which GetText
 * uses for every lookup. GetText builds a dotted key from optional namespace and type parts, and
 * its formatting overload runs string.Format on the result. The TryGetText overloads perform no
 * lookup.
 */
using System.Globalization;
using System.Resources;
using MvvmCross.Localization;

namespace DORRIBEX.LanguageResources
{
    public class ResxTextProvider : IMvxTextProvider
    {
        private readonly ResourceManager _resourceManager;

        /// <summary>
        /// Fix certain culture strings that are not fully supported by .NET Core
        /// </summary>
        private void FixLocale(string? locale = null)
        {
            string cultureName = CultureInfo.CurrentUICulture.Name;
            // Only the first two characters select a case, so regional variants collapse onto one
            // culture: "de-AT" yields "de" and becomes de-DE. A name shorter than two characters
            // is compared whole and matches nothing, leaving the culture unchanged.
            switch (cultureName.Length >= 2 ? cultureName.Substring(0, 2) : cultureName)
            {
                case "da":
                    CultureInfo danish = new CultureInfo("da-DK");
                    // Both UI and formatting cultures are set, so number and date formatting
                    // change along with resource lookup.
                    CultureInfo.CurrentUICulture = danish;
                    CultureInfo.CurrentCulture = danish;
                    break;
                case "de":
                    CultureInfo germany = new CultureInfo("de-DE");
                    CultureInfo.CurrentUICulture = germany;
                    CultureInfo.CurrentCulture = germany;
                    break;
                case "bg":
                    CultureInfo bulgarian = new CultureInfo("bg-BG");
                    CultureInfo.CurrentUICulture = bulgarian;
                    CultureInfo.CurrentCulture = bulgarian;
                    break;
                case "zh":
                    CultureInfo chinese = new CultureInfo("zh-CN");
                    CultureInfo.CurrentUICulture = chinese;
                    CultureInfo.CurrentCulture = chinese;
                    break;
                case "fr":
                    CultureInfo french = new CultureInfo("fr-FR");
                    CultureInfo.CurrentUICulture = french;
                    CultureInfo.CurrentCulture = french;
                    break;
                case "it":
                    CultureInfo italien = new CultureInfo("it-IT");
                    CultureInfo.CurrentUICulture = italien;
                    CultureInfo.CurrentCulture = italien;
                    break;
                case "ja":
                    CultureInfo japanese = new CultureInfo("ja-JP");
                    CultureInfo.CurrentUICulture = japanese;
                    CultureInfo.CurrentCulture = japanese;
                    break;
                case "ca":
                    CultureInfo catalonian = new CultureInfo("ca-ES");
                    CultureInfo.CurrentUICulture = catalonian;
                    CultureInfo.CurrentCulture = catalonian;
                    break;
                case "nl":
                    // Dutch maps to the Belgian culture, not nl-NL.
                    CultureInfo dutch = new CultureInfo("nl-BE");
                    CultureInfo.CurrentUICulture = dutch;
                    CultureInfo.CurrentCulture = dutch;
                    break;
                case "pt":
                    // This is the only case that uses the locale argument. With "pt-BR" passed and
                    // a current culture of "pt-PT", pt-BR is applied. An unknown name makes the
                    // CultureInfo constructor throw.
                    CultureInfo portugesian = new CultureInfo(locale ?? "pt-PT");
                    CultureInfo.CurrentUICulture = portugesian;
                    CultureInfo.CurrentCulture = portugesian;
                    break;
                case "ro":
                    CultureInfo romanian = new CultureInfo("ro-RO");
                    CultureInfo.CurrentUICulture = romanian;
                    CultureInfo.CurrentCulture = romanian;
                    break;
                case "sl":
                    CultureInfo slovenian = new CultureInfo("sl-SI");
                    CultureInfo.CurrentUICulture = slovenian;
                    CultureInfo.CurrentCulture = slovenian;
                    break;
                case "es":
                    CultureInfo spanish = new CultureInfo("es-ES");
                    CultureInfo.CurrentUICulture = spanish;
                    CultureInfo.CurrentCulture = spanish;
                    break;
                case "cs":
                    CultureInfo czech = new CultureInfo("cs-CZ");
                    CultureInfo.CurrentUICulture = czech;
                    CultureInfo.CurrentCulture = czech;
                    break;
                case "tr":
                    CultureInfo turkish = new CultureInfo("tr-TR");
                    CultureInfo.CurrentUICulture = turkish;
                    CultureInfo.CurrentCulture = turkish;
                    break;
                case "hr":
                    CultureInfo croatia = new CultureInfo("hr-HR");
                    CultureInfo.CurrentUICulture = croatia;
                    CultureInfo.CurrentCulture = croatia;
                    break;
            }
        }

        public ResxTextProvider(string? locale = null)
        {
            FixLocale(locale);

            _resourceManager = AppResources.ResourceManager;

            CurrentLanguage = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// The setter changes the lookup language without touching the thread culture.
        /// </summary>
        public CultureInfo CurrentLanguage { get; set; }

        public string GetText(string? namespaceKey, string? typeKey, string name)
        {
            // Null or empty parts are skipped: ("Views","Main","Title") gives "Views.Main.Title",
            // and (null,"Main","Title") gives "Main.Title".
            string? key = name;
            if (!string.IsNullOrEmpty(typeKey))
                key = typeKey + "." + key;
            if (!string.IsNullOrEmpty(namespaceKey))
                key = namespaceKey + "." + key;

            string? value = _resourceManager.GetString(key, CurrentLanguage);

            // A missing resource yields the bare name wrapped in exclamation marks, such as
            // "!Title!", so this overload never returns null.
            return value ?? "!" + name + "!";
        }

        public string GetText(string? namespaceKey, string? typeKey, string name, params object?[]? formatArgs)
        {
            string value = GetText(namespaceKey, typeKey, name);

            // Because the base overload never returns null, this branch only catches an empty
            // resource value, which is returned without formatting.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Placeholders that don't match formatArgs make string.Format throw FormatException.
            return string.Format(value, formatArgs!);
        }

        public bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string? name)
        {
            // These overloads report failure with empty text whatever the inputs.
            textValue = string.Empty;

            return false;
        }

        public bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string? name, params object?[]? formatArgs)
        {
            textValue = string.Empty;

            return false;
        }
    }
}
