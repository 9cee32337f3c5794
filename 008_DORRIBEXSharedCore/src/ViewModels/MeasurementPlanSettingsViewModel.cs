/*
 * Shows and edits a project's measurement-plan settings as a list of TextValue rows: planned mode,
 * measurement order, partition order, measurement assistant, and links to sub-pages for control
 * levels, T2 control and reuse. Each row pairs a GetValue delegate, which opens a selector or
 * combiner page and returns the picked string, with a SetValue delegate, which checks the choice
 * against the current project and writes it through the project service. EditValueAsync runs
 * GetValue, then SetValue, then rebuilds the whole list from the project. Every row's state is
 * read from _projectService.CurrentProject, so the list must be rebuilt after any change. Pending
 * metadata is uploaded when the view disappears.
 */
using MvvmCross;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System.Net.Http;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Settings page view model whose rows are rebuilt from the current project in InitializeList
    /// rather than edited in place.
    /// </summary>
    public class MeasurementPlanSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced as a whole by InitializeList on every rebuild. The setter raises no
        /// notification, so InitializeList raises it explicitly.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = []; 

        private bool _isEditing;
        /// <summary>
        /// Set to true in Prepare and not changed anywhere else in this class.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                SetProperty(ref _isEditing, value);
            }
        }

        private IMvxAsyncCommand<TextValue>? _editValueCommand;
        public IMvxAsyncCommand<TextValue> EditValueCommand
        {
            // Created on first access and cached in the backing field, so bindings always get the
            // same command instance.
            get => _editValueCommand ?? (_editValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync));
        }

        /// <summary>
        /// Holds the injected navigation service only when it is a BKNavigationService; otherwise
        /// it is null.
        /// </summary>
        private readonly BKNavigationService? _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs? _userDialogs;
        private readonly IWebXiService _webXi;

        /// <summary>
        /// Dialogs are resolved from the IoC container rather than injected, so the view model
        /// still builds when no dialog service is registered.
        /// </summary>
        public MeasurementPlanSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IWebXiService webXi) : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            // If IBKUserDialogs is not registered, _userDialogs stays null and every alert below
            // is skipped through the null-conditional calls.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _webXi = webXi;
        }

        
        /// <summary>
        /// Builds the rows before the view binds, so TextValues is filled when the page first
        /// shows.
        /// </summary>
        public override void Prepare()
        {   
            InitializeList();
            IsEditing = true;

            // The page title comes from the localized text provider through the indexer.
            Name = this["MeasurementPlan"];
        }


        /// <summary>
        /// Decides whether planned mode may be switched off for the current standard. ISO16283,
        /// ISO10140, CTEISO16283, NEN2006 and NEN2019 always give false. NEN gives true only when
        /// every partition is an Impact test; for example, one Airborne partition gives false. BREW
        /// gives true unless any partition is Airborne. Any other standard gives true. With no
        /// partitions, both NEN and BREW give true because Any is false.
        /// </summary>
        private bool CanPlannedModeBeToggled()
        {
            return _projectService.CurrentProject.AppSetup.Standard switch
            {
                SuppStd.ISO16283 or SuppStd.ISO10140 or SuppStd.CTEISO16283 or SuppStd.NEN2006 or SuppStd.NEN2019 => false,
                SuppStd.NEN => !_projectService.CurrentProject.Partitions.Any(c => c.TestType != SuppTask.Impact),
                SuppStd.BREW => !_projectService.CurrentProject.Partitions.Any(c => c.TestType == SuppTask.Airborne),
                _ => true,
            };
        }

        private void InitializeList()
        {
            // isLF selects which stored order, MeasurementOrderLF or MeasurementOrder, is shown
            // here and later compared and written by the order row.
            bool isLF = ResultCalculation.UseLFProject(_projectService.CurrentProject);
            (string measurementOrder, List<string> measurementFunctions) = GeneralHelper.CreateFunctionList(isLF ? _projectService.CurrentProject.AppSetup.MeasurementOrderLF : _projectService.CurrentProject.AppSetup.MeasurementOrder);
            // Background and SPC partitions are left out and the rest are sorted by test type. The
            // saved PartitionOrder is applied only while planned mode is on; otherwise an empty
            // order string is passed.
            List<PartitionDragObject> partitions = GeneralHelper.CreatePartitionsList(_projectService.CurrentProject.Partitions.Where(x => x.TestType != SuppTask.RoomBckMeasurement && x.TestType != SuppTask.SPC).OrderBy(x => x.TestType).ToList(), _projectService.CurrentProject.AppSetup.PlannedMeasurements ? _projectService.CurrentProject.AppSetup.PartitionOrder : string.Empty, TextProvider);

            // The rows are built into a local collection and then assigned at the end, so bindings
            // see one replacement instead of many item additions.
            MvxObservableCollection<TextValue> list = []; list.AddRange([
                new TextValue
                {
                    Name          = this["MeasurementPlanPlannedMeasurement"],
                    ValueType     = typeof(string),
                    Values        = [this["On"], this["Off"]],
                    Value         = _projectService.CurrentProject.AppSetup.PlannedMeasurements ? this["On"] : this["Off"],
                    Description   = this["MeasurementPlanPlannedMeasurementDescription"],
                    Disabled      = !CanPlannedModeBeToggled(),
                    SetValue      = async (object? value) => 
                    {
                        // Values that are not strings are ignored.
                        if (value is not string val)
                            return;

                        // The row is found again in TextValues by its localized name. A choice
                        // counts as On when it is the first entry of Values: "On" is at index 0
                        // and gives true, and "Off" is at index 1 and gives false.
                        bool newState = TextValues.First(t => t.Name == this["MeasurementPlanPlannedMeasurement"]).Values!.IndexOf(val) == 0;
                        // Choosing the current state does nothing.
                        if (newState != _projectService.CurrentProject.AppSetup.PlannedMeasurements)
                        {
                            // Only a switch to off is blocked by the standard. Switching on always
                            // passes this check.
                            if(!CanPlannedModeBeToggled() && !newState)
                            {
                                AlertConfig config = new()
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedPlannedRequired"],
                                    OkText = this["OK"],
                                };

                                _userDialogs?.Alert(config);

                                return;
                            }

                            // Once any measurement other than background or SPC exists, the mode
                            // is locked in both directions.
                            if (_projectService.CurrentProject.MeasurementsMetadata.Any(x => x.TestType != SuppTask.RoomBckMeasurement && x.TestType != SuppTask.SPC))
                            {
                                AlertConfig config = new()
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurements"],
                                    OkText = this["OK"],
                                };

                                _userDialogs?.Alert(config);

                                return;
                            }

                            // The setting is written first, so UpdateReuse and the upload that
                            // follow see the new mode.
                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.PlannedMeasurements), newState);
                            _projectService.UpdateReuse(newState, _projectService.CurrentProject.AppSetup);

                            // The changed setup is sent to the device right away.
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                            // Only while the current function is T2 is the BA setup applied again
                            // through WebXi. A failure there is shown as an alert with the
                            // exception text instead of being rethrown.
                            if (_projectService.CurrentProject.CurrentFunction == SuppFunc.T2)
                            {
                                try
                                {
                                    await _webXi.ApplyBASetupAsync(default, true).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    _userDialogs?.Alert(new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = ex.Message,
                                        OkText = this["OK"],
                                    });
                                }
                            }

                            // Stored averages are reloaded for the new mode. The rows are then
                            // rebuilt so the Disabled flags of the dependent rows follow the new
                            // mode.
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            InitializeList();
                        }
                    }, 
                    GetValue = async (value) => await _navigationService?.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new()
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    })!
                }, 
                new TextValue
                {
                    Name        = this["MeasurementPlanMeasurementOrder"],
                    ValueType   = typeof(string),
                    Values      = measurementFunctions,
                    Value       = measurementOrder,
                    Description = this["MeasurementPlanMeasurementOrderDescription"],
                    Disabled    = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    
                    SetValue = (object? value) =>
                    {
                        // Values that are not strings are ignored here, as in the other rows.
                        if (value is string val)
                        {
                            // The combiner returns the localized display text, which is turned
                            // back into the internal order string before it is compared.
                            string measurementOrder = GeneralHelper.CreateMeasurementOrderFromLocalizedString(val);

                            // The new order is compared with the same field that isLF chose when
                            // the list was built.
                            string currentMeasOrder = isLF ? _projectService.CurrentProject.AppSetup.MeasurementOrderLF : _projectService.CurrentProject.AppSetup.MeasurementOrder;

                            // An unchanged order returns without any alert.
                            if (measurementOrder != currentMeasOrder)
                            {
                                // A changed order is refused with an error while planned mode is
                                // off.
                                if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                                {
                                    AlertConfig config = new()
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotPlanned"],
                                        OkText = this["OK"],
                                    };

                                    _userDialogs?.Alert(config);
                                    return;
                                }
                                else
                                {
                                    // With the LevelAboveB2 trigger, B2 must come before both L1
                                    // and L2. For example, "L1, B2, L2" gives the indexes L1=0,
                                    // B2=1 and L2=2; since 0 < 1, the warning is shown and nothing
                                    // is saved.
                                    if (_projectService.CurrentProject.AppSetup.L1L2TriggerType == TriggerType.LevelAboveB2)
                                    {
                                        // Spaces are removed before splitting, so "L1, B2" and
                                        // "L1,B2" give the same tokens.
                                        var list = measurementOrder.Replace(" ", "").Split(",").ToList();

                                        int b2Index = list.IndexOf("B2");
                                        int l1Index = list.IndexOf("L1");
                                        int l2Index = list.IndexOf("L2");

                                        // IndexOf gives -1 for a missing token, so an order that
                                        // contains B2 but lacks L1 or L2 also fails this test. An
                                        // order without B2 passes.
                                        if (l1Index < b2Index || l2Index < b2Index)
                                        {
                                            AlertConfig alertConfig = new()
                                            {
                                                Title = this["Warning"],
                                                Message = this["SettingsWarningLevelAboveB2"],
                                                OkText = this["OK"],
                                            };

                                            _userDialogs?.Alert(alertConfig);
                                            return;
                                        }
                                    }

                                    // The service may return an adjusted order. If it differs, the
                                    // user is told, and the adjusted result is what gets saved.
                                    string result = _projectService.ValidMeasurementOrder(measurementOrder, isLF);

                                    if (result != measurementOrder)
                                    {
                                        AlertConfig config = new()
                                        {
                                            Title = this["Attention"],
                                            Message = this["MeasurementOrderModified"],
                                            OkText = this["OK"],
                                        };

                                        _userDialogs?.Alert(config);
                                    }

                                    // The order is written to the LF or the standard field,
                                    // matching the one it was read from.
                                    _projectService.UpdateAppSetup(isLF ? nameof(ProjectAppSetup.MeasurementOrderLF) : nameof(ProjectAppSetup.MeasurementOrder), result);
                                }
                            }
                        }
                    }, 
                    
                    GetValue = async (value) => await _navigationService?.Navigate<StringCombinerViewModel, StringCombinerViewModelPrepare, string>(new()
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    })!
                }, 
                new TextValue
                {
                    Name        = this["MeasurementPlanPartitionOrder"],
                    ValueType   = typeof(string),
                    Values      = [.. partitions.Select(x => x.Name)],
                    Description = this["MeasurementPlanPartitionOrderDescription"],
                    Disabled    = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,

                    SetValue = (object? value) =>
                    {
                        // val is the comma-separated list of partition names returned by the
                        // combiner, in the order the user chose.
                        if (value is string val)
                        {
                            // Each name is mapped to the ID of the partition whose name matches it
                            // after leading whitespace is trimmed. Names with no match are
                            // dropped. For example, " B, A" with IDs B=5 and A=3 builds "5,3," and
                            // TrimEnd gives "5,3".
                            string[] vals = val.Split(',', StringSplitOptions.RemoveEmptyEntries);
                            string pOrder = vals.Aggregate(string.Empty, (current, s) =>
                            {
                                PartitionDragObject? match = partitions.FirstOrDefault(x => x.Name.TrimStart() == s.TrimStart());
                                return match != null ? current + $"{match.ID}," : current;
                            }).TrimEnd(',');

                            // This is the order as it was displayed, taken from the partitions
                            // list captured when the rows were built. If the new order is the
                            // same, nothing is saved.
                            string pOrderOrg = string.Join(',', partitions.Select(x => x.ID));

                            if (pOrder != pOrderOrg)
                            {
                                // A changed order is refused with an error while planned mode is
                                // off.
                                if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                                {
                                    AlertConfig config = new()
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotPlanned"],
                                        OkText = this["OK"],
                                    };

                                    _userDialogs?.Alert(config);
                                    return;
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.PartitionOrder), pOrder.TrimEnd(','));

                                    // After saving, the list is rebuilt in the new order. The
                                    // current rooms and test type are set from the first listed
                                    // partition still found in the project, and the loop stops
                                    // there.
                                    if (!string.IsNullOrEmpty(_projectService.CurrentProject.AppSetup.PartitionOrder))
                                    {
                                        List<PartitionDragObject> reorderedPartitions = GeneralHelper.CreatePartitionsList(_projectService.CurrentProject.Partitions.Where(x => x.TestType != SuppTask.RoomBckMeasurement && x.TestType != SuppTask.SPC).OrderBy(x => x.TestType).ToList(), _projectService.CurrentProject.AppSetup.PartitionOrder, TextProvider);

                                        foreach (PartitionDragObject partitionObject in reorderedPartitions)
                                        {
                                            Partition? partition = _projectService.CurrentProject.Partitions.FirstOrDefault(x => x.PartitionID == partitionObject.ID);
                                            if (partition != null)
                                            {
                                                _projectService.CurrentProject.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }, 

                    GetValue = async (value) => await _navigationService?.Navigate<StringCombinerViewModel, StringCombinerViewModelPrepare, string>(new()
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    })!
                },
                new TextValue
                {
                    Name        = this["MeasurementAssistant"],
                    ValueType   = typeof(string),
                    Value       = _projectService.CurrentProject.AppSetup.MeasurementAssistant ? this["On"] : this["Off"],
                    Values      = [this["On"], this["Off"]],
                    Disabled    = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    Description = this["MeasurementAssistantDescription"],
                    SetValue = (object? value) =>
                    {
                        // Values that are not strings are ignored.
                        if (value is string val)
                        {
                            // This check comes before the comparison, so while planned mode is off
                            // even picking the current value shows the error.
                            if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                            {
                                AlertConfig config = new()
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedNotPlanned"],
                                    OkText = this["OK"],
                                };

                                _userDialogs?.Alert(config);
                                return;
                            }

                            // As for planned mode, the first entry of Values ("On") means true.
                            bool newState = TextValues.First(t => t.Name == this["MeasurementAssistant"]).Values!.IndexOf(val) == 0;

                            // The setting is written and uploaded only when the state actually
                            // changes.
                            if(newState != _projectService.CurrentProject.AppSetup.MeasurementAssistant)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.MeasurementAssistant), newState);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },

                    GetValue = async (value) => await _navigationService?.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new()
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    })!
                },
                new TextValue
                {
                    Name        = this["MeasurementPlanMeasurementControlLevels"],
                    Value       = "",
                    ValueType   = typeof(string),
                    Disabled    = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    SetValue    = (object? value) => { },
                    GetValue    = async (value) => await _navigationService?.Navigate<MeasurementPlanMeasurementControlLevelsSettingsViewModel>()!,
                },
                new TextValue
                {
                    Name        = this["MeasurementPlanMeasurementControlT2"],
                    Value       = "",
                    ValueType   = typeof(string),
                    Disabled    = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    SetValue    = (object? value) => { },
                    GetValue    = async (value) => await _navigationService?.Navigate<MeasurementPlanMeasurementControlT2SettingsViewModel>()!,
                },
                new TextValue
                {
                    Name        = this["MeasurementPlanMeasurementReuse"],
                    Value       = "",
                    ValueType   = typeof(string),
                    SetValue    = (object? value) => { },
                    GetValue    = async (value) => await _navigationService?.Navigate<MeasurementPlanMeasurementReuseSettingsViewModel>()!,
                }
                ]);

            // Assigning the new collection and raising the change lets bound views rebind to it.
            TextValues = list;
            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// Closes this view model through the navigation service.
        /// </summary>
        private async Task CloseViewAsync()
        {
            await _navigationService!.Close(this, default).ConfigureAwait(false);
        }

        /// <summary>
        /// GetValue opens the row's picker page and returns the chosen value; null, as when the
        /// page returns nothing, ends the edit with no change. After SetValue, the list is rebuilt
        /// from the project, so a choice that SetValue rejected shows the stored value again.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            object? val = await value.GetValue!(value).ConfigureAwait(false);
            if (val == null) return;

            value.SetValue!(val);
            InitializeList();
        }

        /// <summary>
        /// Pending project metadata is uploaded before the base class handles the view
        /// disappearing.
        /// </summary>
        public override void ViewDisappearing()
        {
            _projectService.UploadCurrentProjectMetadata();

            base.ViewDisappearing();
        }
    }
}
