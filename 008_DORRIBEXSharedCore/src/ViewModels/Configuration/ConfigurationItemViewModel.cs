/*
 * Generic base for one configuration parameter row. The parameter model supplies the name,
 * description, read-only flag and path, and each subclass defines how Value is read from it.
 * Changes from the view arrive through ValueChangedCommand, which writes the new value to the
 * master service at the model's path, then updates the model and raises a change for Value.
 * Failures are logged and not rethrown.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public abstract class ConfigurationItemViewModel<TValue, TModel, TParameter> : MvxViewModel<TParameter>, IConfigurationItemViewModel
        where TModel : IParameter
    {
        private readonly IMultiWebXiService _service;
        private TModel _model;

        public abstract TValue Value { get; }

        protected ConfigurationItemViewModel(IMultiWebXiService service)
        {
            _service = service;
        }

        public string Name => Model.Name;

        public string Description => Model.LocalizedDescription;

        public bool ReadOnly => Model.ReadOnly;

        public string Path => Model.Path;

        object IConfigurationItemViewModel.Value => Value;

        public TModel Model
        {
            get => _model;
            set => SetProperty(ref _model, value);
        }

        /// <summary>
        /// For read-only parameters this returns a completed task without contacting the service,
        /// so the command below still updates the local model for them.
        /// </summary>
        public Task SetValue(object value) => ReadOnly ? Task.CompletedTask : _service.Master.SetNodeValueAsync(Path, value);

        #region Bindings
        #region ValueChangedCommand
        private MvxAsyncCommand<TValue> _valueChangedCommand;
        public ICommand ValueChangedCommand => _valueChangedCommand ??= new MvxAsyncCommand<TValue>(DoValueChangedCommand);

        protected virtual async Task DoValueChangedCommand(TValue on)
        {
            // Skips the write when the new value equals the current one, e.g. a toggle to true
            // while Value is already true.
            if(on.Equals(Value))
                return;

            try
            {
                await SetValue(on).ConfigureAwait(false);
                // The model is updated only after the service write has completed without
                // throwing, so a failed write leaves Value unchanged.
                var model = Model;
                model.Value = on;
                await RaisePropertyChanged(() => Value).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                MvvmCross.Mvx.IoCProvider.Resolve<ILogger>().LogError("BoolConfigurationItemViewModel: Failed to set value, exception {0}", e);
            }
        }
        #endregion
        #endregion
    }
}
