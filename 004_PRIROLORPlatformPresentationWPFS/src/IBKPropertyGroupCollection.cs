/*
 * The top-level list of property groups. It adds a flat DataCollection of entries, factories for
 * entries and groups, GetItemsSource to build a BKPropertyGridCollectionView with groups
 * optionally hidden, lookup by a name with useNameInternal defaulting to true, and a Remove
 * overload for a single IBKPropertyData.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
    using System.Collections;
    using System.Collections.Generic;

    public interface IBKPropertyGroupCollection : IList<IBKPropertyGroup> {
        IReadOnlyList<IBKPropertyData> DataCollection { get; }
        IBKPropertyData CreatePropertyData(string groupName, string groupNameInternal, string title, object value,
        string unit = null, string dataTemplateName = null,
        int sortOrder = int.MaxValue);
        IBKPropertyGroup CreatePropertyGroup(string groupName, string groupNameInternal = null, string templateName = null, object content = null, int groupSortOrder = int.MaxValue);
        BKPropertyGridCollectionView GetItemsSource(bool hideGroups = false);
        IReadOnlyList<IBKPropertyData> GetDataCollection(string name, bool useNameInternal = true);
        bool Remove(IBKPropertyData property);
    } // IBKPropertyGroupCollection
} // namespace
