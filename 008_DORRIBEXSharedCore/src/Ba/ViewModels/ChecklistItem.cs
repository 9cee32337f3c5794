/*
 * Observable checklist entry that is serialized to JSON. Changing its text or checked state calls
 * an optional callback, and the callback and the focus flag are left out of the JSON.
 */
using System;
using Newtonsoft.Json;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

public class ChecklistItem(Action onChange = null, bool shouldFocus = false) : MvxNotifyPropertyChanged
{
    private string _text = "";
    private bool _shouldFocus = shouldFocus;
    private bool _checked;
    /// <summary>
    /// Each new instance gets a fresh GUID; deserialization replaces it when the JSON carries an
    /// ID.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();

    /// <summary>
    /// Not serialized, so an item read from JSON has no callback until one is assigned.
    /// </summary>
    [JsonIgnore]
    public Action OnChange = onChange;

    [JsonIgnore]
    public bool ShouldFocus
    {
        get => _shouldFocus;
        set => SetProperty(ref _shouldFocus, value);
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // SetProperty returns true only when the value actually changes, so setting the same
            // value does not call the callback.
            if (SetProperty(ref _checked, value))
                OnChange?.Invoke();
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            if (SetProperty(ref _text, value))
                OnChange?.Invoke();
        }
    }

    public string ID
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public int Version { get; set; } = 1;
}
