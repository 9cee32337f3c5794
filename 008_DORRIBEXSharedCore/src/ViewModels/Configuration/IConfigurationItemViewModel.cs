/*
 * Declares a bindable configuration entry whose name, description, path and value are read-only
 * properties, changed only through the async SetValue method.
 */
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
	public interface IConfigurationItemViewModel : IMvxNotifyPropertyChanged
    {
        string Name { get; }
        string Description { get; }
        bool ReadOnly { get; }
        string Path { get; }
        object Value { get; }
        Task SetValue(object value);
    }
}
