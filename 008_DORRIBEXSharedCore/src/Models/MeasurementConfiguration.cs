using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models;

/// <summary>
/// Describes the valid parameters, keys, axis configuration and settings
/// </summary>
public class MeasurementConfiguration
{
    /// <summary>
    /// Gets the name of the template this item belongs to (independent from the file name on disk)
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string Name { get; }

    public IReadOnlyList<ParameterConfiguration> RequiredParameters { get; }

    public ObservableCollection<ParameterConfiguration> AdditionalParameters { get; } = new();

    /// <summary>
    /// Broadband means no axis configuration, no "CPB" in the name and a profile; Union drops
    /// duplicates using ParameterConfiguration equality.
    /// </summary>
    public IEnumerable<string> AllBroadbandParameterNames => RequiredParameters.Union(AdditionalParameters).Where(p => p.AxisConfiguration is null && !p.Name.Contains("CPB") && p.HasProfile).Select(p => p.Name);
    /// <summary>
    /// Selects by name, so a parameter sharing a broadband name is included even if it has an axis
    /// configuration itself.
    /// </summary>
    public IEnumerable<ParameterConfiguration> AllBroadbandParameters => RequiredParameters.Union(AdditionalParameters).Where(p => AllBroadbandParameterNames.Contains(p.Name));
    /// <summary>
    /// Both conditions are required: a "CPB" name without an axis configuration is neither CPB nor
    /// broadband.
    /// </summary>
    public IEnumerable<string> AllCPBParameterNames => RequiredParameters.Union(AdditionalParameters).Where(p => p.AxisConfiguration is not null && p.Name.Contains("CPB")).Select(p => p.Name);
    public IEnumerable<ParameterConfiguration> AllCPBParameters => RequiredParameters.Union(AdditionalParameters).Where(p => AllCPBParameterNames.Contains(p.Name));
    /// <summary>
    /// Each access re-enumerates both lists; nothing is cached.
    /// </summary>
    public IEnumerable<string> AllParameterNames => RequiredParameters.Union(AdditionalParameters).Select(p => p.Name);
    public MeasurementConfiguration(string name, IReadOnlyList<ParameterConfiguration> requiredParameters)
    {
        Name = name;
        RequiredParameters = requiredParameters;
    }
}
