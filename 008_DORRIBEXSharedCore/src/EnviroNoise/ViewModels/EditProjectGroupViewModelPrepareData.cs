/*
 * Holds a list of project group names and one current group name as plain settable data.
 */
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class EditProjectGroupViewModelPrepareData
    {
        public List<string> CurrentProjectGroups { get; set; }

        public string CurrentGroupName { get; set; }

    }
}
