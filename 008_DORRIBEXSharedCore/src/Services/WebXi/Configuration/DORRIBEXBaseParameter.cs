/*
 * Wraps one named configuration value with a path, a read-only flag and an optional map from long
 * codes to display names. Value, Name, LocalizedDescription and ValueDomain raise change
 * notifications, while Path and ReadOnly do not.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXBaseParameter<TValue> : MvxNotifyPropertyChanged, IParameter
{
    private TValue _value;
    private string _name;
    private string _localizedDescription;
    private Dictionary<long, string> _valueDomain;

    public virtual TValue Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary>
    /// Lets callers that hold only IParameter read and write the typed value; the cast throws
    /// InvalidCastException for an object of another type.
    /// </summary>
    object IParameter.Value { get => Value; set => Value = (TValue)value; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string LocalizedDescription
    {
        get => _localizedDescription;
        set => SetProperty(ref _localizedDescription, value);
    }

    public string Path { get; set; }

    public bool ReadOnly { get; set; }

    public virtual Dictionary<long, string> ValueDomain
    {
        get => _valueDomain;
        set => SetProperty(ref _valueDomain, value);
    }

    public virtual string GetValueDomainName(TValue value)
    {
        return value.ToString();
    }

    public virtual long GetValueFromDomainName(string domainName)
    {
        // Returns the key of the first entry whose name matches exactly, or 0 when none does.
        return ValueDomain.FirstOrDefault(kv => kv.Value == domainName).Key;
    }
}
