using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public partial class ProjectService
    {
        private ProjectAppSetup _defaultProjectAppSetup;
        /// <summary>
        /// The setup a new building-acoustics project starts from; it follows the last setup edited
        /// or loaded.
        /// </summary>
        public ProjectAppSetup DefaultProjectAppSetup
        {
            get => _defaultProjectAppSetup;
            set => SetProperty(ref _defaultProjectAppSetup, value);
        }

        /// <summary>
        /// Set while measurements are imported, so metadata changes are not uploaded one by one.
        /// </summary>
        public bool MeasurementBeingImported { get; set; }

        public void UpdateAppSetup(string propertyName, object value) => CurrentProject?.UpdateAppSetup(propertyName, value);
    }
}
