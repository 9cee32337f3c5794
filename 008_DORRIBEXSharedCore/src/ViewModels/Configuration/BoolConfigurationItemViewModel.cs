/*
 * Shows one boolean configuration parameter by reading its value straight from the model. Writing
 * values, and the name, path and read-only state, come from the generic base.
 */
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public class BoolConfigurationItemViewModel : ConfigurationItemViewModel<bool, DORRIBEXBoolParameter, IntConfigurationDetailViewModelPrepareData>
    {
        public BoolConfigurationItemViewModel(IMultiWebXiService service) : base(service)
        {
        }

        /// <summary>
        /// The prepare data is ignored, so Model must be assigned through its setter before Value
        /// or Name is read.
        /// </summary>
        public override void Prepare(IntConfigurationDetailViewModelPrepareData parameter)
        {

        }

        public override bool Value => Model.Value;
    }
}
