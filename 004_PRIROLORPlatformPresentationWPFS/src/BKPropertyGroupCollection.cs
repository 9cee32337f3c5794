using PRIROLOR.Platform.Presentation.WPFStyles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  #nullable enable
  internal class BKPropertyGroupCollection : List<IBKPropertyGroup>, IBKPropertyGroupCollection
  {
    public BKPropertyGroupCollection()
    {
    }
    /// <summary>Retrieves a collection of all sorted data without grouping</summary>
    public IReadOnlyList<IBKPropertyData> DataCollection
    {
      get
      {
        List<BKPropertyData> allData = new List<BKPropertyData>();

        // OrderBy is stable, so groups with equal sort orders keep the order they were added in.
        var bkGroups = this.OrderBy(g => g.GroupSortOrder);

        // The cast throws if the collection holds a group of another IBKPropertyGroup type.
        foreach (BKPropertyGroup bkGroup in bkGroups)
        {
          allData.AddRange(bkGroup.ItemsInternal.OrderBy(item => item.SortOrder));
        }

        return allData.AsReadOnly();
      }
    }

    /// <summary>
    /// Create a new data item in a group.  If the group does not exist, it will be created.
    /// </summary>
    /// <param name="groupName">Required name of the group.</param>
    /// <param name="groupNameInternal">Optional internal name of the group.  Will be auto-populated with groupName if null or empty.</param>
    /// <param name="title">Tile to display</param>
    /// <param name="value">Value to initialize the property to.  This value will be passed to Convert in the designated template selector.</param>
    /// <param name="unit">Optional unit to display.</param>
    /// <param name="dataTemplateName">Name of the datatemplate to be used for this item.  If null, the "defaultDataTemplate" will be used.</param>
    /// <param name="sortOrder">Sorting order relative to the items within its group.</param>
    /// <returns>An <see cref="IBKPropertyData"/> instance.</returns>
    public IBKPropertyData CreatePropertyData(string groupName, string groupNameInternal, string title, object value, string? unit = null, string? dataTemplateName = null, int sortOrder = int.MaxValue)
    {
      // Matches only the internal name, with no fallback from an empty name to the group name, so
      // an empty internal name can miss an existing group and go on to find it in
      // CreatePropertyGroup.
      var group = this.FirstOrDefault(g => g.GroupNameInternal == groupNameInternal);
      if (group == null)
        group = this.CreatePropertyGroup(groupName, groupNameInternal, null, null, int.MaxValue);

      return group.CreatePropertyData(title, value, unit, dataTemplateName, sortOrder);
    }

    /// <summary>
    /// Create a BKPropertyGridCollectionView for binding to the BKPropertyGrid
    /// </summary>
    /// <param name="hideGroups">Flag to control the creation of GroupData object</param>
    /// <returns>The BKPropertyGridCollectionView created from the given data in;hideGroups = false, else; otherwise;</returns> 
    public BKPropertyGridCollectionView GetItemsSource(bool hideGroups = false)
    {
      List<BKPropertyData> allData = new List<BKPropertyData>();

      var bkGroups = this.OrderBy(g => g.GroupSortOrder);

      foreach (BKPropertyGroup bkGroup in bkGroups)
      {
        allData.AddRange(bkGroup.ItemsInternal.OrderBy(item => item.SortOrder));
      }

      BKPropertyGridCollectionView view = new BKPropertyGridCollectionView(allData);
      // Grouping requires sorting by group order first, so that each group's items stay together
      // ahead of the per-item sort.
      if (!hideGroups)
      {
        view.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        view.SortDescriptions.Add(new SortDescription("GroupSortOrder", System.ComponentModel.ListSortDirection.Ascending));
      }

      // Secondary sort within each group; with groups hidden this is the only sort and items from
      // different groups interleave by SortOrder.
      view.SortDescriptions.Add(new SortDescription(nameof(IBKPropertyData.SortOrder), System.ComponentModel.ListSortDirection.Ascending));
      return view;
    }
    /// <summary>Create a new data item in a group.  If the group does not exist, it will be created.</summary>
    /// <param name="groupName">Required name of the group.</param>
    /// <param name="groupNameInternal">Optional internal name of the group.  Will be auto-populated with groupName if null or empty.</param>
    /// <param name="templateName">Name of the group template specified in the XAML.  If null, the defaultGroupTemplate will be used.</param>
    /// <param name="content">Optional content for the template.</param>
    /// <param name="groupSortOrder">Sorting order of the group itself, normally used for sorting groups within the grid.</param>
    /// <returns>An <see cref="IBKPropertyGroup"/> instance.</returns>
    public IBKPropertyGroup CreatePropertyGroup(string groupName, string? groupNameInternal = null, string? templateName = null, object? content = null, int groupSortOrder = int.MaxValue)
    {
      if (string.IsNullOrEmpty(groupNameInternal))
        groupNameInternal = groupName;

      // A duplicate internal name returns the existing group, and the new name, template, content
      // and sort order are ignored.
      if (this.Any(g => g.GroupNameInternal == groupNameInternal))
        return this.First(g => g.GroupNameInternal == groupNameInternal);

      // Automatic sort orders step in tens by position: the third group gets 30. This leaves gaps
      // for inserting groups between them, though groups with explicit orders can still collide.
      if (groupSortOrder == int.MaxValue)
        groupSortOrder = (this.Count + 1) * 10;

      IBKPropertyGroup propertyGroup = new BKPropertyGroup(groupName, groupNameInternal, templateName, content, groupSortOrder);
      this.Add(propertyGroup);
      return propertyGroup;
    }

    /// <summary>Provides an enumerable collection of IBKPropertyData for a group</summary>
    /// <param name="name">Group name or internal group name to retrieve.</param>
    /// <param name="useNameInternal">Flag indicates specified group name is <see cref="IBKPropertyGroup.GroupNameInternal"/>
    /// otherwise it's <see cref="IBKPropertyGroup.GroupName"/></param>
    /// <returns>The sorted data items of the matching groups.</returns>
    public IReadOnlyList<IBKPropertyData> GetDataCollection(string name, bool useNameInternal = true)
    {
      List<BKPropertyData> allData = new List<BKPropertyData>();
      // Several groups can share a display name, so the by-name lookup can merge the items of more
      // than one group.
      var groups = useNameInternal ? this.Where(g => g.GroupNameInternal == name) : this.Where(g => g.GroupName == name);

      var bkGroups = groups.OrderBy(g => g.GroupSortOrder);
      foreach (BKPropertyGroup bkGroup in bkGroups)
      {
        allData.AddRange(bkGroup.ItemsInternal.OrderBy(item => item.SortOrder));
      }

      return allData.AsReadOnly();
    }

    public bool Remove(IBKPropertyData property)
    {
      if (property == null)
        return false;

      // Removes the item from its parent group only; the group itself stays in the collection even
      // when it becomes empty.
      return property.Parent.Remove(property);
    }
  }
}
#nullable restore
