/*
 * A named group of property entries that is itself a mutable IList of IBKPropertyData, while Items
 * gives a read-only view. It adds names, sort order, expansion, template, content and favorite
 * state, plus CreatePropertyData, whose sortOrder defaults to int.MaxValue.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
    using System.Collections.Generic;
    using System.ComponentModel;

    public interface IBKPropertyGroup : IList<IBKPropertyData>, INotifyPropertyChanged {
        string GroupName { get; }
        string GroupNameInternal { get; set; }
        int GroupSortOrder { get; set; }
        bool IsExpanded { get; set; }
        IReadOnlyCollection<IBKPropertyData> Items { get; }
        string TemplateName { get; set; }
        object Content { get; }
        BKGroupFavoriteState GroupFavoriteState { get; set; }
        bool IsInFavoritesEditMode { get; set; }
        IBKPropertyData CreatePropertyData(string title, object value,
            string unit = null, string dataTemplateName = null,
            int sortOrder = int.MaxValue);
    }
}
