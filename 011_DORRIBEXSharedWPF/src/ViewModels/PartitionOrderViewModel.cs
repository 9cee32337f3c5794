/*
 * Lets the user reorder the current project's partitions, leaving out switch-over ones, and saves
 * the chosen order. SetPartitionList fills the list from a saved order string, then selects and
 * focuses the first entry. While Shift is held, a selection change made with Up or Down moves the
 * selected partition instead, by rebuilding the collection. The action command writes the IDs, in
 * list order, as one comma-separated setting and sets DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using SuppTask = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppTask;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class PartitionOrderViewModel : BaseViewModel
{
  private readonly IBaProjectService _projectService;
  private string _localizableString;
  private bool? _dialogResult;
  private ObservableCollection<PartitionDragObject> _partitionList;
  private int _selectedIndex;
  /// <summary>
  /// True while MoveItem swaps in a new collection, so selection changes raised by the rebuild are
  /// ignored.
  /// </summary>
  private bool _isMoving;

  public PartitionOrderViewModel(IBaProjectService projectService, IMvxTextProvider textProvider) : base(textProvider) => _projectService = projectService;

  public string LocalizableString
  {
    get => _localizableString;
    set => SetProperty(ref _localizableString, value);
  }
  public bool? DialogResult
  {
    get => _dialogResult;
    set => SetProperty(ref _dialogResult, value);
  }
  public ObservableCollection<PartitionDragObject> PartitionList 
  { 
    get => _partitionList; 
    set => SetProperty(ref  _partitionList, value); 
  }

  public int SelectedIndex
  {
    get => _selectedIndex;
    set
    {
      if (_isMoving )
        return;
      // With Shift held the selection is not changed; the item at the current, not the new, index
      // is moved instead.
      if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        MovePartition(SelectedIndex);
      else
        SetProperty(ref _selectedIndex, value);
    }
  }

  private async void MovePartition( int idx)
  {
    
    // Negative indexes are ignored. With four items, Down at index 3 is rejected because 3 > 2 and
    // Up at index 0 is rejected, while Down at 1 moves to 2. If both keys are down, Down wins.
    if (idx < 0)
      return;
    // Check if we can move up or down depending on which key is pressed
    if ((!Keyboard.IsKeyDown(Key.Down) || idx > PartitionList.Count - 2) 
        && (!Keyboard.IsKeyDown(Key.Up) || idx <= 0)) 
      return;

    // Initialize new idx to move up or down depending on which key is pressed
    var to = Keyboard.IsKeyDown(Key.Down) ? idx + 1 : idx - 1;
    if(MyView is PartitionOrderView partitionOrderView)
    {
      // We move away the item in the list and sets new index
      if (MoveItem(idx, to))
      {
        // Strange requirement, but we need to wait for a short delay 
        // before we set focus to the moved element
        InvokeOnMainThreadAsync(async () =>
        {
          await Task.Delay(50).ConfigureAwait(true);
          // Get the containing ListBoxItem
          if (partitionOrderView.PartitionListBox.ItemContainerGenerator.ContainerFromItem(
                  PartitionList[to])
              is ListBoxItem listBoxItem)
          {
            listBoxItem.Focus(); // Focus on the moved ListBoxItem
          }
        });
      }
    }
  }
  

  private bool MoveItem(int from, int to)
  {
    // Move it within the collection and return true if success
    var myList = PartitionList.ToList();
    // from and to must be valid indexes; callers check the bounds, and this method always returns
    // true.
    var item = myList[from];
    myList.RemoveAt(from);
    myList.Insert(to, item);
    // _selectedIndex is written directly, without notification, while _isMoving keeps the setter
    // from reacting to the rebuilt list.
    _isMoving = true;    
    _selectedIndex = to;
    PartitionList = new ObservableCollection<PartitionDragObject>(myList);
    _isMoving = false;
    return true;
  }

  public void SetPartitionList(string partitionOrder)
  {
    // CreatePartitionsList orders the partitions by partitionOrder; switch-over partitions are
    // left out.
    PartitionList = new ObservableCollection<PartitionDragObject>(
      GeneralHelper.CreatePartitionsList(_projectService.CurrentProject.Partitions
        .Where(x=> x.TestType != SuppTask.SWITCHOVER).ToList(), partitionOrder, TextProvider));
    
    if (PartitionList.Count > 0)
    {
      InvokeOnMainThreadAsync(async () =>
      {
        await Task.Delay(50);
        // This goes through the SelectedIndex setter, so holding Shift at this moment would
        // attempt a move instead of a selection.
        SelectedIndex = 0;
        if (MyView is PartitionOrderView partitionOrderView)
        {
          partitionOrderView.PartitionListBox.SelectedItem = PartitionList[0];
          if (partitionOrderView.PartitionListBox.ItemContainerGenerator.ContainerFromItem(partitionOrderView.PartitionListBox.SelectedItem) is ListBoxItem listBoxItem)
            listBoxItem.Focus();
        }
      });
    }
  }

  private ICommand _clickActionCommand;
  public ICommand ClickActionCommand => _clickActionCommand ??= new MvxCommand(() =>
  {
    // Example: IDs 3, 1, 2 build "3,1,2,", which is trimmed to "3,1,2"; an empty list saves an
    // empty string.
    var poStr = PartitionList.Aggregate(string.Empty, (current, s) =>
    {
      current += $"{s.ID},";
      return current;
    });
    _projectService.UpdateAppSetup("PartitionOrder", poStr.TrimEnd(','));
    DialogResult = true;
  });
}
