/*
 * Groups property rows under one heading and keeps group-level display state that notifies
 * bindings when it changes. The group is itself the list of its items. CreatePropertyData builds
 * each item with this group as its parent and appends it. When an item's favorite or edit-favorite
 * flag changes, the item calls UpdateGroupState, which stores the edit mode and reduces the items'
 * IsFavorite flags to one tri-state value.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// The debugger shows DebugText instead of the list contents, for example GroupName: main,
  /// ItemCount: 3, GroupSortOrder: 10.
  /// </summary>
  [DebuggerDisplay("{DebugText}")]
  internal class BKPropertyGroup : List<IBKPropertyData>, IBKPropertyGroup
  {
    private object content;
    private string groupName;

    private string templateName;
    private string groupNameInternal;
    private int groupSortOrder = int.MaxValue;

    private bool isExpanded = true;

    private BKGroupFavoriteState groupFavoriteState = BKGroupFavoriteState.AllChecked;
    private bool isInFavoritesEditMode = false;

    /// <summary>
    /// The empty delegate lets FirePropertyChanged invoke the event with no subscribers and no null
    /// check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    public BKPropertyGroup(string groupName, string groupNameInternal, string templateName, object content, int groupSortOrder = int.MaxValue)
    {
      this.groupNameInternal = groupNameInternal;
      this.groupName = groupName;
      this.templateName = templateName;
      this.content = content;
      this.groupSortOrder = groupSortOrder;
    }

    private string DebugText
    {
      get => $"GroupName: {GroupNameInternal}, ItemCount: {Count}, GroupSortOrder: {GroupSortOrder}";
    }

    public int GroupSortOrder
    {
      get => groupSortOrder;
      set
      {
        if (groupSortOrder != value)
        {
          groupSortOrder = value;
          FirePropertyChanged(nameof(GroupSortOrder));
        }
      }
    }
    /// <summary>
    /// Builds a new list on each read and keeps only BKPropertyData entries. Items of other
    /// IBKPropertyData types are therefore left out of the flattened views built from it.
    /// </summary>
    internal List<BKPropertyData> ItemsInternal
    {
      get => this.OfType<BKPropertyData>().ToList();
    }

    public IReadOnlyCollection<IBKPropertyData> Items
    {
      // The read-only wrapper reflects later additions to and removals from the group.
      get => AsReadOnly();
    }

    public string GroupName
    {
      get => groupName;
    }

    public string GroupNameInternal
    {
      get => groupNameInternal;
      set { if(groupNameInternal != value) { groupNameInternal = value; FirePropertyChanged(nameof(GroupNameInternal)); } }
    }

    public bool IsExpanded
    {
      get => isExpanded;
      set { if (isExpanded != value) { isExpanded = value; FirePropertyChanged(nameof(IsExpanded)); } }
    }

    public string TemplateName
    {
      get => templateName;
      set { if (templateName != value) { templateName = value; FirePropertyChanged(nameof(TemplateName)); } }
    }

    public object Content
    {
      get => content;
    }

    public IBKPropertyData CreatePropertyData(string title, object value, string unit = null, string dataTemplateName = null, int sortOrder = int.MaxValue)
    {
      BKPropertyData propertyData = new BKPropertyData(title, value, unit, dataTemplateName, this);
      // Set after construction because the constructors take no sort order; int.MaxValue keeps the
      // default.
      propertyData.SortOrder = sortOrder;
      this.Add(propertyData);
      return propertyData;
    }

    public BKGroupFavoriteState GroupFavoriteState
    {
      get
      {
        return groupFavoriteState;
      }
      set
      { 
        if (groupFavoriteState != value) 
        { 
          groupFavoriteState = value; 
          FirePropertyChanged(nameof(GroupFavoriteState)); 
        } 
      }
    }

    public bool IsInFavoritesEditMode
    {
      get
      { return isInFavoritesEditMode; }
      set { if (isInFavoritesEditMode != value) { isInFavoritesEditMode = value; FirePropertyChanged(nameof(IsInFavoritesEditMode)); } }
    }
    internal void UpdateGroupState(bool isInFavoritesEditMode)
    {
      this.IsInFavoritesEditMode = isInFavoritesEditMode;
      // All is true on an empty sequence, so a group with no items reports AllChecked. A group
      // whose IsFavorite flags are true and false reports MixedState.
      if (this.All(item => item.IsFavorite))
        this.GroupFavoriteState = BKGroupFavoriteState.AllChecked;
      else if (this.All(item => !item.IsFavorite))
        this.GroupFavoriteState = BKGroupFavoriteState.NoneChecked;
      else
        this.GroupFavoriteState = BKGroupFavoriteState.MixedState;
    }
    private void FirePropertyChanged(string property)
    {
      PropertyChanged(this, new PropertyChangedEventArgs(property));
    }

  }
}
