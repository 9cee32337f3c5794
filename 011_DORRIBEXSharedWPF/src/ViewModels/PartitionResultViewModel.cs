/*
 * Shows a results grid for the partitions under the selected tree node, with a computed measured
 * level per partition and user-editable area, target parameter, target level and notes. Selecting
 * a node or becoming visible runs UpdateView, which gathers the partitions, rebuilds
 * PartitionResultItems and then regenerates the DataTable whose DefaultView the grid binds to.
 * Building each item recalculates the project's single-number values. This mutates the current
 * project's rooms, averages and single values, and the static formulas in ResultCalculation. Cell
 * edits come back through ParameterChanged, which either reruns the full pipeline or only
 * refreshes the existing rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class PartitionResultViewModel : BaseViewModel, IDisposable
{
	public DataGrid DataTable { get; set; } = null!;

	public MvxObservableCollection<StandardEntry> StandardList { get; }

	public MvxObservableCollection<PartitionResultItem> PartitionResultItems { get; } = new();

	private readonly IProgramSettings _programsettings;
	private readonly IProjectService _projectService;
	private readonly IMvxTextProvider _textProvider;

	private string _localizableString;
	private string _areaUnit;
	private TreeViewNode? _selectedNode;
	public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

	public string AreaUnit { get => _areaUnit; set => SetProperty(ref _areaUnit, value); }

	/// <summary>
	/// Reassigning the same node is ignored, so no recalculation runs; any new node triggers
	/// UpdateView.
	/// </summary>
	public TreeViewNode? SelectedNode
	{
		get => _selectedNode;
		set
		{
			if(_selectedNode == value)
				return;
            _selectedNode = value;
            UpdateView();
		}
	}

    /// <summary>
    /// UpdateView does nothing while IsVisible is false, so it runs after ViewAppeared rather than
    /// before it.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if(visible)
        {
            ViewAppeared();
            UpdateView();
        }
        else
            ViewDisappeared();
    }
    /// <summary>
    /// Only edits raised by the calculation or frequency settings view models cause a rebuild;
    /// events from any other sender are ignored.
    /// </summary>
    public void CalculationPropertyManuallyModified(object sender, EventArgs e)
	{
		if(sender is not CalculationSettingsViewModel && sender is not FrequencySettingsViewModel)
			return;
		UpdateView();
	}


	/// <summary>
	/// GenerateTable runs here so _dataTable and DataTableSource exist before any binding reads
	/// them. PartitionResultItems is still empty, so the first table has columns but no rows.
	/// </summary>
	public PartitionResultViewModel(IProjectService projectService, IProgramSettings programsettings, IMvxTextProvider textProvider) : base(textProvider)
	{
		_projectService = projectService;
		_textProvider = textProvider;
		_programsettings = programsettings;
		_programsettings.LanguageChanged += LanguageChanged;
		_programsettings.UseImperialUnitsChanged += FormatChanged;
		_programsettings.UncertaintyChanged += FormatChanged;
        StandardList = new MvxObservableCollection<StandardEntry>(SetupPartitionViewModel.GetStandardList(textProvider));

		SetUnits();
		GenerateTable();
	}

	/// <summary>
	/// The area cell value and the uncertainty text depend on these settings, so the whole table is
	/// rebuilt from the existing items without recalculating them.
	/// </summary>
	private void FormatChanged(object sender, EventArgs e)
	{
		SetUnits();
		GenerateTable();
	}

	/// <summary>
	/// AreaUnit is a format string whose {0} is later filled with the localized column title by
	/// AutoGeneratingColumnCommand, giving a header such as the area text followed by the unit in
	/// brackets.
	/// </summary>
	private void SetUnits()
	{
		AreaUnit = _programsettings.UseImperialUnits ? "{0} [" + GetText("SquareFeet") + "]" : "{0} [" + GetText("SquareMeter") + "]";
	}
	/// <summary>
	/// Only LocalizableString is re-raised; column headers keep their old language until the grid
	/// regenerates its columns.
	/// </summary>
	private void LanguageChanged(object sender, EventArgs e)
	{
		RaisePropertyChanged(nameof(LocalizableString));
	}


    private DataTable _dataTable;
	public DataView DataTableSource => _dataTable.DefaultView;

	/// <summary>
	/// Recalculates one partition's values by reconfiguring the shared current project for that
	/// partition. Facade tests pass no source room, and First throws if no room matches the stored
	/// name. It reloads the averages and keys the calculation on the first average whose
	/// ParameterName equals the configured CalculateUsing value. Without such an average, or when
	/// CalculationStatus is not its default, the returned dictionary is empty.
	/// </summary>
	private Dictionary<ParameterConfiguration, float> CalculateSingleValue(PartitionResultItem partitionResultItem)
	{
        Dictionary<ParameterConfiguration, float> calculatedValues = new Dictionary<ParameterConfiguration, float>();
        IProject project = _projectService.CurrentProject;
        project.SetRoomsAndTestType(partitionResultItem.TestType == BACalculation.SuppTask.Facade ? null : project.Rooms.First(x => x.Name == partitionResultItem.SourceRoom), project.Rooms.First(x => x.Name == partitionResultItem.ReceivingRoom), partitionResultItem.TestType, false);
        project.Averages.Clear();
        PELTAVELStorageService.LoadCalculatedAverages(project);
        KeyValuePair<ParameterConfiguration, CPBSpectrum> firstAverage = project.Averages.FirstOrDefault(v => v.Value.ParameterName == project.AppSetup.CalculateUsing.ToString());
        if (firstAverage.Value == null)
            return calculatedValues;

		// ResultCalculation keeps one formula per test type, so the formula matching this
		// partition's test type is synced from the project setup before calculating.
		switch(partitionResultItem.TestType)
		{
			case BACalculation.SuppTask.Impact:
				if(ResultCalculation.ImpactFormula != project.AppSetup.ImpactFormula)
					ResultCalculation.ImpactFormula = project.AppSetup.ImpactFormula;
                break;
            case BACalculation.SuppTask.Facade:
                if(ResultCalculation.FacadeFormula != project.AppSetup.FacadeFormula)
                    ResultCalculation.FacadeFormula = project.AppSetup.FacadeFormula;
                break;
			default:
				if(ResultCalculation.Formula != project.AppSetup.Formula)
					ResultCalculation.Formula = project.AppSetup.Formula;
				break;
		}

		var (paramConfigurations, _) = SingleParametersViewModel.GetParameterConfigurations(project.AppSetup, partitionResultItem.Partition, TextProvider, project);
        project.SingleValues.Clear();

        // Every parameter configuration is seeded with NaN; ResultCalculations fills the ones it
        // can compute, so a value left at NaN marks a parameter this measurement cannot supply.
        if(ResultCalculation.CalculationStatus == default)
        {
            foreach(ParameterConfiguration paramConfiguration in paramConfigurations)
                calculatedValues.Add(paramConfiguration, float.NaN);
            ResultCalculation.ResultCalculations(project, firstAverage.Key?.AxisConfiguration?.AxisDescriptor, calculatedValues);
        }
        return calculatedValues;
	}

    /// <summary>
    /// All the work runs on the main thread because it touches the cursor and bound collections.
    /// The finally block still rebuilds the items and the table, and resets the wait cursor, if
    /// gathering the partitions throws. In that case only the partitions gathered up to that point
    /// are shown.
    /// </summary>
    private void UpdateView()
	{
		if(!IsVisible)
            return;
        InvokeOnMainThread(() =>
		{
            List<Partition> selectedPartitions = new List<Partition>();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                GetSelectedPartitions(selectedPartitions);
            }
            finally
            {
                GeneratePartitionsResultItems(selectedPartitions);
                GenerateTable();

                Mouse.OverrideCursor = null;
			}
        }, true);
    }

	/// <summary>
	/// Item order comes from CreatePartitionsList with the project's PartitionOrder, not from
	/// selection order.
	/// </summary>
	public void GeneratePartitionsResultItems(List<Partition> selectedPartitions)
	{
		PartitionResultItems.Clear();
		IProject? project = _projectService.CurrentProject;

        if(project != null)
        {
            // With 1 dB increments of the reference curve, values show 0 decimals; any other
            // increment shows 1 decimal.
            int precision = _projectService.CurrentProject.AppSetup.RefCurveIncrement == BACalculation.Precision.onedB ? 0 : 1;

            List<PartitionDragObject> partitionsList = GeneralHelper.CreatePartitionsList(selectedPartitions, _projectService.CurrentProject.AppSetup.PartitionOrder, TextProvider);
            foreach(PartitionDragObject item in partitionsList)
            {
                Partition partition = selectedPartitions.FirstOrDefault(x => x.PartitionID == item.ID);
                PartitionResultItem partitionResultItem = new (_textProvider, _projectService.CurrentProject, _programsettings, partition, precision);
                Dictionary<ParameterConfiguration, float> values = CalculateSingleValue(partitionResultItem);
                // The target parameter choices are every computed (non-NaN) parameter except
                // SumUnfDev. Example: A = 52, SumUnfDev = 8 and B = NaN give the list [A].
                List<string> parameterList = values.Aggregate(new List<string>(), (parameterList, s) =>
                {
                    if(!float.IsNaN(s.Value) && s.Key.Name != "SumUnfDev")
                        parameterList!.Add(s.Key.LocalName!);
                    return parameterList;
                });
                partitionResultItem.TargetParameter.ParameterTypes.AddRange(parameterList);
                // A stored target parameter is kept only if it is in the list; otherwise the first
                // choice is used, or null when the list is empty. The result is written back to
                // the partition. In the example, a stored B becomes A and the measured level is
                // 52.
                partitionResultItem.TargetParameter.TargetParameter = !string.IsNullOrEmpty(partition.TargetParameter) && parameterList.Contains(partition.TargetParameter) ? partition.TargetParameter : parameterList.FirstOrDefault();
                partition.TargetParameter = partitionResultItem.TargetParameter.TargetParameter;

                KeyValuePair<ParameterConfiguration, float> paramAndValue = values.FirstOrDefault(x => x.Key.LocalName == partition.TargetParameter);
                // NaN when no computed value matches the chosen target parameter, including when
                // the calculation returned nothing.
                partitionResultItem.MeasuredLevelValue = paramAndValue.Key == null ? double.NaN : paramAndValue.Value;

                PartitionResultItems.Add(partitionResultItem);
			}
		}
	}

    /// <summary>
    /// Appends to the caller's list rather than replacing it. A Partitions node contributes the
    /// partitions of each of its child nodes, and a single test-type node contributes its own
    /// partitions. A null node or any other node type adds nothing.
    /// </summary>
    public void GetSelectedPartitions(List<Partition> selectedPartitions)
    {
        if(SelectedNode?.Type == NodeType.Partitions)
        {
            foreach(TreeViewNode subNode in SelectedNode.Subnodes)
            {
                List<Partition> maybeSELECTEDPARTITIONS = GetPartitionsFromTestType(subNode);
                selectedPartitions.AddRange(maybeSELECTEDPARTITIONS);
            }
        }
        else if (SelectedNode?.Type == NodeType.Airborne || SelectedNode?.Type == NodeType.Impact || SelectedNode?.Type == NodeType.Facade)
        {
            List <Partition> maybeSELECTEDPARTITIONS  = GetPartitionsFromTestType(SelectedNode);
            selectedPartitions.AddRange(maybeSELECTEDPARTITIONS);
        }
    }

    /// <summary>
    /// Only direct children whose NodeObject is a Partition are taken; null children and other node
    /// objects are skipped.
    /// </summary>
    private static List<Partition> GetPartitionsFromTestType(TreeViewNode treeViewNode)
    {
        return treeViewNode.Subnodes.Aggregate(new List<Partition>(), (nodeList, s) =>
        {
            if(s?.NodeObject is Partition p)
                nodeList!.Add(p);
            return nodeList;
        });
    }

    /// <summary>
    /// Values are added in the column order set by GenerateTable, and must stay aligned with it.
    /// Facade rows leave the source room empty. The standard name comes from the entry matching
    /// both the project's standard and the row's test type, or an empty string if none matches.
    /// </summary>
    private void UpdateTable()
    {
        _dataTable.Rows.Clear();
        foreach(PartitionResultItem partitionResultItem in PartitionResultItems)
        {
            _dataTable.Rows.Add(partitionResultItem.ID, partitionResultItem.TestType == BACalculation.SuppTask.Facade ? null : partitionResultItem.SourceRoom, partitionResultItem.ReceivingRoom, _programsettings.UseImperialUnits ? partitionResultItem.PartitionAreaImperialUnit : partitionResultItem.PartitionArea,
                                    GetText(partitionResultItem.TestType.ToString()), StandardList.FirstOrDefault(x => x.Standard == _projectService.CurrentProject.AppSetup.Standard && x.TestType == partitionResultItem.TestType)?.Name ?? string.Empty,
                                    partitionResultItem.TargetParameter, partitionResultItem.TargetLevel, partitionResultItem.MeasuredLevel, partitionResultItem.Difference, partitionResultItem.PassFail, partitionResultItem.Uncertainty, partitionResultItem.Notes);
        }
        // The view reference stays the same while its rows change, so the change is raised
        // explicitly for the grid to refresh.
        RaisePropertyChanged(nameof(DataTableSource));
    }

    /// <summary>
    /// Column positions are relied on by index in UpdateTableValues and ParameterChanged: 0 ID, 3
    /// area, 6 target parameter, 7 target level, 8 to 11 results, 12 notes. Column names double as
    /// the text keys for the headers.
    /// </summary>
    private void GenerateTable()
    {
        _dataTable = new DataTable();
        _dataTable.Columns.Clear();

        _dataTable.Columns.Add("ID", typeof(int));
        _dataTable.Columns.Add("SourceRoom", typeof(string));
        _dataTable.Columns.Add("ReceivingRoom", typeof(string));
        _dataTable.Columns.Add("PartitionArea", typeof(Models.ValueDouble));
        _dataTable.Columns.Add("TestType", typeof(string));
        _dataTable.Columns.Add("Standard", typeof(string));
        _dataTable.Columns.Add("TargetParameter", typeof(ComboboxCell));
        _dataTable.Columns.Add("TargetLevel", typeof(Models.ValueDouble));
        _dataTable.Columns.Add("MeasuredLevel", typeof(string));
        _dataTable.Columns.Add("Difference", typeof(string));
        _dataTable.Columns.Add("PassFail", typeof(int));
        _dataTable.Columns.Add("Uncertainty", typeof(string));
        _dataTable.Columns.Add("Notes", typeof(StringCell));

        UpdateTable();
    }
    /// <summary>
    /// Refreshes the editable and result cells of existing rows in place, matching each row to its
    /// item by the ID in column 0. Rows without a matching item keep their contents, and the rooms,
    /// test type and standard columns are never touched.
    /// </summary>
    private void UpdateTableValues()
    {
        foreach(DataRow row in _dataTable.Rows)
        {
            PartitionResultItem? partitionResultItem = PartitionResultItems.FirstOrDefault(x => x.ID == (int)row.ItemArray[0]!);
            if(partitionResultItem != null)
            {
                row.SetField(3, _programsettings.UseImperialUnits ? partitionResultItem.PartitionAreaImperialUnit : partitionResultItem.PartitionArea);
                row.SetField(6, partitionResultItem.TargetParameter);
                row.SetField(7, partitionResultItem.TargetLevel);
                row.SetField(8, partitionResultItem.MeasuredLevel);
                row.SetField(9, partitionResultItem.Difference);
                row.SetField(10, partitionResultItem.PassFail);
                row.SetField(11, partitionResultItem.Uncertainty);
                row.SetField(12, partitionResultItem.Notes);
            }
        }
        RaisePropertyChanged(nameof(DataTableSource));
    }


    /// <summary>
    /// Set while ParameterChanged applies an edit on the main thread.
    /// </summary>
    public bool IsUpdatingTable { get; set; }

    public bool IsEditing { get; set; } = false;

	/// <summary>
	/// Rewrites the cells from the items, discarding whatever the user typed but did not commit.
	/// </summary>
	public void EscapePressed()
	{
		UpdateTableValues();
    }

    /// <summary>
    /// Edits to the ID column, or for IDs without both a result item and a project partition, are
    /// ignored. Area and target-parameter changes alter the calculation and rerun UpdateView.
    /// Target level and notes edits save the metadata and only refresh the row values.
    /// </summary>
    public void ParameterChanged(object newParameter, int id, int columnIndex)
    {
        bool parameterChanged = false;
        PartitionResultItem? partitionResultItem = PartitionResultItems.FirstOrDefault(x => x.ID == id);
        if(partitionResultItem == null)
            return;
        Partition? projectPartition = _projectService.CurrentProject.Partitions.FirstOrDefault(x => x.PartitionID == partitionResultItem.ID);
        if(projectPartition == null || columnIndex == 0)
            return;

        InvokeOnMainThreadAsync(() =>
        {
            IsUpdatingTable = true;
            Mouse.OverrideCursor = Cursors.Wait;
            switch(columnIndex)
            {
                case 3: // Area
                    float partitionArea = float.NaN;
                    // An empty entry skips parsing and is accepted with the area left at NaN.
                    // Otherwise the text must parse and pass ValidateArea for the current unit
                    // system.
                    if(string.IsNullOrEmpty(newParameter.ToString()) || float.TryParse(newParameter.ToString(), out partitionArea)  && Partition.ValidateArea(partitionArea, _programsettings.UseImperialUnits))
                    {
                        if(_programsettings.UseImperialUnits)
                        {
                            // Areas are stored in square metres, so imperial input is divided by
                            // the square feet per square metre; 107.6391042 ft² becomes 10 m².
                            float areaToSI = (float)(partitionArea / 10.76391042);
                            partitionResultItem.PartitionArea = new Models.ValueDouble(areaToSI);
                            projectPartition.Area = areaToSI;
                        }
                        else
                        {
                            partitionResultItem.PartitionArea = new Models.ValueDouble(partitionArea);
                            projectPartition.Area = partitionArea;
                        }
                        parameterChanged = true;
                    }
                    else
                    {
                        // The wait cursor is cleared before the modal dialog so the user is not
                        // shown a busy cursor while answering it.
                        Mouse.OverrideCursor = null;
                        EnvMessageBox.Show(Partition.ErrorMessage(_programsettings.UseImperialUnits), GetText("Error"), MessageBoxButton.OK, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning);
                    }
                    break;
                case 4: // Test type
                case 5: // Standard
                    break;
                case 6: // Target parameter
                    if(newParameter is string newParameterString && !string.IsNullOrEmpty(newParameterString))
                    {
                        projectPartition.TargetParameter = partitionResultItem.TargetParameter.TargetParameter = newParameterString;
                        parameterChanged = true;
                    }
                    break;
                case 7: // Target value
                    float targetValue = float.NaN;
                    // An empty entry clears the target to NaN; unparsable text shows the error
                    // message and leaves the values unchanged.
                    if(string.IsNullOrEmpty(newParameter.ToString()) || float.TryParse(newParameter.ToString(), out targetValue))
                    {
                        partitionResultItem.TargetLevel = new Models.ValueDouble(targetValue);
                        projectPartition.Target = targetValue;
                        _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.PartialDueToAppSetup);
                    }
                    else
                    {
                        Mouse.OverrideCursor = null;
                        EnvMessageBox.Show(Partition.ErrorMessage(_programsettings.UseImperialUnits), GetText("Error"), MessageBoxButton.OK, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning);
                    }
                    break;
                case 12: // Notes
                    if(newParameter is string newNoteString)
                    {
                        projectPartition.Note = newNoteString;
                        partitionResultItem.Notes.StringValue = newNoteString;
                        _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.PartialDueToAppSetup);
                    }
                    break;
            }
            if(parameterChanged)
                UpdateView();
            else
                UpdateTableValues();
            IsUpdatingTable = false;
            Mouse.OverrideCursor = null;
        }, true);
    }


    private ICommand _autoGeneratingColumnCommand;
    public ICommand AutoGeneratingColumnCommand
    {
        get
        {
            // The command is created on first access and reused. ID is hidden, the area header
            // gets its unit through AreaUnit, and every other header is the localized column name.
            return _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>(e =>
            {
                if(e is not DataGridAutoGeneratingColumnEventArgs eventArgs)
                    return;
                    
                if(eventArgs.PropertyName == "ID")
                    eventArgs.Column.Visibility = Visibility.Collapsed;
                else if(eventArgs.PropertyName == "PartitionArea")
                    eventArgs.Column.Header = string.Format(AreaUnit, GetText(eventArgs.PropertyName));
                else
                    eventArgs.Column.Header = GetText(eventArgs.PropertyName);
            }));
        }
    }

	/// <summary>
	/// Guards Dispose so the table is disposed at most once, however often Dispose is called.
	/// </summary>
	private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        if(!disposedValue)
        {
            if(disposing)
            {
                // Only the current table is released; the view model holds no other disposable
                // resource itself.
                _dataTable.Dispose();  
            }
            disposedValue = true;
        }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
	}
}
