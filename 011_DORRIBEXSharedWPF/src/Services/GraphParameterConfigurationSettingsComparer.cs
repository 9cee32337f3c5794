/*
 * Orders graph parameter settings by packing Type, Weighting, Name and LocalName, in that order,
 * into a tuple and handing both tuples to a SpectrumSortingComparer.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Comparers;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Services;

public class GraphParameterConfigurationSettingsComparer : IComparer<GraphParameterConfigurationSettings>
{
    private readonly SpectrumSortingComparer _comparer = new();

    public int Compare(GraphParameterConfigurationSettings x, GraphParameterConfigurationSettings y)
    {
        return _comparer.Compare((x.Type, x.Weighting, x.Name, x.LocalName), (y.Type, y.Weighting, y.Name, y.LocalName));
    }
}
