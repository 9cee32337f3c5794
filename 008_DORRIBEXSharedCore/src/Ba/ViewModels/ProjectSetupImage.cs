/*
 * Setup image kinds; None is last, so default(ProjectSetupImage) is Markers.
 */
using System.Reflection.Metadata;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public enum ProjectSetupImage
    {
        Markers,
        Checklist,
        SaveAsTemplate,
        LoadFromTemplate,
        PostProcessingParameters,
        None
    }
}
