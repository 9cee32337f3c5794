/*
 * Bindable menu entry with a header, a command and nested child entries, whose enabled, visible,
 * checkable and checked states raise change notifications. Giving IsChecked a new value raises
 * MenuCheckedChanged after PropertyChanged, so owners can react to toggles without watching
 * PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.Models;

public class MenuItemModel : MvxNotifyPropertyChanged
{
    #region Fields

    private bool _isEnabled;
    private bool _isVisible;

    private bool _isCheckable;
    private bool _isChecked;

    #endregion Fields

    #region Properties

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public bool IsCheckable
    {
        get
        {
            return _isCheckable;
        }
        set => SetProperty(ref _isCheckable, value);
    }

    public bool IsChecked
    {
        get
        {
            return _isChecked;
        }
        set
        {
            // SetProperty returns true only when the value changes, so reassigning the current
            // state raises no MenuCheckedChanged.
            if (SetProperty(ref _isChecked, value))
                MenuCheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public string Header { get; }

    /// <summary>
    /// Stored next to Command; nothing in this class passes it to the command.
    /// </summary>
    public string ParameterName { get; }

    public ICommand Command { get; }

    public ObservableCollection<MenuItemModel> MenuItems { get; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// The short form reuses the header as the parameter name and creates a non-checkable item.
    /// </summary>
    public MenuItemModel(string header, ICommand command) : this(header, header, false, command) { }

    public MenuItemModel(string header, string parameterName, bool isCheckable, ICommand command)
    {
        Header = header;
        ParameterName = parameterName;
        Command = command;

        IsCheckable = isCheckable;

        // Children start empty, and every entry starts enabled and visible.
        MenuItems = new MvxObservableCollection<MenuItemModel>();

        IsEnabled = true;
        IsVisible = true;
    }

    #endregion Constructor

    #region Events

    public event EventHandler MenuCheckedChanged;

    #endregion Events
}
