/*
 * Lists the kinds of progress dialog that IProgressService works with, each numbered explicitly
 * from 0 to 27. None is 12, not 0, so a default ProgressDialogType is Save; this is why Report and
 * SetIsIndetermined name None explicitly as their default.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum ProgressDialogType
    {
        Save = 0,
        Load = 1,
        Calculate = 2,
        Mail = 3,
        Search = 4,
        ConnectInstrument = 5,
        Create = 6,
        AnalyzeForTones = 7,
        AnalyzeForImpulses = 8,
        SelectingMeasurements = 9,
        Delete = 10,
        InstallDemodata = 11,
        None = 12,
        // Names the WPF settings and views use.
        Files = 13,
        MarkerRefinement = 14,
        ScaleInformation = 15,
        Custom = 16,
        ParameterReport = 17,
        CreatingTotalMeasurement = 18,
        Tonalities = 19,
        FastImpulsivity = 20,
        MarkerCancel = 21,
        Sharing = 22,
        UnknownProgress = 23,
        Process = 24,
        SearchForSLM = 25,
        Cut = 26,
        ProgressWithCancel = 27
    }
}
