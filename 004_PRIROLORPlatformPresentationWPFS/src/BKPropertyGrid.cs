using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;
using System.Windows.Threading;
using System.Linq;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Implements a robust data driven control with optional floating favorites view.
  /// </summary>
  public class BKPropertyGrid : Selector
  {
    #region Public Dependency Properties

    public static readonly DependencyProperty DescriptionTitleProperty = 
     DependencyProperty.Register(
        "DescriptionTitle", 
        typeof(string), 
        typeof(BKPropertyGrid),
        new FrameworkPropertyMetadata("Description", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnDescriptionTitleChanged)));
    public string DescriptionTitle
    {
      get { return (string)GetValue(DescriptionTitleProperty); }
      set { SetValue(DescriptionTitleProperty, value); }
    }
    private static void OnDescriptionTitleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      BKPropertyGrid grid = sender as BKPropertyGrid;
      if (grid == null)
      {
        return;
      }
    }

    public static readonly DependencyProperty IsVisibleDescriptionPanelProperty = 
      DependencyProperty.Register(
        "IsVisibleDescriptionPanel", 
        typeof(bool), 
        typeof(BKPropertyGrid),
        new FrameworkPropertyMetadata(false, 
          FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
          new PropertyChangedCallback(OnIsVisibleDescriptionPanelChanged)));
    public bool IsVisibleDescriptionPanel
    {
      get { return (bool)GetValue(IsVisibleDescriptionPanelProperty); }
      set { SetValue(IsVisibleDescriptionPanelProperty, value); }
    }
    private static void OnIsVisibleDescriptionPanelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      BKPropertyGrid grid = sender as BKPropertyGrid;
      if (grid == null)
      {
        return;
      }
    }

    public static readonly DependencyProperty IsInFavoriteModeProperty =
     DependencyProperty.Register(
        "IsInFavoriteMode",
        typeof(bool),
        typeof(BKPropertyGrid),new FrameworkPropertyMetadata(false, OnIsInFavoriteModeChanged));
    public bool IsInFavoriteMode
    {
      get { return (bool)GetValue(IsInFavoriteModeProperty); }
      set { SetValue(IsInFavoriteModeProperty, value); }
    }

    private static void OnIsInFavoriteModeChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((BKPropertyGrid)d).OnIsInFavoriteModeChanged(e);
    }

    protected virtual void OnIsInFavoriteModeChanged(
        DependencyPropertyChangedEventArgs e)
    {
      UpdateFavorites();
    }
    #endregion

    #region Constructor

    /// <summary>
    /// Initializes the BKPropertyGrid Control.
    /// </summary>
    public BKPropertyGrid()
    {
    }

    /// <summary>
    /// Initializes the BKPropertyGrid class.
    /// </summary>
    static BKPropertyGrid()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyGrid), new FrameworkPropertyMetadata(typeof(BKPropertyGrid)));
    }
    #endregion 

    #region Protected methods

    /// <summary>
    /// Creates or identifies the element that is used to display the given item.
    /// </summary>
    /// <returns>The BKPropertyItem container.</returns>
    protected override DependencyObject GetContainerForItemOverride()
    {
      return new BKPropertyItem();
    }

    /// <summary>
    /// Prepares the specified element to display the specified item.
    /// </summary>
    /// <remarks>Prepares the BKPropertyItem container.</remarks>
    /// <param name="element">Element used to display the specified item.</param>
    /// <param name="item">Specified item.</param>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
      base.PrepareContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Create the visual tree of the BKPropertyGrid Control.
    /// </summary>
    public override void OnApplyTemplate()
    {
      // FindResource throws if the group style is missing from the theme. The style is added on
      // every template application, so reapplying a template adds it again.
      GroupStyle styles = (GroupStyle)this.FindResource("bkPropertyGridGroupStyle");
      this.GroupStyle.Add(styles);

      base.OnApplyTemplate();
    }

    /// <summary>
    /// Event method called when the ItemsSource DependencyProperty is changed.
    /// </summary>
    /// <param name="oldValue">Old value of the BKPropertyGrid data source.</param>
    /// <param name="newValue">New value of the BKPropertyGrid data source.</param>
    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
      base.OnItemsSourceChanged(oldValue, newValue);
      // Copies the current favourite mode onto the new items, because edit flags are only pushed
      // when the mode or the source changes.
      UpdateFavorites();
      // Clearing the selection is deferred until the view is idle so it runs after the items are
      // generated, which leaves no row selected at first.
      this.Dispatcher.BeginInvoke((Action)(()=>this.SelectedIndex = -1), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Intercepts a selection at the descriptions must be updated with the right property
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      var o = e.OriginalSource as DependencyObject;
      if (this.IsVisibleDescriptionPanel && o != null)
      {
        // Clicking inside a row selects its data, so the description panel follows the clicked
        // property.
        var item = o.TryFindParent<BKPropertyItem>();
        if (item != null)
        {
          this.SelectedItem = item.DataContext;
        }
        else
        {
          var panel = o.TryFindParent<BKPanel>();
          // Clicks outside any row clear the selection unless they land in the description panel
          // itself, so reading the description keeps it shown.
          if (panel?.Name != "DescriptionPanel")
            this.SelectedIndex = -1;
        }
      }

      base.OnPreviewMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Handles Tab and Shift-Tab navigation amongst property edit controls
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
      // With Shift held the step is -1, so Shift+Tab moves backwards.
      var m = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? -1 : 1;

      // Return is tested twice, so only Tab and Return move the focus.
      if(e.Key == Key.Tab || e.Key == Key.Return || e.Key == Key.Return)
      {
        var p = e.OriginalSource as DependencyObject;

        // Throws if the original source is not a dependency object.
        var item = p.TryFindParent<BKPropertyItem>();
        if (item != null)
        {
          var x = this.ItemContainerGenerator.IndexFromContainer(item) + m;
          // Moving past either end wraps around: from the last of 5 items forward goes to 0, and
          // from 0 backward goes to 4.
          if (x >= this.Items.Count)
            x = 0;

          if (x < 0)
            x = this.Items.Count - 1;

          // Containers that are not generated, such as rows scrolled out of a virtualised view,
          // return null and navigation stops.
          var nextItem = this.ItemContainerGenerator.ContainerFromIndex(x) as BKPropertyItem;

          if (nextItem != null)
          {
            TextBox textBox = null;
            // Skips rows that have no text box. It checks the item already held before fetching
            // the next one, so the first fetch fetches the same index again. The search does not
            // wrap a second time.
            while (textBox == null && x<this.Items.Count && x >=0)
            {
              textBox = nextItem?.FindVisualChild<TextBox>();
              nextItem = this.ItemContainerGenerator.ContainerFromIndex(x) as BKPropertyItem;
              x += m;
            }

            if (textBox != null)
            {
              Action focus = delegate ()
              {
                textBox.Focus();
              };
              // Focus is deferred so the key press finishes its default Tab handling first and
              // cannot move the focus away again.
              this.Dispatcher.BeginInvoke(focus, DispatcherPriority.Send);
            }
          }
        }
      }

      // The base handler always runs and the event is not marked handled.
      base.OnPreviewKeyDown(e);
    }
    #endregion

    /// <summary>
    /// Updates the favorites flag in the data source
    /// </summary>
    private void UpdateFavorites()
    {
      // Only this collection view is supported; a plain list source gets no favourite edit flags.
      BKPropertyGridCollectionView collectionView = this.ItemsSource as BKPropertyGridCollectionView;
      if (collectionView == null) return;

      var f = this.IsInFavoriteMode;
      var data = collectionView.SourceCollection.OfType<IBKPropertyData>();
      if (data != null)
      {
        foreach (var item in data)
        {
          // Each assignment recomputes the owning group's state, so one group is updated once per
          // item it holds.
          item.EditFavorite = f;
        }
      }
    }
  }
}
