/*
 * Text table cell with a group label; only Text raises change notifications, and ToString returns
 * the text.
 */
namespace DORRIBEX.Shared.WPF.Models
{
    public class TypeText : BaseCell
    {
        private string _text;

        public string Group { get; set; }
        public string Text { get => _text; set => SetProperty(ref _text, value); }

        public TypeText(string group, string text)
        {
            Group = group;
            Text = text;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
