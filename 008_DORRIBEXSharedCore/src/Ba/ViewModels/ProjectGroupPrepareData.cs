/*
 * Holds a single settable string naming the currently selected group.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Models;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public class ProjectGroupPrepareData
    {
        public string CurrentlySelectedGroup { get; set; }
    }
}
