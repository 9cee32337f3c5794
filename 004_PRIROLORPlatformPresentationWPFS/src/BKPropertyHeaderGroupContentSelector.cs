/*
 * A one-way multi-value converter that takes a property grid and a group name, finds the first
 * property entry in that group, and yields that entry's Parent object. ConvertBack is not
 * supported and always throws.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// 属性表格内容选择器
    /// </summary>
    internal class BKPropertyHeaderGroupContentSelector : IMultiValueConverter
    {
        /// <summary>
        /// 转换绑定值
        /// </summary>
        /// <param name="values">绑定值集合</param>
        /// <param name="targetType">目标类型</param>
        /// <param name="parameter">参数</param>
        /// <param name="culture">区域文标信息</param>
        /// <returns>转换后的值</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects values[0] to be the grid and values[1] the group name, so the order of the
            // multi-binding's sources must match.
            var grid = values[0] as BKPropertyGrid;
            var groupName = values[1] as string;
            var collectionView = grid.ItemsSource as BKPropertyGridCollectionView;
            // The grid's ItemsSource must be its own collection view wrapping a List of property
            // data, because each cast result here is used straight away.
            var source = collectionView.SourceCollection as List<BKPropertyData>;
            // First throws if no entry carries this group name; the comparison is ordinal string
            // equality, so a null name matches only entries whose group name is also null.
            var firstData = source.First(p => p.GroupName == groupName);
            var parent = firstData.Parent;
            return parent;
        }

        /// <summary>
        /// 反转换绑定值
        /// </summary>
        /// <param name="value">相关值</param>
        /// <param name="targetTypes">目标类型</param>
        /// <param name="parameter">参数</param>
        /// <param name="culture">区域文标信息</param>
        /// <returns>无</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
