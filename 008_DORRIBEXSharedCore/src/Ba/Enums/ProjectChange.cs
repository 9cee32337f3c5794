/*
 * Two enums naming the kinds of change that can be made to a project and to a project group.
 */
namespace DORRIBEX.Shared.Core.Ba.Enums;

public enum ProjectChange {
    Name,
    MeasurementsMetadata,
    New,
    Delete,
    MarkerSetup
}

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
