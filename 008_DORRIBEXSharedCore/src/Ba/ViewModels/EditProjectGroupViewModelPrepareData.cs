/*
 * Holds a list of project group names and one current group name.
 */
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

public class EditProjectGroupViewModelPrepareData
{
    public List<string> CurrentProjectGroups { get; set; }

    public string CurrentGroupName { get; set; }
}
