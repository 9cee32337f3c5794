/*
 * Adds environmental-noise rules to the measure toolbar for replacing, resetting and tagging the
 * current measurement as its state changes. MeasurementStateChanged can start a new measurement
 * through CreateNewMeasurement and then acts on MeasureState. After a result it looks up the
 * measurement's node on the instrument once. After a reset it either drops or clears the current
 * measurement, depending on CurrentMeasurementContainsAnyData, and it finally raises the
 * MeasureState change.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    using Models;
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.Services.Measuring;
    using DORRIBEX.Shared.Core.Services.WebXi;
    using System.Linq;
    using System.Threading.Tasks;
    using MvvmCross.Localization;

    public class EnvMeasureToolbarService : MeasureToolbarService
    {
        public EnvMeasureToolbarService(IMeasurementService measService, IProjectService projectService, IMultiWebXiService webXiService, IUploadService uploadService, IAudioStreamingService audioStreamingService, IBKUserDialogs userDialogs, IMvxTextProvider textProvider) : base(
            measService, projectService, webXiService, uploadService, audioStreamingService, userDialogs, textProvider)
        {
            UploadService = uploadService; MeasService = measService; ProjectService = projectService; WebXiService = webXiService; AudioStreamingService = audioStreamingService;
            UpdateMeasureStateSubscription();
        }

        public override void CreateNewMeasurement()
        {
            // An empty current measurement is reused rather than replaced, so repeated requests do
            // not pile up blank measurements.
            if (ProjectService?.CurrentProject != null && !IsCurrentMeasurementEmpty())
            {
                // The old value subscription is disposed before the switch so that values stop
                // flowing into the previous measurement.
                OnMeasurementValueSubscription?.Dispose();

                var project = ProjectService.CurrentProject;
                ProjectService.CurrentProject.CurrentMeasurement = new Measurement(project);

                if (ProjectService.CurrentProject.CurrentMeasurement != null)
                {
                    ProjectService.CurrentProject.Measurements.Add(ProjectService.CurrentProject.CurrentMeasurement);
                    SetupMeasurementSubscription(ProjectService.CurrentProject.CurrentMeasurement);
                }
            }
            // The selection is cleared in both cases, even when no new measurement was created.
            ProjectService?.SelectedMeasurements.Clear();
        }


        protected override async void MeasurementStateChanged(bool needsNewMeasurement = false)
        {
            if (needsNewMeasurement)
                CreateNewMeasurement();

            if (MeasureState == MeasurementState.ResultMeasured)
            {
                // The node lookup runs only while NodeOnSlm is still null, so each measurement is
                // looked up at most once.
                if (ProjectService?.CurrentProject?.CurrentMeasurement != null && ProjectService.CurrentProject.CurrentMeasurement.NodeOnSlm == null)
                {
                    var meas = ProjectService.CurrentProject.CurrentMeasurement;

                    ProjectService.CurrentProject.CurrentMeasurement.NodeOnSlm = await WebXiService.Master.FindMeasurementNodeAsync(meas.StartDateTimeOffset.DateTime, meas.MeasurementNumber).ConfigureAwait(false);

                    // The metadata is updated only when the last path segment has exactly three
                    // '$' characters. For a segment "/a$b$c$7", the last character "7" is passed
                    // on.
                    if (!string.IsNullOrEmpty(meas.NodeOnSlm) && meas.NodeOnSlm[meas.NodeOnSlm.LastIndexOfAny(['\\', '/'])..].ToCharArray().Count(c => c == '$') == 3)
                        ProjectService.UpdateCurrentProjectMeasurementMetadata(meas.MeasurementNumber, meas.CreationTime.DateTime, meas.NodeOnSlm.Last().ToString());
                }
            }
            else if (MeasureState == MeasurementState.Reset && ProjectService.CurrentProject != null)
            {
                // A measurement holding buffered data is dropped rather than cleared; an empty one
                // is reset in place.
                if (ProjectService?.CurrentProject?.CurrentMeasurement != null && CurrentMeasurementContainsAnyData())
                    ProjectService.CurrentProject.CurrentMeasurement = null;
                else
                    ProjectService?.CurrentProject?.CurrentMeasurement?.ResetMeasurement();
            }

            await RaisePropertyChanged(nameof(MeasureState)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true as soon as any of the four broadband or spectrum buffers, instantaneous or
        /// total, holds at least one entry.
        /// </summary>
        private bool CurrentMeasurementContainsAnyData()
        {
            if (ProjectService?.CurrentProject?.CurrentMeasurement == null)
                return false;

            var meas = ProjectService.CurrentProject.CurrentMeasurement;

            if (meas.BroadbandBuffer != null && meas.BroadbandBuffer.Count > 0)
                return true;
            if (meas.BroadbandBufferTotal != null && meas.BroadbandBufferTotal.Count > 0)
                return true;
            if (meas.SpectrumBuffer != null && meas.SpectrumBuffer.Count > 0)
                return true;
            if (meas.SpectrumBufferTotal != null && meas.SpectrumBufferTotal.Count > 0)
                return true;

            return false;
        }
    }
}
