/*
 * Holds a chosen target parameter name and its list of choices, and is enabled only when that list
 * has entries.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ComboboxCell : MvxNotifyPropertyChanged
    {
        public string TargetParameter { get; set; }
        public List<string> ParameterTypes { get; set; } = [];

        public bool Enabled => ParameterTypes.Any();
    }
}
