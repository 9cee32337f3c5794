/*
 * Two view models for an integer configuration parameter that is shown by named values. The list
 * item displays the name matching the current number and opens the detail view by passing the
 * parameter's path. The detail view lists every value name and writes the number that matches a
 * chosen name. Prepare does nothing in either class.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public class IntConfigurationItemViewModel : ConfigurationItemViewModel<string, DORRIBEXIntParameter, IntConfigurationDetailViewModelPrepareData>
    {
        private readonly IMvxNavigationService _navigationService;
        public IntConfigurationItemViewModel(IMultiWebXiService service, IMvxNavigationService navigationService) : base(service)
        {
            _navigationService = navigationService;
        }


        #region Properties

        /// <summary>
        /// The model's numeric value is translated to its domain name for display.
        /// </summary>
        public override string Value => Model.GetValueDomainName(Model.Value);
        #endregion
        #region Commands..

        private MvxCommand _selectedCommand;

        public ICommand SelectedCommand
        {
            get
            {
                return _selectedCommand ?? (_selectedCommand = new MvxCommand(DoSelectedCommand));
            }

        }

        private void DoSelectedCommand()
        {
            // Only the parameter path is sent; the detail view's Prepare does not read it.
            _navigationService.Navigate<IntConfigurationDetailViewModel, IntConfigurationDetailViewModelPrepareData>(new IntConfigurationDetailViewModelPrepareData() { Path = Model.Path});
        }


        #endregion


        public override void Prepare(IntConfigurationDetailViewModelPrepareData parameter)
        {

        }
    }

    public class IntConfigurationDetailViewModelPrepareData
    {
        public string Path { get; set; }
    }

    public class IntConfigurationDetailViewModel : ConfigurationItemViewModel<string, DORRIBEXIntParameter, IntConfigurationDetailViewModelPrepareData>
    {

        public IntConfigurationDetailViewModel(IMultiWebXiService service) : base(service)
        {

        }

        public override void Prepare(IntConfigurationDetailViewModelPrepareData parameter)
        {


        }

        public override string Value => Model.GetValueDomainName(Model.Value);

        /// <summary>
        /// The choices are the values of the model's value domain, which are the same names Value
        /// returns.
        /// </summary>
        public List<string> Values => Model.ValueDomain.Values.ToList();



        protected override async Task DoValueChangedCommand(string domainName)
        {
       
            // Choosing the name already shown returns without writing to the instrument.
            if (domainName.Equals(Value))
                return;
            try
            {
                // The name is converted back to its number, which is written through SetValue.
                // Model.Value is updated and the change raised only after the write succeeds; if
                // anything throws, the error is logged and the model keeps its old value.
                long value = Model.GetValueFromDomainName(domainName);
                await SetValue(value).ConfigureAwait(false);
                Model.Value = value;
                await RaisePropertyChanged(nameof(Value)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError("BoolConfigurationItemViewModel: Failed to set value, exception {0}", exception);
            }
        }
    }
}
