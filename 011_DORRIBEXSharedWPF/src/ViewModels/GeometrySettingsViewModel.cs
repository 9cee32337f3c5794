/*
 * Keeps a geometry settings panel in step with the current project: it shows and edits the
 * partition area, the source and receiving room volumes and their free-text notes. Project-service
 * and program-settings events trigger ProjectChanged, which finds the partition matching the
 * current test type and rooms and loads its values into backing fields. Unit and language changes
 * go through SetUnits, which rebuilds the labels and refreshes all bindings. Each editable setter
 * is gated by IsPartitionEnabled, which is switched off during its own update and during reloads.
 * Valid edits are written to the model and saved, and invalid ones raise a warning box.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class GeometrySettingsViewModel : SettingsViewModel
    {
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;
        private readonly IHelpService _helpService;
        /// <summary>
        /// Set only by ProjectChanged's search. The area and information setters write through to
        /// it when it is non-null.
        /// </summary>
        private Partition _selectedPartition;
        private string _localizableString;
        private string _partitionAreaText;
        private string _sourceRoomVolumeText;
        private string _receivingRoomVolumeText;
        private string _partitionInformationText;
        private string _sourceRoomInformationText;
        private string _receivingRoomInformationText;
        private bool _usingImperialUnits;
        private string _partitionArea;
        private ICommand _clickHelpCommand;
        private string _partitionInformation;
        private string _sourceRoomVolume;
        private bool _showGeometriesInformation;
        private string _sourceRoomInformation;
        private string _receivingRoomVolume;
        private string _receivingRoomInformation;
        private bool _showGeometriesSourceRoomInformation = false;
        /// <summary>
        /// Works as a re-entrancy gate as well as a bindable flag. Every editable setter ignores
        /// input unless it is true.
        /// </summary>
        private bool _isPartitionEnabled;

        /// <summary>
        /// _textProvider must be resolved before SetUnits runs, because SetUnits reads it.
        /// _helpService is assigned afterwards; only the help command uses it.
        /// </summary>
        public GeometrySettingsViewModel(IProjectService projectService, IProgramSettings programSettings,
            IHelpService helpService)
        {
            _projectService = projectService;
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;

            _programSettings = programSettings;
            _programSettings.LanguageChanged += (sender, args) => LanguageChanged();
            _programSettings.UseImperialUnitsChanged += ProgramSettings_UseImperialUnitsChanged;
            _programSettings.PropertyChanged += _programSettings_PropertyChanged;

            _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            SetUnits();
            _helpService = helpService;
        }

        /// <summary>
        /// Only a change of the report's partition-geometry option triggers a reload. Other
        /// program-setting changes are ignored here.
        /// </summary>
        private void _programSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(IProgramSettings.ReportSettingsIncludePartitionGeometries))
            {
                ProjectChanged();
            }
        }

        /// <summary>
        /// Assigning any value also rebuilds the unit labels.
        /// </summary>
        public string LocalizableString
        {
            get => _localizableString;
            set
            {
                SetProperty(ref _localizableString, value);
                SetUnits();
            }
        }

        public string PartitionAreaText
        {
            get => _partitionAreaText;
            set => SetProperty(ref _partitionAreaText, value);
        }

        public string SourceRoomVolumeText
        {
            get => _sourceRoomVolumeText;
            set => SetProperty(ref _sourceRoomVolumeText, value);
        }

        public string ReceivingRoomVolumeText
        {
            get => _receivingRoomVolumeText;
            set => SetProperty(ref _receivingRoomVolumeText, value);
        }

        public string PartitionInformationText
        {
            get => _partitionInformationText;
            set => SetProperty(ref _partitionInformationText, value);
        }

        public string SourceRoomInformationText
        {
            get => _sourceRoomInformationText;
            set => SetProperty(ref _sourceRoomInformationText, value);
        }

        public string ReceivingRoomInformationText
        {
            get => _receivingRoomInformationText;
            set => SetProperty(ref _receivingRoomInformationText, value);
        }

        public bool UsingImperialUnits
        {
            get => _usingImperialUnits;
            set => SetProperty(ref _usingImperialUnits, value);
        }

        /// <summary>
        /// Raising LocalizableString refreshes bindings that depend on it, then the labels are
        /// rebuilt in the new language.
        /// </summary>
        private void LanguageChanged()
        {
            RaisePropertyChanged(nameof(LocalizableString));
            SetUnits();
        }

        private void ProgramSettings_UseImperialUnitsChanged(object sender, EventArgs e)
        {
            SetUnits();
        }

        /// <summary>
        /// Label pairs follow the unit flag. With imperial units the area label gets the SquareFeet
        /// text in brackets, otherwise SquareMeter; the volume labels get CubicFeet or CubicMeter
        /// in the same way.
        /// </summary>
        private void SetUnits()
        {
            if (_programSettings.UseImperialUnits)
            {
                PartitionAreaText = _textProvider.GetText("", "", "PartitionArea") + " [" + _textProvider.GetText("", "", "SquareFeet") + "]";
                SourceRoomVolumeText = _textProvider.GetText("", "", "SourceRoomVolume") + " [" + _textProvider.GetText("", "", "CubicFeet") + "]";
                ReceivingRoomVolumeText = _textProvider.GetText("", "", "ReceiverRoomVolume") + " [" + _textProvider.GetText("", "", "CubicFeet") + "]";
            }
            else
            {
                PartitionAreaText = _textProvider.GetText("", "", "PartitionArea") + " [" + _textProvider.GetText("", "", "SquareMeter") + "]";
                SourceRoomVolumeText = _textProvider.GetText("", "", "SourceRoomVolume") + " [" + _textProvider.GetText("", "", "CubicMeter") + "]";
                ReceivingRoomVolumeText = _textProvider.GetText("", "", "ReceiverRoomVolume") + " [" + _textProvider.GetText("", "", "CubicMeter") + "]";
            }
            SourceRoomInformationText = _textProvider.GetText("", "", "SourceRoomInformationText");
            ReceivingRoomInformationText = _textProvider.GetText("", "", "ReceivingRoomInformationText");
            PartitionInformationText = _textProvider.GetText("", "", "PartitionInformationText");

            // Refreshes every binding, including the DisplayValue properties, whose conversion
            // depends on the same unit flag.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Only a replacement of CurrentProject reloads the panel. Other project-service property
        /// changes are ignored.
        /// </summary>
        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_projectService.CurrentProject))
                ProjectChanged();
        }

        private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            ProjectChanged();
        }

        /// <summary>
        /// Reloads the backing fields from the project. It writes the fields directly rather than
        /// through the setters, so nothing is written back to the model or saved during a reload.
        /// </summary>
        private void ProjectChanged()
        {
            // Closes the setter gate, so a binding that pushes a value while fields are being
            // reloaded changes nothing.
            IsPartitionEnabled = false;
            // Clears the panel when there is no project, when the test type is Undefined, or when
            // a room the test type needs is missing. Every type except Absorption and
            // SourceAbsorption needs a source room. Every type except TransmissionLoss needs a
            // receiver room.
            if (_projectService.CurrentProject == null 
                    || (_projectService.CurrentProject.CurrentTestType != SuppTask.Absorption
                            && _projectService.CurrentProject.CurrentTestType != SuppTask.SourceAbsorption
                            && _projectService.CurrentProject.CurrentSourceRoom == null)
                    || (_projectService.CurrentProject.CurrentTestType != SuppTask.TransmissionLoss
                            && _projectService.CurrentProject.CurrentReceiverRoom == null)
                    || _projectService.CurrentProject.CurrentTestType == SuppTask.Undefined)
            {
                // Raising each property pushes the empty strings to the view. Position and
                // visibility properties are raised too, because they depend on the test type.
                _partitionArea = "";
                RaisePropertyChanged(nameof(PartitionArea));
                _sourceRoomVolume = "";
                RaisePropertyChanged(nameof(SourceRoomVolume));
                _receivingRoomVolume = "";
                RaisePropertyChanged(nameof(ReceivingRoomVolume));
                _partitionInformation = "";
                _sourceRoomInformation = "";
                _receivingRoomInformation = "";
                RaisePropertyChanged(nameof(ReceivingRoomInformation));
                RaisePropertyChanged(nameof(SourceRoomInformation));
                RaisePropertyChanged(nameof(PartitionInformation));
                RaisePropertyChanged(nameof(ShowSourceRoom));
                RaisePropertyChanged(nameof(ShowPartition));
                RaisePropertyChanged(nameof(ShowReceivingRoom));
                RaisePropertyChanged(nameof(ReceivingRoomPosition));
                RaisePropertyChanged(nameof(ReceivingRoomInformationPosition));
                RaisePropertyChanged(nameof(SourceRoomPosition));
                RaisePropertyChanged(nameof(SourceRoomInformationPosition));
            }
            else
            {
                // A missing room counts as ID -1 on both sides. A partition without a source room
                // therefore matches a project whose current source room is null.
                _selectedPartition = _projectService.CurrentProject.Partitions.FirstOrDefault(x => 
                                                x.TestType == _projectService.CurrentProject.CurrentTestType
                                                && (x.SourceRoom?.RoomID ?? -1) == (_projectService.CurrentProject.CurrentSourceRoom?.RoomID ?? -1) 
                                                && (x.ReceiverRoom?.RoomID ?? -1) == (_projectService.CurrentProject.CurrentReceiverRoom?.RoomID ?? -1));
                // With no match, the gate reopens and the method returns. The fields keep their
                // previous values and no notifications are raised.
                if(_selectedPartition == null)
                {
                    IsPartitionEnabled = true;
                    return;
                }

                // NaN marks an unset area and is shown as an empty box. Otherwise the float's
                // default ToString text is used.
                _partitionArea = float.IsNaN(_selectedPartition.Area) ? "" : _selectedPartition.Area.ToString();
                RaisePropertyChanged(nameof(PartitionArea));
                // Absorption and SourceAbsorption have no source room, so the source volume field
                // is not touched for them.
                if(_projectService.CurrentProject.CurrentTestType != SuppTask.Absorption && _projectService.CurrentProject.CurrentTestType != SuppTask.SourceAbsorption)
                {
                    _sourceRoomVolume = float.IsNaN(_projectService.CurrentProject.CurrentSourceRoom.Volume) ? "" : _projectService.CurrentProject.CurrentSourceRoom.Volume.ToString();
                    RaisePropertyChanged(nameof(SourceRoomVolume));
                }

                // TransmissionLoss has no receiver room, so the receiving volume field is not
                // touched for it.
                if (_projectService.CurrentProject.CurrentTestType != SuppTask.TransmissionLoss)
                {
                    _receivingRoomVolume = float.IsNaN(_projectService.CurrentProject.CurrentReceiverRoom.Volume) ? "" : _projectService.CurrentProject.CurrentReceiverRoom.Volume.ToString();
                    RaisePropertyChanged(nameof(ReceivingRoomVolume));
                }

                _partitionInformation = _selectedPartition.ReportSettingsCommonSurfaceAreaInformation;
                _sourceRoomInformation = _selectedPartition?.SourceRoom?.AdditionalInformation;
                _receivingRoomInformation = _selectedPartition.ReceiverRoom?.AdditionalInformation;

                RaisePropertyChanged(nameof(ShowSourceRoom));
                RaisePropertyChanged(nameof(ShowPartition));
                RaisePropertyChanged(nameof(ShowReceivingRoom));
                RaisePropertyChanged(nameof(ReceivingRoomPosition));
                RaisePropertyChanged(nameof(ReceivingRoomInformation));
                RaisePropertyChanged(nameof(ReceivingRoomInformationPosition));
                RaisePropertyChanged(nameof(SourceRoomInformation));
                RaisePropertyChanged(nameof(PartitionInformation));
                RaisePropertyChanged(nameof(SourceRoomPosition));
                RaisePropertyChanged(nameof(SourceRoomInformationPosition));
                // The gate reopens only after all notifications have been raised, so those
                // refreshes cannot write back.
                IsPartitionEnabled = true;
            }
        }

        /// <summary>
        /// Accepts empty text or text that parses and passes Partition.ValidateArea. Empty text
        /// leaves validatedValue at NaN, so clearing the box stores NaN as the area; a later reload
        /// turns NaN back into "".
        /// </summary>
        public string PartitionArea
        {
            get => _partitionArea;
            set
            {
                if (IsPartitionEnabled)
                {
                    // Closing the gate makes the RaisePropertyChanged below, which makes the
                    // binding read and possibly push the value again, a no-op.
                    IsPartitionEnabled = false;

                    float validatedValue = float.NaN;
                    bool isValid = string.IsNullOrEmpty(value) || (float.TryParse(value, out validatedValue) &&
                                                                   Partition.ValidateArea(validatedValue));

                    if (isValid)
                    {
                        _partitionArea = value;
                        if (_selectedPartition != null)
                            _selectedPartition.Area = validatedValue;
                        // Saves even when _selectedPartition is null; only the field and the
                        // project metadata are updated then.
                        _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.Reuse);
                        OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(PartitionArea)));
                    }
                    else
                    {
                        EnvMessageBox.Show(Application.Current.MainWindow,
                            Partition.ErrorMessage(_programSettings.UseImperialUnits),
                            _textProvider.GetText("", "", "Error"), MessageBoxButton.OK,
                            BKMessageBoxIcons.Warning);
                    }

                    // Raised on both paths. After a rejected entry, this pushes the last accepted
                    // text back into the view.
                    RaisePropertyChanged(nameof(PartitionArea));
                    IsPartitionEnabled = true;
                }
            }
        }

        /// <summary>
        /// Converts the stored text for display: when imperial units are on, the parsed value is
        /// multiplied by the factor. For example, "10" becomes about 107.64.
        /// </summary>
        public string PartitionAreaDisplayValue
        {
            get => GetUnroundedDisplayValue(_partitionArea, 10.76391042);
        }

        /// <summary>
        /// Created on first access and cached, so bindings always get the same command instance.
        /// </summary>
        public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand =
                                                       new CommandHandler(() =>
                                                           _helpService.ShowHelp(HelpIdEnums.BAP_geometrysettings), true));

        /// <summary>
        /// Has no validation: the text is stored and written to the partition's common-surface
        /// note. Unlike the numeric setters, it does not call SaveMetaData.
        /// </summary>
        public string PartitionInformation
        {
            get => _partitionInformation;
            set
            {
                if (IsPartitionEnabled)
                {
                    IsPartitionEnabled = false;
                    _partitionInformation = value;
                    if (_selectedPartition != null)
                        _selectedPartition.ReportSettingsCommonSurfaceAreaInformation = value;
                    RaisePropertyChanged(nameof(PartitionInformation));
                    OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(PartitionInformation)));
                    IsPartitionEnabled = true;
                }
            }
        }

        /// <summary>
        /// With no project, both null-conditional comparisons are true, so the partition is shown.
        /// The same holds for the other Show properties.
        /// </summary>
        public bool ShowPartition
        {
            get => _projectService.CurrentProject?.CurrentTestType != SuppTask.SourceAbsorption &&
                   _projectService.CurrentProject?.CurrentTestType != SuppTask.TransmissionLoss;
        }

        public bool ShowSourceRoom
        {
            get => _projectService.CurrentProject?.CurrentTestType != SuppTask.Absorption &&
                   _projectService.CurrentProject?.CurrentTestType != SuppTask.SourceAbsorption;
        }

        public bool ShowReceivingRoom
        {
            get => _projectService.CurrentProject?.CurrentTestType != SuppTask.TransmissionLoss;
        }

        /// <summary>
        /// Places the receiving room after whatever precedes it. With the source room shown it is
        /// 4; with only the partition shown it is 2 (Absorption); otherwise 0 (SourceAbsorption).
        /// </summary>
        public int ReceivingRoomPosition
        {
            get => ShowSourceRoom ? 4 : ShowPartition ? 2 : 0;
        }

        /// <summary>
        /// Always one greater than ReceivingRoomPosition, so the information row sits directly
        /// below the volume row.
        /// </summary>
        public int ReceivingRoomInformationPosition
        {
            get => ShowSourceRoom ? 5 : ShowPartition ? 3 : 1;
        }

        /// <summary>
        /// The source room moves to 2 only when both the partition and the receiving room are
        /// shown. For TransmissionLoss both are hidden, giving 0.
        /// </summary>
        public int SourceRoomPosition
        {
            get => ShowPartition && ShowReceivingRoom ? 2 : 0;
        }

        public int SourceRoomInformationPosition
        {
            get => ShowPartition && ShowReceivingRoom ? 3 : 1;
        }

        /// <summary>
        /// Unlike the area, the volume goes straight to the project's CurrentSourceRoom, not
        /// through _selectedPartition.
        /// </summary>
        public string SourceRoomVolume
        {
            get => _sourceRoomVolume;
            set
            {
                if (IsPartitionEnabled)
                {
                    IsPartitionEnabled = false;

                    float validatedValue = float.NaN;
                    bool isValid = string.IsNullOrEmpty(value) ||
                                   (float.TryParse(value, out validatedValue) && Room.ValidateVolume(validatedValue));

                    if (isValid)
                    {
                        _sourceRoomVolume = value;
                        _projectService.CurrentProject.CurrentSourceRoom.Volume = validatedValue;
                        _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.Reuse);
                        OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SourceRoomVolume)));
                    }
                    else
                    {
                        EnvMessageBox.Show(Application.Current.MainWindow,
                            Room.ErrorMessage(_programSettings.UseImperialUnits),
                            _textProvider.GetText("", "", "Error"), MessageBoxButton.OK,
                            BKMessageBoxIcons.Warning);
                    }

                    RaisePropertyChanged(nameof(SourceRoomVolume));
                    IsPartitionEnabled = true;
                }
            }
        }
        public bool ShowGeometriesSourceRoomInformation
        {
            get => _showGeometriesSourceRoomInformation;
            set => SetProperty(ref _showGeometriesSourceRoomInformation, value);
        }
        public bool ShowGeometriesInformation
        {
            get => _showGeometriesInformation;
            set => SetProperty(ref _showGeometriesInformation, value);
        }

        /// <summary>
        /// Writes the note into the matched partition's SourceRoom. When no partition is matched,
        /// only the field changes.
        /// </summary>
        public string SourceRoomInformation
        {
            get => _sourceRoomInformation;
            set
            {
                if (IsPartitionEnabled)
                {
                    IsPartitionEnabled = false;
                    _sourceRoomInformation = value;
                    if (_selectedPartition != null)
                        _selectedPartition.SourceRoom.AdditionalInformation = value;
                    RaisePropertyChanged(nameof(SourceRoomInformation));
                    OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SourceRoomInformation)));
                    IsPartitionEnabled = true;
                }
            }
        }

        /// <summary>
        /// Like SourceRoomVolume, but it also tells the project service whether the receiver-room
        /// LF calculation became possible or impossible.
        /// </summary>
        public string ReceivingRoomVolume
        {
            get => _receivingRoomVolume;
            set
            {
                if (IsPartitionEnabled)
                {
                    IsPartitionEnabled = false;

                    float validatedValue = float.NaN;
                    bool isValid = string.IsNullOrEmpty(value) ||
                                   (float.TryParse(value, out validatedValue) && Room.ValidateVolume(validatedValue));

                    if (isValid)
                    {
                        // Must be evaluated before the volume is assigned, so the before/after
                        // pair can show whether this edit flipped the result.
                        var lfCalculationPossibleBefore = ResultCalculation.UseLFProjectReceiverRoom(_projectService.CurrentProject);
                        _receivingRoomVolume = value;
                        _projectService.CurrentProject.CurrentReceiverRoom.Volume = validatedValue;
                        var lfCalculationPossibleAfter = ResultCalculation.UseLFProjectReceiverRoom(_projectService.CurrentProject);
                        _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.Reuse);
                        // Passes true only when the two evaluations differ. For example, false
                        // before and true after signals a change.
                        _projectService.SignalCurrentProjectUpdated(lfCalculationPossibleBefore != lfCalculationPossibleAfter);
                        OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(ReceivingRoomVolume)));
                    }
                    else
                    {
                        EnvMessageBox.Show(Application.Current.MainWindow,
                            Room.ErrorMessage(_programSettings.UseImperialUnits),
                            _textProvider.GetText("", "", "Error"), MessageBoxButton.OK,
                            BKMessageBoxIcons.Warning);
                    }

                    RaisePropertyChanged(nameof(ReceivingRoomVolume));
                    IsPartitionEnabled = true;
                }
            }
        }

        public string SourceRoomVolumeDisplayValue
        {
            get => GetUnroundedDisplayValue(_sourceRoomVolume, 35.314667);
        }

        public string ReceivingRoomVolumeDisplayValue
        {
            get => GetUnroundedDisplayValue(_receivingRoomVolume, 35.314667);
        }

        /// <summary>
        /// Returns text that does not parse, including "" and null, unchanged. Parsed values are
        /// scaled only in imperial mode. For example, "10" with factor 35.314667 gives about
        /// 353.15, formatted in the current culture.
        /// </summary>
        private string GetUnroundedDisplayValue(string metricValue, double imperialFactor)
        {
            if (!float.TryParse(metricValue, out float outValue))
            {
                return metricValue;
            }

            if (_programSettings.UseImperialUnits)
            {
                outValue = (float)(outValue * imperialFactor);
            }

            return outValue.ToString(CultureInfo.CurrentCulture);
        }

        public string ReceivingRoomInformation
        {
            get => _receivingRoomInformation;
            set
            {
                if (IsPartitionEnabled)
                {
                    IsPartitionEnabled = false;
                    _receivingRoomInformation = value;
                    if (_selectedPartition != null)
                        _selectedPartition.ReceiverRoom.AdditionalInformation = value;
                    RaisePropertyChanged(nameof(ReceivingRoomInformation));
                    OnPropertyManuallyModified(
                        new PropertyChangedEventArgs(nameof(ReceivingRoomInformation)));
                    IsPartitionEnabled = true;
                }
            }
        }

        /// <summary>
        /// Bindable, so the view can observe it while it gates the setters and ProjectChanged.
        /// </summary>
        public bool IsPartitionEnabled
        {
            get => _isPartitionEnabled;
            set => SetProperty(ref _isPartitionEnabled, value);
        }
        /// <summary>
        /// Builds a new string from every character of input except those char.IsWhiteSpace
        /// reports; "1 000 m" becomes "1000m".
        /// </summary>
        public string RemoveWhitespace(string input)
        {
            return new string(input.ToCharArray()
                .Where(c => !Char.IsWhiteSpace(c))
                .ToArray());
        }
    }
}
