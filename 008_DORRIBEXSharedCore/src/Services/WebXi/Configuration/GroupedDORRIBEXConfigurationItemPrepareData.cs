/*
 * Navigation data for the grouped item page; the group page fills in only Name.
 */
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class GroupedDorribexConfigurationItemPrepareData
{
    public string Name { get; set; }

    public string SubName { get; set; }

    public int GroupNumber { get; set; }

    public bool HasParent { get; set; }
    public SetupMode SetupMode { get; set; }
}
