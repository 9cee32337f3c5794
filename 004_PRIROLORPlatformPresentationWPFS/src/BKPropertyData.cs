/*
 * Holds the state of one row in the property grid and raises PropertyChanged for each property
 * whose setter sees a new value. Each instance belongs to a BKPropertyGroup passed at
 * construction. GroupName and GroupSortOrder are read from and written to that group. Changes to
 * EditFavorite or IsFavorite make the group recompute its favorite check state through
 * UpdateGroupState. Instances are built by BKPropertyGroup.CreatePropertyData, which also adds
 * them to the group.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Internal class that holds UI data for the BKPropertyGrid
  /// </summary>
  internal class BKPropertyData : IBKPropertyData, INotifyPropertyChanged
  {
    private object value;
    private string title;

    /// <summary>
    /// Name of the resource the template selector looks up. The five-argument constructor
    /// overwrites it, possibly with null, and the selector then falls back to this same default
    /// resource.
    /// </summary>
    private string dataTemplateName = "defaultPropertyDataTemplate";
    private string unit;
    private bool contentSpansEntireWidth = false;

    private bool isFavoritizable = true;
    private bool editFavorite = false;
    /// <summary>
    /// Starts true, which agrees with the AllChecked state a new group starts in.
    /// </summary>
    private bool isFavorite = true;

    private string descriptionHeadline = "";
    private string descriptionBody = "";

    private string automationId = "";
    private string favoriteButtonAutomationId = "";

    private bool isReadOnly;
    /// <summary>
    /// With int.MaxValue, items without an explicit order come after all ordered items when sorted
    /// ascending.
    /// </summary>
    private int sortOrder = int.MaxValue;
    private object tag;
    private bool isVisible = true;

    private BKPropertyGroup parent;

    /// <summary>
    /// Initialized with an empty delegate so FirePropertyChanged can invoke it without a null check
    /// even when nothing is subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    /// <summary>
    /// Initialize a new instance of the <see cref="BKPropertyData"/> class.
    /// </summary>
    internal BKPropertyData(string title, object value, BKPropertyGroup parent)
    {
      this.title = title;
      this.parent = parent;
      this.value = value;
      // The title doubles as the default automation id until AutomationId is set.
      this.automationId = title;
    }

    internal BKPropertyData(string title, object value, string unit, string dataTemplateName, BKPropertyGroup parent): this(title, value, parent)
    {
      this.dataTemplateName = dataTemplateName;
      this.unit = unit;
    }

    public IList<object> Values { get; set; } = new List<object>();

    public string Title
    {
      get => title;
      set { if (title != value) { title = value; FirePropertyChanged(nameof(Title)); } }
    }

    public string DataTemplateName
    {
      get => dataTemplateName;
      set { if (DataTemplateName != value) { dataTemplateName = value; FirePropertyChanged(nameof(DataTemplateName)); } }
    }

    public bool IsReadOnly
    {
      get => isReadOnly;
      set { if (isReadOnly != value) { isReadOnly = value; FirePropertyChanged(nameof(IsReadOnly)); } }
    }

    public object Value
    {
      get => value;
      // Both operands are typed object, so != compares references. Assigning a freshly boxed 5
      // over a stored boxed 5 still counts as a change and fires.
      set { if (this.value != value) { this.value = value; FirePropertyChanged(nameof(Value)); } }
    }

    public string Unit
    {
      get => unit;
      set { if (unit != value) { unit = value; FirePropertyChanged(nameof(Unit)); } }
    }

    public string DescriptionHeadline
    {
      get => descriptionHeadline;
      set { if (descriptionHeadline != value) { descriptionHeadline = value; FirePropertyChanged(nameof(DescriptionHeadline)); } }
    }

    public string DescriptionBody
    {
      get => descriptionBody;
      set { if (descriptionBody != value) { descriptionBody = value; FirePropertyChanged(nameof(DescriptionBody)); } }
    }

    public bool ContentSpansEntireWidth
    {
      get => contentSpansEntireWidth;
      set { if (contentSpansEntireWidth != value) { contentSpansEntireWidth = value; FirePropertyChanged(nameof(ContentSpansEntireWidth)); } }
    }

    public bool IsFavoritizable
    {
      get => isFavoritizable;
      set { if (isFavoritizable != value) { isFavoritizable = value; FirePropertyChanged(nameof(IsFavoritizable)); } }
    }

    public bool EditFavorite
    {
      get => editFavorite;
      set
      {
        if (editFavorite != value)
        {
          editFavorite = value;
          FirePropertyChanged(nameof(EditFavorite));
          // Passes the new edit mode so the parent both records it and recounts its items'
          // favorite flags. The parent must not be null here, or this line throws.
          this.parent.UpdateGroupState(value);
        }
      }
    }

    public bool IsFavorite
    {
      get => isFavorite;
      set
      {
        if (isFavorite != value)
        {
          isFavorite = value;
          FirePropertyChanged(nameof(IsFavorite));
          // Reuses the current edit mode, so only the group's tri-state favorite summary can
          // change.
          this.parent.UpdateGroupState(editFavorite);
        }
      }
    }

    public string AutomationId
    {
      get => automationId;
      set { if (automationId != value) { automationId = value; FirePropertyChanged(nameof(AutomationId)); } }
    }

    public string FavoriteButtonAutomationId
    {
      get => favoriteButtonAutomationId;
      set { if (favoriteButtonAutomationId != value) { favoriteButtonAutomationId = value; FirePropertyChanged(nameof(FavoriteButtonAutomationId)); } }
    }

    public int SortOrder
    {
      get => sortOrder;
      set { if (sortOrder != value) { sortOrder = value; FirePropertyChanged(nameof(SortOrder)); } }
    }

    public object Tag
    {
      get => tag;
      set { if (tag != value) { tag = value; FirePropertyChanged(nameof(Tag)); } }
    }

    public bool IsVisible
    {
      get => isVisible;
      set { if (isVisible != value) { isVisible = value; FirePropertyChanged(nameof(IsVisible)); } }
    }

    /// <summary>
    /// Shared by every item of the same group, so setting it on one item moves the whole group.
    /// </summary>
    public int GroupSortOrder
    {
      get => parent.GroupSortOrder;
      set => parent.GroupSortOrder = value;
    }

    public string GroupName
    {
      get => parent.GroupName;
    }
    public IBKPropertyGroup Parent
    {
      get => parent;
    }

    private void FirePropertyChanged(string property)
    {
      PropertyChanged(this, new PropertyChangedEventArgs(property));
    }
  }
}
