/*
 * Event data naming a measurement, by its metadata, and the new name for it; both are fixed at
 * construction.
 */
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.SharedEventArgs
{
    public class RenameMeasurementEventArgs
    {
        public MeasurementMetadata MeasMetadata { get; }

        public string NewName { get; }

        public RenameMeasurementEventArgs(MeasurementMetadata measMetadata, string newName)
        {
            MeasMetadata = measMetadata;
            NewName = newName;
        }
    }
}
