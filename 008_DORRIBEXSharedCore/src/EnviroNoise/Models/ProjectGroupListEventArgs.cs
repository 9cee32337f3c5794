/*
 * Data for a change to a project's group list: the project, the kind of change, and the group's
 * current and new names. It does not derive from EventArgs, and its constructor sets all four
 * properties.
 */
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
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
}
