/*
 * Group change kinds passed to UpdateProjectGroupList; New is zero and the default.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Enums
{
    public enum ProjectGroupChange
    {
        New,
        Delete,
        Edit,
        AddProject,
        RemoveProject,
        EditProject,
        RenameProject
    }
}
