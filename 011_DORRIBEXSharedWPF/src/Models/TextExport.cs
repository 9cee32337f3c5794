/*
 * Writes a measurement project as tab-separated text, one file per sheet, by overriding the sheet
 * hooks of ExcelExport. The export runs in two passes, told apart by InitialRun. In the first pass
 * InsertDataToSheet collects each sheet's column tags and RowRead counts rows. In the later pass
 * values are buffered in each sheet's Data array and flushed when the buffer fills. Streams are
 * opened in CreateSheet and written by ExportSheetHeader and WriteToSheet. DoExport closes them in
 * its finally block and, on success, writes a summary file at DestinationFilePath listing the
 * files it produced.
 */
using MvvmCross.Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.Models
{
	/// <summary>
	/// Class TextExport.
	/// Exports a project as tab separated text files.
	/// Implements the <see cref="ExcelExport" />
	/// </summary>
	/// <seealso cref="ExcelExport" />
	public class TextExport : ExcelExport
	{
		/// <summary>
		/// Four base arguments are fixed here (false, null, ExcelFormat.Auto, false), so callers of
		/// the text export cannot set them; every other argument passes through unchanged.
		/// </summary>
		public TextExport(
			IMvxTextProvider textProvider,
			string destinationPath,
			bool useInvariantExportLanguage,
			bool exportFastData,
			bool exportImpulseAnalysis,
			bool exportStatisticalData,
			bool exportAnnotationsAndSignalRecordings,
			bool exportWeather,
			IEnumerable<WeatherUnit> weatherUnits,
			bool convertToWav,
			bool mergeAudioFiles,
			bool decimateImpulses,
			DecimationMethod decimationMethod, 
			int decimationFactor,
			bool useEngineeringUnit)
			: base(textProvider,
			destinationPath,
			false,
			useInvariantExportLanguage,
			null,
			exportFastData,
			exportImpulseAnalysis,
			exportStatisticalData,
			exportAnnotationsAndSignalRecordings,
			exportWeather,
			weatherUnits,
			convertToWav,
			mergeAudioFiles,
			ExcelFormat.Auto,
			false,
			decimateImpulses,
			decimationMethod,
			decimationFactor,
			useEngineeringUnit)
		{
		}

		/// <summary>
		/// Builds the thirteen sheets keyed 0 to 12; the keys are cast from SheetsEnum elsewhere, so
		/// they must stay in step with that enum. Each file name inserts "_" plus the untranslated
		/// sheet tag before the last dot, e.g. "out.txt" becomes "out_&lt;tag&gt;.txt"; a path
		/// without a dot makes LastIndexOf return -1 and Insert throw.
		/// </summary>
		void InitializeSheetAndName()
		{
			Sheets.Add(0, new TextSheet());
			((Sheet)Sheets[0]).SheetName = this.GetLocalText("TotalBB", "ExportTagsTotalBBSheetName");
			((TextSheet)Sheets[0]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsTotalBBSheetName"));

			Sheets.Add(1, new TextSheet());
			((Sheet)Sheets[1]).SheetName = this.GetLocalText("TotalCPB", "ExportTagsTotalCPBSheetName");
			((TextSheet)Sheets[1]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsTotalCPBSheetName"));

			Sheets.Add(2, new TextSheet());
			((Sheet)Sheets[2]).SheetName = this.GetLocalText("LoggedBB", "ExportTagsLoggedBBSheetName");
			((TextSheet)Sheets[2]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsLoggedBBSheetName"));

			Sheets.Add(3, new TextSheet());
			((Sheet)Sheets[3]).SheetName = this.GetLocalText("LoggedCPB", "ExportTagsLoggedCPBSheetName");
			((TextSheet)Sheets[3]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsLoggedCPBSheetName"));

			Sheets.Add(4, new TextSheet());
			((Sheet)Sheets[4]).SheetName = this.GetLocalText("Setup", "ExportTagsSetupSheetName");
			((TextSheet)Sheets[4]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsSetupSheetName"));

			// Sheet 5 gets no TextFileName, so CreateSheet opens no stream for it and
			// CreateSummaryFile lists the annotation exports' own paths in its place.
			Sheets.Add(5, new TextSheet());
			((Sheet)Sheets[5]).SheetName = this.GetLocalText("Annotations", "ExportTagsAnnotationsSheetName");

			Sheets.Add(6, new TextSheet());
			((Sheet)Sheets[6]).SheetName = this.GetLocalText("FastLoggedBB", "ExportTagsFastLoggedBBSheetName");
			((TextSheet)Sheets[6]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsFastLoggedBBSheetName"));

			Sheets.Add(7, new TextSheet());
			((Sheet)Sheets[7]).SheetName = this.GetLocalText("FastLoggedCPB", "ExportTagsFastLoggedCPBSheetName");
			((TextSheet)Sheets[7]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsFastLoggedCPBSheetName"));

			Sheets.Add(8, new TextSheet());
			((Sheet)Sheets[8]).SheetName = this.GetLocalText("Markers", "ExportTagsMarkersSheetName");
			((TextSheet)Sheets[8]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsMarkersSheetName"));

			Sheets.Add(9, new TextSheet());
			((Sheet)Sheets[9]).SheetName = this.GetLocalText("StatisticalBB", "ExportTagsStatisticalBBSheetName");
			((TextSheet)Sheets[9]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsStatisticalBBSheetName"));

			Sheets.Add(10, new TextSheet());
			((Sheet)Sheets[10]).SheetName = this.GetLocalText("StatisticalCPB", "ExportTagsStatisticalCPBSheetName");
			((TextSheet)Sheets[10]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_" + this.TextProvider.GetText("", "", "ExportTagsStatisticalCPBSheetName"));

			// The two partition sheets use fixed English names and file suffixes instead of
			// localized text.
			Sheets.Add(11, new TextSheet());
			((Sheet)Sheets[11]).SheetName = "Partition results";
			((TextSheet)Sheets[11]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_PartitionResults");
			Sheets.Add(12, new TextSheet());
			((Sheet)Sheets[12]).SheetName = "Partition spectra";
			((TextSheet)Sheets[12]).TextFileName = DestinationFilePath.Insert(DestinationFilePath.LastIndexOf('.'), "_PartitionSpectra");
		}

		#region Inherited Methods

		/// <summary>
		/// Initializes the sheets which are necessary for this export.
		/// </summary>
		protected override void InitSheets()
		{
			// The sheets must exist before the loop below can reset them.
			InitializeSheetAndName();

			foreach (DictionaryEntry sheetEntry in Sheets)
			{
				if (!(sheetEntry.Value is TextSheet sheet))
					continue;

				// Clearing headers and counters lets the counting pass start from zero for every
				// text sheet.
				sheet.Headers = new ArrayList();
				sheet.RowsRead = 0;
				sheet.RowsTotal = 0;
				sheet.RowsWritten = 0;
				sheet.RowsNotWritten = 0;
				sheet.DataTruncated = false;
			}
		}

		/// <summary>
		/// Inserts the data to sheet.
		/// </summary>
		/// <param name="sheetType">Type of the sheet.</param>
		/// <param name="dataTag">Data tag.</param>
		/// <param name="data">Data to insert.</param>
		protected override void InsertDataToSheet(SheetsEnum sheetType, string dataTag, object data)
		{
			// A key missing from Sheets yields null, which fails the pattern and returns quietly.
			if (!(Sheets[(int)sheetType] is Sheet sheet))
				return;

			UpdateTaskTitle(sheetType, false);
			HandleUndefinedData(ref data);

			if (InitialRun)
			{
				// On the initial run no values are stored: each tag is recorded once, in
				// first-seen order, and ExportSheetHeader later writes the tags in that order.
				try
				{
					if (!sheet.Headers.Contains(dataTag))
						sheet.Headers.Add(dataTag);
				}
				catch
				{
					// If the duplicate check throws, the tag is still added.
					sheet.Headers.Add(dataTag);
				}
			}
			else
			{
				//Insert data
				if (sheet.Indexes == null)
					return;

				// Tags absent from Indexes keep index -1 and their value is dropped.
				var index = -1;
				if (sheet.Indexes.ContainsKey(dataTag))
					index = (int)sheet.Indexes[dataTag];

				if (index != -1)
				{
					// Convert.ToString turns a null value into an empty string. The value lands in
					// the current buffered row, e.g. with RowsNotWritten 2 and column index 3 it
					// goes to Data[2, 3].
					var dataStr = Convert.ToString(data);
					sheet.Data[sheet.RowsNotWritten, index] = dataStr;
				}
			}
		}

		/// <summary>
		/// Export the sheet headers.
		/// </summary>
		/// <param name="sheet">The sheet to export.</param>
		protected override void ExportSheetHeader(Sheet sheet)
		{
			// Each tag is followed by a tab, so headers A and B give the line "A\tB\t" and then a
			// newline.
			if (!(sheet is TextSheet textSheet))
				return;

			if (textSheet.Stream == null)
				return;

			var count = textSheet.Headers.Count;

			for (var k = 0; k < count; k++)
			{
				textSheet.Stream.Write((string)sheet.Headers[k]);
				textSheet.Stream.Write("\t");
			}

			textSheet.Stream.Write(Environment.NewLine);
			textSheet.HeadersWritten = true;
		}

		/// <summary>
		/// Counts a read row.
		/// </summary>
		/// <param name="sheetType">Type of the sheet.</param>
		protected override bool RowRead(SheetsEnum sheetType)
		{
			// Cancellation is checked once per row. The exception travels up to DoExport, where
			// the Canceled flag suppresses the error box.
			if (Canceled)
				throw new OperationCanceledException();

			if (!(Sheets[(int)sheetType] is Sheet sheet))
				return false;

			// The first pass only counts rows, both the overall total used for progress and the
			// per-sheet total.
			if (InitialRun)
			{
				NoOfLinesToExport++;
				sheet.RowsTotal++;
				return false;
			}

			//Increase progress 
			NoOfLinesExported++;
			// Float arithmetic keeps the fraction before truncation, e.g. 50 of 200 lines exported
			// gives 25.
			Progress = (int)(100f * NoOfLinesExported / NoOfLinesToExport);

			// RowsNotWritten is advanced after the row's values were inserted, so the next row's
			// values fill the following buffer slot.
			sheet.RowsRead++;
			sheet.RowsNotWritten++;

			//Create and export sheet if exportRange is reached
			if (sheet.RowsNotWritten == sheet.Data.GetLength(0))
				ExportSheet(sheetType);

			return false;
		}

		protected override void CreateSheet(Sheet sheet)
		{
			if (!(sheet is TextSheet textSheet))
				return;

			// A sheet without a file name still counts as created, which CreateSummaryFile relies
			// on to list annotation paths.
			if (!string.IsNullOrEmpty(textSheet.TextFileName))
			{
				// StreamWriter creates the file or overwrites an existing one.
				textSheet.Stream = new StreamWriter(textSheet.TextFileName);
			}

			textSheet.IsCreated = true;
		}

		/// <summary>
		/// Writes the content of the data array to sheet.
		/// </summary>
		/// <param name="sheetType">Type of the sheet.</param>
		protected override void WriteToSheet(SheetsEnum sheetType)
		{
			if (!(Sheets[(int)sheetType] is TextSheet textSheet))
				return;

			if (textSheet.Stream == null)
				return;

			if (textSheet.Data != null)
			{
				var rowCount = textSheet.Data.GetLength(0);
				var colCount = textSheet.Data.GetLength(1);


				// Each row is written as its cells, each followed by a tab. A null cell writes
				// nothing but still gets its tab, so later columns keep their position.
				for (var i = 0; i < rowCount; i++)
				{
					for (var k = 0; k < colCount; k++)
					{
						textSheet.Stream.Write((string)((Sheet)Sheets[(int)sheetType]).Data[i, k]);
						textSheet.Stream.Write("\t");
					}

					textSheet.Stream.Write(Environment.NewLine);
				}
			}

			// RowsWritten grows by the buffer's full row count.
			textSheet.RowsWritten += ((Sheet)Sheets[(int)sheetType]).Data.GetLength(0);
			// Resetting RowsNotWritten makes the next inserted values start again at buffer row 0.
			textSheet.RowsNotWritten = 0;
		}

		/// <summary>
		/// Runs the export.
		/// </summary>
		/// <param name="measurements"></param>
		public override void DoExport(List<Measurement> measurements)
		{
			// The summary file is written only if the project export finished without throwing.
			try
			{
				//Export the project
				ExportProjectExcel(measurements);

				//Create the summary file
				CreateSummaryFile();
			}
			catch (Exception ex)
			{
				// An error box is shown only for failures other than cancellation. The exception
				// is rethrown in both cases, so callers still see it.
				if (!Canceled)
				{
					string message = ex.Message;
					MessageBox.Show(message, "Error", MessageBoxButton.OK);
				}

				throw;
			}
			finally
			{
				// Close the export
				foreach (DictionaryEntry sheetEntry in Sheets)
				{
					if (!(sheetEntry.Value is TextSheet sheet))
						continue;

					// Every opened stream is closed even after a failure or cancellation. Sheets
					// that never opened a stream have a null Stream and are skipped by the
					// null-conditional call.
					sheet.Stream?.Close();
				}
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Creates the summary file.
		/// </summary>
		private void CreateSummaryFile()
		{
			// The summary goes to DestinationFilePath itself, the same path the per-sheet file
			// names were built from, and overwrites any existing file there.
			using (var summaryFileStream = new StreamWriter(DestinationFilePath))
			{
				summaryFileStream.WriteLine(GetLocalText("Destination Files", "TextExportDestinationFiles"));

				foreach (DictionaryEntry sheetEntry in Sheets)
				{
					if (!(sheetEntry.Value is TextSheet sheet))
						continue;

					if (sheet.IsCreated)
					{
						if (!string.IsNullOrEmpty(sheet.TextFileName))
						{
							summaryFileStream.WriteLine(sheet.TextFileName);
						}
						else if (AnyAnnotations)
						{
							foreach (AnnotationExport annotaionSheet in Annotations)
							{
								summaryFileStream.WriteLine(annotaionSheet.DestinationPath);
							}
						}
					}
				}
			}
		}

		#endregion

		#region Nested type: TextSheet

		/// <summary>
		/// Class TextSheet.
		/// Implements the <see cref="Sheet" />
		/// </summary>
		/// <seealso cref="Sheet" />
		private class TextSheet : Sheet
		{
			/// <summary>
			/// Stream stays null until CreateSheet runs, and remains null for sheets without a
			/// TextFileName.
			/// </summary>
			public StreamWriter Stream;
			public string TextFileName;
		}

		#endregion
	}
}
