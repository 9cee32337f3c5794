/*
 * List item for a text configuration parameter that shows the model's value unchanged. It reuses
 * the integer detail prepare type, and its Prepare ignores the parameter.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public class StringConfigurationItemViewModel : ConfigurationItemViewModel<string, DORRIBEXStringParameter, IntConfigurationDetailViewModelPrepareData>
    {
        public StringConfigurationItemViewModel(IMultiWebXiService service ) : base(service)
        {

        }

        public override string Value => Model.Value;

        public override void Prepare(IntConfigurationDetailViewModelPrepareData parameter)
        {

        }
    }
}
