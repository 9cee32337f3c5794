/*
 * Plain data holder grouping a header, an image string and text.
 */
namespace DORRIBEX.LanguageResources
{
    public class TextImageItem
    {
        public string Header { get; set; }
        public string Image { get; set; }
        public string Text { get; set; }
    }
}
