/*
 * Backs the post-processing parameter list by mirroring the current project's saved parameters
 * into a one-column DataTable of names and keeping the selection by name across rebuilds. Adding
 * or editing goes through a modal details dialog. Project service changes, language changes and
 * the difference-parameter message all lead either to a table rebuild or to the shared
 * ConfigureParameter path. Each edit or delete reads the whole parameter list, changes it, writes
 * it back to the project and then updates the project's compressions. Table row order equals list
 * order, so a row's index in the table's Rows picks its parameter even when the view is sorted.
 */
using DevExpress.Mvvm;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    public class PostProcessingSettingsViewModel : MvxNotifyPropertyChanged
    {
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IMvxMessenger _messenger;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Replaced rather than cleared on every rebuild; its row order mirrors the order returned
        /// by ReadPostProcessingParametersSettings.
        /// </summary>
        private DataTable _dataTable;
        private string _localizableString;
        /// <summary>
        /// Name of the selected row, kept apart from the row itself so the selection can be found
        /// again after the table is rebuilt.
        /// </summary>
        private string _selectedParameterName;
        private DataRowView _selectedRow;
        private ICommand _autoGeneratingColumnCommand;
        private ICommand _addParameterCommand;
        private bool _addParameterEnabled;
        private ICommand _mouseDoubleClickCommand;
        private ICommand _deleteParameterCommand;
        private ICommand _configureParameterCommand;
        private ICommand _previewKeyDown;
        private ICommand _clickHelpCommand;
        private readonly IHelpService _helpService;
        private MvxSubscriptionToken _addDifferenceParameterToken;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private bool _isExpanded = false;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        public PostProcessingSettingsViewModel(IProjectService projectService, IMvxTextProvider textProvider, IMvxMessenger messenger, IHelpService helpService)
        {
            // Without a project service the constructor stops here, so no subscriptions, settings
            // lookup or table are set up.
            if (projectService == null)
                return;

            _projectService = projectService;
            _textProvider = textProvider;
            _messenger = messenger;
            _helpService = helpService;
            // The token is kept in a field because a messenger subscription lasts only as long as
            // its token.
            _addDifferenceParameterToken = _messenger?.Subscribe<AddDifferenceParameterMessage>(AddDifferenceParameterClicked, MvxReference.Strong);
            _projectService.PropertyChanged += ProjectService_PropertyChanged;

            var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            programSettings.LanguageChanged += (sender, args) => GenerateTable();
            _programSettings = programSettings;

            _dataTable = new DataTable();
            GenerateTable();
        }

        public DataRowView SelectedRow
        {
            get => _selectedRow;
            set
            {
                SetProperty(ref _selectedRow, value);
                // Records the row's first column, the name, so GenerateTable can reselect it; a
                // null row clears the remembered name.
                if (_selectedRow != null)
                    _selectedParameterName = (string)_selectedRow.Row.ItemArray[0];
                else
                    _selectedParameterName = null;
            }
        }

        private void AddDifferenceParameterClicked(AddDifferenceParameterMessage message)
        {
            ConfigureParameter(true, true);
        }

        private void ProjectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            GenerateTable();
            // Any project service property change rebuilds the table; adding is allowed only when
            // the service is not busy, a project is open and it has at least one measurement.
            AddParameterEnabled = !_projectService.IsBusy && _projectService.CurrentProject != null && _projectService.CurrentProject.Measurements.Count > 0;
        }

        public DataView Parameters => _dataTable.DefaultView;

        private void GenerateTable()
        {
            // The sort expression is saved before the table is replaced, because the new table
            // comes with a fresh, unsorted DefaultView.
            var sort = Parameters?.Sort;
            _dataTable = new DataTable();
            _dataTable.Columns.Clear();
            _dataTable.Rows.Clear();
            _dataTable.Columns.Add("Name");

            if (_projectService.CurrentProject != null)
            {
                // One row per parameter, in list order, holding only its Name.
                var parameters = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
                foreach (var parameter in parameters)
                {
                    _dataTable.Rows.Add(parameter.Name);
                }

                AddParameterEnabled = !_projectService.IsBusy && _projectService.CurrentProject != null && _projectService.CurrentProject.Measurements.Count > 0;
            }
            else
            {
                AddParameterEnabled = false;
            }

            if (!string.IsNullOrEmpty(sort))
                Parameters.Sort = sort;

            // The remembered name is searched in the view, in sorted order; if it is missing or
            // nothing was remembered, the view's first row is selected. For example, after a
            // delete the remembered name is null, so the first visible row becomes selected.
            if (Parameters.Count > 0)
            {
                var itemIsChecked = false;

                if (!string.IsNullOrEmpty(_selectedParameterName))
                {
                    foreach (var item in Parameters)
                    {
                        var row = item as DataRowView;
                        var parameterName = (string)row?.Row.ItemArray[0];
                        if (_selectedParameterName.Equals(parameterName))
                        {
                            SelectedRow = row;
                            itemIsChecked = true;
                            break;
                        }
                    }
                }

                if (SelectedRow == null || !itemIsChecked)
                    SelectedRow = Parameters[0];
            }

            // Raised last so the bound grid picks up the new DataView.
            RaisePropertyChanged("Parameters");
        }

        public ICommand AutoGeneratingColumnCommand => _autoGeneratingColumnCommand ??= new MvxCommand<object>(e =>
        {
            var args = e as DataGridAutoGeneratingColumnEventArgs;
            if (args == null)
                return;

            // Headers are localized with the property name as the text key, so the single column
            // uses the "Name" entry.
            args.Column.Header = _textProvider.GetText("", "", args.PropertyName);
            args.Column.MinWidth = 5000;
        });

        public ICommand AddParameterCommand => _addParameterCommand ??= new MvxCommand<object>(e => { ConfigureParameter(true, false); });
        public bool AddParameterEnabled { get => _addParameterEnabled; set => SetProperty(ref _addParameterEnabled, value); }

        public ICommand MouseDoubleClickCommand => _mouseDoubleClickCommand ??= new MvxCommand<object>(e =>
        {
            var args = e as MouseButtonEventArgs;
            var dataGrid = (e as RoutedEventArgs)?.Source as BKDataGrid;

            // Only a mouse event raised on a BKDataGrid while a row is selected opens the editor.
            if (!(args != null && dataGrid != null) || SelectedRow == null)
                return;

            ConfigureParameter(false, false);
        });

        /// <summary>
        /// Shared add and edit path. When adding, it starts from a default parameter; otherwise it
        /// edits the selected row's parameter in place within the list read from the project. The
        /// dialog's values are applied only when the dialog returns true.
        /// initialPostProcessingTypeIsDIfference matters only when adding.
        /// </summary>
        private void ConfigureParameter(bool addNew, bool initialPostProcessingTypeIsDIfference)
        {
            // Editing also needs a non-single measurement whose signature checked Ok, so enabled
            // buttons can still do nothing.
            if (!AddParameterEnabled || !_projectService.CurrentProject.Measurements.Any(m => !m.IsSingle && m.Signature == SignatureCheck.Ok))
                return;

            var parameters = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
            var parameter = new PostProcessingParameter();

            if (addNew)
            {
                if (initialPostProcessingTypeIsDIfference)
                    parameter.PostProcessingParameterType = PostProcessingTypes.Difference;
                else
                    parameter.PostProcessingParameterType = PostProcessingTypes.Moving;

                // New parameters default to a 20-minute LAeq period of the chosen type before the
                // dialog opens.
                parameter.Time = TimeSpan.FromMinutes(20);
                parameter.ParameterName = "LAeq";
                parameter.ParameterInternalName = "LAeq";
            }
            else
                parameter = parameters[_dataTable.Rows.IndexOf(SelectedRow.Row)];

            // The dialog is modal and owned by the main window; a false or null result leaves the
            // list and the project untouched.
            var ppdv = new PostProcessingDetailsView(MainWindow.TheMainWindow, parameter);
            var dialogResult = ppdv.ShowDialog();

            if (dialogResult.HasValue && dialogResult.Value)
            {
                // The persisted name is captured before any change so that a rename can be
                // announced after saving.
                var currentName = parameter.PersistedName;

                parameter.PostProcessingParameterType = (PostProcessingTypes)ppdv.ViewModel.SelectedParameterType;
                // Hour, minute and second from the dialog form the period; for example, 1, 30, 0
                // gives 01:30:00.
                parameter.Time = new TimeSpan(ppdv.ViewModel.SelectedHour, ppdv.ViewModel.SelectedMinute, ppdv.ViewModel.SelectedSecond);

                // An index of -1 means nothing is selected and leaves both names null; otherwise
                // the broadband sequence at that index supplies the local and internal names.
                var configuration = ppdv.ViewModel.SelectedParameterIndex != -1 ? ppdv.ViewModel.TotalBroadBandSequences[ppdv.ViewModel.SelectedParameterIndex] : null;
                parameter.ParameterName = configuration?.LocalName;
                parameter.ParameterInternalName = configuration?.Name;

                configuration = ppdv.ViewModel.SelectedDifferenceParameterIndex != -1 ? ppdv.ViewModel.TotalBroadBandSequences[ppdv.ViewModel.SelectedDifferenceParameterIndex] : null;
                parameter.DifferenceParameterName = configuration?.LocalName;
                parameter.DifferenceParameterInternalName = configuration?.Name;

                if (parameter.PostProcessingParameterType == PostProcessingTypes.ReportPeriod)
                    parameter.SynchronizeWithMidnight = ppdv.ViewModel.SynchronizeWithMidnight;

                if (parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
                    parameter.Percentile = ppdv.ViewModel.PercentileValue;
                else if (parameter.PostProcessingParameterType == PostProcessingTypes.Lden)
                {
                    // Lden boundaries are stored as seconds since midnight, so 19:00:00 becomes
                    // 68400; each boundary and both penalties are also written into the program
                    // settings.
                    parameter.LdenDayStart = _programSettings.LdenDayStart = (int)new TimeSpan(ppdv.ViewModel.SelectedHourLdenDay, ppdv.ViewModel.SelectedMinuteLdenDay, ppdv.ViewModel.SelectedSecondLdenDay).TotalSeconds;
                    parameter.LdenEveningStart = _programSettings.LdenEveningStart = (int)new TimeSpan(ppdv.ViewModel.SelectedHourLdenEvening, ppdv.ViewModel.SelectedMinuteLdenEvening, ppdv.ViewModel.SelectedSecondLdenEvening).TotalSeconds;
                    parameter.LdenNightStart = _programSettings.LdenNightStart = (int)new TimeSpan(ppdv.ViewModel.SelectedHourLdenNight, ppdv.ViewModel.SelectedMinuteLdenNight, ppdv.ViewModel.SelectedSecondLdenNight).TotalSeconds;
                    parameter.LdenEveningPenalty = _programSettings.LdenEveningPenalty = ppdv.ViewModel.LdenEveningPenaltyValue;
                    parameter.LdenNightPenalty = _programSettings.LdenNightPenalty = ppdv.ViewModel.LdenNightPenaltyValue;

                    // After UpdateName the list is searched by Name and any match is removed
                    // before this parameter is appended. When editing, the match can be this same
                    // object, which then just moves to the end of the list.
                    parameter.UpdateName();
                    var theOtherParameter = parameters.Find(x => x.Name == parameter.Name);
                    if (theOtherParameter != null)
                    {
                        parameters.Remove(theOtherParameter);
                        parameters.Add(parameter);
                    }
                }
                else if (parameter.PostProcessingParameterType == PostProcessingTypes.LdenCNossosParameter)
                {
                    // This type ignores the dialog's times. Day starts at 07:00 (25200 s), evening
                    // and night both start at 22:00 (79200 s), and the night penalty is 10; the
                    // evening penalty is not set here.
                    parameter.LdenDayStart = (int)new TimeSpan(7, 0, 0).TotalSeconds;
                    parameter.LdenEveningStart = (int)new TimeSpan(22, 0, 0).TotalSeconds;
                    parameter.LdenNightStart = (int)new TimeSpan(22, 0, 0).TotalSeconds;
                    parameter.LdenNightPenalty = 10;
                    parameter.UpdateName();

                    var theOtherParameter = parameters.Find(x => x.Name == parameter.Name);
                    if (theOtherParameter != null)
                    {
                        parameters.Remove(theOtherParameter);
                        parameters.Add(parameter);
                    }
                }


                // A new parameter is appended only if no entry already has its Name, so adding a
                // duplicate leaves the list unchanged. An edit that leaves two entries with the
                // same persisted name calls Remove with the edited parameter to collapse them.
                if (addNew && parameters.Find(x => x.Name == parameter.Name) == null)
                    parameters.Add(parameter);
                else if (!addNew && parameters.Count(p => p.PersistedName == parameter.PersistedName) == 2)
                    parameters.Remove(parameter);

                // The whole list is written back first, and only then are the project's
                // compressions updated.
                _projectService.CurrentProject.AddPostProcessingParametersSettings(parameters);
                _projectService.UpdateCompressionsInCurrentProject();

                // Renames are announced only for edits, carrying the old and new persisted names
                // and the new display name.
                if (!addNew && currentName != parameter.PersistedName)
                    Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new PostProcessingNameChangedMessage(this) { OldName = currentName, NewName = parameter.PersistedName, NewLocalName = parameter.Name });
            }
        }

        /// <summary>
        /// Only read here, to stop the Delete key from deleting a parameter while a cell is being
        /// edited; this class never sets it.
        /// </summary>
        public bool IsEditing { get; set; }

        public ICommand DeleteParameterCommand => _deleteParameterCommand ??= new MvxCommand<object>(e =>
        {
            if (SelectedRow != null && AddParameterEnabled)
            {
                var selectedParamterName = (string)SelectedRow.Row.ItemArray[0];
                // The confirmation defaults to No.
                var result = EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", "DeleteParameterInUse"), selectedParamterName),
                    _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);

                if (result == MessageBoxResult.No)
                    return;

                // The remembered name is cleared first so the next rebuild selects the first row
                // instead of the removed one.
                _selectedParameterName = null;
                var parameters = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
                // The index in the table's Rows, not in the sorted view, matches the parameter's
                // position in the list.
                parameters.RemoveAt(_dataTable.Rows.IndexOf(SelectedRow.Row));
                _projectService.CurrentProject.AddPostProcessingParametersSettings(parameters);
                _projectService.UpdateCompressionsInCurrentProject();
            }
        });

        public ICommand ConfigureParameterCommand => _configureParameterCommand ??= new MvxCommand<object>(e =>
        {
            // This still passes through ConfigureParameter's guards, so it can do nothing even
            // with a row selected.
            if (SelectedRow != null)
            {
                ConfigureParameter(false, false);
            }
        });

        public ICommand PreviewKeyDown => _previewKeyDown ??= new MvxCommand<object>(HandlePreviewKeyDown);

        public ICommand ClickHelpCommand => _clickHelpCommand ??= new MvxCommand(() =>
        {
            _helpService.ShowHelp(HelpIdEnums.ENP_postprocessingpara_window);
        });

        private void HandlePreviewKeyDown(object e)
        {
            var args = e as KeyEventArgs;
            if (args != null && args.Key == Key.Delete && !IsEditing)
            {
                DeleteParameterCommand.Execute(null);
                // Marking the key handled stops the event from routing further after the delete.
                args.Handled = true;
            }
        }
    }
}
