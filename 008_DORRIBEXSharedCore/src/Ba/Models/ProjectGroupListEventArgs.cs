/*
 * Plain data describing a change to a project group list: the project involved, which
 * ProjectGroupChange happened, and the current and new group names. The constructor sets all four,
 * and they stay publicly writable; the type does not derive from EventArgs.
 */
using DORRIBEX.Shared.Core.Ba.Enums;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Ba.Models;

public class ProjectGroupListEventArgs
{
    public IProject Project { get; set; }
    public ProjectGroupChange ProjectChange { get; set; }
    public string GroupName { get; set; }
    public string NewGroupName { get; set; }

    public ProjectGroupListEventArgs(IProject project, ProjectGroupChange projectChange, string groupName, string newGroupName)
    {
        Project = project;
        ProjectChange = projectChange;
        GroupName = groupName;
        NewGroupName = newGroupName;
    }
}
