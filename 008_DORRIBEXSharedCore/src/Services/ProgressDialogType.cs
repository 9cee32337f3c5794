namespace DORRIBEX.Shared.Core.Services
{
    public enum ProgressDialogType
    {
        /// <summary>
        /// Values are explicit, because persisted or compared numbers depend on them; None is last,
        /// at 12.
        /// </summary>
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
        None = 12
    }
}
