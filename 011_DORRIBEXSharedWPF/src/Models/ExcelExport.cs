/*
 * Writes measurements, and optionally building-acoustics partition results, into a workbook with
 * one sheet per kind of data. It writes through either an Excel interop writer or a document
 * writer. ExportProjectExcel runs every exporter twice. With InitialRun set, the exporters only
 * gather each sheet's column headers and count its rows. AllocateSheets then sizes a buffer per
 * sheet, and the second pass fills those buffers and flushes them in blocks. Exporters add cells
 * by header through InsertDataToSheet and close each row with RowRead. Sheets, the Any flags and
 * the current Measurement are shared by all exporters, so both passes must produce the same rows
 * in the same order.
 */
using NAudio.Flac;
using NAudio.Wave;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Models
{
	/// <summary>
	/// InitializeSheetAndName adds fixed keys with Hashtable.Add, which throws on a key that is
	/// already present, so the base InitSheets can run only once per instance.
	/// </summary>
	public class ExcelExport : OfficeTask
	{
		/// <summary>
		/// True during the counting pass of ExportProjectExcel. While it is set, InsertDataToSheet
		/// collects headers instead of storing values, and RowRead counts rows instead of buffering
		/// them.
		/// </summary>
		protected bool InitialRun;
		/// <summary>
		/// Total rows counted over all sheets in the counting pass. It is the Progress denominator
		/// in the data pass and, for the Auto format, decides the argument passed to ReOpen.
		/// </summary>
		protected long NoOfLinesToExport;
		/// <summary>
		/// Rows completed over all sheets in the data pass; for example, 5000 of 20000 counted rows
		/// gives Progress 25.
		/// </summary>
		protected int NoOfLinesExported;
		protected Measurement Measurement;
		/// <summary>
		/// Keeps the truncation warning to at most one per export, whichever sheet reaches a row or
		/// column limit first.
		/// </summary>
		private bool _truncateMessageDisplayed;
		/// <summary>
		/// DoExport may switch this from Interop to Auto when Excel is not available, and every
		/// later branch reads the updated value.
		/// </summary>
		private ExcelFormat _excelFormat;
		private bool _isExcelAvailable;
		private string _excelFile;
		/// <summary>
		/// Holds Sheet objects keyed by (int)SheetsEnum. A null or missing entry disables that
		/// sheet: InsertDataToSheet, RowRead, ExportSheet and the link inserters all return early
		/// for it.
		/// </summary>
		protected Hashtable Sheets;
		/// <summary>
		/// DoExport creates only one of the two writers, matching _excelFormat. The other stays
		/// null, and each call site chooses the writer by format.
		/// </summary>
		private ExcelDocumentWriter _excelDocumentWriter;
		private ExcelWriter.ExcelWriter _excelWriter;
		protected readonly IMvxTextProvider TextProvider;
		protected readonly CICStatusValueConverter CICStatusValueConverter;
		protected readonly IEnumerable<WeatherUnit> WeatherUnits;
		protected string DestinationFilePath;
		private readonly bool _useMasterFile;
		private readonly string _masterFilePath;
		protected readonly bool UseInvariantExportLanguage;
		/// <summary>
		/// AnyTotal and AnyTotalSpectra are copied from each measurement, and the logging flags are
		/// set from the data each logging request returns. IsSheetToBeWritten and ExportLogging
		/// read them, so a value carries over to the next measurement until it is set again.
		/// </summary>
		protected bool AnyTotal, AnyTotalSpectra, AnyLogged, AnyLoggedSpectra, AnyFastLogged, AnyFastLoggedSpectra, AnyAnnotations, AnyMarkers, ExportWeather;
		protected bool AnyStatistical, AnyStatisticalSpectra;
		protected bool ExportFastData;
		protected bool ExportImpulseAnalysis;
		protected bool ExportAnnotationsAndSignalRecordings;
		protected bool ExportStatisticalData;
		/// <summary>
		/// DoExportConvertToWav makes AddAnnotations add a WAV conversion of each FLAC recording.
		/// ExportMergeAudioFiles adds merged files, and their sources are deleted once copied.
		/// </summary>
		protected bool DoExportConvertToWav, ExportMergeAudioFiles;
		/// <summary>
		/// DecimateImpulses, DecimationMethod and DecimationFactor are passed unchanged to the
		/// impulse finder in AnalyzeImpulses.
		/// </summary>
		protected bool DecimateImpulses;
		protected DecimationMethod DecimationMethod;
		protected int DecimationFactor;
		protected bool UseEngineeringUnit;
		/// <summary>
		/// Set by Cancel and checked at the start of every RowRead, which then throws
		/// OperationCanceledException.
		/// </summary>
		protected bool Canceled;
		/// <summary>
		/// These three fields only feed the task title in the data pass. The index starts at -1 and
		/// is incremented before each measurement, so the title shows 1-based numbers.
		/// </summary>
		protected int _measurementIndex;
		protected int _measurementCount;
		protected string _measurementName;

		/// <summary>
		/// Building acoustics: the partitions whose results are written beside their measurements;
		/// null for a measurement export. The flags below are the sections chosen in the dialog.
		/// </summary>
		public List<ExcelExportModel> Partitions { get; set; }
		/// <summary>The functions whose partition averages are written (L1, L2, B2, T2, background, SPC levels).</summary>
		public HashSet<SuppFunc> PartitionFunctions { get; } = new HashSet<SuppFunc>();
		/// <summary>
		/// ExportPartitionResults adds the single-value row plus the result and reference curves.
		/// ExportPartitionSPC adds SPC values and averages, and ExportPartitionDecays adds the T2
		/// decay spectra.
		/// </summary>
		public bool ExportPartitionResults { get; set; }
		public bool ExportPartitionSPC { get; set; }
		public bool ExportPartitionDecays { get; set; }
		/// <summary>
		/// When false, ExportProjectExcel replaces the setup sheet with null after InitSheets, so
		/// no setup rows and no setup GPS links are produced.
		/// </summary>
		public bool ExportMeasurementSetup { get; set; } = true;

		/// <summary>
		/// DoExport uses these two imports only to bring the new Excel window to the front while
		/// SaveAs is running.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		/// <summary>
		/// Values are the integer keys of Sheets and must match the keys used in
		/// InitializeSheetAndName. Noofsheetsenum is the loop count in InitSheets and means "no
		/// sheet" in UpdateTaskTitle.
		/// </summary>
		protected enum SheetsEnum
		{
			Bbtotal,
			Spectrumtotal,
			Bblogged,
			Spectrumlogged,
			Setup,
			Annotations,
			Bbfastlogged,
			Spectrumfastlogged,
			Markers,
			Statisticalbb,
			Statisticalspectrum,
			Partitionresults,
			Partitionspectra,
			Noofsheetsenum
		}

		/// <summary>
		/// Defaults for the older workbook grid, which DoExport raises for .xlsx, .xlsb and .xlsm
		/// targets. RowRead and InsertDataToSheet stop adding rows and columns at these limits.
		/// </summary>
		private int _maxNoOfExcelRowsPerSheet = 65535;
		private int _maxNoOfExcelColumnsPerSheet = 256;
		/// <summary>
		/// Number of rows a sheet's buffer holds before it is flushed. It is also the number of
		/// logging periods requested per chunk in the data pass, minus one.
		/// </summary>
		protected readonly int NoOfLinesPerExport = 10000;
		protected List<AnnotationExport> Annotations = new List<AnnotationExport>();


		/// <summary>
		/// Per-sheet state: the headers gathered in the counting pass, the header-to-column map and
		/// row buffer built by AllocateSheets, and the row counters of both passes.
		/// </summary>
		[DebuggerDisplay("SheetName = {SheetName}")]
		protected class Sheet
		{
			public bool DataTruncated;
			public ExportModeEnum ExportMode;
			public bool IsCreated { get; set; }
			public bool HeadersWritten { get; set; }
			public string SheetName;
			public ArrayList Headers;
			/// <summary>
			/// Maps a header string to its column in Data. It stays null for a sheet with no
			/// counted rows, and InsertDataToSheet then ignores values for that sheet.
			/// </summary>
			public Hashtable Indexes;
			public object[,] Data;
			/// <summary>
			/// RowsTotal is counted in the counting pass. In the data pass, RowsRead counts
			/// completed rows, RowsNotWritten counts rows buffered in Data since the last flush,
			/// and RowsWritten counts rows already flushed.
			/// </summary>
			public int RowsTotal;
			public int RowsRead;
			public int RowsNotWritten;
			public int RowsWritten;

			/// <summary>
			/// InitSheets chooses the mode from the existing sheet. Headersheet holds only a header
			/// row whose headers fix the columns, and Reportsheet holds earlier data that is
			/// cleared. Emptysheet lets the export add its own headers.
			/// </summary>
			public enum ExportModeEnum
			{
				Emptysheet,
				Headersheet,
				Reportsheet
			}
		}

		/// <summary>
		/// One file to copy beside the workbook and list on the annotations sheet. Audio recordings
		/// leave Location null and ProfileTime at its default.
		/// </summary>
		protected struct AnnotationExport
		{
			public string SourcePath { get; set; }
			public string DestinationPath { get; set; }
			public GeoCoordinate Location { get; set; }
			public DateTime ProfileTime { get; set; }
		}

		/// <summary>
		/// Only stores the options; no file is touched until Execute or DoExport runs.
		/// </summary>
		public ExcelExport(IMvxTextProvider textProvider, string destinationFilePath, bool useMasterFile,
			bool useInvariantExportLanguage, string masterFilePath, bool exportFastData,
			bool exportImpulseAnalysis, bool exportStatisticalData,
			bool exportAnnotationsAndSignalRecordings, bool exportWeather, IEnumerable<WeatherUnit> weatherUnits,
			bool convertToWav, bool mergeAudioFiles, ExcelFormat excelFormat, bool isExcelAvailable, bool decimateImpulses,
			DecimationMethod decimationMethod, int decimationFactor, bool useEngineeringUnit)
		{
			TextProvider = textProvider;
			Sheets = new Hashtable();
			DestinationFilePath = destinationFilePath;
			_useMasterFile = useMasterFile;
			_masterFilePath = masterFilePath;
			UseInvariantExportLanguage = useInvariantExportLanguage;
			ExportFastData = exportFastData;
			ExportImpulseAnalysis = exportImpulseAnalysis;
			ExportStatisticalData = exportStatisticalData;
			ExportAnnotationsAndSignalRecordings = exportAnnotationsAndSignalRecordings;
			ExportWeather = exportWeather;
			// Builds new WeatherUnit objects from the given ones and materializes them into a
			// list, so the source sequence is enumerated once here.
			WeatherUnits = weatherUnits.Select(w => new WeatherUnit(w.Name, w.Unit, w.UnitPossiblilities)).ToList();
			CICStatusValueConverter = new CICStatusValueConverter
			{
				TextProvider = TextProvider
			};
			DoExportConvertToWav = convertToWav;
			ExportMergeAudioFiles = mergeAudioFiles;
			_excelFormat = excelFormat;
			_isExcelAvailable = isExcelAvailable;
			DecimateImpulses = decimateImpulses;
			DecimationMethod = decimationMethod;
			DecimationFactor = decimationFactor;
			UseEngineeringUnit = useEngineeringUnit;
		}

		/// <summary>
		/// Arguments that are not a measurement list are ignored.
		/// </summary>
		public override void Execute(object arguments)
		{
			if (arguments is List<Measurement> measurements)
				DoExport(measurements);
		}

		/// <summary>
		/// Only sets the flag. The export stops at the next RowRead, and DoExport then rethrows
		/// without showing a message.
		/// </summary>
		public override void Cancel()
		{
			base.Cancel();
			Canceled = true;
		}

		/// <summary>
		/// Chooses the row and column limits, prepares the target file, opens one writer and runs
		/// ExportProjectExcel. Any exception is shown unless the export was canceled, and is then
		/// rethrown. Writers are closed in every case.
		/// </summary>
		public virtual void DoExport(List<Measurement> measurements)
		{
			try
			{
				// The extension check is exact and case-sensitive. For example, "data.xlsx" gets
				// 16384 columns and 1048575 rows, while "data.xls" keeps 256 and 65535.
				if (Path.GetExtension(DestinationFilePath) == ".xlsx" || Path.GetExtension(DestinationFilePath) == ".xlsb" || Path.GetExtension(DestinationFilePath) == ".xlsm")
				{
					_maxNoOfExcelColumnsPerSheet = 16384;
					_maxNoOfExcelRowsPerSheet = 1048575;
				}
				_excelFile = DestinationFilePath;
				// With a master file the export goes into a copy of it. CopyExcel returns an empty
				// string when the master is missing or is the target itself, and then nothing is
				// written.
				if (_useMasterFile)
					_excelFile = CopyExcel(_masterFilePath, DestinationFilePath);

				if (_excelFile != "")
				{
					// Interop needs an installed Excel, so without one the format falls back to
					// Auto and the document writer is used.
					if (_excelFormat == ExcelFormat.Interop && !_isExcelAvailable)
						_excelFormat = ExcelFormat.Auto;

					if (_excelFormat == ExcelFormat.Interop)
					{
						string name = string.Empty;
						// The second argument asks for a new workbook when no master file is used.
						// The writer fills name, which is used below as the window title.
						_excelWriter = new ExcelWriter.ExcelWriter(_excelFile, !_useMasterFile, ref name);

						if (!_useMasterFile)
						{
							// A background task waits two seconds and, if SaveAs has not returned
							// yet, brings the window titled "<name> - Excel" to the front. done is
							// set when SaveAs returns, and the task then does nothing.
							bool done = false;
							var title = name;
							Task.Run(() =>
							{
								Task.Delay(2000).Wait();
								if (!done)
								{
									var wHandle = FindWindow(null, title + " - Excel");
									SetForegroundWindow(wHandle);
								}
							});
							_excelWriter.SaveAs(_excelFile);
							done = true;
						}
					}
					else
					{
						_excelDocumentWriter = new ExcelDocumentWriter(_excelFile, !_useMasterFile);
					}
					ExportProjectExcel(measurements);
				}
			} catch (Exception exception)
			{
				// A canceled export shows no message but still rethrows, so the caller sees the
				// cancellation.
				if(!Canceled)
				{
					string message = exception.Message;
					EnvMessageBox.Show(message, TextProvider.GetText("", "", "Error"), MessageBoxButton.OK);
				}
				throw;
			}
			finally
			{
				// Runs after success, failure and cancellation. The interop writer is also
				// released, and a garbage collection is forced.
				if (_excelDocumentWriter != null)
				{
					_excelDocumentWriter.Close();
				}
				if (_excelWriter != null)
				{
					_excelWriter.Close(true);
					_excelWriter = null;
					GC.Collect();
				}
			}
		}
		/// <summary>
		/// Runs the counting pass, reopens the document writer, sizes the buffers and runs the data
		/// pass. The same exporters are called in the same order both times, so headers and rows
		/// line up. Annotation and GPS hyperlinks are added at the end, and only with the interop
		/// writer.
		/// </summary>
		protected void ExportProjectExcel(List<Measurement> measurements)
		{
			// The flags are reset so the counting pass starts clean. They are not reset before the
			// data pass, so there they begin with the values the last measurement left until each
			// exporter sets them again.
			AnyTotal = false;
			AnyTotalSpectra = false;
			AnyLogged = false;
			AnyLoggedSpectra = false;
			AnyFastLogged = false;
			AnyFastLoggedSpectra = false;
			AnyAnnotations = false;
			AnyMarkers = false;
			AnyStatistical = false;
			AnyStatisticalSpectra = false;

			// Unattached annotations are added only once, before the first pass.
			if (ExportAnnotationsAndSignalRecordings)
			{
				// Unattached annotations come from the service and are numbered 0, 1, 2 and so on
				// in list order for their file names.
				var unattachedAnnotationService = Mvx.IoCProvider.Resolve<IUnattachedAnnotationService>();
				var unattachedIndex = 0;
				foreach (var annotation in unattachedAnnotationService.UnattachedAnnotationCollection.ToList())
				{
					AddUnattachedAnnotations(annotation, unattachedIndex++);
					AnyAnnotations = true;
				}
			}

			// Shows the "Initializing" title. During the counting pass UpdateTaskTitle leaves the
			// title unchanged, so it stays until the data pass.
			UpdateTaskTitle(SheetsEnum.Noofsheetsenum, true);
			InitSheets();
			// Without its sheet every insert into the setup sheet does nothing.
			if (!ExportMeasurementSetup)
				Sheets[(int)SheetsEnum.Setup] = null;
			InitialRun = true;

			// Counting pass: no cell is written; only headers and row counts are gathered.
			foreach (var measurement in measurements)
				ExportMeasurementExcel(measurement);

			ExportAnnotations();

			// Sum markers over all measurements are computed once and reused by both passes.
			// AnyMarkers here is the value left by the last measurement, and when it is false
			// ExportMarkers returns at once.
			var sumMarkers = AnyMarkers ? MarkerCalculation.CalculateMarkerSums(measurements) : new List<Marker>();
			ExportMarkers(sumMarkers, measurements);
			ExportPartitions(measurements);

			InitialRun = false;
			// The document writer is reopened between the passes. With Auto, the flag passed
			// depends on whether fewer than 10000 rows were counted; with other non-interop
			// formats, on whether the format is OpenXMLDom.
			if (_excelFormat == ExcelFormat.Auto)
				_excelDocumentWriter?.ReOpen(NoOfLinesToExport < 10000);
			else if (_excelFormat != ExcelFormat.Interop)
				_excelDocumentWriter?.ReOpen(_excelFormat == ExcelFormat.OpenXMLDom);

			// Builds the header-to-column maps and row buffers from the counts gathered above.
			// Sheets with no counted rows get neither.
			AllocateSheets();
			_measurementIndex = -1;
			_measurementCount = measurements.Count;
			foreach (var measurement in measurements)
			{
				_measurementIndex++;
				_measurementName = measurement.MeasurementName;
				ExportMeasurementExcel(measurement);
			}

			ExportAnnotations();
			ExportMarkers(sumMarkers, measurements);
			ExportPartitions(measurements);

			// Hyperlinks are created only through the interop writer.
			if(_excelFormat == ExcelFormat.Interop)
			{
				InsertAnnotationLinks();
				InsertGPSLinks();
			}
		}
		/// <summary>
		/// Exports one measurement to every sheet. It is called once per pass with the same
		/// measurement, and it sets the shared Measurement that all helpers read.
		/// </summary>
		protected void ExportMeasurementExcel(Measurement measurement)
		{
			Measurement = measurement;
			UpdateTaskTitle();
			AnyTotal = Measurement.AnyTotal;
			AnyTotalSpectra = Measurement.AnyTotalSpectra;

			if (ExportAnnotationsAndSignalRecordings)
				AnyAnnotations |= AddAnnotations(measurement);

			// Markers are exported only for a non-single measurement that has markers, and only
			// when the application is SLM. The value also decides whether the summed-marker export
			// in ExportProjectExcel runs.
			AnyMarkers = !measurement.IsSingle && measurement.Markers.Count > 0 &&
						 Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.SLM;
			string nameString = GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName");
			// Inserting the measurement name first makes it the first header of the total sheets
			// in the counting pass, because headers are appended in insertion order.
			if (AnyTotal)
				InsertDataToSheet(SheetsEnum.Bbtotal, nameString, Measurement.Name);
			if (AnyTotalSpectra)
				InsertDataToSheet(SheetsEnum.Spectrumtotal, nameString, Measurement.Name);

			// The setup sheet gets one row per measurement: these cells, the setup and chain
			// parameters and GPS, closed by the RowRead at the end.
			InsertDataToSheet(SheetsEnum.Setup, nameString, Measurement.Name);
			InsertDataToSheet(SheetsEnum.Setup, GetLocalText("Name", "Name"), Measurement.MeasurementName);

			// The unit column is the vibration engineering unit when requested for a vibration
			// measurement, and "dB" otherwise.
			var unit = Measurement.IsVibration && UseEngineeringUnit ? UnitHelper.UnitVibration : "dB";
			InsertDataToSheet(SheetsEnum.Setup, GetLocalText("Unit", "Unit"), unit);

			// Fast broadband and fast spectra are exported separately, each only when the
			// measurement holds that data.
			if (ExportFastData && measurement.AnyFastData)
				ExportLogging(LoggedData.FastSound);
			if (ExportFastData && measurement.AnyFastCPBData)
				ExportLogging(LoggedData.FastSpectrum);

			if (ExportStatisticalData)
			{
				ExportLogging(LoggedData.StatisticsSound);
				ExportLogging(LoggedData.StatisticsSpectrum);
			}
			// Normal logging runs for every measurement; ExportLogging returns by itself when no
			// logging files are found.
			ExportLogging(LoggedData.Sound);
			ExportTotal();
			ExportReportPeriods();

			ExportSetup();
			ExportMarkers();

			RowRead(SheetsEnum.Setup);
		}

		/// <summary>
		/// Building acoustics: one row per partition of its single-number results (and SPC values)
		/// on the results sheet, and one row per spectrum on the spectra sheet: result and
		/// reference curve, the chosen functions' averages, SPC averages and the decays of the
		/// partition's T2 measurements.
		/// </summary>
		private void ExportPartitions(List<Measurement> measurements)
		{
			if (Partitions == null)
				return;
			foreach (var model in Partitions)
			{
				if (ExportPartitionResults)
				{
					// The results row starts with the project and partition identification
					// columns. One column follows per single value and per string value, and, if
					// chosen, per SPC value numbered by its source.
					ExportPartitionName(SheetsEnum.Partitionresults, model);
					foreach (var value in model.SingleValues)
						InsertDataToSheet(SheetsEnum.Partitionresults, value.Key.LocalName ?? value.Key.Name, value.Value);
					foreach (var value in model.SingleStringValues)
						InsertDataToSheet(SheetsEnum.Partitionresults, value.Key.LocalName ?? value.Key.Name, value.Value);
					if (ExportPartitionSPC)
						foreach (var value in model.SPCSingleValues.SelectMany(v => v.Value))
							InsertDataToSheet(SheetsEnum.Partitionresults, (value.LocalName ?? value.ParameterName) + " " + value.SourceNumber, value.Value);
					RowRead(SheetsEnum.Partitionresults);
					ExportPartitionSpectrum(model, "Result", model.ResultSpectrum);
					ExportPartitionSpectrum(model, "RefCurve", model.ReferenceSpectrum);
				}
				// Adds a spectrum row for each chosen function, with the function's enum name in
				// the Parameter cell.
				foreach (var data in model.Data.Where(d => PartitionFunctions.Contains(d.Key)))
					ExportPartitionSpectrum(model, data.Key.ToString(), data.Value.Spectrum);
				// The averages hold the background average of a background partition and the T2
				// averages of any other.
				if (PartitionFunctions.Contains(model.Partition.TestType == SuppTask.RoomBckMeasurement ? SuppFunc.RoomBackground : SuppFunc.T2))
					foreach (var average in model.Averages)
						ExportPartitionSpectrum(model, average.Key.LocalName ?? average.Key.Name, average.Value);
				if (ExportPartitionSPC)
					foreach (var average in model.SPCAverages)
						foreach (var spectrum in average.Value)
							ExportPartitionSpectrum(model, average.Key.LocalName ?? average.Key.Name, spectrum);
				// Decays come from every marker of the partition's T2 measurements, matched by id
				// among the exported measurements. A marker whose RangeFunctions is null adds
				// nothing.
				if (ExportPartitionDecays)
					foreach (var measurement in measurements.Where(m => m.Function == SuppFunc.T2 && model.MeasurementGuids.Contains(m.Id)))
						foreach (var decay in measurement.Markers.SelectMany(m => m.RangeFunctions ?? new List<RangeFunction>()).OfType<DecayFunction>())
							ExportPartitionSpectrum(model, measurement.MeasurementName + " " + decay.Name, decay.ResultCPBSpectrum());
			}
		}

		/// <summary>
		/// Writes the identification columns shared by both partition sheets; a room that is not
		/// set gives a null cell.
		/// </summary>
		private void ExportPartitionName(SheetsEnum sheet, ExcelExportModel model)
		{
			InsertDataToSheet(sheet, GetLocalText("Project", "ProjectName"), model.ProjectName);
			InsertDataToSheet(sheet, "Partition", model.Partition.PartitionID);
			InsertDataToSheet(sheet, "Source room", model.Partition.SourceRoom?.Name);
			InsertDataToSheet(sheet, "Receiving room", model.Partition.ReceiverRoom?.Name);
			InsertDataToSheet(sheet, "Test type", model.Partition.TestType.ToString());
		}

		/// <summary>
		/// The columns are the band frequencies, so spectra of one band set share them; a band
		/// without a value (float.MinValue) is written as an empty cell.
		/// </summary>
		private void ExportPartitionSpectrum(ExcelExportModel model, string name, CPBSpectrum spectrum)
		{
			// A spectrum without an axis or without values produces no row at all.
			if (spectrum?.AxisDescriptor == null || spectrum.Values == null)
				return;
			ExportPartitionName(SheetsEnum.Partitionspectra, model);
			InsertDataToSheet(SheetsEnum.Partitionspectra, "Parameter", name);
			var axisDescriptor = spectrum.AxisDescriptor;
			for (var i = 0; i < spectrum.Values.Length; i++)
				InsertDataToSheet(SheetsEnum.Partitionspectra, AxisDescriptor.FrequencyFromDescriptors(i, axisDescriptor.FirstValue, axisDescriptor.Delta),
					spectrum.Values[i] == float.MinValue ? float.NaN : spectrum.Values[i]);
			RowRead(SheetsEnum.Partitionspectra);
		}

		/// <summary>
		/// Writes one row per collected annotation or recording. Files are copied to their
		/// destinations only in the data pass, so each is copied once.
		/// </summary>
		private void ExportAnnotations()
		{
			if (!AnyAnnotations)
				return;
			var nameString = GetLocalText("FileName", "ExportTagsFileNameColumnName");
			foreach (var annotation in Annotations)
			{
				// File.Copy is called without overwrite, so it throws if the destination exists.
				// MakeUnique picked destination names that did not exist when they were collected.
				if (!InitialRun)
					File.Copy(annotation.SourcePath, annotation.DestinationPath);

				// The file cell holds a path relative to the workbook folder, built from the
				// destination file name.
				InsertDataToSheet(SheetsEnum.Annotations, 
					GetLocalText("FileURL", "ExportTagsFileUrlColumnName"),
					Path.Combine(".\\", Path.GetFileName(annotation.DestinationPath)));

				// Position columns are written only when a location exists and is not exactly 0,0.
				if (annotation.Location != null && (annotation.Location.Latitude != 0 || annotation.Location.Longitude != 0))
				{
					// Latitude and longitude are written as absolute values with N/S and E/W
					// suffixes; for example, latitude -33.5 becomes "33.5S". Commas are replaced
					// by dots so the query keeps dots in cultures that use a decimal comma.
					InsertDataToSheet(SheetsEnum.Annotations,
						GetLocalText("PositionURL", "ExportTagsPositionUrlColumnName"),
						string.Format("http://maps.google.com/maps?q={0}{1}{2}{3}",
							(annotation.Location.Latitude >= 0 ? annotation.Location.Latitude : -annotation.Location.Latitude),
							annotation.Location.Latitude >= 0 ? "N" : "S",
							(annotation.Location.Longitude >= 0 ? annotation.Location.Longitude : -annotation.Location.Longitude),
							annotation.Location.Longitude >= 0 ? "E" : "W").Replace(",", "."));
					InsertDataToSheet(SheetsEnum.Annotations,
						GetLocalText("Latitude", "ExportTagsLatitudeColumnName"),
						annotation.Location.Latitude);
					InsertDataToSheet(SheetsEnum.Annotations,
						GetLocalText("Longitude", "ExportTagsLongitudeColumnName"),
						annotation.Location.Longitude);
					InsertDataToSheet(SheetsEnum.Annotations,
						GetLocalText("Uncertainty", "ExportTagsUncertaintyColumnName"),
						annotation.Location.Uncertainty);
				}
				InsertDataToSheet(SheetsEnum.Annotations,
					    GetLocalText("ProfileTime", "ExportTagsProfileTimeColumnName"),
					    annotation.ProfileTime != DateTime.MinValue ? annotation.ProfileTime.ToString("G") : "");
				InsertDataToSheet(SheetsEnum.Annotations, nameString, annotation.DestinationPath);
				
				RowRead(SheetsEnum.Annotations);
				
				// Merged audio files are deleted from their source location after being copied in
				// the data pass.
				if (!InitialRun && ExportMergeAudioFiles && (annotation.SourcePath.EndsWith("merged.mp3") ||
				                                             annotation.SourcePath.EndsWith("merged.flac") || annotation.SourcePath.EndsWith("merged.wav")))
					File.Delete(annotation.SourcePath);
			}
		}

		/// <summary>
		/// Turns the annotation sheet's FileURL and PositionURL columns into hyperlinks through the
		/// interop writer. A dropped sheet or the absence of annotations means nothing to do.
		/// </summary>
		private void InsertAnnotationLinks()
		{
			if(!(Sheets[(int)SheetsEnum.Annotations] is Sheet currentSheet))
				return;

			if (!AnyAnnotations)
				return;

			var links = new[]{
						GetLocalText("FileURL", "ExportTagsFileUrlColumnName"),
						GetLocalText("PositionURL", "ExportTagsPositionUrlColumnName")};
			_excelWriter.InsertAnnotationLinks(currentSheet.SheetName, string.Empty, links);
		}
		/// <summary>
		/// Does the same for the PositionURL column of the setup sheet, passing null as the second
		/// column name.
		/// </summary>
		private void InsertGPSLinks()
		{
			if (!(Sheets[(int)SheetsEnum.Setup] is Sheet currentSheet))
				return;

			var link = new[]{
						GetLocalText("PositionURL", "ExportTagsPositionUrlColumnName"),
						null};
			_excelWriter.InsertAnnotationLinks(currentSheet.SheetName, string.Empty, link);
		}

		/// <summary>
		/// Called per measurement without arguments for that measurement's non-custom markers.
		/// ExportProjectExcel also calls it once per pass with the summed markers, which get the
		/// sum label in the measurement column and an empty name.
		/// </summary>
		private void ExportMarkers(List<Marker> sumMarkers = null, List<Measurement> measurements = null)
		{
			if (!AnyMarkers)
				return;
			var sheet = SheetsEnum.Markers;
			var markers = sumMarkers ?? Measurement.Markers.Where(m => m.MarkerType != BKMarkerType.Custom).ToList();
			var totalMarkers = markers.Count;
			foreach (var marker in markers)
			{
				InsertDataToSheet(sheet, GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName"), sumMarkers != null
					? GetLocalText("Sum", "ExportTagsSumMarkerMeasurementColumnName") : Measurement.Name);
				InsertDataToSheet(sheet, GetLocalText("Name", "Name"), sumMarkers != null ? "" : Measurement.MeasurementName);
				// The leading apostrophe keeps the instrument text from being converted by Excel.
				InsertDataToSheet(sheet, GetLocalText("Instrument", "Instrument"), "'" + marker.Instrument);
				if (marker.MarkerType == BKMarkerType.TotalMinusExclude)
					InsertDataToSheet(sheet, GetLocalText("Marker", "ExportTagsMarkerNameColumnName"), GetLocalText("TotalMinusExclude", "TotalMinusExclude"));
				else if (marker.MarkerType == BKMarkerType.TotalOverFilters)
					InsertDataToSheet(sheet, GetLocalText("Marker", "ExportTagsMarkerNameColumnName"), GetLocalText("Total", "Total"));
				else
					InsertDataToSheet(sheet, GetLocalText("Marker", "ExportTagsMarkerNameColumnName"), marker.Name);
				// For tonal audibility, tone harmonicity and impulsivity markers the localization
				// tag gets the suffix "Sound"; the invariant text stays the plain type name.
				var markerType = marker.MarkerType == BKMarkerType.TonalAudibility ||
						marker.MarkerType == BKMarkerType.ToneHarmonicity ||
						marker.MarkerType == BKMarkerType.ImpulsivityIndicator ?
						$"{marker.MarkerType}Sound" : marker.MarkerType.ToString();
				InsertDataToSheet(sheet, GetLocalText("Function", "ExportTagsMarkerFunctionColumnName"), GetLocalText(marker.MarkerType.ToString(), markerType));
				ExportTimeStamp(LoggedData.Marker, sheet, marker.StartTime);
				ExportEndTimeStamp(LoggedData.Marker, sheet, marker.EndTime);
				ExportElapsedTime(sheet, marker.ElapsedTime);
				// When sumMarkers is given, markers is that same list, so Contains holds for every
				// marker. The Lden/Ldn totals therefore go on each summed total-over-filters
				// marker.
				if (sumMarkers != null && sumMarkers.Contains(marker) && marker.MarkerType == BKMarkerType.TotalOverFilters && measurements != null)
					ExportLdenTotals(sheet, measurements);
				if (marker.RangeFunctions != null)
				{
					// Combined SWLC and instant SPL functions are left out. Statistics functions
					// give one column per percentile, and functions whose name contains "CPB" give
					// one column per band. All others give a single value.
					foreach (var function in marker.RangeFunctions.Where(f => f.Description.FunctionType != FunctionType.CombinedSWLC && f.Description.FunctionType != FunctionType.InstantSPL))
					{
						if (function.Description.FunctionType == FunctionType.StatisticsBB)
							ExportPercentilesFromCounters(sheet, function as StatisticsFunction);
						else if (function.Description.FunctionType == FunctionType.StatisticsCPB)
							ExportPercentilesFromOctaveCounters(sheet, function as StatisticsCPBFunction);
						else if (function.Name.Contains("CPB"))
							ExportParameterSpectrumExcel(sheet, function.ResultCPBSpectrum());
						else
						{
							float value;
							// In engineering units a difference is formed by converting both
							// results before subtracting; otherwise the difference function's own
							// result is used.
							if (function is DifferenceFunction difFunc)
								value = UseEngineeringUnit && Measurement.IsVibration ? difFunc.PrimaryFunction.Result().ToEngineeringUnit() - difFunc.SecondaryFunction.Result().ToEngineeringUnit() : difFunc.Result();
							else
								value = GetDataValue(function.Description, function.Result());

							// Crest factors and difference functions are not converted here,
							// because they are either unitless or already converted above.
							if (UseEngineeringUnit && Measurement.IsVibration && !function.Description.Name.Contains("Crestfactor") && !(function is DifferenceFunction))
								value = value.ToEngineeringUnit();

							InsertDataToSheet(sheet,
							GetDataTag(function.Description),
							value);
						}
					}
					InsertDataToSheet(sheet, GetLocalText("Description", "Description"), marker.Description);
				}
				// RowRead returns true when the sheet has reached its row limit, and then no
				// further markers are exported.
				if (RowRead(sheet))
					return;
				// In the counting pass only the first marker's cells are inserted, and the
				// remaining markers are counted as rows, one RowRead each. Header columns
				// therefore come from that first marker and from earlier calls.
				if (InitialRun)
				{
					for (var m = 1; m < totalMarkers; m++)
					{
						if (RowRead(sheet))
							return;
					}
					return;
				}
			}
		}

		/// <summary>
		/// Adds the setup row's parameters: chosen settings from setup.xml and system.xml when
		/// setup.xml exists, then GPS, then the measurement chain fields.
		/// </summary>
		private void ExportSetup()
		{
			var xmlPath = Path.Combine(Measurement.MeasurementFolder, "MeasurementFiles\\setup.xml");
			if (File.Exists(xmlPath))
			{
				var doc = LoadXMLFile(xmlPath);
				ExportSetupParameter(doc, "Setup/ControlLoggingMode");
				ExportSetupParameter(doc, "Setup/ControlMeasurementTimeControl");
				ExportSetupParameter(doc, "Setup/ControlPresetTime");
				ExportSetupParameter(doc, "Setup/ControlLoggingInterval");
				ExportSetupParameter(doc, "Setup/ControlBBFastLoggingInterval");
				ExportSetupParameter(doc, "Setup/ControlCPBFastLoggingInterval");
				ExportSetupParameter(doc, "Setup/ControlBackEraseMode");
				ExportSetupParameter(doc, "Setup/ControlBackEraseTime");
				ExportSetupParameter(doc, "Setup/FrequencyCPBBandwidth");
				ExportSetupParameter(doc, "Setup/FrequencyCPBBandwidth2nd");
				ExportSetupParameter(doc, "Setup/FrequencyRange");
				ExportSetupParameter(doc, "Setup/BBStatisticsBasedOn");
				ExportSetupParameter(doc, "Setup/CPBStatisticsBasedOn");
				ExportSetupParameter(doc, "Setup/StatisticsPercentile1");
				ExportSetupParameter(doc, "Setup/StatisticsPercentile2");
				ExportSetupParameter(doc, "Setup/StatisticsPercentile3");
				ExportSetupParameter(doc, "Setup/StatisticsPercentile4");
				ExportSetupParameter(doc, "Setup/StatisticsPercentile5");
				ExportSetupParameter(doc, "Setup/AudioRecordingListenQuality");
				ExportSetupParameter(doc, "Setup/AudioRecordingAnalysisQuality");
				ExportSetupParameter(doc, "Setup/AudioRecordingTrigger");
				ExportSetupParameter(doc, "Setup/AudioRecordingPrerecordingTime");
				ExportSetupParameter(doc, "Setup/ControlMeasurementStartControl");
				ExportSetupParameter(doc, "Setup/ControlImpulseTriggerLevel");
				ExportSetupParameter(doc, "Setup/ControlImpulseTriggerRepeat");

				xmlPath = Path.Combine(Measurement.MeasurementFolder, "MeasurementFiles\\system.xml");
				doc = LoadXMLFile(Path.Combine(Measurement.MeasurementFolder, xmlPath));
				ExportSetupParameter(doc, "Setup/RegionalTimeZone");
				ExportSetupParameter(doc, "Setup/WeatherStation");
			}
			
			// GPS columns are written whether or not the setup files exist.
			ExportGPS();
			
			if (Measurement.Measurementchain != null)
			{
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "Type");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "Description");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "SerialNumber");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "Version");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "SoftwareType");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "SoftwareDescription");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Frame/Module", "SoftwareVersion");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/TransducerType");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/TransducerSerialNumber");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/TransducerManufacturer");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/PhysicalQuantity");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/SoundField");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/CalibrationDateTime");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/CalibrationSensitivity");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/CalibrationSensitivity", "Unit");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/HighpassFilter");
				ExportMeasurementchainSetupParameter(Measurement.Measurementchain, "Configuration/Signal/Windscreen");
			}
		}

		/// <summary>
		/// Writes one setup column from an XML node found by XPath. A missing node writes nothing,
		/// so the column exists only if some measurement has it.
		/// </summary>
		private void ExportSetupParameter(XmlDocument doc, String path)
		{
			var element = doc.SelectSingleNode(path);
			if (element == null)
				return;

			var tagName = path.Replace("Setup/", "");
			// The value is taken from the node's first child.
			var tagValue = element.FirstChild.Value;

			// In a localized export, the localname and localvalue attributes replace the name and
			// value when present. The second CPB bandwidth gets " 2" appended so it does not share
			// a header with the first.
			if (!UseInvariantExportLanguage && element.Attributes != null)
			{
				tagName = element.Attributes["localname"] != null ? Convert.ToString(element.Attributes["localname"].Value) : tagName;
				tagValue = element.Attributes["localvalue"] != null ? Convert.ToString(element.Attributes["localvalue"].Value) : tagValue;
				if (path.EndsWith("2nd"))
					tagName += " 2";
			}

			//Recorder presets time is in seconds. Format it up.
			if (path.ToLowerInvariant().Contains("presettime") && int.TryParse(tagValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var savedPresetTime))
			{
				var presetTime = TimeSpan.FromSeconds(savedPresetTime);
				string days = string.Empty;
				// For example, 90061 seconds is one day, one hour, one minute and one second,
				// giving "01:01:01:01"; 3600 seconds gives "01:00:00" with no day part.
				if (presetTime.TotalDays >= 1)
					days = $"{presetTime.TotalDays:00}:";
				tagValue = $"{days}{presetTime.Hours:00}:{presetTime.Minutes:00}:{presetTime.Seconds:00}";
			}

			// Values that parse as integers are written as numbers; all others are written as
			// text.
			if (int.TryParse(tagValue, out var intElement))
				InsertDataToSheet(SheetsEnum.Setup, tagName, intElement);
			else
				InsertDataToSheet(SheetsEnum.Setup, tagName, tagValue);
		}

		/// <summary>
		/// Written only when the position is not exactly 0,0; the map link follows the same sign
		/// and decimal-point rules as the annotation links.
		/// </summary>
		private void ExportGPS()
		{
			if (Measurement.Latitude != 0 || Measurement.Longitude != 0)
			{
				InsertDataToSheet(SheetsEnum.Setup, GetLocalText("PositionURL", "ExportTagsPositionUrlColumnName"),
					string.Format("http://maps.google.com/maps?q={0}{1}{2}{3}", 
						(Measurement.Latitude >= 0 ? Measurement.Latitude : -Measurement.Latitude), 
						Measurement.Latitude >= 0 ? "N" : "S", 
						(Measurement.Longitude >= 0 ? Measurement.Longitude : -Measurement.Longitude), 
						Measurement.Longitude >= 0 ? "E" : "W").Replace(",", "."));

				InsertDataToSheet(SheetsEnum.Setup, 
					GetLocalText("Latitude", "ExportTagsLatitudeColumnName"),
					Measurement.Latitude);
				InsertDataToSheet(SheetsEnum.Setup, 
					GetLocalText("Longitude", "ExportTagsLongitudeColumnName"),
					Measurement.Longitude);
				InsertDataToSheet(SheetsEnum.Setup,
					GetLocalText("Altitude", "ExportTagsAltitudeColumnName"),
					Measurement.Altitude);
				InsertDataToSheet(SheetsEnum.Setup,
					GetLocalText("LatitudePrecision", "ExportTagsLatitudePrecisionColumnName"),
					Measurement.LatitudePrecision);
				InsertDataToSheet(SheetsEnum.Setup,
					GetLocalText("LongitudePrecision", "ExportTagsLongtitudePrecisionColumnName"),
					Measurement.LongitudePrecision);
			}
		}

		/// <summary>
		/// Writes one chain field: the element text, or the attribute value when an attribute is
		/// given. A missing element or an empty attribute is skipped. The header is the last path
		/// segment or the attribute name.
		/// </summary>
		private void ExportMeasurementchainSetupParameter(XNode doc, String path, String attribute = "")
		{
			var element = doc.XPathSelectElement(path);
			if (element == null)
				return;

			var tagName = Path.GetFileName(path);
			var tagValue = element.Value;
			var invariantName = path;

			if (!string.IsNullOrEmpty(attribute))
			{
				tagName = attribute;
				tagValue = element.Attribute(attribute)?.Value;
				invariantName = path + "/" + attribute;
				if (string.IsNullOrEmpty(tagValue))
					return;
			}

			// Localization tags drop "/", "-", " " and "."; for example,
			// "Configuration/Signal/TransducerType" becomes "ConfigurationSignalTransducerType". A
			// value's tag is the field name followed by the cleaned value.
			var localTagName = GetLocalText(tagName, RemoveIllegalXML(invariantName));
			var localTagValue = GetLocalText(tagValue, tagName + RemoveIllegalXML(tagValue));
			// A localized value that contains "!" is replaced by the raw value.
			if (localTagValue.Contains("!"))
				localTagValue = tagValue;
			InsertDataToSheet(SheetsEnum.Setup, localTagName, localTagValue);
		}

		/// <summary>
		/// Collects one measurement's files for the annotations sheet and reports whether it has
		/// any. Annotation files, audio recordings, optional WAV conversions and merged files are
		/// recorded only in the counting pass.
		/// </summary>
		private bool AddAnnotations(Measurement measurement)
		{
			var ret = false;
			// The measurement number is parsed from the name after its first character; for
			// example, "M7" gives 7 and the file part "M07". A name that does not parse throws.
			var measNo = int.Parse(measurement.Name.Substring(1));
			var dirPath = Path.GetDirectoryName(DestinationFilePath) ?? string.Empty;
			var origName = Path.GetFileNameWithoutExtension(DestinationFilePath);
			foreach (var annotation in measurement.AnnotationsMetadata)
			{
				var origFile = annotation.File;
				var ext = Path.GetExtension(origFile);
				var time = annotation.Time;
				// Destination names combine the workbook name, the measurement number and the
				// annotation time formatted yyyy-MM-dd HH-mm-ss. They keep the source extension
				// and go in the workbook's folder.
				var newName = $"{origName} M{measNo:00} {time:yyyy-MM-dd HH-mm-ss}{ext}";
				var newFile = Path.Combine(dirPath, newName);
				
				//Make sure file name is unique
				newFile = MakeUnique(newFile);
				
				// In the data pass the names are computed again but not stored; ExportAnnotations
				// uses the list built in the counting pass.
				if (InitialRun)
					Annotations.Add(new AnnotationExport
					{
						SourcePath = origFile, 
						DestinationPath = newFile, 
						Location = annotation.Location,
						ProfileTime = annotation.ProfileTime
					});
				ret = true;
			}

			if (InitialRun)
			{
				var fileList = new List<AudioFile>();
				foreach (var af in measurement.AudioRecordsFilePath)
				{
					fileList.Add(af);
					// A FLAC recording gets a WAV conversion only when conversion is requested and
					// FFmpeg is available. The WAV is listed only if the converter reports success
					// and the file exists.
					if (DoExportConvertToWav && Path.GetExtension(af.FileName) == ".flac" && ExternalAudioTools.EnsureFFmpeg())
					{
						var newAf = Path.ChangeExtension(af.FileName, "wav");
						var metadata = new BkdkDescriptor
						{
							CreateTime = measurement.StartDateTimeOffset.DateTime,
							RecordEquipment = measurement.SerialNumber
						};

						// Strips two extensions from the recording name, so "rec.part.flac"
						// becomes "rec" in the same folder, and uses the result to look up the
						// correction factor.
						var prefixPath = Path.Combine(Path.GetDirectoryName(af.FileName),
						Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(af.FileName)));
						var correctionFactor = FFTService.GetCorrectionFactor(prefixPath);

						var transducerSens = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/CalibrationSensitivity");
						var unitTransducerSens = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/CalibrationSensitivity", "Unit");
						var transducerType = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/TransducerType");
						// The channel metadata records the transducer type and sensitivity with
						// its unit from the measurement chain. Its calibration factor is the
						// correction factor times 2^23 - 1.
						var channelMetadata = new BkdkDescriptor.BkdkChannelData(1)
						{
							Mode = "SQ0",
							Transducer = transducerType.ToString(),
							TransducerSens = $"{transducerSens} {unitTransducerSens}",
							CalibrationFactor = correctionFactor * (Math.Pow(2, 23) - 1)
						};
						metadata.ChannelData.Add(channelMetadata);

						if (FlacToWavConverter.ConvertFile(af.FileName, newAf, metadata)) {
							if(File.Exists(newAf))  fileList.Add(new AudioFile(newAf, af.StartTime, af.Duration));
						}
					}

					ret = true;
				}
				// Merging adds the merged outputs, then keeps only FLAC files and files whose name
				// contains "merged". WAV conversions are therefore dropped when merging is on.
				if (ExportMergeAudioFiles && ExternalAudioTools.EnsureFFmpeg())
				{
					var audioPlayer = new DORRIBEX.Shared.WPF.ViewModels.AudioPlayerFFplayBased();
					fileList.AddRange(audioPlayer.MergeAudioFilesForExport(fileList, dirPath));
					fileList.RemoveAll(x => Path.GetExtension(x.FileName) != ".flac" && !x.FileName.Contains("merged"));
				}

				// Recording names use the recording start time in place of an annotation time.
				foreach (var af in fileList)
				{
					var origFile = af.FileName;
					var ext = Path.GetExtension(origFile);
					var newName = $"{origName} M{measNo:00} {af.StartTime:yyyy-MM-dd HH-mm-ss}{ext}";
					var newFile = Path.Combine(dirPath, newName);

					//Make sure file name is unique
					newFile = MakeUnique(newFile);

					Annotations.Add(new AnnotationExport
					{
						SourcePath = af.FileName,
						DestinationPath = newFile,
						Location = null
					});
				}
			}

			// Any audio recording marks the measurement as having annotations in both passes, even
			// though the list is filled only in the counting pass.
			if (measurement.AudioRecordsFilePath.Count != 0)
				ret = true;

			return ret;
		}

		/// <summary>
		/// Returns the path unchanged when no collected destination and no existing file uses it.
		/// Otherwise it numbers the path from 1 upward until free, for example "a.wav" becomes "a
		/// (1) .wav", then "a (2) .wav".
		/// </summary>
		private string MakeUnique(string filePath)
		{
			//Make sure file name is unique
			var unique = Annotations.All(a => a.DestinationPath != filePath) &&
							 !File.Exists(filePath);

			if (unique)
				return filePath;

			var ext = Path.GetExtension(filePath);
			var nameWithoutExt = filePath.Substring(0, filePath.Length - ext.Length);
			var i = 1;
			var newPath = $"{nameWithoutExt} ({i}) {ext}";
			while (Annotations.Any(a => a.DestinationPath == newPath) || File.Exists(newPath))
				newPath = $"{nameWithoutExt} ({++i}) {ext}";

			return newPath;
		}

		/// <summary>
		/// Names unattached annotation files with "Unattached" and a two-digit index in place of a
		/// measurement number.
		/// </summary>
		private void AddUnattachedAnnotations(Annotation annotation, int index)
		{
			var dirPath = Path.GetDirectoryName(DestinationFilePath) ?? string.Empty;
			var origName = Path.GetFileNameWithoutExtension(DestinationFilePath);
			var origFile = annotation.File;
			var ext = Path.GetExtension(origFile);
			var time = annotation.Time;
			var newName = $"{origName} Unattached{index:00} {time:yyyy-MM-dd HH-mm-ss}{ext}";
			var newFile = MakeUnique(Path.Combine(dirPath, newName));
			Annotations.Add(new AnnotationExport { SourcePath = origFile, DestinationPath = newFile, Location = annotation.Location, ProfileTime = time});
		}

		private string RemoveIllegalXML(string tagName)
		{
			return tagName
				.Replace("/", "")
				.Replace("-", "")
				.Replace(" ", "")
				.Replace(".", "");
		}

		/// <summary>
		/// Invariant exports use the given text as it stands; otherwise the localization tag is
		/// looked up through the text provider.
		/// </summary>
		protected string GetLocalText(string invariantText, string localizationTag)
		{
			return UseInvariantExportLanguage ? invariantText : TextProvider.GetText("", "", localizationTag);
		}

		/// <summary>
		/// Exports one kind of logged data of the current Measurement, one row per logged period,
		/// to the broadband sheet and, where spectra exist, the spectrum sheet. Data is loaded in
		/// time chunks. In the counting pass the first chunk supplies headers and the remaining
		/// periods are only counted.
		/// </summary>
		private void ExportLogging(LoggedData loggedData)
		{
			// Sound goes to the logged sheets, statistics to the statistical sheets, and all other
			// kinds to the fast-logged sheets.
			var bbSheet = loggedData == LoggedData.Sound ? SheetsEnum.Bblogged : SheetsEnum.Bbfastlogged;
			var cpbSheet = loggedData == LoggedData.Sound ? SheetsEnum.Spectrumlogged : SheetsEnum.Spectrumfastlogged;
			bbSheet = loggedData == LoggedData.StatisticsSound ? SheetsEnum.Statisticalbb : bbSheet;
			cpbSheet = loggedData == LoggedData.StatisticsSpectrum ? SheetsEnum.Statisticalspectrum : cpbSheet;
			var normalizedPath = PELTAVELStorageService.NormalizePath(Measurement.MeasurementFolder);
			var directory = Path.Combine(normalizedPath, "MeasurementFiles");

			if (!Directory.Exists(directory))
				return;
			var fileList = Directory.GetFiles(directory);
			// For Sound the storage is the loggingx1 file, or the plain logging file when there is
			// none; the other kinds switch to their own files below.
			var fileEnumerable = fileList.Where(f => f.EndsWith(".loggingx1.peltavel"));
			if (fileEnumerable == null || fileEnumerable.Count() == 0)
				fileEnumerable = fileList.Where(f => f.EndsWith(".logging.peltavel"));

			// For impulse analysis in the data pass, deltaTime is the period of the normal logging
			// storage. It lets the chunk that reaches the measurement end keep its tail rows.
			var impulseAnalysis = loggedData == LoggedData.FastSound && ExportImpulseAnalysis;
			BKTimeSpan deltaTime = BKTimeSpan.FromSeconds(1);
			if (impulseAnalysis && !InitialRun && fileEnumerable != null && fileEnumerable.Count() > 0)
			{
				using (var rightStorage = Storage.Open(fileEnumerable.FirstOrDefault(), StreamMode.RandomRead))
				{
					Sequence<BKTimeSpan> elapsedSequence = (Sequence<BKTimeSpan>)rightStorage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
					if (!elapsedSequence.IndexMapping.InitialValue.HasValue)
						throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
					deltaTime = new BKTimeSpan(elapsedSequence.IndexMapping.InitialValue.Value.Ticks);
				}
			}

			// Statistics files depend on the device name prefix: statlogging files for devices
			// whose name starts with the code shown, fastlogging files otherwise.
			if (loggedData == LoggedData.StatisticsSound)
				fileEnumerable = fileList.Where(f => f.EndsWith(Measurement.Device.StartsWith("2255") ? "statloggingbb.peltavel" : "fastloggingbb.peltavel"));
			else if (loggedData == LoggedData.StatisticsSpectrum)
				fileEnumerable = fileList.Where(f => f.EndsWith(Measurement.Device.StartsWith("2255") ? "statloggingcpb.peltavel" : "fastloggingcpb.peltavel"));
			else if (loggedData == LoggedData.FastSound)
				fileEnumerable = fileList.Where(f => f.EndsWith("fastloggingbb.peltavel"));
			else if (loggedData == LoggedData.FastSpectrum)
				fileEnumerable = fileList.Where(f => f.EndsWith("fastloggingcpb.peltavel") || f.EndsWith("fastloggingcpb2nd.peltavel"));

			if (fileEnumerable == null || fileEnumerable.Count() == 0)
				return;
			
			BKTimeSpan elapsedTime = new BKTimeSpan();
			DateTime startTime = new DateTime();
			long lenghtOfStorage = 0L;
			// The period, start time and length are read from the first matching storage. A period
			// sequence without an initial value is rejected as corrupt.
			using (var rightStorage = Storage.Open(fileEnumerable.FirstOrDefault(), StreamMode.RandomRead))
			{
				Sequence<BKTimeSpan> elapsedSequence = (Sequence<BKTimeSpan>)rightStorage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
				if (!elapsedSequence.IndexMapping.InitialValue.HasValue)
					throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
				elapsedTime = new BKTimeSpan(elapsedSequence.IndexMapping.InitialValue.Value.Ticks);
				startTime = rightStorage.FirstTable.StartTime.DateTime.DateTime;
				lenghtOfStorage = rightStorage.FirstTable.Length;
			}

			var storageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();
			long noOfPointsExported = 0;
			var cancelled = false;
			// Both requests start with RangeEnd one period before the start time, so the first
			// chunk in the loop begins exactly at the start time.
			DataRequest dataRequest = new DataRequest
			{
				RangeEnd = startTime.AddTicks(-elapsedTime.TimeSpan.Ticks),
				MinNoOfPoints = int.MaxValue,
				Measurements = new List<Measurement> { Measurement },
				LoggedData = loggedData,
				PostProcessingParameters = Measurement?.Project?.ReadPostProcessingParametersSettings(),
				LoadedRangeEnd = startTime - elapsedTime.TimeSpan,
				GetWeatherData = ExportWeather
			};

			DataRequest cpb2ndDataRequest = new DataRequest
			{
				RangeEnd = startTime.AddTicks(-elapsedTime.TimeSpan.Ticks),
				MinNoOfPoints = int.MaxValue,
				Measurements = new List<Measurement> { Measurement },
				LoggedData = loggedData,
				PostProcessingParameters = Measurement?.Project?.ReadPostProcessingParametersSettings(),
				LoadedRangeEnd = startTime - elapsedTime.TimeSpan,
				GetWeatherData = ExportWeather
			};

			List<Onset> onsets = new List<Onset>();
			DateTime firstStartTime = DateTime.MinValue;
			DateTime lastStartTime = DateTime.MinValue;
			// CIC measurements skip the loop entirely.
			while (noOfPointsExported < lenghtOfStorage && !Measurement.IsloadedCICMeasurement) //For now block CIC from CPB Fast Logging
			{
				// Each chunk starts one period after the previous end and spans one period in the
				// counting pass, or NoOfLinesPerExport - 1 periods in the data pass. For example,
				// with a 1 s period the first data chunk covers start to start + 9999 s, and the
				// next starts at start + 10000 s.
				dataRequest.RangeStart = dataRequest.RangeEnd.AddTicks(elapsedTime.TimeSpan.Ticks);
				dataRequest.RangeEnd = dataRequest.RangeStart.AddTicks(elapsedTime.TimeSpan.Ticks * (InitialRun ? 1 : (NoOfLinesPerExport - 1)));
				//Extend range a bit for impulse analysis overlapping with different filenames
				if (!InitialRun && impulseAnalysis && noOfPointsExported > 0)
					dataRequest.RangeStart -= TimeSpan.FromSeconds(1);

				// A range shorter than one second is stretched to one second. For example, a 0.125
				// s fast period in the counting pass asks for one second, so several rows can come
				// back.
				if (dataRequest.RangeEnd - dataRequest.RangeStart < TimeSpan.FromSeconds(1))
					dataRequest.RangeEnd = dataRequest.RangeStart.AddSeconds(1);
				dataRequest.LoadedRangeEnd = dataRequest.RangeEnd;
				dataRequest.LoadedRangeStart = dataRequest.RangeStart;

				storageService.LoadRequestedData(out cancelled, dataRequest,
					null, false, -1);

				// The previous chunk's onsets are kept to carry impulses across the overlap.
				// Onsets are computed for every chunk, even without impulse analysis.
				var lastImpulse = onsets;
				onsets = AnalyzeImpulses(dataRequest);

				// Fast spectra may be split into a second CPB file. When only that file exists,
				// its request replaces the main one; otherwise its spectra are appended to the
				// main buffer.
				if (loggedData == LoggedData.FastSpectrum)
				{
					var fileEnumerable2nd = fileList.Where(c => c.EndsWith("fastloggingcpb2nd.peltavel"));
					if (fileEnumerable2nd.Any())
					{
						cpb2ndDataRequest.RangeStart = dataRequest.RangeStart;
						cpb2ndDataRequest.RangeEnd = dataRequest.RangeEnd;
						cpb2ndDataRequest.LoadedRangeEnd = dataRequest.LoadedRangeEnd;
						cpb2ndDataRequest.LoadedRangeStart = dataRequest.LoadedRangeStart;

						storageService.LoadRequestedData(out cancelled, cpb2ndDataRequest, null, true, -1);
						if (!fileList.Any(f => f.EndsWith("fastloggingcpb.peltavel")))
							dataRequest = cpb2ndDataRequest;
						else if (dataRequest?.Data?.FirstOrDefault()?.SpectrumBuffer != null)
						{
							WeaveFastCpbAndFastCpb2endSpectra(dataRequest.Data[0].SpectrumBuffer, cpb2ndDataRequest);
						} 
					}
				}

				// A request without rows ends this logging export. In either pass one row is still
				// closed on each sheet whose flag is set, which keeps the row counts of both
				// passes equal.
				if (dataRequest.Data == null || dataRequest.Data.Count == 0 || dataRequest.Data[0].TimeAxisBuffer == null || dataRequest.Data[0].TimeAxisBuffer.Count == 0)
				{
					if (loggedData == LoggedData.Sound && AnyLogged || loggedData == LoggedData.FastSound && AnyFastLogged || loggedData == LoggedData.StatisticsSound && AnyStatistical)
						if (RowRead(bbSheet))
							return;
					if (loggedData == LoggedData.Sound && AnyLoggedSpectra || loggedData == LoggedData.FastSpectrum && AnyFastLoggedSpectra ||
						loggedData == LoggedData.StatisticsSpectrum && AnyStatisticalSpectra)
						if (RowRead(cpbSheet))
							return;
					return;
				}

				DataRequestData data = dataRequest.Data[0];
				Dictionary<ParameterConfiguration, List<DateTime>> timeAxis = data.TimeAxisBuffer;
				DictionaryWithCollection<ParameterConfiguration, float> dictionaryBB = data.BroadbandBuffer;
				DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> dictionarySpectrum = data.SpectrumBuffer;
				IndexMap map = data.IndexMap;

				// These flags are set from the returned buffers. They decide which sheets this
				// data reaches and whether IsSheetToBeWritten flushes them.
				if (loggedData == LoggedData.Sound)
				{
					AnyLogged = dictionaryBB != null && dictionaryBB.Any();
					AnyLoggedSpectra = dictionarySpectrum != null && dictionarySpectrum.Any();
				}
				else if (loggedData == LoggedData.FastSound)
				{
					AnyFastLogged = dictionaryBB != null && dictionaryBB.Any();
				}
				else if (loggedData == LoggedData.FastSpectrum)
				{
					AnyFastLoggedSpectra = dictionarySpectrum != null && dictionarySpectrum.Any();
				}
				else if (loggedData == LoggedData.StatisticsSound)
				{
					AnyStatistical = dictionaryBB != null && dictionaryBB.Any();
				}
				else if (loggedData == LoggedData.StatisticsSpectrum)
				{
					AnyStatisticalSpectra = dictionarySpectrum != null && dictionarySpectrum.Any();
				}

				var nameString = GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName");
				// The first parameter's time axis drives the rows, and i indexes every buffer of
				// this chunk.
				var time = timeAxis[timeAxis.Keys.First()];
				var i = 0;
				foreach (var rowStartTime in time)
				{
					// i + data.Offset turns the chunk index into a storage index. The end time is
					// the start of the next index, or start plus elapsed for the last index.
					var elapsed = PELTAVELStorageService.GetElapsedAtIndex(i + data.Offset, map.FilePath);
					var nextChangeTime = PELTAVELStorageService.GetTimeFromIndex(i + data.Offset + 1, map.FilePath);
					var endDateTime = i + data.Offset < map.Length - 1 ? nextChangeTime : rowStartTime + elapsed.TimeSpan;

					if (loggedData == LoggedData.Sound && AnyLogged || loggedData == LoggedData.FastSound && AnyFastLogged || loggedData == LoggedData.StatisticsSound && AnyStatistical)
					{
						// In the data pass with impulse analysis, rows within the last second of a
						// chunk are skipped because the next chunk reads them again. The chunk
						// that reaches the measurement end is the exception.
						if (!InitialRun && impulseAnalysis && rowStartTime > dataRequest.RangeEnd - TimeSpan.FromSeconds(1) && dataRequest.RangeEnd + deltaTime.TimeSpan < Measurement.EndDateTimeOffset.DateTime)
						{
							// i-- cancels the i++ below, so skipped rows do not count toward
							// noOfPointsExported. firstStartTime and lastStartTime record the
							// first skipped row and the start of this chunk, which are used to
							// rebase onsets.
							i--;
							if (firstStartTime == DateTime.MinValue)
							{
								firstStartTime = rowStartTime;
								lastStartTime = timeAxis[timeAxis.Keys.First()].First();
							}
						}
						else
						{
							InsertDataToSheet(bbSheet, nameString, Measurement.Name);
							InsertDataToSheet(bbSheet, GetLocalText("Name", "Name"), Measurement.MeasurementName);
							InsertDataToSheet(bbSheet, GetLocalText("Instrument", "Instrument"), Measurement.InstrumentName.SerialAndNickName);
							ExportTimeStamp(loggedData, bbSheet, rowStartTime);
							ExportEndTimeStamp(loggedData, bbSheet, endDateTime);
							ExportElapsedTime(bbSheet, elapsed.TimeSpan);
							ExportBroadBand(bbSheet, dictionaryBB, i);

							if (impulseAnalysis)
							{
								// On the first row written after an overlap, onsets of the
								// previous chunk that reach into the overlap are shifted by the
								// gap between the first skipped row and that chunk's start, then
								// added to this chunk's onsets.
								if (firstStartTime != DateTime.MinValue)
								{
									foreach (var o in lastImpulse.Where(o => lastStartTime + o.Start >= rowStartTime - TimeSpan.FromSeconds(1)))
										onsets.Add(new Onset
										{
											Start = o.Start - (firstStartTime - lastStartTime),
											End = o.End - (firstStartTime - lastStartTime),
											LevelDiff = o.LevelDiff,
											Slope = o.Slope
										});
									firstStartTime = DateTime.MinValue;
								}
								// The onset written is the first one that overlaps this row's
								// interval; without one, the KI, prominence, OR and LD cells are
								// empty.
								ExportImpulse(bbSheet,
									onsets.FirstOrDefault(o =>
										timeAxis[timeAxis.Keys.First()].First() + o.Start < rowStartTime + elapsed.TimeSpan &&
										timeAxis[timeAxis.Keys.First()].First() + o.End > rowStartTime));
							}
							
							// The overload cell says Yes when the row's start time is in the
							// chunk's overload list.
							ExportOverload(bbSheet, data.Overloads.Contains(rowStartTime));

							if (RowRead(bbSheet))
								return;
						}
					}

					if (loggedData == LoggedData.Sound && AnyLoggedSpectra || loggedData == LoggedData.FastSpectrum && AnyFastLoggedSpectra ||
						loggedData == LoggedData.StatisticsSpectrum && AnyStatisticalSpectra)
					{
						InsertDataToSheet(cpbSheet, nameString, Measurement.Name);
						InsertDataToSheet(cpbSheet, GetLocalText("Name", "Name"), Measurement.MeasurementName);
						InsertDataToSheet(cpbSheet, GetLocalText("Instrument", "Instrument"), Measurement.InstrumentName.SerialAndNickName);
						ExportTimeStamp(loggedData, cpbSheet, rowStartTime);
						ExportEndTimeStamp(loggedData, cpbSheet, endDateTime);
						ExportElapsedTime(cpbSheet, elapsed.TimeSpan);
						ExportSpectra(cpbSheet, dictionarySpectrum, i);
						ExportOverload(cpbSheet, data.Overloads.Contains(rowStartTime));
						if (RowRead(cpbSheet))
							return;
					}
					i++;
				}

				// In the counting pass the rest of the storage is counted without loading it, one
				// row per active sheet each. With 3600 periods and 2 rows from the first chunk,
				// 3598 more rows are counted; noOfPointsExported then reaches the length and the
				// loop ends.
				noOfPointsExported += i;
				if (InitialRun)
				{
					for (var j = i; j < lenghtOfStorage; j++)
					{
						if ((loggedData == LoggedData.Sound && AnyLogged && RowRead(bbSheet)) ||
						    (loggedData == LoggedData.Sound && AnyLoggedSpectra && RowRead(cpbSheet)) ||
						    (loggedData == LoggedData.FastSound && AnyFastLogged && RowRead(bbSheet)) ||
						    (loggedData == LoggedData.FastSpectrum && AnyFastLoggedSpectra && RowRead(cpbSheet)) ||
						    (loggedData == LoggedData.StatisticsSound && AnyStatistical && RowRead(bbSheet)) ||
						    (loggedData == LoggedData.StatisticsSpectrum && AnyStatisticalSpectra && RowRead(cpbSheet)))
							return;
					}
					noOfPointsExported += lenghtOfStorage - 1;
				}
			}
		}
		
		/// <summary>
		/// Appends the second CPB file's spectra to the given dictionary; a request with no data
		/// leaves it unchanged.
		/// </summary>
		private void WeaveFastCpbAndFastCpb2endSpectra(DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> spectra, DataRequest cpb2ndRequest)
		{
			if (cpb2ndRequest == null || cpb2ndRequest.Data == null || cpb2ndRequest.Data.Count == 0)
				return;

			var data = cpb2ndRequest.Data[0];
			var cpb2ndSpectra = data.SpectrumBuffer;
			spectra.AddRange(cpb2ndSpectra);
		}

		/// <summary>
		/// The start time cell is the short date plus the culture's long time pattern, with
		/// fractions of a second for fast and statistics data. MinValue and MaxValue count as unset
		/// and write nothing.
		/// </summary>
		private void ExportTimeStamp(LoggedData loggedData, SheetsEnum sheet, DateTime time)
		{
			if (time == DateTime.MinValue || time == DateTime.MaxValue)
				return;
			// With the interop writer, a leading apostrophe keeps Excel from turning the text into
			// a date value.
			var prefix = _excelFormat != ExcelFormat.Interop ? "" : "'";
			var date = time.ToShortDateString();
			var spaceDivision = " ";
			// On the markers sheet the fractional format is used when the project shows fast data.
			var loggingdev = sheet == SheetsEnum.Markers && Measurement?.Project != null && Measurement.Project.ShowFastData ? LoggedData.FastSound : loggedData;
			var dateAndTime = prefix + date + spaceDivision + time.ToString(GetFormatString(loggingdev), Thread.CurrentThread.CurrentCulture);
			InsertDataToSheet(sheet, GetLocalText("StartTime", "ExportTagsStartTimeNameColumnName"), dateAndTime);
		}

		/// <summary>
		/// Works like ExportTimeStamp, but fills the end time column.
		/// </summary>
		private void ExportEndTimeStamp(LoggedData loggedData, SheetsEnum sheet, DateTime time)
		{
			if (time == DateTime.MinValue || time == DateTime.MaxValue)
				return;
			var prefix = _excelFormat != ExcelFormat.Interop ? "" : "'";
			var date = time.ToShortDateString();
			var spaceDivision = " ";
			var loggingdev = sheet == SheetsEnum.Markers && Measurement?.Project != null && Measurement.Project.ShowFastData ? LoggedData.FastSound : loggedData;
			var dateAndTime = prefix + date + spaceDivision + time.ToString(GetFormatString(loggingdev), Thread.CurrentThread.CurrentCulture);
			InsertDataToSheet(sheet, GetLocalText("EndTime", "ExportTagsEndTimeNameColumnName"), dateAndTime);
		}

		/// <summary>
		/// Writes the peak time of a vibration total; invariant exports use the fixed header
		/// "aTPeak".
		/// </summary>
		private void ExportTPeakVibration(string name, SheetsEnum sheet, DateTime time)
		{
			if (time == DateTime.MinValue || time == DateTime.MaxValue)
				return;
			var dateAndTime = (_excelFormat != ExcelFormat.Interop ? "" : "'") + time.ToShortDateString() + " " + time.ToString(GetFormatString(LoggedData.Sound), Thread.CurrentThread.CurrentCulture);
			InsertDataToSheet(sheet, UseInvariantExportLanguage ? "aTPeak" : name, dateAndTime);
		}

		/// <summary>
		/// Sound, summary and marker times keep the long time pattern. Other kinds get ",ffff"
		/// after the last "s", so "HH:mm:ss" becomes "HH:mm:ss,ffff" and "h:mm:ss tt" becomes
		/// "h:mm:ss,ffff tt".
		/// </summary>
		private static string GetFormatString(LoggedData loggedData)
		{
			var formatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongTimePattern;
			switch (loggedData)
			{
				case LoggedData.Sound:
				case LoggedData.Summary:
				case LoggedData.Marker:
					break;
				default:
					formatString = formatString.Insert(formatString.LastIndexOf("s", StringComparison.InvariantCulture) + 1, ",ffff");
					break;
			}
			return formatString;
		}

		/// <summary>
		/// Elapsed time is left out on fast and statistics sheets. Days become a prefix: 1 day 2 h
		/// 3 min 4 s gives "1.02:03:04". On the markers sheet with fast data shown, milliseconds
		/// are added.
		/// </summary>
		private void ExportElapsedTime(SheetsEnum sheet, TimeSpan time)
		{
			if (sheet == SheetsEnum.Bbfastlogged || sheet == SheetsEnum.Spectrumfastlogged || sheet == SheetsEnum.Statisticalspectrum || sheet == SheetsEnum.Statisticalbb )
				return;
			var days = string.Empty;
			if (time.Days != 0)
				days = time.Days + ".";
			var elapsedTime = sheet == SheetsEnum.Markers && Measurement?.Project != null && Measurement.Project.ShowFastData ? $@"{time:hh\:mm\:ss\,fff}" : $@"{time:hh\:mm\:ss}";
			var timeString = days + elapsedTime;
			InsertDataToSheet(sheet, GetLocalText("ElapsedTime", "ExportTagsElapsedNameColumnName"), timeString);
		}

		/// <summary>
		/// Picks the level to analyse from the first data block, in this order: FastLAF or LAF,
		/// FastLAS or LAS, FastLAeq or LAeq, any instant SPL parameter, then the first parameter.
		/// Without parameters there are no onsets.
		/// </summary>
		private List<Onset> AnalyzeImpulses(DataRequest dataRequest)
		{
			var ia = new BS4142ImpulseAnalysis();
			var parameter = dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAF" || p.Name == "LAF");
			parameter ??= dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAS" || p.Name == "LAS");
			parameter ??= dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAeq" || p.Name == "LAeq");
			parameter ??= dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.FunctionType == FunctionType.InstantSPL);
			parameter ??= dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault();
			if (parameter == null)
				return new List<Onset>();
			return ia.FindImpulses(parameter, dataRequest, DecimateImpulses, DecimationMethod, DecimationFactor);
		}

		/// <summary>
		/// KI, OR and LD are fixed headers; only Prominence is localized.
		/// </summary>
		private void ExportImpulse(SheetsEnum sheet, Onset onset)
		{
			InsertDataToSheet(sheet, "KI", onset == null ? "" : onset.KI);
			InsertDataToSheet(sheet, GetLocalText("Prominence", "Prominence"), onset == null ? "" : onset.PredictedProminence);
			InsertDataToSheet(sheet, "OR", onset == null ? "" : onset.Slope);
			InsertDataToSheet(sheet, "LD", onset == null ? "" : onset.LevelDiff);
		}

		/// <summary>
		/// Writes one column per parameter. A buffer with no value at index i gives the undefined
		/// value -327.68, which ends up as an empty cell.
		/// </summary>
		private void ExportBroadBand(SheetsEnum sheet, DictionaryWithCollection<ParameterConfiguration, float> values, int i)
		{
			foreach (var key in values.Keys)
			{
				var value = GetDataValue(key, values[key].Count > i ? values[key][i] : -327.68f);
				// Vibration values are converted to engineering units, except crest factors and
				// difference parameters.
				if (UseEngineeringUnit && Measurement.IsVibration && !key.Name.Contains("Crestfactor") && !key.Name.Contains("$Difference$"))
					value = value.ToEngineeringUnit();

				InsertDataToSheet(sheet, GetDataTag(key), value);
			}
		}

		private void ExportOverload(SheetsEnum sheet, bool overload)
		{
			var ov = overload ? GetLocalText("Yes", "Yes") : "";
			InsertDataToSheet(sheet, GetLocalText("Overload", "ExportTagsOverloadNameColumnName"), ov);
		}

		/// <summary>
		/// Builds the header of a parameter column: its local or invariant name without a trailing
		/// time, plus the unit in brackets for weather parameters.
		/// </summary>
		private string GetDataTag(ParameterConfiguration parameter)
		{
			// In localized exports, a weather unit whose name occurs in the parameter name
			// overrides the parameter's own unit.
			var unit = !UseInvariantExportLanguage ? WeatherUnits?.FirstOrDefault(w => parameter.Name.Contains(w.Name))?.GetParameterUnit() ?? parameter.Unit.Unit : parameter.Unit.Unit;
			var tagName = !UseInvariantExportLanguage ? parameter.LocalName ?? parameter.Name : parameter.Name;
			// A trailing time is detected when the 8 characters before the last one parse as a
			// TimeSpan. For example, "LAeq (00:05:00)" has 11 characters cut and becomes "LAeq".
			var hasTrailingTime = tagName.Length > 10 && TimeSpan.TryParse(tagName.Substring(tagName.Length - 9, 8), out _);
			if (hasTrailingTime)
				tagName = tagName.Substring(0, tagName.Length - 11);
			return tagName + (parameter.IsWeatherParameter() ? " [" + WeatherUnitConverter.ToUnitString(unit) + "]" : string.Empty);
		}

		/// <summary>
		/// Converts weather values into the chosen unit. The undefined value -327.68 passes through
		/// unchanged, so it is still blanked later.
		/// </summary>
		private float GetDataValue(ParameterConfiguration parameter, float value)
		{
			var unit = !UseInvariantExportLanguage ? WeatherUnits?.FirstOrDefault(w => parameter.Name.Contains(w.Name))?.GetParameterUnit() ?? parameter.Unit.Unit : parameter.Unit.Unit;
			return value == -327.68f ? value : WeatherUnitConverter.GetWeatherValue(value, parameter.Name, parameter.Unit, unit);
		}

		/// <summary>
		/// Writes spectrum row i of each parameter in the dictionary's key order.
		/// </summary>
		private void ExportSpectra(SheetsEnum sheet, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> spectra, int i)
		{
			foreach (var key in spectra.Keys)
				ExportParameterSpectrumExcel(sheet, spectra[key][i]);
		}

		/// <summary>
		/// Writes one total row per measurement to each total sheet. The spectrum row holds all
		/// total spectra side by side.
		/// </summary>
		private void ExportTotal()
		{
			var nameString = GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName");
			if (AnyTotal)
			{
				InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName"),
					Measurement.Name);
				InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Name", "Name"), Measurement.MeasurementName);
				InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Instrument","Instrument"),
					Measurement.InstrumentName.SerialAndNickName);
				ExportTimeStamp(LoggedData.Summary, SheetsEnum.Bbtotal, Measurement.StartDateTimeOffset.DateTime);
				ExportEndTimeStamp(LoggedData.Summary, SheetsEnum.Bbtotal, Measurement.EndDateTimeOffset.DateTime);
				ExportElapsedTime(SheetsEnum.Bbtotal, TimeSpan.FromSeconds(Measurement.ElapsedTime));
				ExportTPeakVibration(Measurement.TPeakVibrationName, SheetsEnum.Bbtotal, Measurement.TPeakVibration.DateTime);

				// Total columns leave out weather parameters unless requested, "Moving" parameters
				// unless the name also contains "max", and "$Ldn" parameters other than those
				// ending in "$".
				foreach (var key in Measurement.BroadbandBufferTotal.Where(bb => 
					         (ExportWeather || !bb.Key.IsWeatherParameter()) && 
					         (!bb.Key.Name.Contains("Moving") || bb.Key.Name.Contains("max")) &&
					         (!bb.Key.Name.Contains("$Ldn") || bb.Key.Name.EndsWith("$"))))
					
				{
					// For a loaded CIC measurement only CIC parameters keep values, and status
					// parameters become text through the converter. In other measurements status
					// parameters are blank. The NaN values end up as empty cells.
					var outValue = Measurement.IsloadedCICMeasurement && !key.Key.IsCICParameter() ? (object)GetDataValue(key.Key, float.NaN)
						: (key.Key.IsCICStatusParameter() ? (Measurement.IsloadedCICMeasurement ? CICStatusValueConverter.Convert(key.Value, null, null, null) : GetDataValue(key.Key, float.NaN))
							: GetDataValue(key.Key, key.Value));
					if (outValue is float value && UseEngineeringUnit && Measurement.IsVibration && !key.Key.Name.Contains("Crestfactor"))
					{
						// A difference total in engineering units is recomputed from the first
						// difference function of the total-over-filters marker. Without such a
						// marker or function, the unconverted value stays.
						if(key.Key.Name.Contains("$Difference$"))
						{
							var marker = Measurement.Markers.FirstOrDefault(x => x.MarkerType == BKMarkerType.TotalOverFilters);
							if (marker != null)
							{
								var difFunc = marker.RangeFunctions.OfType<DifferenceFunction>().FirstOrDefault();
								if (difFunc != null)
									outValue = UseEngineeringUnit && Measurement.IsVibration ? difFunc.PrimaryFunction.Result().ToEngineeringUnit() - difFunc.SecondaryFunction.Result().ToEngineeringUnit() : difFunc.Result();
							}
						}
						else
							outValue = value.ToEngineeringUnit();
					}

					InsertDataToSheet(SheetsEnum.Bbtotal, GetDataTag(key.Key), outValue);
				}
				// Metadata entries follow as extra columns named by their keys. The overload cell
				// comes next and says Yes when DataValidity equals 2.
				ExportMetaData(SheetsEnum.Bbtotal, Measurement.Metadata);
				ExportOverload(SheetsEnum.Bbtotal, Measurement.DataValidity == 2);

				RowRead(SheetsEnum.Bbtotal);
			}

			if (AnyTotalSpectra)
			{
				foreach (var spectrum in Measurement.SpectrumBufferTotal)
				{
					InsertDataToSheet(SheetsEnum.Spectrumtotal, nameString, Measurement.Name);
					InsertDataToSheet(SheetsEnum.Spectrumtotal, GetLocalText("Name", "Name"), Measurement.MeasurementName);
					InsertDataToSheet(SheetsEnum.Spectrumtotal, GetLocalText("Instrument", "Instrument"),
						Measurement.InstrumentName.SerialAndNickName);
					ExportTimeStamp(LoggedData.Summary, SheetsEnum.Spectrumtotal, Measurement.StartDateTimeOffset.DateTime);
					ExportEndTimeStamp(LoggedData.Summary, SheetsEnum.Spectrumtotal, Measurement.EndDateTimeOffset.DateTime);
					ExportElapsedTime(SheetsEnum.Spectrumtotal, TimeSpan.FromSeconds(Measurement.ElapsedTime));
					// Loaded CIC measurements get no spectrum columns here, only identification
					// and overload.
					if (!Measurement.IsloadedCICMeasurement)
						ExportParameterSpectrumExcel(SheetsEnum.Spectrumtotal, spectrum.Value);
				}
				ExportOverload(SheetsEnum.Spectrumtotal, Measurement.DataValidity == 2);

				RowRead(SheetsEnum.Spectrumtotal);
			}
		}

		/// <summary>
		/// Report periods add one row per period index to each total sheet. The measurement name is
		/// followed by the base period length in parentheses.
		/// </summary>
		private void ExportReportPeriods()
		{
			if (Measurement.ReportData?.Data == null)
				return;
			foreach (var period in Measurement.ReportData.Data)
			{
				var nameString = GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName");
				if (AnyTotal)
				{
					for (var i = 0; i < period.TimeAxisBuffer.First().Value.Count; i++)
					{
						// Uses the same end-time rule as ExportLogging, with the period's own
						// offset and index map.
						var elapsed = PELTAVELStorageService.GetElapsedAtIndex(i + period.Offset, period.IndexMap.FilePath);
						var nextChangeTime = PELTAVELStorageService.GetTimeFromIndex(i + period.Offset + 1, period.IndexMap.FilePath);
						var endDateTime = i + period.Offset < period.IndexMap.Length - 1 ? nextChangeTime : period.TimeAxisBuffer.First().Value[i] + elapsed.TimeSpan;

						InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Measurement", "ExportTagsMeasurementNameColumnName"), Measurement.Name + $" ({period.IndexMap.BasePeriodTime.TimeSpan})");
						InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Name", "Name"), Measurement.MeasurementName);
						InsertDataToSheet(SheetsEnum.Bbtotal, GetLocalText("Instrument", "Instrument"),
							Measurement.InstrumentName.SerialAndNickName);
						ExportTimeStamp(LoggedData.Summary, SheetsEnum.Bbtotal, period.TimeAxisBuffer.First().Value[i]);
						ExportEndTimeStamp(LoggedData.Summary, SheetsEnum.Bbtotal, endDateTime);
						ExportElapsedTime(SheetsEnum.Bbtotal, elapsed.TimeSpan);

						foreach (var key in period.BroadbandBuffer.Where(bb => ExportWeather || !bb.Key.IsWeatherParameter()))
						{
							var outValue = Measurement.IsloadedCICMeasurement && !key.Key.IsCICParameter() ? (object)GetDataValue(key.Key, float.NaN)
							: (key.Key.IsCICStatusParameter() ? (Measurement.IsloadedCICMeasurement ? CICStatusValueConverter.Convert(key.Value, null, null, null) : GetDataValue(key.Key, float.NaN))
								: GetDataValue(key.Key, key.Value[i]));
							if (outValue is float value && UseEngineeringUnit && Measurement.IsVibration && !key.Key.Name.Contains("Crestfactor") && !key.Key.Name.Contains("$Difference$"))
								outValue = value.ToEngineeringUnit();

							InsertDataToSheet(SheetsEnum.Bbtotal, GetDataTag(key.Key), outValue);
						}
						ExportOverload(SheetsEnum.Bbtotal, period.Overloads.Contains(period.TimeAxisBuffer.First().Value[i]));

						RowRead(SheetsEnum.Bbtotal);
					}
				}

				if (AnyTotalSpectra)
				{
					for (var i = 0; i < period.TimeAxisBuffer.First().Value.Count; i++)
					{
						var elapsed = PELTAVELStorageService.GetElapsedAtIndex(i + period.Offset, period.IndexMap.FilePath);
						var nextChangeTime = PELTAVELStorageService.GetTimeFromIndex(i + period.Offset + 1, period.IndexMap.FilePath);
						var endDateTime = i + period.Offset < period.IndexMap.Length - 1 ? nextChangeTime : period.TimeAxisBuffer.First().Value[i] + elapsed.TimeSpan;

						InsertDataToSheet(SheetsEnum.Spectrumtotal, nameString, Measurement.Name + $" ({period.IndexMap.BasePeriodTime.TimeSpan})");
						InsertDataToSheet(SheetsEnum.Spectrumtotal, GetLocalText("Name", "Name"), Measurement.MeasurementName);
						InsertDataToSheet(SheetsEnum.Spectrumtotal, GetLocalText("Instrument", "Instrument"),
							Measurement.InstrumentName.SerialAndNickName);
						ExportTimeStamp(LoggedData.Summary, SheetsEnum.Spectrumtotal, period.TimeAxisBuffer.First().Value[i]);
						ExportEndTimeStamp(LoggedData.Summary, SheetsEnum.Spectrumtotal, endDateTime);
						ExportElapsedTime(SheetsEnum.Spectrumtotal, elapsed.TimeSpan);
						foreach (var spectrum in period.SpectrumBuffer)
							ExportParameterSpectrumExcel(SheetsEnum.Spectrumtotal, spectrum.Value[i]);
						ExportOverload(SheetsEnum.Spectrumtotal, period.Overloads.Contains(period.TimeAxisBuffer.First().Value[i]));

						RowRead(SheetsEnum.Spectrumtotal);
					}
				}
			}
		}

		/// <summary>
		/// Writes each metadata pair as a column; null metadata adds nothing.
		/// </summary>
		private void ExportMetaData(SheetsEnum bbtotal, Dictionary<string, string> metadata)
		{
			if (metadata == null)
				return;
			foreach (var dataPoint in metadata)
			{
				InsertDataToSheet(SheetsEnum.Bbtotal, dataPoint.Key, dataPoint.Value);
			}
		}

		/// <summary>
		/// Only CPB and FFT axes produce columns, one per band. Each header is the name, "_O" when
		/// Delta is 1, and the band frequency. lNName replaces the name for percentile spectra.
		/// </summary>
		private void ExportParameterSpectrumExcel(SheetsEnum sheet, CPBSpectrum spectrum, string lNName = null)
		{
			var axisDescriptor = spectrum.AxisDescriptor;
			if (axisDescriptor.AxisType == AxisType.CPB10 || axisDescriptor.AxisType == AxisType.CPB2 || axisDescriptor.AxisType == AxisType.SpectrumFrequencyFft)
			{
				var oct = axisDescriptor.Delta == 1 ? "_O" : "";
				var count = spectrum.Values.Length;
				for (int i = 0; i < count; i++)
				{
					var upper = !UseInvariantExportLanguage ? spectrum.LocalName ?? spectrum.ParameterName : spectrum.ParameterName;
					// Removes a trailing time by the same rule as GetDataTag.
					var hasTrailingTime = upper.Length > 10 && TimeSpan.TryParse(upper.Substring(upper.Length - 9, 8), out _);
					if (hasTrailingTime)
						upper = upper.Substring(0, upper.Length - 11);
					var header = upper + oct + " " + AxisDescriptor.FrequencyFromDescriptors(i, axisDescriptor.FirstValue, axisDescriptor.Delta);
					if (lNName != null)
						header = lNName + oct + " " + AxisDescriptor.FrequencyFromDescriptors(i, axisDescriptor.FirstValue, axisDescriptor.Delta);
					var value = spectrum.Values[i];
					if (UseEngineeringUnit && Measurement.IsVibration)
						value = value.ToEngineeringUnit();

					InsertDataToSheet(sheet, header, value);
				}
			}
		}

		/// <summary>
		/// Writes each percentile value divided by 100 under its LN name. When the value count
		/// differs from the name count, nothing is written.
		/// </summary>
		private void ExportPercentilesFromCounters(SheetsEnum sheet, StatisticsFunction statisticsFunction)
		{
			var counterValues = statisticsFunction.ResultLNVector();
			if (counterValues.Length != statisticsFunction.LNNames.Length)
				return;
			for (int i = 0; i < counterValues.Length; i++)
			{
				InsertDataToSheet(sheet, statisticsFunction.LNNames[i], counterValues[i] / 100f);
			}
		}
		/// <summary>
		/// Writes each percentile spectrum as band columns headed by its LN name.
		/// </summary>
		private void ExportPercentilesFromOctaveCounters(SheetsEnum sheet, StatisticsCPBFunction statisticsFunction)
		{
			var counterValues = statisticsFunction.ResultLNVector();
			if (counterValues.Count() != statisticsFunction.LNNames.Length)
				return;
			for (int i = 0; i < counterValues.Count; i++)
			{
				ExportParameterSpectrumExcel(sheet, statisticsFunction.ResultLNSpectrum(i), statisticsFunction.LNNames[i]);
			}
		}
		/// <summary>
		/// Combines Lden and Ldn across measurements for the summed marker row. It uses only
		/// measurements without an exception, allowed for assessments and holding the parameter, in
		/// start-time order. The first one's total parameter sets up the averaging function.
		/// </summary>
		private void ExportLdenTotals(SheetsEnum sheet, List<Measurement> measurements)
		{
			var orderedCollection = measurements.Where(m => m.UnexpectedException == null && 
			                                                m.BroadbandBufferTotal.Any(kv => kv.Key.Name.Contains("$Lden")) && 
			                                                m.AllowAssessments).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
			//Calculate Total Lden for dB-values
			if (orderedCollection.Any())
			{
				LdenAverageFunction ldenFunc = null;
				foreach (var measurement in orderedCollection)
				{
					var total = measurement.BroadbandBufferTotal.FirstOrDefault(kv =>
						kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("$"));
					ldenFunc ??= new LdenAverageFunction(total.Key, total.Key.PostProcessingParameterSetup.PersistedName);
					var dayValue = measurement.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Day"));
					// Day, evening and night values are added with their dose counts and a time of
					// today plus the configured start in seconds; for example, a start of 25200 s
					// gives 07:00 today.
					ldenFunc.Add(dayValue.Value, dayValue.Key.DoseCount, DateTime.Today.AddSeconds(total.Key.PostProcessingParameterSetup.LdenDayStart));
					var eveValue = measurement.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Evening"));
					ldenFunc.Add(eveValue.Value, eveValue.Key.DoseCount,
						DateTime.Today.AddSeconds(total.Key.PostProcessingParameterSetup.LdenEveningStart));
					var nigValue = measurement.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Night"));
					ldenFunc.Add(nigValue.Value, nigValue.Key.DoseCount,
						DateTime.Today.AddSeconds(total.Key.PostProcessingParameterSetup.LdenNightStart));
				}

				// Fills each $Lden column of the first measurement with the matching day, evening
				// or night result, or with the overall result.
				var parameters = orderedCollection.First().BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$Lden")).ToList();
				foreach (var parameter in parameters)
				{
					float result = -327.68f;
					if(parameter.Key.Name.EndsWith("_Day"))
						result = ldenFunc.DayResult;
					else if (parameter.Key.Name.EndsWith("_Evening"))
						result = ldenFunc.EveningResult;
					else if (parameter.Key.Name.EndsWith("_Night"))
						result = ldenFunc.NightResult;
					else
						result = ldenFunc.Result();

					InsertDataToSheet(sheet, parameter.Key.LocalName, result);
				}
			}

			//Calculate Total Ldn for dB-values
			orderedCollection = measurements.Where(m => m.UnexpectedException == null && 
			                                            m.BroadbandBufferTotal.Any(kv => kv.Key.Name.Contains("$Ldn")) && 
			                                            m.AllowAssessments).OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
			// Ldn uses day and night values only and writes just the overall total column, when
			// the first measurement has one.
			if (orderedCollection.Any())
			{
				LdenAverageFunction ldenFunc = null;
				foreach (var measurement in orderedCollection)
				{
					var total = measurement.BroadbandBufferTotal.FirstOrDefault(kv =>kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("$"));
					ldenFunc ??= new LdenAverageFunction(total.Key, total.Key.PostProcessingParameterSetup.PersistedName);
					var dayValue = measurement.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("_Day"));
					ldenFunc.Add(dayValue.Value, dayValue.Key.DoseCount, DateTime.Today.AddSeconds(total.Key.PostProcessingParameterSetup.LdenDayStart));
					var nigValue = measurement.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("_Night"));
					ldenFunc.Add(nigValue.Value, nigValue.Key.DoseCount, DateTime.Today.AddSeconds(total.Key.PostProcessingParameterSetup.LdenNightStart));
				}

				var parameter = orderedCollection.FirstOrDefault().BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("$"));
				if (parameter.Key != null)
				{
					var result = ldenFunc.Result();
					InsertDataToSheet(sheet, parameter.Key.LocalName, result);
				}
			}
		}

		/// <summary>
		/// Reads an XML file with DTD processing prohibited. A file that opens but fails to parse
		/// gives null. A file that cannot be opened shows the error and gives an empty document.
		/// </summary>
		public XmlDocument LoadXMLFile(string file)
		{
			var settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit
			};
			XmlReader reader = null;
			XmlDocument doc = new XmlDocument();
			try
			{
				reader = XmlReader.Create(file, settings);
				doc = new XmlDocument();
				try
				{
					doc.Load(reader);
				}
				catch
				{
					doc = null;
				}
			}
			catch (Exception exception)
			{
				string message = exception.Message;
				MessageBox.Show(message, TextProvider.GetText("", "", "Error"), MessageBoxButton.OK);
			}
			finally
			{
				reader?.Close();
			}
			return doc;
		}

		/// <summary>
		/// Copies the master workbook to the export path and returns that path, or returns an empty
		/// string when the master is missing or equals the target.
		/// </summary>
		public static string CopyExcel(string masterPath, string exportPath)
		{
			// When the read-only flag is set on the existing target or on the copy, it is cleared
			// with this mask. This lets File.Copy overwrite and the writers save afterwards.
			const FileAttributes attributeMask = (FileAttributes)0xFFFFFE;

			if (masterPath == exportPath || !File.Exists(masterPath))
				return string.Empty;

			if (File.Exists(exportPath))
			{
				FileAttributes attributes = File.GetAttributes(exportPath);
				if ((attributes & FileAttributes.ReadOnly) > 0)
				{
					attributes &= attributeMask;
					File.SetAttributes(exportPath, attributes);
				}
			}
			File.Copy(masterPath, exportPath, true);
			var newPath = exportPath;

			if (File.Exists(exportPath))
			{
				FileAttributes attributes = File.GetAttributes(exportPath);
				if ((attributes & FileAttributes.ReadOnly) > 0)
				{
					attributes &= attributeMask;
					File.SetAttributes(exportPath, attributes);
				}
			}
			return newPath;
		}

		/// <summary>
		/// Creates the sheet entries with localized names; the partition sheet names are fixed
		/// text.
		/// </summary>
		private void InitializeSheetAndName()
		{
			Sheets.Add(0, new Sheet());
			((Sheet)Sheets[0]).SheetName = GetLocalText("TotalBB", "ExportTagsTotalBBSheetName");
			Sheets.Add(1, new Sheet());
			((Sheet)Sheets[1]).SheetName = GetLocalText("TotalCPB", "ExportTagsTotalCPBSheetName");
			Sheets.Add(2, new Sheet());
			((Sheet)Sheets[2]).SheetName = GetLocalText("LoggedBB", "ExportTagsLoggedBBSheetName");
			Sheets.Add(3, new Sheet());
			((Sheet)Sheets[3]).SheetName = GetLocalText("LoggedCPB", "ExportTagsLoggedCPBSheetName");

			Sheets.Add(6, new Sheet());
			((Sheet)Sheets[6]).SheetName = GetLocalText("FastLoggedBB", "ExportTagsFastLoggedBBSheetName");
			Sheets.Add(7, new Sheet());
			((Sheet)Sheets[7]).SheetName = GetLocalText("FastLoggedCPB", "ExportTagsFastLoggedCPBSheetName");

			Sheets.Add(4, new Sheet());
			((Sheet)Sheets[4]).SheetName = GetLocalText("Setup", "ExportTagsSetupSheetName");
			Sheets.Add(5, new Sheet());
			((Sheet)Sheets[5]).SheetName = GetLocalText("Annotations", "ExportTagsAnnotationsSheetName");
			Sheets.Add(8, new Sheet());
			((Sheet)Sheets[8]).SheetName = GetLocalText("Markers", "ExportTagsMarkersSheetName");

			Sheets.Add(9, new Sheet());
			((Sheet)Sheets[9]).SheetName = GetLocalText("StatisticalBB", "ExportTagsStatisticalBBSheetName");
			Sheets.Add(10, new Sheet());
			((Sheet)Sheets[10]).SheetName = GetLocalText("StatisticalCPB", "ExportTagsStatisticalCPBSheetName");

			Sheets.Add(11, new Sheet());
			((Sheet)Sheets[11]).SheetName = "Partition results";
			Sheets.Add(12, new Sheet());
			((Sheet)Sheets[12]).SheetName = "Partition spectra";
		}

		/// <summary>
		/// Creates the Sheet entries and matches each one with the workbook. QuerySheet reports
		/// rows, columns and existing headers, and -1 rows means the sheet does not exist.
		/// </summary>
		protected virtual void InitSheets()
		{
			InitializeSheetAndName();
			for (int i = 0; i < (int)SheetsEnum.Noofsheetsenum; i++)
			{
				if (!(Sheets[i] is Sheet currentSheet))
					continue;
				currentSheet.Headers = new ArrayList();
				currentSheet.RowsRead = 0;
				currentSheet.RowsTotal = 0;
				currentSheet.RowsWritten = 0;
				currentSheet.RowsNotWritten = 0;
				currentSheet.DataTruncated = false;
				currentSheet.IsCreated = true;
				var noOfRows = -1L;
				var noOfColumns = -1;
				if (_excelFormat == ExcelFormat.Interop)
					_excelWriter.QuerySheet(currentSheet.SheetName, ref noOfRows, ref noOfColumns, ref currentSheet.Headers);
				else
					_excelDocumentWriter.QuerySheet(currentSheet.SheetName, ref noOfRows, ref noOfColumns, ref currentSheet.Headers);
				if (noOfRows != -1L)
				{
					// A header-only sheet keeps its headers, which then fix the columns. The
					// document writer clears the sheet, and the header row is written again from
					// those headers on the first flush.
					if (noOfRows == 1L && noOfColumns > 0)
					{
						currentSheet.ExportMode = Sheet.ExportModeEnum.Headersheet;
						if (_excelFormat != ExcelFormat.Interop)
							_excelDocumentWriter.ClearSheet(currentSheet.SheetName);
					}
					else if (noOfRows > 1L && noOfColumns > 0)
					{
						// A sheet with earlier data is cleared; its queried headers still fix the
						// columns, since only an Emptysheet gets new headers.
						currentSheet.ExportMode = Sheet.ExportModeEnum.Reportsheet;
						if (_excelFormat == ExcelFormat.Interop)
							_excelWriter.ClearSheet(currentSheet.SheetName);
						else
							_excelDocumentWriter.ClearSheet(currentSheet.SheetName);
					}
					else
					{
						currentSheet.ExportMode = Sheet.ExportModeEnum.Emptysheet;
					}
				}
				else
				{
					// A sheet missing from a master file is dropped. In a new workbook it is
					// instead created on its first flush.
					if (_useMasterFile)
					{
						Sheets[i] = null;
					}
					else
					{
						currentSheet.ExportMode = Sheet.ExportModeEnum.Emptysheet;
						currentSheet.IsCreated = false;
					}
				}
			}
		}

		/// <summary>
		/// NaN and the undefined value -327.68 become empty cells; every other value is kept.
		/// </summary>
		protected void HandleUndefinedData(ref object data)
		{
			if (data is float value && (float.IsNaN(value) || Math.Abs(-327.68f - value) < float.Epsilon))
				data = "";
		}

		/// <summary>
		/// During the counting pass only the initializing title is set. In the data pass the title
		/// shows the measurement number, the count, the name and the sheet.
		/// </summary>
		protected void UpdateTaskTitle(SheetsEnum sheetType = SheetsEnum.Noofsheetsenum, bool initializing = false)
		{
			if (initializing)
			{
				Name = (this is TextExport ?
							TextProvider.GetText("", "", "TextExportTaskTitle")
							: TextProvider.GetText("", "", "ExcelExportTaskTitle")) +
							" (" + TextProvider.GetText("", "", "Initializing") + ")";
				return;
			}
			var sheetname = sheetType != SheetsEnum.Noofsheetsenum ? ((Sheet)Sheets[(int)sheetType])?.SheetName ?? "" : "";
			if(!InitialRun)
				Name = (this is TextExport ?
							TextProvider.GetText("", "", "TextExportTaskTitle")
							: TextProvider.GetText("", "", "ExcelExportTaskTitle"))
						+ ". " + string.Format(TextProvider.GetText("", "", "ExcelExportTaskTitleDetails"),
							this._measurementIndex + 1, this._measurementCount, this._measurementName, sheetname);
		}

		/// <summary>
		/// Counting pass: a new tag becomes a header on an Emptysheet until the column limit, then
		/// truncation is flagged. Data pass: the value goes into the current buffered row at the
		/// tag's column. A tag without a column is dropped, and a repeated tag overwrites the
		/// earlier value in that row.
		/// </summary>
		protected virtual void InsertDataToSheet(SheetsEnum sheetType, string dataTag, object data)
		{
			if (!(Sheets[(int)sheetType] is Sheet currentSheet))
				return;
			UpdateTaskTitle(sheetType);
			HandleUndefinedData(ref data);
			if (InitialRun)
			{
				if (currentSheet.ExportMode == Sheet.ExportModeEnum.Emptysheet && !currentSheet.Headers.Contains(dataTag))
				{
					if (currentSheet.Headers.Count == _maxNoOfExcelColumnsPerSheet)
						HandleTruncation(sheetType);
					else
						currentSheet.Headers.Add(dataTag);
				}
			}
			else
			{
				var index = -1;
				if (currentSheet.Indexes == null)
					return;
				if (currentSheet.Indexes.ContainsKey(dataTag))
					index = (int)currentSheet.Indexes[dataTag];
				if (index != -1)
					currentSheet.Data[currentSheet.RowsNotWritten, index] = data;
			}
		}

		/// <summary>
		/// Marks the sheet as truncated and shows the warning at most once per export.
		/// </summary>
		private void HandleTruncation(SheetsEnum sheetType)
		{
			if(!(Sheets[(int)sheetType] is Sheet currentSheet))
				return;
			if (!currentSheet.DataTruncated)
			{
				if (!_truncateMessageDisplayed)
				{
					MessageBox.Show(currentSheet.SheetName + ": " + string.Format(TextProvider.GetText("", "", "DataTruncated"),
						_maxNoOfExcelColumnsPerSheet, _maxNoOfExcelRowsPerSheet), TextProvider.GetText("", "", "Warning"),
						MessageBoxButton.OK);
					_truncateMessageDisplayed = true;
				}
			}
			currentSheet.DataTruncated = true;
		}

		/// <summary>
		/// Writes the header row through the active writer and records that it was written.
		/// </summary>
		protected virtual void ExportSheetHeader(Sheet sheet)
		{
			var noOfColumns = sheet.Headers.Count;
			var headers = new string[noOfColumns];
			for (var index = 0; index < noOfColumns; index++)
				headers[index] = (string)sheet.Headers[index];
			if (_excelFormat == ExcelFormat.Interop)
				_excelWriter.WriteRange(headers, sheet.SheetName);
			else
				_excelDocumentWriter.WriteRange(headers, sheet.SheetName);
			sheet.HeadersWritten = true;
		}

		/// <summary>
		/// Columns follow header order, and a buffer holds at most NoOfLinesPerExport rows; for
		/// example, 25000 counted rows give a 10000-row buffer and 300 rows give a 300-row buffer.
		/// </summary>
		protected void AllocateSheets()
		{
			foreach (DictionaryEntry entry in Sheets)
			{
				if (entry.Value is Sheet sheet && sheet.RowsTotal > 0)
				{
					int headers = sheet.Headers.Count;
					sheet.Indexes = new Hashtable(headers);
					for (int j = 0; j < headers; j++)
					{
						// Null headers get no column.
						if (sheet.Headers[j] != null)
							sheet.Indexes.Add(sheet.Headers[j], j);
					}
					sheet.Data = sheet.RowsTotal > NoOfLinesPerExport
						? new object[NoOfLinesPerExport, sheet.Headers.Count]
						: new object[sheet.RowsTotal, sheet.Headers.Count];
				}
			}
		}

		/// <summary>
		/// Closes the current row. Returns true once the sheet has reached its row limit, telling
		/// the caller to stop adding rows.
		/// </summary>
		protected virtual bool RowRead(SheetsEnum sheetType)
		{
			if (Canceled)
				throw new OperationCanceledException();

			if (!(Sheets[(int)sheetType] is Sheet currentSheet))
				return false;

			if (InitialRun)
			{
				// Rows of later measurements are not counted once the limit is reached.
				if (currentSheet.RowsTotal == _maxNoOfExcelRowsPerSheet)
					return true;
				// Counting pass: the row is counted, and reaching the limit sets truncation and
				// shows the one-time warning.
				NoOfLinesToExport++;
				currentSheet.RowsTotal++;
				if (currentSheet.RowsTotal == _maxNoOfExcelRowsPerSheet)
				{
					currentSheet.DataTruncated = true;
					if (!_truncateMessageDisplayed)
					{
						MessageBox.Show(currentSheet.SheetName + ": " + string.Format(TextProvider.GetText("", "", "DataTruncated"),
							_maxNoOfExcelColumnsPerSheet, _maxNoOfExcelRowsPerSheet), TextProvider.GetText("", "", "Warning"),
						MessageBoxButton.OK);
						_truncateMessageDisplayed = true;
					}
					return true;
				}
			}
			else
			{
				// Data pass: the row joins the buffer, progress is updated, and a full buffer is
				// flushed.
				if (currentSheet.RowsRead == _maxNoOfExcelRowsPerSheet)
					return true;
				NoOfLinesExported++;
				Progress = (int)(100f * NoOfLinesExported / NoOfLinesToExport);
				currentSheet.RowsRead++;
				currentSheet.RowsNotWritten++;
				if (currentSheet.RowsNotWritten == currentSheet.Data.GetLength(0))
					ExportSheet(sheetType);
				return currentSheet.RowsRead == _maxNoOfExcelRowsPerSheet;
			}
			return false;
		}

		/// <summary>
		/// Flushes the buffer if the sheet is to be written, then prepares it for the rest. Fewer
		/// remaining rows than a block get a smaller new buffer; otherwise the same buffer is
		/// cleared. With 25000 rows it is cleared after 10000, resized to 5000 after 20000, and
		/// left alone after 25000.
		/// </summary>
		protected void ExportSheet(SheetsEnum sheetType)
		{
			if (!(Sheets[(int)sheetType] is Sheet currentSheet))
				return;
			if (IsSheetToBeWritten(sheetType))
				WriteToSheet(sheetType);

			int remaining = currentSheet.RowsTotal - currentSheet.RowsWritten;
			if (remaining > 0)
			{
				if (remaining < NoOfLinesPerExport)
				{
					currentSheet.Data = new object[remaining, currentSheet.Headers.Count];
				}
				else
				{
					int arrayLength = currentSheet.Data.GetLength(0);
					int arrayWidth = currentSheet.Data.GetLength(1);
					for (int i = 0; i < arrayLength; i++)
					{
						for (int j = 0; j < arrayWidth; j++)
							currentSheet.Data[i, j] = null;
					}
				}
			}
		}

		/// <summary>
		/// Sheets tied to an Any flag are written only when the flag is set, while setup and
		/// partition sheets always are. On the first flush it also creates the sheet and writes its
		/// headers.
		/// </summary>
		protected bool IsSheetToBeWritten(SheetsEnum sheetType)
		{
			if (!(Sheets[(int)sheetType] is Sheet currentSheet))
				return false;

			switch (sheetType)
			{
				case SheetsEnum.Bbtotal:
					if (!AnyTotal)
						return false;
					break;
				case SheetsEnum.Bblogged:
					if (!AnyLogged)
						return false;
					break;
				case SheetsEnum.Bbfastlogged:
					if (!AnyFastLogged)
						return false;
					break;
				case SheetsEnum.Spectrumtotal:
					if (!AnyTotalSpectra)
						return false;
					break;
				case SheetsEnum.Spectrumlogged:
					if (!AnyLoggedSpectra)
						return false;
					break;
				case SheetsEnum.Spectrumfastlogged:
					if (!AnyFastLoggedSpectra)
						return false;
					break;
				case SheetsEnum.Annotations:
					if (!AnyAnnotations)
						return false;
					break;
				case SheetsEnum.Markers:
					if (!AnyMarkers)
						return false;
					break;
				case SheetsEnum.Statisticalbb:
					if (!AnyStatistical)
						return false;
					break;
				case SheetsEnum.Statisticalspectrum:
					if (!AnyStatisticalSpectra)
						return false;
					break;
			}

			if (!currentSheet.IsCreated)
				CreateSheet(currentSheet);
			if (!currentSheet.HeadersWritten)
				ExportSheetHeader(currentSheet);

			return true;
		}

		/// <summary>
		/// Writes the whole buffer, including rows never filled, and advances RowsWritten by the
		/// buffer length.
		/// </summary>
		protected virtual void WriteToSheet(SheetsEnum sheetType)
		{
			if (!(Sheets[(int)sheetType] is Sheet currentSheet))
				return;
			if (currentSheet.Data != null)
			{
				if (_excelFormat == ExcelFormat.Interop)
					_excelWriter.WriteRange(currentSheet.Data, currentSheet.SheetName);
				else
					_excelDocumentWriter.WriteRange(currentSheet.Data, currentSheet.SheetName);
			}
			currentSheet.RowsWritten += currentSheet.Data?.GetLength(0) ?? 0;
			currentSheet.RowsNotWritten = 0;
		}

		/// <summary>
		/// Adds a sheet that is missing from the workbook on its first flush.
		/// </summary>
		protected virtual void CreateSheet(Sheet sheet)
		{
			if (_excelFormat == ExcelFormat.Interop)
				_excelWriter.AddSheet(sheet.SheetName);
			else
				_excelDocumentWriter.AddSheet(sheet.SheetName);
			sheet.IsCreated = true;
		}

		/// <summary>
		/// Starts an interop writer only to read the Excel version, parsing it with the culture's
		/// decimal separator, so "16.0" gives 16. Any failure gives 0.
		/// </summary>
		public double ExcelVersion()
		{
			ExcelWriter.ExcelWriter excelWriter = null;
			double result;
			try
			{
				excelWriter = new ExcelWriter.ExcelWriter();
				var version = string.Empty;
				excelWriter.GetVersion(ref version);
				double.TryParse(version.Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), out result);
			}
			catch
			{
				result = 0;
			}
			finally
			{
				excelWriter?.Close(false);
			}
			return result;
		}
	}
}
