using System.Collections.Generic;
using DORRIBEX.Shared.Core.Comparers;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Orders parameters for display by the shared spectrum sorting rules. Neither x nor y may be null.
    /// </summary>
    public class ParameterConfigurationSorter : IComparer<ParameterConfiguration>
    {
        private readonly SpectrumSortingComparer _comparer = new();

        public int Compare(ParameterConfiguration x, ParameterConfiguration y)
        {
            return _comparer.Compare((x.FunctionType, x.Weighting, x.Name, x.LocalName), (y.FunctionType, y.Weighting, y.Name, y.LocalName));
        }
    }
}
