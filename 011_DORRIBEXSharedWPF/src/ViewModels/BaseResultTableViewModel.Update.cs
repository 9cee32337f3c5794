/*
 * Keeps the result table, its plots and the selected result name in step with the current project,
 * its setup and the selected measurements. Formula changes on the project and most setup changes
 * both funnel into UpdateAll. UpdateAll either clears everything, shows a single placeholder row
 * when there is nothing to show, or re-runs the selection handler and refreshes data while
 * ProjectService.IsBusy is set. AnyLinkedMeasurementsInCurrentPartition lets the table stay
 * populated when no measurement is selected but linked ones exist.
 */
using DevExpress.Mvvm.UI;
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
	/// <summary>
	/// Returns true with the first non-empty set of linked, exception-free measurements, trying six
	/// functions in a fixed order: SoundLevel, DynRange, ImpactSoundLevel, ImpDynRange,
	/// ImpactSoundLevelRs, ImpDynRangeRs. On every false path the out list is an empty list, never
	/// null.
	/// </summary>
	protected bool AnyLinkedMeasurementsInCurrentPartition(out List<Measurement> linkedMeasurement)
	{
		// Because && binds tighter than ||, a receiver room is always required, but a source room
		// is required only when the test type is not Facade; a null project also lands here.
		if ((ProjectService.CurrentProject?.CurrentTestType != SuppTask.Facade && ProjectService.CurrentProject?.CurrentSourceRoom == null) || ProjectService.CurrentProject?.CurrentReceiverRoom == null)
		{
			linkedMeasurement = new List<Measurement>();
			return false;
		}
		// A missing room counts as ID -1 on both sides, so a partition without a source room
		// matches a current project without one, as in the Facade case.
		Partition partition = ProjectService.CurrentProject.Partitions.FirstOrDefault((Partition p) => p.TestType == ProjectService.CurrentProject.CurrentTestType && (p.SourceRoom?.RoomID ?? (-1)) == (ProjectService.CurrentProject.CurrentSourceRoom?.RoomID ?? (-1)) && (p.ReceiverRoom?.RoomID ?? (-1)) == (ProjectService.CurrentProject.CurrentReceiverRoom?.RoomID ?? (-1)));
		if (partition == null)
		{
			linkedMeasurement = new List<Measurement>();
			return false;
		}
		IEnumerable<MeasurementMetadata> linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.SoundLevel);
		// A measurement counts as linked when some metadata entry has the same serial number and a
		// CreationTime equal to the measurement's start time with its offset dropped.
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.DynRange);
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.ImpactSoundLevel);
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.ImpDynRange);
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.ImpactSoundLevelRs);
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedFunctionMeasurementsMetadata = ProjectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(SuppFunc.ImpDynRangeRs);
		linkedMeasurement = ProjectService.CurrentProject.Measurements.Where((Measurement p) => linkedFunctionMeasurementsMetadata.Any((MeasurementMetadata l) => l.CreationTime == p.StartDateTimeOffset.DateTime && l.SerialNo == p.SerialNumber) && p.UnexpectedException == null).ToList();
		if (linkedMeasurement.Any())
		{
			return true;
		}
		linkedMeasurement = new List<Measurement>();
		return false;
	}

	protected virtual void CurrentProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Only the three formula properties trigger a rebuild; other project property changes are
		// ignored here.
		if (e.PropertyName == "Formula" || e.PropertyName == "ImpactFormula" || e.PropertyName == "FacadeFormula")
		{
			UpdateAll();
		}
	}

	protected void AppSetupPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// This is a substring test, so any setup property whose name contains either text is
		// skipped; everything else rebuilds with fromSetup set.
		if (!e.PropertyName.Contains("ReportSettings") && !e.PropertyName.Contains("MeasurementPlan"))
		{
			UpdateAll(fromSetup: true);
		}
	}

	protected string GetLocalResultName(object resultParameter = null)
	{
		// With no argument, the formula is taken from ResultCalculation according to the current
		// test type; Fan and Standard return the current SelectedParameter unchanged, without
		// localisation.
		if (resultParameter == null)
		{
			switch (ProjectService.CurrentProject.CurrentTestType)
			{
			case SuppTask.Impact:
				resultParameter = ResultCalculation.ImpactFormula;
				break;
			case SuppTask.Facade:
				resultParameter = ResultCalculation.FacadeFormula;
				break;
			case SuppTask.Fan:
			case SuppTask.Standard:
				return SelectedParameter;
			default:
				resultParameter = ResultCalculation.Formula;
				break;
			}
		}
		if (resultParameter is Airb_Formula formula && ProjectService.CurrentProject.AppSetup.Standard == SuppStd.Airborne_WD && formula == Airb_Formula.Dne)
		{
			return GetText("Dne");
		}
		// The parameter's ToString name is used as the lookup key for the localised text.
		return GetText(resultParameter.ToString());
	}

	protected void UpdateAll(bool fromSetup = false)
	{
		// A hidden view rebuilds only when ForceUpdate is set; a NumberOfPeople test always just
		// clears.
		if (!IsVisible && !ForceUpdate || ProjectService.CurrentProject.CurrentTestType == SuppTask.NumberOfPeople)
		{
			ClearAll();
			return;
		}
		if (ForceUpdate)
		{
			// Under ForceUpdate, SelectedParameter is aligned with the AppSetup formula for
			// Impact, Facade or Airborne before the data is rebuilt; other test types keep their
			// selection.
			if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Impact && SelectedParameter != GetLocalResultName(ProjectService.CurrentProject.AppSetup.ImpactFormula))
			{
				SelectedParameter = GetLocalResultName(ProjectService.CurrentProject.AppSetup.ImpactFormula);
			}
			else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade && SelectedParameter != GetLocalResultName(ProjectService.CurrentProject.AppSetup.FacadeFormula))
			{
				SelectedParameter = GetLocalResultName(ProjectService.CurrentProject.AppSetup.FacadeFormula);
			}
			else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Airborne && SelectedParameter != GetLocalResultName(ProjectService.CurrentProject.AppSetup.Formula))
			{
				SelectedParameter = GetLocalResultName(ProjectService.CurrentProject.AppSetup.Formula);
			}
		}
		// ResultViewModel never takes this branch; other views show the placeholder row when the
		// project has no measurements, or when none are selected and none are linked.
		if (!(this is ResultViewModel) && (!ProjectService.CurrentProject.Measurements.Any() || (ProjectService.SelectedMeasurements.Count == 0 && !AnyLinkedMeasurementsInCurrentPartition(out var _))))
		{
			ClearAll();
			AddNoMeasurementToTable();
			return;
		}
		ProjectService.IsBusy = true;
		try
		{
			// The selection is captured first because the handler below rebuilds the table.
			int selectedRowIndex = SelectedRowIndex;
			int selectedIndex = SelectedIndex;
			// The handler receives this as sender only for setup-driven updates and null
			// otherwise.
			ProjectServiceSelectedMeasurementsChanged(fromSetup ? this : null, new EventArgs());
			SelectedRowIndex = selectedRowIndex;
			if (GetType() == typeof(ResultViewModel))
			{
				// Unlike the ID comparison in AnyLinkedMeasurementsInCurrentPartition, rooms here
				// are matched by reference.
				Partition partition = ProjectService.CurrentProject.Partitions.FirstOrDefault((Partition p) => p.SourceRoom == ProjectService.CurrentProject.CurrentSourceRoom && p.ReceiverRoom == ProjectService.CurrentProject.CurrentReceiverRoom && p.TestType == ProjectService.CurrentProject.CurrentTestType);
				UpdateDecayPlot(string.Empty, partition);
			}
			RefreshData();
			UpdateSelectedCell(selectedIndex, SelectedView);
		}
		finally
		{
			// IsBusy is reset even if the rebuild throws.
			ProjectService.IsBusy = false;
		}
	}

	/// <summary>
	/// Builds the Airborne column set and adds one row whose text says no measurements were found.
	/// The values are written by position, so their order must follow the column order from
	/// AddColumns. At least seven columns are needed, and any later columns stay null.
	/// </summary>
	protected virtual void AddNoMeasurementToTable()
	{
		AddColumns(null, SuppTask.Airborne);
		object[] values = new object[_columnsData.Count];
		int index = 0;
		values[index++] = false;
		values[index++] = new TypeText(SuppFunc.ImpactSoundLevel.ToString(), GetText("NoMeasurementsFound"));
		values[index++] = new QualityImage(default, string.Empty);
		values[index++] = new IncludedBool(false, false, default, string.Empty);
		values[index++] = new LinkIcon();
		values[index++] = new TypeText(string.Empty, string.Empty);
		values[index] = null;
		DataTable.Rows.Add(values);
		RaisePropertyChanged("MeasurementData");
	}

	/// <summary>
	/// These three virtual hooks do nothing here and exist for derived view models to override.
	/// </summary>
	public virtual void GeometryOrStandardSettingsChanged(object sender, PropertyChangedEventArgs e)
	{
	}

	protected virtual void ViewDisappeared()
	{
	}

	protected virtual void ViewAppeared()
	{
	}

	/// <summary>
	/// Applies one combined minimum and maximum to every view that has a spectrum plot, so all
	/// spectra share the same dB scale; views without a spectrum plot are skipped.
	/// </summary>
	protected virtual void AutoscaleAllToSameRange()
	{
		(double min, double max) minMaxAll = GetMinMaxAll();
		double min = minMaxAll.min;
		double max = minMaxAll.max;
		foreach (KeyValuePair<SuppFunc, LevelOverviewModel> view in ViewsCollection.Where((KeyValuePair<SuppFunc, LevelOverviewModel> x) => x.Value.SpectrumViewModel != null))
		{
			view.Value.SpectrumViewModel.PlotModel.SetDBRange(min, max);
		}
	}

	protected virtual void ClearAll()
	{
		// The table is replaced rather than emptied, so bindings see a new instance once
		// MeasurementData is raised.
		DataTable = new DataTable();
		DataTable.Columns.Clear();
		DataTable.Rows.Clear();
		RaisePropertyChanged("MeasurementData");
		RowObjects.Clear();
		foreach (KeyValuePair<SuppFunc, LevelOverviewModel> view in ViewsCollection)
		{
			view.Value.ClearPlot();
		}
		foreach (KeyValuePair<SPCSingleValue, LevelOverviewModel> singleValueView in SPCSingleValueViewsCollection)
		{
			singleValueView.Value.ClearPlot();
		}
		RaisePropertyChanged("SPCSingleValueViewsCollection");
		// Also clears the project's current measurement state, so clearing the table affects more
		// than this view.
		ProjectService.CurrentProject.SetCurrentMeasurementNoClear();
	}

	/// <summary>
	/// Maps each dynamic-range function to the level function it belongs to, for example
	/// ImpDynRangeRs to ImpactSoundLevelRs; every other function, including the level functions
	/// themselves, maps to itself.
	/// </summary>
	protected SuppFunc ParentFunction(SuppFunc lfFunction)
	{
		return lfFunction switch
		{
			SuppFunc.DynRange => SuppFunc.SoundLevel, 
			SuppFunc.DynRangeRs => SuppFunc.SoundLevelRs, 
			SuppFunc.ImpDynRange => SuppFunc.ImpactSoundLevel, 
			SuppFunc.ImpDynRangeRs => SuppFunc.ImpactSoundLevelRs, 
			_ => lfFunction, 
		};
	}
}
