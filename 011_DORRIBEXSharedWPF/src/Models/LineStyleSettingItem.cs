/*
 * Holds a named line's OxyPlot style and width, plus the style and width choices offered and the
 * selected index in each.
 */
using System.Collections.Generic;
using OxyPlot;

namespace DORRIBEX.Shared.WPF.Models
{
    public class LineStyleSettingItem
    {
        public string Name { get; set; }
        public LineStyle Style { get; set; }
        public int Width { get; set; } = 1;
        public int SelectedIndex { get; set; }
        public int SelectedWidthIndex { get; set; }
        public List<string> LineStyles { get; set; }
        public List<int> LineWidths { get; set; }
    }
}
