using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The partitions table of the building acoustics setup: one row per partition (source room,
    /// receiving room, area, test type, standard). Edits go into the project's partitions and are
    /// announced with a PartitionChanged message. Column headers are the localized column names.
    /// </summary>
    public class SetupPartitionViewModel : BaseViewModel
    {
        /// <summary>Square metres to square feet.</summary>
        private const float SquareFeetPerSquareMeter = 10.76391042f;

        private readonly IProjectService _projectService;
        private readonly IMvxMessenger _messenger;
        private readonly IProgramSettings _programSettings;
        private readonly IList<StandardEntry> _standardList;
        private DataTable _dataTable = new();
        private string _volumeUnit = "{0}";
        private string _areaUnit = "{0}";
        private int _minTableWidth;
        private bool _allowDrag;

        public event EventHandler<FieldGotFocusEvenArgs> CellSelectedEvent;

        public Window? ParentWindow { get; set; }

        /// <summary>The partitions shown; the same objects as the project's partitions.</summary>
        public MvxObservableCollection<Partition> Partitions { get; } = new();

        /// <summary>The rooms a partition can be set between.</summary>
        public MvxObservableCollection<Room> Rooms { get; } = new();

        public DataView DataTableSource => _dataTable.DefaultView;

        public int MinTableWidth
        {
            get => _minTableWidth;
            private set => SetProperty(ref _minTableWidth, value);
        }

        /// <summary>Rows may be dragged (onto the measurement plan order).</summary>
        public bool AllowDrag
        {
            get => _allowDrag;
            set => SetProperty(ref _allowDrag, value);
        }

        /// <summary>Header formats; {0} is the localized column name.</summary>
        public string VolumeUnit
        {
            get => _volumeUnit;
            set => SetProperty(ref _volumeUnit, value);
        }

        public string AreaUnit
        {
            get => _areaUnit;
            set => SetProperty(ref _areaUnit, value);
        }

        public SetupPartitionViewModel(IProjectService projectService, IMvxTextProvider textProvider, IMvxMessenger messenger, IProgramSettings programSettings) : base(textProvider)
        {
            _projectService = projectService;
            _messenger = messenger;
            _programSettings = programSettings;
            _standardList = GetStandardList(textProvider);
        }

        /// <summary>
        /// Every standard once per test type (Airborne, Impact, Facade), named by its localized
        /// text; a missing text ("!key") falls back to the standard's list name.
        /// </summary>
        public static IList<StandardEntry> GetStandardList(IMvxTextProvider textProvider)
        {
            var list = new List<StandardEntry>();
            foreach (KeyValuePair<string, SuppStd> standard in ResultCalculations.StandardList)
            {
                foreach (SuppTask task in new[] { SuppTask.Airborne, SuppTask.Impact, SuppTask.Facade })
                {
                    string text = textProvider.GetText(string.Empty, string.Empty, $"{standard.Value}{task}");
                    list.Add(new StandardEntry(text.StartsWith("!") ? standard.Key : text, standard.Value, task));
                }
            }
            return list;
        }

        public void SetMinTableWidth(int width) => MinTableWidth = width;

        /// <summary>Rebuilds the table from Partitions (the table does not follow list changes).</summary>
        public void RefreshTable()
        {
            SuppStd? standard = _projectService.CurrentProject?.AppSetup?.Standard;
            var table = new DataTable();
            table.Columns.Add("ID", typeof(int));
            table.Columns.Add(GetText("SourceRoom"), typeof(string));
            table.Columns.Add(GetText("ReceivingRoom"), typeof(string));
            table.Columns.Add(string.Format(AreaUnit, GetText("PartitionArea")), typeof(string));
            table.Columns.Add(GetText("TestType"), typeof(string));
            table.Columns.Add(GetText("Standard"), typeof(string));
            foreach (Partition partition in Partitions)
            {
                table.Rows.Add(partition.PartitionID,
                    partition.TestType == SuppTask.Facade ? string.Empty : partition.SourceRoom?.Name,
                    partition.ReceiverRoom?.Name, FormatArea(partition.Area), GetText(partition.TestType.ToString()),
                    _standardList.FirstOrDefault(s => s.Standard == standard && s.TestType == partition.TestType)?.Name ?? string.Empty);
            }
            _dataTable = table;
            RaisePropertyChanged(nameof(DataTableSource));
        }

        /// <summary>Called by the view when a cell of the named column gets the focus.</summary>
        public void CellSelected(string columnName) => CellSelectedEvent?.Invoke(this, new FieldGotFocusEvenArgs(columnName));

        /// <summary>
        /// Writes an edited cell (column 1 source room, 2 receiving room by room name, 3 area)
        /// into the partition with the given ID. An invalid area shows the error and keeps the old
        /// value.
        /// </summary>
        public void CellEdited(object newValue, int partitionId, int columnIndex)
        {
            Partition? partition = Partitions.FirstOrDefault(p => p.PartitionID == partitionId);
            string text = newValue?.ToString() ?? string.Empty;
            if (partition == null)
                return;
            switch (columnIndex)
            {
                case 1:
                case 2:
                    Room? room = Rooms.FirstOrDefault(r => r.Name == text);
                    if (room == null)
                    {
                        RefreshTable();
                        return;
                    }
                    if (columnIndex == 1)
                        partition.SourceRoom = room;
                    else
                        partition.ReceiverRoom = room;
                    break;
                case 3:
                    bool imperial = _programSettings.UseImperialUnits;
                    float area = float.NaN;
                    if (!string.IsNullOrEmpty(text) && !(float.TryParse(text, out area) && Partition.ValidateArea(area, imperial)))
                    {
                        EnvMessageBox.Show(ParentWindow, Partition.ErrorMessage(imperial), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        RefreshTable();
                        return;
                    }
                    // The project keeps square metres.
                    partition.Area = imperial ? area / SquareFeetPerSquareMeter : area;
                    break;
                default:
                    return;
            }
            _projectService.CurrentProject?.SaveMetaData(MeasurementsReuse.Reuse);
            RefreshTable();
            _messenger.Publish(new ParameterChangedMessage(this, ParameterChanged.PartitionChanged, partition));
        }

        private string FormatArea(float area) =>
            float.IsNaN(area) ? string.Empty : (_programSettings.UseImperialUnits ? area * SquareFeetPerSquareMeter : area).ToString("0.#");
    }
}
