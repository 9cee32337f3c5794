/*
 * Setup image choices; Markers is zero, so None is not the default.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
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
