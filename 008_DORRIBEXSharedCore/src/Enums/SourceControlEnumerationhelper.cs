/*
 * Extension methods that give a display text for four source-control enums. Each returns the enum
 * name when no text provider is given, and otherwise looks the name up in the provider with empty
 * namespace and type keys. Inside them, self.ToString() calls the enum's own ToString, because
 * instance methods take precedence over extension methods, so there is no recursion.
 */
using MvvmCross.Localization;

namespace DORRIBEX.Shared.Core.Enums
{
    public static class SourceControlEnumerationhelper
    {
        public static string ToString(this SourceControlEnumeration self, IMvxTextProvider textProvider)
        {
            if (textProvider == null)
            {
                return self.ToString();
            }

            return textProvider.GetText("", "", self.ToString());
        }
    }

    public static class SourceControlNoiseTypeHelper
    {
        public static string ToString(this SourceControlNoiseType self, IMvxTextProvider textProvider)
        {
            if (textProvider == null)
            {
                return self.ToString();
            }

            return textProvider.GetText("", "", self.ToString());
        }
    }

    public static class SourceControlOutputModeTypeHelper
    {
        public static string ToString(this SourceControlOutputMode self, IMvxTextProvider textProvider)
        {
            if (textProvider == null)
            {
                return self.ToString();
            }

            return textProvider.GetText("", "", self.ToString());
        }
    }

    public static class SourceControlSpeakersEnumerationhelper
    {
        public static string ToString(this SourceControlSpeakersEnumeration self, IMvxTextProvider textProvider)
        {
            if (textProvider == null)
            {
                return self.ToString();
            }

            return textProvider.GetText("", "", self.ToString());
        }
    }
}
