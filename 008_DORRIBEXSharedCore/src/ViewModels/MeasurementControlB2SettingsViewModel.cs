/*
 * Builds a settings list for B2 measurement control and writes the user's choices into the current
 * project's AppSetup. Each TextValue entry carries display text built from the current setup, plus
 * two delegates: GetValue opens an editor page through the navigation service and returns the
 * chosen string, and SetValue maps that string back to a setting. EditValueCommand runs GetValue
 * and then SetValue, and then rebuilds the whole list so that display text and Disabled flags
 * follow the new setup. Each accepted change is stored with UpdateAppSetup and sent with
 * UploadProjectToSlm. Some changes also re-apply BA setup on the instruments. The _isEditingValue
 * flag keeps ViewDisappearing from closing this view while an editor page is shown on top of it.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MeasurementControlB2SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Set with an `as` cast in the constructor, so it is null when the registered navigation
        /// service is not a BKNavigationService. Every GetValue delegate and CloseViewAsync call
        /// through it.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IWebXiService _webxiService;
        /// <summary>
        /// Optional: it stays null when no IBKUserDialogs is registered, and every alert below is
        /// called with ?. so it is skipped in that case.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxMessenger _messenger;

        private bool _isEditing;
        /// <summary>
        /// True only while EditValueAsync is waiting for an editor page. Opening that page makes
        /// this view disappear, and the flag stops ViewDisappearing from closing the view in that
        /// case.
        /// </summary>
        private bool _isEditingValue;
        /// <summary>
        /// Created lazily on first access and reused after that.
        /// </summary>
        private IMvxAsyncCommand<TextValue> _EditValueCommand;

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }
        public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync));

        /// <summary>
        /// InitializeList replaces this collection as a whole instead of editing it in place, so it
        /// raises the property change by hand.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new MvxObservableCollection<TextValue>();

        public MeasurementControlB2SettingsViewModel(IMvxTextProvider textProvider,
            IBaProjectService projectService, IMvxNavigationService navigationService,
            IWebXiService webxiService, IMvxMessenger mvxMessenger) : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _webxiService = webxiService;
            _messenger = mvxMessenger;

            // TryResolve leaves _userDialogs null instead of throwing when the service is not
            // registered.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        public override void Prepare()
        {
            // The list has to exist before the view binds to it. Every entry reads
            // CurrentProject.AppSetup directly, so a current project must already be set.
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementControlB2"];
        }

        /// <summary>
        /// Reads the current AppSetup each time it runs, so calling it again after a change
        /// refreshes every entry's text and Disabled flag. Each SetValue looks up its own entry in
        /// TextValues by localized Name and uses the position of the chosen text in Values. That
        /// means the order of Values must match the order of the related enum. For example,
        /// choosing "Off" for reuse gives index 2, which is cast to the ReUseMode whose value is 2.
        /// </summary>
        private void InitializeList()
        {
            MvxObservableCollection<TextValue> Items = new MvxObservableCollection<TextValue>();

            Items.AddRange(new TextValue[]
            {
                 new TextValue
                 {
                     // The enum is compared as an int with Preset, and every other value is shown
                     // as Free.
                     Name = this["MeasurementControlB2MeasurementTime"],
                     Value = (int)_projectService.CurrentProject.AppSetup.B2MeasurementTime == (int)MeasurementTime.Preset ? this["Preset"] : this["Free"],
                     Values = new System.Collections.Generic.List<string> { this["Preset"], this["Free"] },
                     ValueType = typeof(string),
                     Description = this["MeasurementControlMeasurementTimeDescription"],
                     SetValue = async (value) =>
                     {
                         if (value is string SelectedString)
                         {
                             // Index 0 means Preset. Any other index, including -1 when the text
                             // is not in the list, becomes Free.
                             var Index = TextValues.First(t => t.Name == this["MeasurementControlB2MeasurementTime"])
                                 .Values.IndexOf(SelectedString);
                             var NewValue = Index == 0 ? MeasurementTime.Preset : MeasurementTime.Free;
                             // Nothing is written or uploaded when the same mode is chosen again.
                             if (NewValue != _projectService.CurrentProject.AppSetup.B2MeasurementTime)
                             {
                                 _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.B2MeasurementTime), NewValue);
                                 _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                 // Re-applies BA setup on the injected instrument and, when one is
                                 // found, also on a non-master instrument.
                                 await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                             }
                         }
                     },
                     GetValue = async (TextValue value) =>
                     {
                         return await _navigationService
                             .Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                             {
                                 Strings = value.Values,
                                 SelectedString = value.Value,
                                 Title = value.Name,
                                 Description = value.Description
                             })
                             .ConfigureAwait(false);
                     }
                 },
                 new TextValue
                 {
                     Name = this["MeasurementControlB2PresetTime"],
                     Description = this["SourceControlB2PresetTimeDescription"],
                     Disabled = _projectService.CurrentProject.AppSetup.B2MeasurementTime == MeasurementTime.Free,
                     Value = (_projectService?.CurrentProject?.AppSetup?.B2PresetTime ?? TimeSpan.FromSeconds(15)).ToString(),
                     ValueType = typeof(string),
                     SetValue = async (_value) =>
                     {
                         // The setter checks the mode again instead of relying on the entry's
                         // Disabled flag. While the time is Free, it shows an alert and saves
                         // nothing.
                         if (_projectService.CurrentProject.AppSetup.B2MeasurementTime == MeasurementTime.Free)
                         {
                             var config = new AlertConfig
                             {
                                 Title = this["Error"],
                                 Message = this["SettingLockedPresetTimeNotPermitted"],
                                 OkText = this["OK"]
                             };
                             _userDialogs?.Alert(config);
                         }
                         else
                         {
                             if (_projectService?.CurrentProject?.AppSetup != null)
                             {
                                 // The editor returns whole seconds as text. For example, "90" is
                                 // stored as TimeSpan 00:01:30, and text that does not parse is
                                 // ignored without any message.
                                 if (int.TryParse(_value?.ToString(), out int NewPresetTimeInSeconds))
                                 {
                                     _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.B2PresetTime),
                                        TimeSpan.FromSeconds(NewPresetTimeInSeconds));

                                     _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                     // BA setup is re-applied only when B2 is the project's
                                     // current function. Otherwise only the stored setup and the
                                     // upload change.
                                     if (_projectService.CurrentProject.CurrentFunction == SuppFunc.B2)
                                         ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                 }
                             }
                         }
                     },
                     GetValue = async (value) =>
                     {
                         // Passes 3600 (one hour, from TimeSpan(1,0,0), in seconds) and 1 as the
                         // first two arguments. It also passes the current preset time, or 15 s
                         // when unset, plus the entry's type, name and description.
                         var result = await _navigationService
                             .Navigate<RelativeTimePickerEditorViewModel, RelativeTimePickerEditorViewModelParameter, string>(
                                 new RelativeTimePickerEditorViewModelParameter((int)new TimeSpan(1, 0, 0).TotalSeconds,
                                     1, ValueUnit.Time,
                                     _projectService?.CurrentProject?.AppSetup?.B2PresetTime ?? TimeSpan.FromSeconds(15),
                                     value.ValueType, value.Name, value.Description, input =>
                         {
                             // Validator for the editor: a whole number of zero or less returns
                             // the localized error text.
                             if (int.TryParse(input, out int newValue))
                             {
                                 var newTime = TimeSpan.FromSeconds(newValue);
                                 if (newTime.TotalSeconds <= 0)
                                     return this["ValueHasToBeGreaterThanZero"];
                             }

                             // Null means the input is accepted. This includes text that does not
                             // parse as an int, which the setter later ignores.
                             return null;
                         }))
                             .ConfigureAwait(false);
                         // The result is returned unchanged. EditValueAsync treats null as
                         // "nothing chosen" and stops there.
                         return result;
                     },
                 },
                 new TextValue
                 {
                     Name = this["MeasurementControlB2Reuse"],
                     ValueType = typeof(string),
                     Values = new System.Collections.Generic.List<string> { this["Automatic"], this["On"], this["Off"] },
                     Value = (int)_projectService.CurrentProject.AppSetup.ReUseB2 == (int)ReUseMode.Automatic ? this["Automatic"]
                        : _projectService.CurrentProject.AppSetup.ReUseB2 == ReUseMode.On ? this["On"] : this["Off"],
                     Description = this["B2ReuseDescription"],
                     SetValue = (value) =>
                     {
                         // Values holds three texts in the order Automatic, On, Off, and that
                         // order is the index cast to ReUseMode.
                         if (value is string SelectedString)
                         {
                             var NewValue = (ReUseMode)TextValues.First(t => t.Name == this["MeasurementControlB2Reuse"]).Values.IndexOf(SelectedString);

                             if (NewValue != _projectService.CurrentProject.AppSetup.ReUseB2)
                             {
                                 // With planned measurements, only On is refused with an alert.
                                 // Automatic and Off can still be saved.
                                 if (_projectService.CurrentProject.AppSetup.PlannedMeasurements && NewValue == ReUseMode.On)
                                 {
                                     var config = new AlertConfig
                                     {
                                         Title = this["Error"],
                                         Message = this["SettingLockedPlannedNotPermitted"],
                                         OkText = this["OK"]
                                     };
                                     _userDialogs?.Alert(config);
                                 }
                                 else
                                 {
                                     _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.ReUseB2), NewValue);
                                     _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                     // Runs LoadCalculatedAverages on the current project after
                                     // the new reuse mode has been stored and uploaded.
                                     PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                 }
                             }
                         }
                     },
                     GetValue = async (TextValue value) =>
                     {
                         return await _navigationService
                           .Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                           {
                               Strings = value.Values,
                               SelectedString = value.Value,
                               Title = value.Name,
                               Description = value.Description
                           })
                           .ConfigureAwait(false);
                     }
                 },
                 new TextValue
                 {
                     Name = this["B2AudioStreaming"],
                     ValueType = typeof(string),
                     Values = new System.Collections.Generic.List<string> { this["On"], this["Off"] },
                     Value = _projectService.CurrentProject.AppSetup.B2AudioStream ? this["On"] : this["Off"],
                     Description = this["B2AudioStreamingDescription"],
                     Disabled = !_projectService.CurrentProject.AppSetup.ListenQuality,
                     SetValue = (value) =>
                     {
                         // Values is On, Off, so index 0 means true and every other index means
                         // false.
                         if (value is string SelectedString)
                         {
                             var NewValue = TextValues.First(t => t.Name == this["B2AudioStreaming"]).Values.IndexOf(SelectedString) == 0;

                             if (NewValue != _projectService.CurrentProject.AppSetup.B2AudioStream)
                             {
                                 // This is the same condition that sets the entry's Disabled flag.
                                 // The setter enforces it as well and shows an alert instead of
                                 // saving.
                                 if (!_projectService.CurrentProject.AppSetup.ListenQuality)
                                 {
                                     var config = new AlertConfig
                                     {
                                         Title = this["Error"],
                                         Message = this["SettingLockedListenQualityRequired"],
                                         OkText = this["OK"]
                                     };
                                     _userDialogs?.Alert(config);
                                 }
                                 else
                                 {
                                     _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.B2AudioStream), NewValue);
                                     _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                 }
                             }
                         }
                     },
                     GetValue = async (TextValue value) =>
                     {
                         return await _navigationService
                           .Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                           {
                               Strings = value.Values,
                               SelectedString = value.Value,
                               Title = value.Name,
                               Description = value.Description
                           })
                           .ConfigureAwait(false);
                     }
                 },
                new TextValue
                {
                    Name = this["MeasurementControlB2PositionMeasureType"] ?? "",
                    Values = new System.Collections.Generic.List<string> { this["OneInstrument"], this["TwoInstruments"] },
                    Value = (int)_projectService.CurrentProject.AppSetup.B2PositionMeasureType == 0 ? this["OneInstrument"]
                        : this["TwoInstruments"],
                    Description = string.Format(this["MeasurementControlPositionMeasureTypeDescription"], SuppFunc.B2),
                    SetValue = (value) =>
                    {
                        // The display text uses 0 for OneInstrument, and the setter casts the
                        // index in Values (0 or 1) to PositionMeasureType in the same order.
                        if (value is string SelectedString)
                        {
                            var NewValue = (PositionMeasureType)TextValues
                                .First(t => t.Name == this["MeasurementControlB2PositionMeasureType"]).Values.IndexOf(SelectedString);

                            if (NewValue != _projectService.CurrentProject.AppSetup.B2PositionMeasureType)
                            {
                                // Counts the instruments known to IMultiWebXiService. When
                                // TwoInstruments is chosen and the count is not exactly 2, only a
                                // warning is shown, and the change is still saved below.
                                if (Mvx.IoCProvider.Resolve<IMultiWebXiService>().Count() != 2 &&
                                    NewValue == PositionMeasureType.TwoInstruments)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Warning"],
                                        Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }

                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.B2PositionMeasureType), NewValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                // As with the preset time, BA setup is re-applied only when B2 is
                                // the current function.
                                if (_projectService.CurrentProject.CurrentFunction == SuppFunc.B2)
                                    ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);

                                // Tells subscribers that the B2 reference setup changed, passing
                                // true when two instruments are now used and false as the last
                                // argument.
                                _messenger.Publish(new ReferenceShouldChangeParameterMessage
                                    (this, SuppFunc.B2, NewValue == PositionMeasureType.TwoInstruments, false));

                            }
                        }
                    },
                    GetValue = async (TextValue value) =>
                    {
                        return await _navigationService
                          .Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                          {
                              Strings = value.Values,
                              SelectedString = value.Value,
                              Title = value.Name,
                              Description = value.Description
                          })
                          .ConfigureAwait(false);
                    }
                },
            });

            // The new collection is assigned and then announced, because the property has a
            // private setter and raises no notification of its own.
            TextValues = Items;
            RaisePropertyChanged(() => TextValues);
        }

        /// <summary>
        /// Chooses between one instrument and two instruments from the instruments
        /// IMultiWebXiService holds. When a project exists and a non-master instrument is found,
        /// both ApplyBASetupAsync calls start as soon as the array is built. Task.Run then waits on
        /// both through WhenAll, and that task is not awaited, so this method returns once the
        /// calls are started. In the other case it awaits the injected service's call alone.
        /// </summary>
        private async Task ApplyMultipleInstrumentBASetupAsync()
        {
            var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            var project = _projectService.CurrentProject;

            // Takes the first instrument whose IsMaster is false and casts it to IWebXiService.
            // When every instrument is a master, the result is null and only the injected service
            // is used.
            var slaveWebXi = (IWebXiService)multiwebxi.FirstOrDefault(w => !w.IsMaster);

            if (project != null && slaveWebXi != null)
            {
                var tasks = new[]
                {
                    _webxiService.ApplyBASetupAsync(CancellationToken.None, true),
                    slaveWebXi.ApplyBASetupAsync(CancellationToken.None, true)
                };

                Task.Run(() => Task.WhenAll(tasks))
                    .ConfigureAwait(false);
            }
            else
            {
                await _webxiService.ApplyBASetupAsync(CancellationToken.None, true)
                    .ConfigureAwait(false);
            }
        }

        public override void ViewDisappearing()
        {
            // Closes this view when it disappears for any reason other than an open editor page.
            // The close runs on a background task so this override returns at once.
            if (!_isEditingValue) Task.Run(CloseViewAsync);
        }

        private async Task CloseViewAsync()
        {
            // Uses the BKNavigationService reference set in the constructor.
            await _navigationService
                .Close(this)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Steps: mark editing, let the entry's GetValue open its editor and wait for the result,
        /// clear the flag, then apply the result and rebuild the list. The flag has to be set
        /// before GetValue runs, because the navigation inside it triggers ViewDisappearing.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            _isEditingValue = true;
            var result = await value
                .GetValue(value)
                .ConfigureAwait(false);
            // Cleared before SetValue runs, so a later disappearance of the view closes it as
            // usual.
            _isEditingValue = false;

            // A null result leaves the setup and the list unchanged.
            if (result == null) return;

            // SetValue may show an alert instead of saving. The list is rebuilt in either case.
            value.SetValue(result);

            // Rebuilding picks up the new setup values, for example the preset time entry becoming
            // disabled after Free is chosen.
            InitializeList();
        }
    }
}
