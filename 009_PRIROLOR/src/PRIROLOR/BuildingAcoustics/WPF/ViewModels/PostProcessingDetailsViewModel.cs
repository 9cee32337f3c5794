/*
 * Backs a dialog for one post-processing parameter: its type (index 0 moving, index 1 difference),
 * its time split into hour, minute and second, and parameter names drawn from the parameters known
 * in the current project's settings folder. Assigning Parameter copies its time and type into the
 * selection properties. Setting the type reloads the name list and both selection indexes from
 * storage. The confirm command only sets DialogResult to true.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Win32;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Json;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    public sealed class PostProcessingDetailsViewModel : BaseViewModel
    {
        private IProjectService _projectService;
        private string _localizableString;
        private PostProcessingParameter _parameter;
        private string _postProcessingParameterDetailsTitle;
        private bool? _dialogResult;
        private List<string> _postProcessingParameterTypes;
        private List<string> _postProcessingParameterNames;
        private int _selectedParameterIndex;
        private int _selectedParameterType;
        private int _selectedDifferenceParameterIndex;
        private int _selectedHour;
        private int _selectedMinute;
        private int _selectedSecond;
        private bool _isMoving;
        private ICommand _clickActionCommand;

        public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

        public PostProcessingParameter Parameter
        {
            get => _parameter;
            set 
            { 
                SetProperty(ref _parameter, value);
                if (_parameter != null) 
                { 
                    SelectedSecond = _parameter.Time.Seconds;
                    SelectedMinute = _parameter.Time.Minutes;
                    SelectedHour = _parameter.Time.Hours;
                    // The type is set last because its setter runs SetDefaultParameters, which
                    // reads _parameter and needs a current project with a settings file.
                    SelectedParameterType = (int)_parameter.PostProcessingParameterType;
                }
            }
        }

        public string PostProcessingParameterDetailsTitle { get => _postProcessingParameterDetailsTitle; set => SetProperty(ref _postProcessingParameterDetailsTitle, value); }

        public bool? DialogResult { get => _dialogResult; set => SetProperty(ref _dialogResult, value); }

        /// <summary>
        /// Reloaded on every type change; its entries line up by index with
        /// PostProcessingParameterNames, so a selected name index also picks the matching sequence.
        /// </summary>
        public List<ParameterConfiguration> TotalBroadBandSequences { get; private set; } = new List<ParameterConfiguration>();

        public PostProcessingDetailsViewModel(IMvxTextProvider textProvider, IProjectService projectService) : base(textProvider)
        {
            _projectService = projectService;
            PostProcessingParameterDetailsTitle = this["PostProcessingParameterDetails"];
            
            PostProcessingParameterTypes = new List<string>() { this["PostProcessingParameterTypesMoving"], this["PostProcessingParameterTypesDifference"] };
            // These two names are replaced as soon as a type is set.
            PostProcessingParameterNames = new List<string>() { "LAeq", "LCeq" };
        }

        public List<string> PostProcessingParameterTypes { get => _postProcessingParameterTypes; set => SetProperty(ref _postProcessingParameterTypes, value); }
        
        public List<string> PostProcessingParameterNames { get => _postProcessingParameterNames; set => SetProperty(ref _postProcessingParameterNames, value); }

        public int SelectedParameterIndex { get => _selectedParameterIndex; set => SetProperty(ref _selectedParameterIndex, value); }
                
        public int SelectedParameterType 
        { 
            get => _selectedParameterType; set 
            { 
                SetProperty(ref _selectedParameterType, value);
                // Index 0 is the first entry of PostProcessingParameterTypes, the moving type; any
                // other value is treated as difference.
                IsMoving = _selectedParameterType == 0;
                SetDefaultParameters();
            }
        }

        private void SetDefaultParameters()
        {
            PostProcessingParameterNames = new List<string>();
            TotalBroadBandSequences = PELTAVELStorageService.GetKnownParameters(System.IO.Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), false);
            if (SelectedParameterType == 0)
            {
                // For the moving type, entries whose FunctionType is 59 are dropped before the
                // names are built, keeping names and sequences aligned.
                TotalBroadBandSequences = TotalBroadBandSequences.Where(s => s.FunctionType != (PRIROLOR.Platform.Data.Peltavel.FunctionType)59).ToList();
            }
            foreach (var seq in TotalBroadBandSequences)
            {
                PostProcessingParameterNames.Add(seq.LocalName);
            }
            if (SelectedParameterType == 0)
            {
                int index = PostProcessingParameterNames.IndexOf(_parameter.ParameterName);
                // A parameter name missing from the list falls back to the first entry.
                SelectedParameterIndex = index == -1 ? 0 : index;
            }
            else
            {
                // With no difference name set, the main name is cleared too, so both selections go
                // to their defaults.
                if (string.IsNullOrEmpty(_parameter.DifferenceParameterName)) _parameter.ParameterName = null;
                int index = PostProcessingParameterNames.IndexOf(_parameter.DifferenceParameterName);
                SelectedDifferenceParameterIndex = index == -1 ? 0 : index;
                index = PostProcessingParameterNames.IndexOf(_parameter.ParameterName);
                // The default main selection is index 1 when there are at least two names, else 0;
                // for names A, B, C with no match, the difference defaults to A and the main
                // parameter to B.
                SelectedParameterIndex = index == -1 ? (PostProcessingParameterNames.Count > 1 ? 1 : 0) : index;
            }
        }

        public int SelectedDifferenceParameterIndex { get => _selectedDifferenceParameterIndex; set => SetProperty(ref _selectedDifferenceParameterIndex, value); }
        
        public int SelectedHour { get => _selectedHour; set => SetProperty(ref _selectedHour, value); }
        
        public int SelectedMinute { get => _selectedMinute; set => SetProperty(ref _selectedMinute, value); }

        public int SelectedSecond { get => _selectedSecond; set => SetProperty(ref _selectedSecond, value); }
        
        public bool IsMoving { get => _isMoving; set => SetProperty(ref _isMoving, value); }
        
        /// <summary>
        /// Only flags the dialog as confirmed.
        /// </summary>
        public ICommand ClickActionCommand => _clickActionCommand ?? (_clickActionCommand = new MvxCommand(() =>
        {
            DialogResult = true;
        }));
    }
}
