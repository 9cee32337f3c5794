/*
 * Picks a background brush for a table cell from bound values that mix StatusColor entries with
 * TableColorEnums state flags. Values are scanned from last to first, flags are skipped, and the
 * first other value decides. Red and Yellow give their combined colors. Green gives medium green
 * when any flag is Unfocused, orange when any flag is Selected, and white otherwise. A
 * non-StatusColor value met first, an empty array or an array of only flags gives white.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

using PRIROLOR.Platform.Presentation.WPFStyles;

using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class CellQualityColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Count() == 0)
            {
                return Brushes.White;
            }

            // The last status wins; for [Green, Red, Selected], Selected is skipped and Red is met
            // before Green, so the brush is red.
            foreach (var viewResult in values.Reverse())
            {
                switch (viewResult)
                {
                    case TableColorEnums:
                        continue;
                    case not StatusColor:
                        return Brushes.White;
                    case StatusColor.Red:
                        return new SolidColorBrush(BKColors.RedCombi);
                    case StatusColor.Yellow:
                        return new SolidColorBrush(BKColors.YellowCombi);
                    // Unfocused is tested before Selected, so a cell carrying both flags turns
                    // green.
                    case StatusColor.Green when values.OfType<TableColorEnums>().Any(v => v == TableColorEnums.Unfocused):
                        return new SolidColorBrush(BKColors.BrandMediumGreen);
                    case StatusColor.Green when values.OfType<TableColorEnums>().Any(v => v == TableColorEnums.Selected):
                        return new SolidColorBrush(BKColors.OrangeCombi);
                    case StatusColor.Green:
                        return Brushes.White;
                    // Other StatusColor values do not decide, and the scan moves on to earlier
                    // values.
                    default:
                        continue;
                }
            }

            return Brushes.White;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
