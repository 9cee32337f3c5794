/*
 * Picks a row border brush from a multi-binding that mixes a TableColorEnums selection state with
 * a StatusColor. Selection wins over status, Red and Yellow statuses get their own brushes, and
 * everything else is white.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.Converters
{
    public class SelectionModeToBorderColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Count() != 0)
            {
                // Only the first TableColorEnums value is checked; if it is Selected, the fixed
                // 221,167,99 brush is returned regardless of any status.
                object tableColorEnums = values.FirstOrDefault(c => c is TableColorEnums);
                switch (tableColorEnums)
                {
                    case TableColorEnums tableColorEnum when tableColorEnum == TableColorEnums.Selected:
                        return new SolidColorBrush(Color.FromRgb(221, 167, 99));
                }

                // The status is taken from the first value that is not a TableColorEnums, so a
                // null or other value placed before the StatusColor makes the result white.
                object statusColor = values.FirstOrDefault(b => !(b is TableColorEnums));
                switch (statusColor)
                {
                    case StatusColor statusColorEnum:
                        switch (statusColorEnum)
                        {
                            case StatusColor.Red:
                                return new SolidColorBrush(Color.FromRgb(255, 102, 103));
                            case StatusColor.Yellow:
                                return new SolidColorBrush(Color.FromRgb(255, 238, 153));
                        }
                        break;
                }

                // Any other StatusColor member, or no status value, gives white.
                return Brushes.White;
            }

            // An empty values array also gives white.
            return Brushes.White;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
