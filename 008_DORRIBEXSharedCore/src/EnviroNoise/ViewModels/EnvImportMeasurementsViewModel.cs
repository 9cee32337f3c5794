using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EnvImportMeasurementsViewModel class.
    /// </summary>
    public class EnvImportMeasurementsViewModel : ImportMeasurementsViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnvImportMeasurementsViewModel"/> class.
        /// </summary>
        /// <param name="textProvider">The service for localized text</param>
        /// <param name="webXiService">The service for media server communication</param>
        /// <param name="importService">The service to import measurements</param>
        /// <param name="uiAccessibilityService">The service to lock the user interface</param>
        /// <param name="projectService">the service to manage the current project</param>
        /// <param name="navigationService">The navigation service</param>
        /// <param name="openMeasurementDialogService">The dialog service to open measurements</param>
        public EnvImportMeasurementsViewModel(
            IMvxTextProvider textProvider,
            IMultiWebXiService webXiService,
            IImportService importService,
            IUiAccessibilityService uiAccessibilityService,
            IProjectService projectService,
            IMvxNavigationService navigationService,
            IOpenMeasurementDialogService openMeasurementDialogService)
            : base(
                textProvider,
                webXiService,
                importService,
                uiAccessibilityService,
                projectService,
                navigationService,
                openMeasurementDialogService,
                false)
        {
            // Set after the base constructor, which was passed false, so this value takes
            // precedence here.
            MultiSelect = true; //Always enable multi-select for environmental noise
        }

        /// <summary>
        /// The action to execute after importing a measurement
        /// </summary>
        /// <param name="measurementMetadata"></param>
        protected override async Task ImportMeasurementCommandAsync(MeasurementMetadata measurementMetadata)
        {
            // Measurement number -1 is skipped, so the project metadata is left unchanged for it.
            if (measurementMetadata.MeasurementNumber == -1)
                return;

            // For 2255 sources the last element of TopNodePath is passed as text; otherwise an
            // empty string is passed. TopNodePath must be non-empty here, or Last() throws.
            ProjectService.UpdateCurrentProjectMeasurementMetadata(measurementMetadata.MeasurementNumber, measurementMetadata.CreationTime, IsFrom2255 ? measurementMetadata.TopNodePath.Last().ToString() : "");
        }
    }
}
