/*
 * Backs a grid of post-processing parameters for the current project. GenerateTable rebuilds a
 * one-column DataTable of parameter names whenever the project service or the program language
 * changes, keeps the user's sort order and selects the previously selected name again. The add,
 * edit and delete paths read the project's parameter list, change it, write it back with
 * AddPostProcessingParametersSettings and then call UpdateCompressionsInCurrentProject. A row's
 * index in the table is used directly as the index into that list, so both must stay in the same
 * order. Renaming an existing parameter publishes a message with the old and new names.
 */
using System;
using System.Data;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    public class PostProcessingSettingsViewModel : MvxNotifyPropertyChanged
    {
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// Replaced by a new instance on every GenerateTable call; rows are added in the order
        /// ReadPostProcessingParametersSettings returns them, which lets a row index map to a list
        /// index.
        /// </summary>
        private DataTable _dataTable;
        private string _localizableString;
        /// <summary>
        /// Name from column 0 of the selected row, cached so that the selection can be restored
        /// after the table is rebuilt.
        /// </summary>
        private string _selectedParameterName;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public DataView Parameters
        {
            // Because the table is replaced on each rebuild, this view object changes too, which
            // is why GenerateTable raises PropertyChanged for Parameters at its end.
            get => _dataTable.DefaultView;
        }

        public PostProcessingSettingsViewModel(
            IProjectService projectService,
            IMvxTextProvider textProvider)
        {
            // ReSharper disable once MergeConditionalExpression
            if (projectService == null) return;
            // When projectService is null, the early return above skips all of this setup, so no
            // table is created and no events are subscribed.
            _projectService = projectService;

            _textProvider = textProvider;
            _projectService.PropertyChanged += ProjectService_PropertyChanged;

            //Language management
            var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            programSettings.LanguageChanged += (sender, args) =>
            {
                GenerateTable();
            };
            // The table must exist before the first GenerateTable call, because it reads
            // Parameters, which dereferences _dataTable.
            _dataTable = new DataTable();
            GenerateTable();
        }

        public bool IsExpanded { get; set; } = false;

        private DataRowView _selectedRow;
        public DataRowView SelectedRow
        {
            get
            { return _selectedRow; }
            set
            {
                // After storing the row, its name is cached so that GenerateTable can find the
                // same parameter again; a null row clears the cache.
                SetProperty(ref _selectedRow, value);
                if (_selectedRow != null)
                    _selectedParameterName = (string)_selectedRow.Row.ItemArray[0];
                else
                    _selectedParameterName = null;
            }
        }

        private void ProjectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            GenerateTable();
            // Add is enabled only when the service is idle and a current project has at least one
            // measurement, the same condition GenerateTable applies.
            AddParameterEnabled = !_projectService.IsBusy &&
                                  _projectService.CurrentProject != null &&
                                  _projectService.CurrentProject.Measurements.Count > 0;
        }

        private void GenerateTable()
        {
            // Captured before the table is replaced, because the new table's view starts unsorted;
            // it is applied again below.
            var sortingOrder = Parameters?.Sort;
            _dataTable = new DataTable();
            _dataTable.Columns.Clear();
            _dataTable.Rows.Clear();
            _dataTable.Columns.Add("Name");

            if (_projectService.CurrentProject != null && _projectService.CurrentProject.Measurements.Count > 0)
            {
                // Each parameter contributes one row holding its Name.
                var posts = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
                foreach (var post in posts)
                {
                    _dataTable.Rows.Add(post.Name);
                }

                AddParameterEnabled = !_projectService.IsBusy;
            }
            else
            {
                AddParameterEnabled = false;
            }

            if(!string.IsNullOrEmpty(sortingOrder))
                Parameters.Sort = sortingOrder;

            // Example: if "LAeq" was selected and is still present, it is selected again; if it is
            // missing or the cached name was cleared, the first row in view order is selected.
            // When the view is empty, SelectedRow is left unchanged.
            if (Parameters.Count > 0)
            {
                bool found = false;
                if (!string.IsNullOrEmpty(_selectedParameterName))
                {
                    foreach (var param in Parameters)
                    {
                        var dv = param as DataRowView;

                        string itemValue = (string)dv?.Row.ItemArray[0];
                        if (_selectedParameterName.Equals(itemValue))
                        {
                            SelectedRow = dv;
                            found = true;
                            break;
                        }
                    }
                }

                // SelectedRow can still refer to a row of the previous table, so a row is assigned
                // whenever no match was found.
                if (SelectedRow == null || !found)
                    SelectedRow = Parameters[0];
            }

            RaisePropertyChanged(nameof(Parameters));
        }

        private System.Windows.Input.ICommand _autoGeneratingColumnCommand;
        public System.Windows.Input.ICommand AutoGeneratingColumnCommand
        {
            get
            {
                return _autoGeneratingColumnCommand ??
                       (_autoGeneratingColumnCommand = new MvxCommand<object>(e =>
                       {
                           var args = e as System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs;
                           if (args == null) return;
                           // The header text is looked up using the column name ("Name") as the
                           // text key.
                           args.Column.Header = _textProvider.GetText("", "", args.PropertyName);
                           args.Column.MinWidth = 5000;
                       }));
            }
        }

        private System.Windows.Input.ICommand _addParameterCommand;
        public System.Windows.Input.ICommand AddParameterCommand
        {
            get
            {
                return _addParameterCommand ??
                       (_addParameterCommand = new MvxCommand<object>(e =>
                       {
                           // Adding goes through the same dialog path as editing, but starts from
                           // default values.
                           ConfigureParameter(true);
                       }));
            }
        }

        private bool _addParameterEnabled = false;
        public bool AddParameterEnabled
        {
            get => _addParameterEnabled;
            set
            {
                SetProperty(ref _addParameterEnabled, value);
            }
        }

        private System.Windows.Input.ICommand _mouseDoubleClickCommand;
        public System.Windows.Input.ICommand MouseDoubleClickCommand
        {
            get
            {
                return _mouseDoubleClickCommand ??
                       (_mouseDoubleClickCommand = new MvxCommand<object>(e =>
                       {
                           var args = e as System.Windows.Input.MouseButtonEventArgs;
                           var grid = args?.Source as BKDataGrid;
                           // The command acts only when the event came from a BKDataGrid and a row
                           // is selected; it then opens that row's parameter for editing.
                           if (args == null || grid == null)
                               return;
                           if (SelectedRow == null) return;
                           ConfigureParameter(false);
                       }));
            }
        }

        /// <summary>
        /// Opens the details dialog, either on a new parameter or on the list entry at the selected
        /// row's table index. When the dialog returns true, it copies the chosen type, time and
        /// parameters back, saves the whole list to the project and refreshes compressions. A
        /// current project is required, and in edit mode SelectedRow must belong to the current
        /// table.
        /// </summary>
        private void ConfigureParameter(bool addNew)
        {
            var posts = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
            var editedPost = new PostProcessingParameter();
            if (addNew)
            {
                // Defaults for a new parameter: instantaneous LAeq over 20 minutes.
                editedPost.PostProcessingParameterType = PostProcessingTypes.Instanteneous;
                editedPost.Time = TimeSpan.FromMinutes(20);
                editedPost.ParameterName = "LAeq";
                editedPost.ParameterInternalName = "LAeq";
            }
            else
                editedPost = posts[this._dataTable.Rows.IndexOf(SelectedRow.Row)];

            var dlg = new Views.PostProcessingDetailsView(MainWindow.TheMainWindow, editedPost);
            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true applies the dialog's
            // values, so nothing below runs on cancel.
            if (result != null && result.Value)
            {
                // The persisted name is captured before the fields change, so that a rename can be
                // detected afterwards.
                var previousName = editedPost.PersistedName;
                editedPost.PostProcessingParameterType = (PostProcessingTypes)dlg.ViewModel.SelectedParameterType;
                // Example: hour 0, minute 20 and second 0 give a 20-minute TimeSpan.
                editedPost.Time = new TimeSpan(dlg.ViewModel.SelectedHour, dlg.ViewModel.SelectedMinute, dlg.ViewModel.SelectedSecond);
                // An index of -1 means nothing is selected, so both names become null; the
                // difference parameter below follows the same rule.
                var param = dlg.ViewModel.SelectedParameterIndex != -1 ? dlg.ViewModel.TotalBroadBandSequences[dlg.ViewModel.SelectedParameterIndex] : null;
                editedPost.ParameterName = param?.LocalName;
                editedPost.ParameterInternalName = param?.Name;
                param = dlg.ViewModel.SelectedDifferenceParameterIndex != -1 ? dlg.ViewModel.TotalBroadBandSequences[dlg.ViewModel.SelectedDifferenceParameterIndex] : null;
                editedPost.DifferenceParameterName = param?.LocalName;
                editedPost.DifferenceParameterInternalName = param?.Name;

                // In edit mode editedPost was taken from posts, so only a new parameter has to be
                // appended before the list is saved.
                if (addNew)
                {
                    posts.Add(editedPost);

                }

                _projectService.CurrentProject.AddPostProcessingParametersSettings(posts);
                _projectService.UpdateCompressionsInCurrentProject();
                // Only a rename of an existing parameter is announced; subscribers receive the old
                // and new persisted names and the new display name.
                if(!addNew && previousName != editedPost.PersistedName)
                    Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new PostProcessingNameChangedMessage(this)
                    {
                        OldName = previousName,
                        NewName = editedPost.PersistedName,
                        NewLocalName = editedPost.Name
                    });
            }
        }

        /// <summary>
        /// While true, PreviewKeyDown lets the Delete key through instead of deleting the selected
        /// parameter.
        /// </summary>
        public bool IsEditing { get; set; }

        private System.Windows.Input.ICommand _deleteParameterCommand;
        public System.Windows.Input.ICommand DeleteParameterCommand
        {
            get
            {
                return _deleteParameterCommand ??
                       (_deleteParameterCommand = new MvxCommand<object>(e =>
                       {
                           // Deleting requires a selected row and the same project condition that
                           // enables adding; the user must then confirm, and No is the default
                           // button.
                           if (SelectedRow != null && AddParameterEnabled)
                           {
                               var nameParameter = (string)SelectedRow.Row.ItemArray[0];
                               var result = EnvMessageBox.Show(MainWindow.TheMainWindow,
                                    string.Format(_textProvider.GetText("", "", "DeleteParameterInUse"), nameParameter),
                                    _textProvider.GetText("", "", "Warning"),
                                    System.Windows.MessageBoxButton.YesNo,
                                    BKMessageBoxIcons.Warning,
                                    System.Windows.MessageBoxResult.No
                                    );
                               // ReSharper disable once ConvertIfStatementToSwitchStatement
                               if (result == System.Windows.MessageBoxResult.No) return;

                                // Clearing the cached name makes the next rebuild select the first
                                // row instead of searching for the removed one.
                                _selectedParameterName = null;
                               var posts = _projectService.CurrentProject.ReadPostProcessingParametersSettings();
                               // The row's index in the table equals its index in the list because
                               // rows were added in list order; the view's sort order does not
                               // change it.
                               posts.RemoveAt(this._dataTable.Rows.IndexOf(SelectedRow.Row));
                               _projectService.CurrentProject.AddPostProcessingParametersSettings(posts);
                               _projectService.UpdateCompressionsInCurrentProject();
                           }
                       }));
            }
        }

        private System.Windows.Input.ICommand _configureParameterCommand;
        public System.Windows.Input.ICommand ConfigureParameterCommand
        {
            get
            {
                return _configureParameterCommand ??
                       (_configureParameterCommand = new MvxCommand<object>(e =>
                       {
                           if (SelectedRow != null)
                           {
                               ConfigureParameter(false);
                           }
                       }));
            }
        }

        private System.Windows.Input.ICommand _previewKeyDown;

        public System.Windows.Input.ICommand PreviewKeyDown
        {
            get
            {
                return _previewKeyDown ??
                       (_previewKeyDown = new MvxCommand<object>(e =>
                       {
                           var args = e as System.Windows.Input.KeyEventArgs;
                           // Marking the event handled stops further handling of the Delete key
                           // once the command has run.
                           if (args?.Key == System.Windows.Input.Key.Delete && !IsEditing)
                           {
                               DeleteParameterCommand.Execute(null);
                               args.Handled = true;
                           }
                       }));
            }
        }
    }
}
