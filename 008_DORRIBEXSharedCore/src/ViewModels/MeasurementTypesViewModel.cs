/*
 * Builds and drives the list of rows on the sound insulation setup screen. Each PartitionTextValue
 * row holds what it displays plus two delegates: GetValue opens a string selector or a settings
 * sub-page, and SetValue applies the chosen value. EditValueAsync runs GetValue, passes any
 * non-null result to SetValue, then rebuilds the whole list. The list is also rebuilt in Prepare
 * and on every ViewAppeared, so it always reflects the project's current AppSetup. Changes are
 * stored through UpdateAppSetup and uploaded to the SLM, and ViewDestroy re-initializes the
 * ixvolio instrument if a source-control page was opened.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MeasurementTypesViewModel : BaseViewModel
    {
        private readonly IBaProjectService _projectService;
        private readonly BKNavigationService _navigationService;
        private readonly IWebXiService _webXiService;
        private readonly IBKUserDialogs _userDialogs;
        
        /// <summary>
        /// Set to true when either source-control sub-page is opened, whether or not anything was
        /// changed there; ViewDestroy reads it, and nothing here resets it.
        /// </summary>
        private bool _ixvolioSettingsChanged;
        
        /// <summary>
        /// Parallel to _standards: entry i here is the display text for entry i there, and lookups
        /// in both directions go by index. Both lists hold 18 entries, so a standard has to be
        /// added to both at the same position.
        /// </summary>
        private List<string> _standardNames;
        private List<SuppStd> _standards;

        private IMvxAsyncCommand<PartitionTextValue> _EditValueCommand;
        /// <summary>
        /// Created on first access through ??= and reused after that.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ??= new MvxAsyncCommand<PartitionTextValue>(EditValueAsync);

        private bool _isEditing = false;

        /// <summary>
        /// Replaced as a whole by InitializeList rather than edited in place, which is why
        /// InitializeList raises the property change itself.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new MvxObservableCollection<PartitionTextValue>();

        public bool IsEditing 
        { 
            get 
            { 
                return _isEditing; 
            } 
            set
            {
                SetProperty(ref _isEditing, value);
            } 
        }

        public MeasurementTypesViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
            IMvxNavigationService navigationService, IWebXiService webXiService) : base(textProvider)
        {
            _projectService = projectService;
            // `as` gives null when the resolved service is of another type; the standard and
            // method rows call the typed Navigate overload on this field, and the sub-page rows
            // cast it to MvxNavigationService.
            _navigationService = navigationService as BKNavigationService;
            _webXiService = webXiService;
            // TryResolve leaves the field null when no implementation is registered; some alerts
            // below guard with ?. and some do not.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            Name = this["SoundInsulationSetup"];
            _standardNames =
            [
                this["ISO16283"],
                this["ISO10140"],
                this["ISO"],
                this["SS"],
                this["DIN"],
                this["OeNORM"],
                this["BS"],
                this["Sia"],
                this["UNI"],
                this["NF"],
                this["NBE"],
                this["BREW"],
                this["NEN"],
                this["NEN2006"],
                this["NEN2019"],
                this["ASTM"],
                this["CTE"],
                this["CTEISO16283"]
            ];
            _standards =
            [
                SuppStd.ISO16283,
                SuppStd.ISO10140,
                SuppStd.ISO,
                SuppStd.SS,
                SuppStd.DIN,
                SuppStd.OeNORM,
                SuppStd.BS,
                SuppStd.Sia,
                SuppStd.UNI,
                SuppStd.NF,
                SuppStd.NBE,
                SuppStd.BREW,
                SuppStd.NEN,
                SuppStd.NEN2006,
                SuppStd.NEN2019,
                SuppStd.ASTM,
                SuppStd.CTE,
                SuppStd.CTEISO16283
            ];
        } 

        public override void Prepare()
        {
            // Stops the ixvolio reconnect loop before the list is built; Resolve throws if no
            // service is registered.
            Mvx.IoCProvider.Resolve<IIxvolioService>().StopReconnect();
            InitializeList();
        }

        /// <summary>
        /// Builds a fresh collection on each call. The delegates capture appSetup and read
        /// PartitionTextValues, so every rebuild refreshes what they compare against.
        /// </summary>
        void InitializeList()
        {
            // Falls back to the default app setup when there is no current project.
            var appSetup = _projectService.CurrentProject?.AppSetup ?? _projectService.DefaultProjectAppSetup;
            bool hasFacade = _projectService.CurrentProject.MeasurementsMetadata.Any(m => m.TestType == SuppTask.Facade);

            MvxObservableCollection<PartitionTextValue> list = new MvxObservableCollection<PartitionTextValue>();
            list.AddRange(new[]
            {
                new PartitionTextValue
                {
                    Name = this["Standard"],
                    ValueType = typeof(string),
                    Values = _standardNames,
                    Value = _standardNames[_standards.IndexOf(appSetup.Standard)],
                    Description = this["StandardDescription"],
                    SetValue = async value =>
                    {
                        string selectedString = value as string;

                        if (selectedString != null)
                        {
                            // Turns the selected text back into a position in this row's Values,
                            // which is _standardNames, so the position is also valid in
                            // _standards. Text that is not found gives -1, and the next line would
                            // throw.
                            int selectedIndexBeforeChange = PartitionTextValues.First(t => t.Name == this["Standard"]).Values.IndexOf(selectedString);

                            SuppStd suppStd = _standards[selectedIndexBeforeChange];

                            // ISO10140 is refused as soon as any partition is a facade test,
                            // before any other check and before the selection is compared with the
                            // current standard.
                            if (suppStd == SuppStd.ISO10140 && _projectService.CurrentProject.Partitions.Any(x => x.TestType == SuppTask.Facade))
                            {
                                _userDialogs.Alert(this["NotPossibleAnyPartitionsNotFacade"], this["Error"], this["OK"]);
                                return;
                            }

                            if (suppStd != appSetup.Standard)
                            {
                                // Only a real change is checked. An incompatible switch shows an
                                // error and returns before any setting has been touched.
                                if (!ResultCalculations.CheckStandardCompatibility(_projectService.CurrentProject, appSetup.Standard, suppStd))
                                {
                                    var alertConfig = new Acr.UserDialogs.AlertConfig
                                    {
                                            Title = this["Error"],
                                            Message = this["CannotChangeStandard"],
                                            OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(alertConfig);
                                    
                                    return;
                                }

                                // From here the order matters: the standard is stored first, so
                                // the steps that follow see the new standard. The extended range
                                // is switched off, every partition gets the new standard's
                                // required settings, impact settings are applied, the project is
                                // uploaded, and only then is the setup pushed to the instrument.
                                _projectService.UpdateAppSetup("Standard", suppStd);

                                _projectService.UpdateAppSetup("ExtendFrequencyRange", false); //Reset this to be False/off

                                if (_projectService.CurrentProject.Partitions.Count > 0)
                                {
                                    // EnforceRequiredSettings runs before ExtendFrequencyRange is
                                    // cleared, so the partition's extended range ends up off
                                    // either way.
                                    foreach (var partition in _projectService.CurrentProject.Partitions)
                                    {
                                        ((IProjectService)_projectService).EnforceRequiredSettings(suppStd, partition, true);
                                        partition.FrequencyRange.ExtendFrequencyRange = false;
                                    }
                                }

                                _projectService.EnforceISOImpactSettings(suppStd);

                                // For Impact measurements which are not SN compatible, change the measurement order to only have SN waiting
                                if (suppStd == SuppStd.ISO10140 || suppStd == SuppStd.ISO16283 || suppStd == SuppStd.CTEISO16283 ||
                                    suppStd == SuppStd.NEN2019)
                                {
                                    // change the measurement order to the default impact order: SN waiting only
                                    var impactOrder = _projectService.ValidMeasurementOrder(_projectService.CurrentProject.AppSetup.MeasurementOrder, false);
                                    // ValidMeasurementOrder is given the current order with false,
                                    // and its result replaces the stored measurement order for
                                    // these four standards only.
                                    _projectService.UpdateAppSetup("MeasurementOrder", impactOrder);
                                }

                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // Resets the source index that results are shown for to the first
                                // source after a standard change.
                                ResultCalculation.SourceNumberToShow = 0;
                                // Reloads the stored calculated averages for the project now that
                                // the standard has changed.
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);

                                // Applies the updated setup to the instrument last, after the
                                // project has been uploaded.
                                await _webXiService.ApplyBASetupAsync().ConfigureAwait(false);

                            }
                        }
                    },
                    GetValue = async value =>
                    {            
                        // Opens the string selector with this row's choices and current value. The
                        // awaited result becomes the value passed to SetValue, and a null result
                        // stops EditValueAsync before SetValue runs.
                        object res = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        return res;
                    }
                },
                new PartitionTextValue
                {
                    Name = this["IndoorMethod"],

                    Value = _projectService.CurrentProject.AppSetup.IndoorMethod == IndoorMethod.DiscretePoints ?
                                this["DiscretePoints"] : this["Scanning"],

                    Values = new List<string>() {this["DiscretePoints"], this["Scanning"]},

                    ValueType = typeof(string),
                    Description = this["IndoorMethodDescription"],
                    SetValue = async value => 
                    {
                        string selectedString = value as string;

                        if (selectedString != null)
                        {
                            int selectedIndexBeforeChange = PartitionTextValues.First(t => t.Name == this["IndoorMethod"]).Values.IndexOf(selectedString);
                            // Position 0 means DiscretePoints and any other position, -1 included,
                            // means Scanning.
                            IndoorMethod selectedIndoorMethod = selectedIndexBeforeChange == 0 ? IndoorMethod.DiscretePoints : IndoorMethod.Scanning;
                            // It is possible to change setting only if there is no recorded measurement for L data
                            if (selectedIndoorMethod != _projectService.CurrentProject.AppSetup.IndoorMethod)
                            {
                                // The indoor method is locked once any measurement with function
                                // L1, L2 or B2 is recorded. This set differs from the one in
                                // AlreadyMeasurementLocked.
                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => ((m.Function == SuppFunc.L1) || (m.Function == SuppFunc.L2) || (m.Function == SuppFunc.B2))))
                                {
                                    var alertConfig = new Acr.UserDialogs.AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyMeasurements"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs.Alert(alertConfig);
                                    return;
                                }

				                // Applies the method's microphone counts and timing defaults
				                // before the method itself is stored.
				                UpdateAppSetupIndoorMethod(selectedIndoorMethod, _projectService);
                                // Stores the selected position, which is 0 for DiscretePoints and
                                // 1 for Scanning.
                                _projectService.UpdateAppSetup("IndoorMethod", selectedIndexBeforeChange);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                await _webXiService.ApplyBASetupAsync().ConfigureAwait(false);
                            }
                        } 
                    },
                    GetValue = async value => 
                    {
                        object res = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        return res;
                    }
                },
                new PartitionTextValue
                {
                    Name = this["OutdoorMethod"],
                    ValueType = typeof(string),
                    Values = new List<string>()
                    {
                        GetText(OutDoorMethod.ElementLoudspeaker.ToString()),
                        GetText(OutDoorMethod.GlobalLoudspeaker.ToString())
                    },
                    Value =  GetText( appSetup.OutDoorMethod.ToString()),
                    TestType = SuppTask.Facade,
                    Description = this["OutdoorMethodDescription"],
                    SetValue = value => 
                    {
                        // The pattern match skips null and any non-string value.
                        if (value is string selectedString)
                        {
                            int selectedIndexBeforeChange = PartitionTextValues.First(t => t.Name == this["OutdoorMethod"]).Values.IndexOf(selectedString);
                            // Position 0 means ElementLoudspeaker and any other position means
                            // GlobalLoudspeaker.
                            OutDoorMethod selectedOutDoorMethod = selectedIndexBeforeChange == 0 ? OutDoorMethod.ElementLoudspeaker : OutDoorMethod.GlobalLoudspeaker;

                            if (selectedOutDoorMethod != appSetup.OutDoorMethod)
                            {
                                // It is possible to change setting only if there is no recorded measurement for L data
                                if (AlreadyMeasurementLocked())
                                {
                                    return;
                                }

                                // Keeps the facade formula consistent with the method:
                                // ElementLoudspeaker always forces R_45. Switching to
                                // GlobalLoudspeaker replaces R_45 with Dls2mnT and leaves any
                                // other formula as it is.
                                if (selectedOutDoorMethod == OutDoorMethod.ElementLoudspeaker)
                                {
                                    ResultCalculation.FacadeFormula = Facade_Formula.R_45;
                                }
                                else if (ResultCalculation.FacadeFormula == Facade_Formula.R_45)
                                {
                                    ResultCalculation.FacadeFormula = Facade_Formula.Dls2mnT;
                                }
                                _projectService.UpdateAppSetup("OutDoorMethod", selectedOutDoorMethod);
                                // The formula is stored even when it did not change, so the setup
                                // matches ResultCalculation.FacadeFormula.
                                _projectService.UpdateAppSetup("FacadeFormula", ResultCalculation.FacadeFormula);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                // Reloads calculated averages for the project after the method or
                                // formula change.
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        } 
                    },
                    GetValue = async value => 
                    {
                        object res = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        return res;
                    }
                },
                new PartitionTextValue
                {
                    Name = this["MeasurementPlan"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<MeasurementPlanSettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["FrequencyRange"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<FrequencyRangeSettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["MeasurementControlL1L2"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<MeasurementControlL1L2SettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["MeasurementControlB2"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<MeasurementControlB2SettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["MeasurementControlT2"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<MeasurementControlT2SettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                       Name = this["SourceControlL1L2"],
                       Value = "",
                       ValueType = typeof(string),
                       SetValue = value => { },

                       GetValue = async value =>
                        {
                           // Special requirement to apply on the ixvolio instrument
                           _ixvolioSettingsChanged = true;
                           // The flag is set before navigating, so merely opening this page
                           // triggers re-initialization in ViewDestroy.
                           return await ((MvxNavigationService)_navigationService).Navigate<SourceControlL1L2SettingsViewModel>().ConfigureAwait(false);
                        }
                },
                new PartitionTextValue
                {
                        Name = this["SourceControlT2"],
                        Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive,
                        Value = "",
                        ValueType = typeof(string),
                        SetValue = value => { },

                        GetValue = async value =>
                        {
                            // Special requirement to apply on the ixvolio instrument
                            _ixvolioSettingsChanged = true;
                            // Sets the same flag as the L1/L2 source-control row, before
                            // navigating.
                            return await ((MvxNavigationService)_navigationService).Navigate<SourceControlT2SettingsViewModel>().ConfigureAwait(false);
                        }
                },
                new PartitionTextValue
                {
                    Name = this["Calculations"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue =  async value => await ((MvxNavigationService)_navigationService).Navigate<CalculationsSettingsViewModel>().ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["MeasurementSettings"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = value => { },
                    GetValue = async value => await ((MvxNavigationService)_navigationService).Navigate<MeasurementDorribexSettingsViewModel>().ConfigureAwait(false)
                }
            });

            // Swaps in the new collection, then raises the change by hand because this
            // auto-property's setter does not notify bindings.
            PartitionTextValues = list;
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Static so the same defaults can be applied with any IProjectService. DiscretePoints sets
        /// five microphones for airborne and facade and 15-second preset timing. Scanning sets one
        /// microphone everywhere and free timing, and leaves the preset times as they were. Any
        /// other method changes nothing.
        /// </summary>
        public static void UpdateAppSetupIndoorMethod(IndoorMethod indoorMethod, IProjectService projectService)
        {
            if (indoorMethod == IndoorMethod.DiscretePoints)
            {
                projectService.UpdateAppSetup("L1L2L1NoOfMicAirborne", 5);
                projectService.UpdateAppSetup("L1L2L2NoOfMicAirborne", 5);
                projectService.UpdateAppSetup("L1L2L1NoOfMicFacade", 5);
                projectService.UpdateAppSetup("L1L2L2NoOfMicFacade", 5);

                // With no current project, ?. makes every comparison false and impact uses 5
                // microphones.
                if (projectService.CurrentProject?.AppSetup.Standard == SuppStd.ISO10140
                    || projectService.CurrentProject?.AppSetup.Standard == SuppStd.ISO
                    || projectService.CurrentProject?.AppSetup.Standard == SuppStd.ISO16283
                    || projectService.CurrentProject?.AppSetup.Standard == SuppStd.CTEISO16283
                    || projectService.CurrentProject?.AppSetup.Standard == SuppStd.NEN2019)
                {
                    // For example, NEN2019 with discrete points stores 2 impact microphones, while
                    // DIN stores 5.
                    projectService.UpdateAppSetup("L2L2NoOfMicImpact", 2);
                }
                else
                {
                    projectService.UpdateAppSetup("L2L2NoOfMicImpact", 5);
                }

                projectService.UpdateAppSetup("L1L2MeasurementTime", MeasurementTime.Preset);
                projectService.UpdateAppSetup("B2MeasurementTime", MeasurementTime.Preset);
                projectService.UpdateAppSetup("L1L2PresetTime", TimeSpan.FromSeconds(15));
                projectService.UpdateAppSetup("B2PresetTime", TimeSpan.FromSeconds(15));
            }
            else if (indoorMethod == IndoorMethod.Scanning)
            {
                projectService.UpdateAppSetup("L1L2L1NoOfMicAirborne", 1);
                projectService.UpdateAppSetup("L1L2L2NoOfMicAirborne", 1);
                projectService.UpdateAppSetup("L1L2L1NoOfMicFacade", 1);
                projectService.UpdateAppSetup("L1L2L2NoOfMicFacade", 1);
                projectService.UpdateAppSetup("L2L2NoOfMicImpact", 1);
                projectService.UpdateAppSetup("L1L2MeasurementTime", MeasurementTime.Free);
                projectService.UpdateAppSetup("B2MeasurementTime", MeasurementTime.Free);
            }
        }

        /// <summary>
        /// Returns true and shows an alert when any recorded measurement uses one of the L
        /// functions below; callers only need to return when it is true.
        /// </summary>
        bool AlreadyMeasurementLocked()
        {
            var lMeasurementfunctions = new List<SuppFunc>
            {
                SuppFunc.L1,
                SuppFunc.LF_l1,
                SuppFunc.L2,
                SuppFunc.LF_l2,
                SuppFunc.L1andL2
            };

            // The check covers every measurement in the project's metadata, not only the current
            // partition.
            bool alreadyMeasurement = _projectService.CurrentProject.MeasurementsMetadata.Any(x => lMeasurementfunctions.Contains(x.Function));

            if (alreadyMeasurement)
            {
                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedAlreadyL1L2"],
                    OkText = this["OK"]
                };
                // With no dialog service the alert is skipped, but the setting stays locked.
                _userDialogs?.Alert(alertConfig);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rows named exactly "SegmentControl" are ignored. For every other row, GetValue runs
        /// first, then SetValue with its result, then the list is rebuilt.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            if (value.Name == "SegmentControl")
            {
                // Nothing to edit here
                return;
            }

            var stringValue = await value.GetValue(value).ConfigureAwait(false);
            // A null result from GetValue leaves everything unchanged and skips the rebuild.
            if (stringValue == null) { return; }

            // SetValue's result is not awaited here, so the rebuild on the next line can run
            // before an asynchronous SetValue finishes.
            value.SetValue(stringValue);
            InitializeList(); // To update the content of PartitionTextValues since some changes done will change settings that interact/influence others. 
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // Rebuilds on every appearance, so values changed on sub-pages are shown when the user
            // comes back to this screen.
            InitializeList();
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            if (_ixvolioSettingsChanged)
            {
                // Re-initializes the ixvolio instrument before the base teardown, and only when a
                // source-control page was opened during this screen's life.
                Mvx.IoCProvider.Resolve<IMeasureToolbarService>().InitializeIxvolioIfUsed();
            }
            base.ViewDestroy(viewFinishing);
        }
    }
}
