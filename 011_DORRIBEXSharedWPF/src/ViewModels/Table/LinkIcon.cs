/*
 * Table cell holding an image, a tooltip and a partition; its text form is the tooltip while an
 * image is set, otherwise empty.
 */
using System.Windows.Media;

using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Models
{
    public class LinkIcon : BaseCell
    {
        public ImageSource Image { get; set; }

        public string Tooltip { get; set; } = string.Empty;

        public Partition Partition { get; set; }

        public override string ToString()
        {
            return Image!=null ? Tooltip : string.Empty;
        }
    }
}
