/*
 * Extension that replaces only the last occurrence of a substring and returns the string unchanged
 * when it is absent.
 */
namespace DORRIBEX.Shared.Core.Helpers
{
    public static class ReplaceLastOccurrenceHelper
    {
        public static string ReplaceLastOccurrence(this string source, string find, string replace)
        {
            var place = source.LastIndexOf(find);

            if (place == -1)
                return source;

            return source.Remove(place, find.Length).Insert(place, replace);
        }
    }
}
