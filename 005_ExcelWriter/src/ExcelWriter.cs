/*
 * Wraps one Excel instance started through COM interop and at most one workbook, which a
 * constructor either creates or opens and which the other methods then read, append to, format,
 * annotate with hyperlinks, save and close. A new workbook starts with a single sheet named Dummy
 * that AddSheet removes once a real sheet exists, since a workbook cannot have zero sheets.
 * Methods find a worksheet by looping over all sheets for an exact name match. When the first COM
 * call of a constructor or GetVersion throws a COMException, languageBug is set, and from then on
 * every method switches the thread culture to Excel's UI language around its Excel calls and puts
 * the previous culture back at the end. Close saves or discards the workbook, quits Excel and
 * forces a garbage collection, and the object cannot be used afterwards.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections;
using System.Runtime.InteropServices;


using System.Globalization;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ExcelWriter
{
    /// <summary>
    /// Holds one Excel application per instance. Apart from the failure paths of the first
    /// file-name constructor, only Close calls Quit, so Close must be called to end Excel.
    /// </summary>
    public class ExcelWriter
    {
    #region Variables

        /// <summary>
        /// Excel version string, filled by both file-name constructors once the workbook exists; it
        /// stays null with the parameterless constructor.
        /// </summary>
        public string m_version;
        private Excel.Application Appl;
        private Excel.Workbook wb;
        /// <summary>
        /// True once a file-name constructor has a workbook; Close uses it to decide whether wb may
        /// be saved or closed.
        /// </summary>
        private bool open = false;
        /// <summary>
        /// Culture the thread had when the retry path was taken; restored at the end of each method
        /// while languageBug is set.
        /// </summary>
        private CultureInfo oldCI;
        /// <summary>
        /// Culture built from Excel's UI language ID; applied at the start of every method while
        /// languageBug is set.
        /// </summary>
        private CultureInfo exportCI;
        /// <summary>
        /// Set once a first attempt throws COMException and never cleared, so the culture swap goes
        /// on for the life of the object.
        /// </summary>
        private bool languageBug = false;
    #endregion

    #region Constructors

        /// <summary>
        /// Returns Excel's version through the ref argument; if the read throws COMException, it
        /// looks up Excel's UI language ID, switches the thread to that culture, reads the version
        /// again and restores the old culture.
        /// </summary>
        public void GetVersion(ref string version)
        {
            try
            {
                version = Appl.Version;
            }
            catch (COMException e)
            {
                languageBug = true;
            }
            if (languageBug)
            {
                oldCI = Thread.CurrentThread.CurrentCulture;
                // The UI language comes back as an LCID; for example 1031 gives the de-DE culture.
                int LCID = Appl.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                exportCI = new CultureInfo(LCID);
                Thread.CurrentThread.CurrentCulture = exportCI;
                version = Appl.Version;
            }
            // Once the flag is set, every later call also takes the retry branch above, even when
            // the first read succeeded, and captures oldCI again.
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }
    #region No file name argument version

        /// <summary>
        /// Starts Excel without a workbook: wb stays null and open false, so only GetVersion,
        /// RunMacro and Close avoid touching wb.
        /// </summary>
        public ExcelWriter()
        {
            Appl = new Excel.ApplicationClass();
        }
    #endregion

    #region File name argument versions

        /// <summary>
        /// Creates a new one-sheet workbook or opens fileName, returns the workbook's Name through
        /// name and records the Excel version. Each Excel call is tried once plainly; on
        /// COMException it is retried under Excel's UI culture, and if the retry fails too the
        /// culture is restored, Excel is quit and the exception rethrown.
        /// </summary>
        public ExcelWriter(string fileName, bool createNew, ref string name)
        {	
            Appl = new Excel.ApplicationClass();
            if (createNew)
            {
                // Makes the new workbook contain exactly one sheet, which is then renamed Dummy as
                // a placeholder.
                Appl.SheetsInNewWorkbook = 1;
                try
                {
                    wb = Appl.Workbooks.Add(Type.Missing);               
                }
                catch (COMException e)
                {
                    languageBug = true;
                }
                if (languageBug)
                {
                    oldCI = Thread.CurrentThread.CurrentCulture;
                    int LCID = Appl.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                    exportCI = new CultureInfo(LCID);
                    Thread.CurrentThread.CurrentCulture = exportCI;
                    try
                    {
                    wb = Appl.Workbooks.Add((System.Reflection.Missing.Value));
                    }
                    catch
                    {
                        Thread.CurrentThread.CurrentCulture = oldCI;
                        Appl.Quit();
                        throw;
                    }
                }
                Excel.Sheets temp;
                temp = wb.Worksheets;
                Excel.Worksheet dummySheet = ((Excel.Worksheet)temp.get_Item(1));
                // AddSheet searches for this exact name and deletes that sheet after adding the
                // real one.
                dummySheet.Name = "Dummy";
                dummySheet = null;
                temp = null;
            }
            else
            {
                try
                {
                    // Type.Missing fills every optional Open parameter so Excel uses its defaults.
                    wb = Appl.Workbooks.Open(fileName,                     
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);
                }
                catch (COMException e)
                {
                    languageBug = true;
                }
                if (languageBug)
                {
                    oldCI = Thread.CurrentThread.CurrentCulture;
                    int LCID = Appl.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                    exportCI = new CultureInfo(LCID);
                    Thread.CurrentThread.CurrentCulture = exportCI;
                    try
                    {
                    wb = Appl.Workbooks.Open(fileName,
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value));
                    }
                    catch
                    {
                        Thread.CurrentThread.CurrentCulture = oldCI;
                        Appl.Quit();
                        throw;
                    }
                }
            }
            // Read only after the workbook exists; while languageBug is set this still runs under
            // exportCI, which is swapped back at the end of the constructor.
            m_version = Appl.Version;
            // For an opened file this is its file name; for a new workbook it is the name Excel
            // assigned.
            name = wb.Name;
            open = true;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Saves the workbook under fileName, keeping its access mode through xlNoChange. Excel is
        /// made visible for the save and hidden afterwards, so the window ends up hidden even if it
        /// was visible before.
        /// </summary>
        public void SaveAs(string fileName)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Appl.Visible = true;
            wb.SaveAs(fileName, 
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Excel.XlSaveAsAccessMode.xlNoChange,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing);
            Appl.Visible = false;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Works like the constructor with the name argument, except that a new workbook is saved
        /// to fileName at once and the workbook name is not returned. On the retry path the second
        /// attempt is not wrapped, so its exception propagates as it is.
        /// </summary>
        public ExcelWriter(string fileName, bool createNew)
        {	
            Appl = new Excel.ApplicationClass();
            if (createNew)
            {
                Appl.SheetsInNewWorkbook = 1;
                try
                {
                    wb = Appl.Workbooks.Add(Type.Missing);               
                }
                catch (COMException e)
                {
                    languageBug = true;
                }
                if (languageBug)
                {
                    oldCI = Thread.CurrentThread.CurrentCulture;
                    int LCID = Appl.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                    exportCI = new CultureInfo(LCID);
                    Thread.CurrentThread.CurrentCulture = exportCI;
                    wb = Appl.Workbooks.Add((System.Reflection.Missing.Value));
                }
                Excel.Sheets temp;
                temp = wb.Worksheets;
                Excel.Worksheet dummySheet = ((Excel.Worksheet)temp.get_Item(1));
                dummySheet.Name = "Dummy";
                // Saving right away gives the new workbook the path fileName, so a later
                // Close(true), which calls Save, writes back to this path.
                wb.SaveAs(fileName, 
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
            }
            else
            {
                try
                {
                    wb = Appl.Workbooks.Open(fileName,                     
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);
                }
                catch (COMException e)
                {
                    languageBug = true;
                }
                if (languageBug)
                {
                    oldCI = Thread.CurrentThread.CurrentCulture;
                    int LCID = Appl.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                    exportCI = new CultureInfo(LCID);
                    Thread.CurrentThread.CurrentCulture = exportCI;
                    wb = Appl.Workbooks.Open(fileName,
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value),
                        (System.Reflection.Missing.Value));
                }
            }
            m_version = Appl.Version;
            open = true;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

    #endregion

    #endregion
    #region Excel Methods

        #region Get and Write Methods

        /// <summary>
        /// Appends a two-dimensional array below the sheet's used rows, or writes a one-dimensional
        /// array across row 1 from column A. A sheet named sheetName must exist. Example: a used
        /// range of 5 rows and a 3 by 4 array give existRows 6 and the range A6:D8.
        /// </summary>
        public void WriteRange(Array data, string sheetName)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            // Sheets are 1-based in COM. The name test is exact and case-sensitive, so a sheet
            // whose name differs only in case is not found.
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            Excel.Range currentRange = targetSheet.UsedRange;
            int existRows;
            // existRows is the UsedRange row count plus one, which is the first empty row when the
            // used range starts at row 1. An empty sheet reports A1 as its used range, so Count is
            // 1 and data starts at row 2, leaving row 1 for headers.
            if (data.Rank == 2)
                existRows = currentRange.Rows.Count + 1;
            else
                existRows = 1;
            Excel.Range writeRange;
            if (data.Rank == 2)
            {
                int dataWidth = data.GetLength(1);
                // A zero-length second dimension would give end column 0, so the width is raised
                // to 1.
                if (dataWidth == 0)
                    dataWidth = 1;
                writeRange = targetSheet.get_Range(targetSheet.Cells[existRows, 1], targetSheet.Cells[existRows + data.GetLength(0) - 1, dataWidth]);
            }
            else 
                writeRange = targetSheet.get_Range(targetSheet.Cells[1, 1], targetSheet.Cells[1, data.GetLength(0)]);
            // set_Value takes the whole array in one call; the range is sized from the array's
            // lengths so each element maps to one cell.
            writeRange.set_Value(Type.Missing, data);
            targetSheet = null;
            writeRange = null;
            currentRange = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }        
        
		/// <summary>
		/// Writes a one-dimensional array across row rowNumber starting at column A, overwriting
		/// whatever is there; for example, rowNumber 3 and 4 elements fill A3:D3.
		/// </summary>
		public void WriteRange(Array data, string sheetName, int rowNumber)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            Excel.Range currentRange = targetSheet.UsedRange;
            int existRows = rowNumber;
            int dataWidth = data.GetLength(0);
            if (dataWidth == 0)
                dataWidth = 1;

            Excel.Range writeRange = targetSheet.get_Range(targetSheet.Cells[existRows, 1], targetSheet.Cells[existRows, data.GetLength(0)]);
            writeRange.set_Value(Type.Missing, data);
            targetSheet = null;
            writeRange = null;
            currentRange = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }        
        
		/// <summary>
		/// Places data the same way as the rowNumber overload, but first sets bold, italic,
		/// underline, font colour and fill colour on each target cell. textColor and backColor are
		/// QBColor numbers, which accept 0 to 15 and throw ArgumentException for other values.
		/// </summary>
		public void WriteRange(Array data, string sheetName, int rowNumber, bool bold, bool italic, bool underline, int textColor, int backColor)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            Excel.Range currentRange = targetSheet.UsedRange;
            int existRows = rowNumber;
            int dataWidth = data.GetLength(0);
            if (dataWidth == 0)
                dataWidth = 1;

            Excel.Range writeRange = targetSheet.get_Range(targetSheet.Cells[existRows, 1], targetSheet.Cells[existRows, data.GetLength(0)]);
            // Formats cell by cell from column 1 to dataWidth. For an empty array dataWidth is 1,
            // so column A of that row is still formatted although nothing is written.
            for(short i = 1; i <= dataWidth; i++)
            {
                ((Excel.Range)targetSheet.Cells[existRows, i]).Font.Bold = bold;
                ((Excel.Range)targetSheet.Cells[existRows, i]).Font.Italic = italic;
                ((Excel.Range)targetSheet.Cells[existRows, i]).Font.Underline = underline;
                ((Excel.Range)targetSheet.Cells[existRows, i]).Font.Color = Microsoft.VisualBasic.Information.QBColor(textColor);
                ((Excel.Range)targetSheet.Cells[existRows, i]).Interior.Color = Microsoft.VisualBasic.Information.QBColor(backColor);
            }
            // Values are written after the formatting, and setting Value does not change fonts or
            // fill, so the formats stay.
            writeRange.set_Value(Type.Missing, data);
            targetSheet = null;
            writeRange = null;
            currentRange = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }        
                
		/// <summary>
		/// Clears contents and formatting of the used area below row 1, keeping the header row.
		/// Example: a used range of 10 rows and 4 columns clears A2:D10; with one used row nothing
		/// is cleared. A sheet named sheetName must exist.
		/// </summary>
		public void ClearSheet(string sheetName)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            Excel.Range currentRange = targetSheet.UsedRange;
            int nrRows = currentRange.Rows.Count;
            int nrCols = currentRange.Columns.Count;
            Excel.Range clearRange = null;
            if (nrRows > 1)
            {
                clearRange = targetSheet.get_Range(targetSheet.Cells[2, 1], targetSheet.Cells[nrRows, nrCols]);
                clearRange.Clear();
            }
            targetSheet = null;
            clearRange = null;
            currentRange = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Reports the used size of sheetName and appends its row-1 values to headers. rows and
        /// columns are -1 when no sheet has that name. headers is added to, not reset, except when
        /// the sheet turns out to be empty.
        /// </summary>
        public void QuerySheet(string sheetName, ref long rows, ref int columns, ref ArrayList headers)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            if (targetSheet == null)
            {
                columns = -1;
                rows = -1;
            }
            else
            {
                Excel.Range currentRange = targetSheet.UsedRange;
                rows = currentRange.Rows.Count;
                columns = currentRange.Columns.Count;
                Excel.Range tempRange = (Excel.Range)targetSheet.Cells[1, 1];
                // An empty sheet still has a 1 by 1 used range at A1, so a blank A1 turns that
                // count into 0. Convert.ToString gives an empty string for a null cell value.
                if (columns == 1)
                    if (Convert.ToString(tempRange.get_Value(Type.Missing)) == "") columns = 0;
                if (rows == 1)
                    if (Convert.ToString(tempRange.get_Value(Type.Missing)) == "") rows = 0;
                bool empty = true;
                // Reads each header cell of row 1 in columns 1 to columns; empty stays true only
                // if all of them are blank.
                if (columns > 0)
                {
                    for (short i = 1; i <= columns; i++)
                    {
                        tempRange = (Excel.Range)targetSheet.Cells[1, i];
                        headers.Add(tempRange.get_Value(Type.Missing));
                        if (Convert.ToString(tempRange.get_Value(Type.Missing)) != "")
                            empty = false;
                    }
                }
                // When no header is non-blank, including the zero-column case, the sheet is
                // treated as empty: the used range is deleted, both counts are set to 0 and
                // headers is cleared entirely.
                if (empty)
                {
                    currentRange.Delete(Type.Missing);
                    rows = 0;
                    columns = 0;
                    headers.Clear();
                }
                currentRange = null;
            }
            targetSheet = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Appends a worksheet named sheetName after the last sheet, then deletes the sheet named
        /// Dummy if there is one. Adding before deleting keeps the workbook from ever having zero
        /// sheets.
        /// </summary>
        public void AddSheet(string sheetName)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            // Passing the last sheet as the After argument puts the new sheet at the end, which is
            // why it is read back at index Count.
            wb.Sheets.Add(Type.Missing, wb.Sheets[wb.Sheets.Count], Type.Missing, Type.Missing);
            Excel.Sheets sheets = wb.Worksheets;
            Excel.Worksheet tempSheet = (Excel.Worksheet)sheets.get_Item(sheets.Count);
            tempSheet.Name = sheetName;

            //find the Dummy sheet and delete it.
            for (short i = 1; i <= wb.Sheets.Count; i++)
            {
                tempSheet = (Excel.Worksheet)sheets.get_Item(i);
                if (tempSheet.Name == "Dummy")
                {
                    // Alerts are off only around Delete, so Excel does not ask for confirmation,
                    // and they are switched back on right after.
                    Appl.DisplayAlerts = false;
                    tempSheet.Delete();
                    Appl.DisplayAlerts = true;
                    // Excel allows only one sheet with this name, and the loop bound re-reads
                    // Sheets.Count, so stopping right after the deletion ends the search once the
                    // collection has shrunk.
                    break;
                }
            }
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// For each prefix, finds the column whose row-1 header equals prefix plus pathTag. Each
        /// cell below it holds one or more full paths separated by "|", and is replaced by a row of
        /// small hyperlinked text boxes, one per path, each showing only the file name. The cell
        /// text is then emptied and the column widened to fit the cell with the most entries.
        /// Nothing happens if the sheet is missing.
        /// </summary>
        public void InsertAnnotationLinks(string sheetName, string pathTag, 
            string[] prefixes)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}

            if (targetSheet != null)
            {
                // cwidth holds the column's original width. It is declared outside the prefix
                // loop, so a matched column with no row 2 reuses the value from the previous
                // prefix, or 0.
                float cwidth = 0;
                for (short i = 0; i <= prefixes.Length - 1; i++)
                {
                    string tag = null;
                    string tagPath = null;
                    tag = prefixes[i];
                    tagPath = tag + pathTag;
                    // The counts come from UsedRange and are used as last indexes, as if the used
                    // area starts at A1.
                    int rows = targetSheet.UsedRange.Rows.Count;
                    int cols = targetSheet.UsedRange.Columns.Count;
                    int filePathCol = 0;

                    // If several headers match, the last matching column is used; 0 means no
                    // match, and the prefix is skipped.
                    for (int col = 1; col <= cols; col++)
                    {
                        Excel.Range headerRange = (Excel.Range)targetSheet.Cells[1, col];
                        if ((string)headerRange.get_Value(System.Reflection.Missing.Value) == tagPath)
                            filePathCol = col;
                    }

                    if (filePathCol > 0)
                    {
                        int maxItems = 0;
                        int rowloop2 = rows;
                        for (int row = 2; row <= rowloop2; row++)
                        {
                            Excel.Range currentCell = (Excel.Range)targetSheet.Cells[row, filePathCol];
							// On the first data row the original width is saved and the column set
							// to 255, Excel's largest column width.
							if (row == 2)
							{
								cwidth = Conversions.ToSingle(currentCell.ColumnWidth);
								currentCell.ColumnWidth = 255;
							}
                            // Column is the x position in points for the next text box; it starts
                            // at the cell's left edge and moves right after each box.
                            int Column = Convert.ToInt32(currentCell.Left);  // left edge of the cell
                            string cellstr = Conversions.ToString(currentCell.get_Value(System.Reflection.Missing.Value));
                            if (!string.IsNullOrEmpty(cellstr))
                            {
                                // Example: "C:\a\x.doc|C:\b\y.doc" splits into two entries and
                                // raises maxItems to at least 2.
                                string[] sa = cellstr.Split("|");
                                //ascertain maximum number of entries (i.e. lines)
                                //required for a column, so column width can be 
                                //adjusted to fit maximum number of lines
								int nri = sa.Length;
								maxItems = Math.Max(nri, maxItems);
								int saLength = nri - 1;
								for (int sai = 0; sai <= saLength; sai++)
                                {
                                    if (!(sa.Length < sai + 1))
                                    {
                                        string s = sa[sai];  // full pathnames of multiple entries in each cell
                                        // LastIndexOf returns -1 when there is no backslash, so
                                        // the whole entry becomes the label; for C:\a\x.doc the
                                        // label is x.doc.
                                        string fileName = s.Substring(s.LastIndexOf(@"\") + 1); // entry filename
										// The box is placed at the current x position and the
										// cell's top, with width 1 and the cell's height; AutoSize
										// below then fits it to the text.
										Excel.Shape shape = targetSheet.Shapes.AddTextbox(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal, 
                                                                                   Conversions.ToSingle(Column), 
                                                                                   Conversions.ToSingle(currentCell.Top), 
                                                                                   (float)1, Conversions.ToSingle(currentCell.Height));
                                        Excel.TextFrame textframe = shape.TextFrame;
                                        textframe.MarginBottom = (float)0.0;
                                        textframe.MarginTop = (float)0.0;
                                        textframe.MarginLeft = (float)0.0;
                                        textframe.MarginRight = (float)0.0;
                                        Excel.LineFormat line = shape.Line;
                                        line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                                        Excel.Characters Chars = shape.TextFrame.Characters(System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                                        Chars.Text = fileName; // make text the entry filename (only)
                                        Excel.FillFormat fill = shape.Fill;
                                        fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                                        Excel.Font thisFont = shape.TextFrame.Characters(System.Reflection.Missing.Value, System.Reflection.Missing.Value).Font;
                                        thisFont.Underline = 2;
                                        thisFont.Size = 8;
                                        thisFont.ColorIndex = 5;
                                        shape.TextFrame.AutoSize = true;
                                        // The hyperlink is attached to the shape, not to the cell,
                                        // with the full path as its address.
                                        targetSheet.Hyperlinks.Add(shape, s, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                                        // The cell text is emptied so that only the boxes show the
                                        // entries.
                                        currentCell.set_Value(System.Reflection.Missing.Value, string.Empty);
                                        // The next box begins 2 points right of this one; for
                                        // example, a box at Left 100 with Width 40 moves Column to
                                        // 142.
                                        Column = (int)Math.Round((double)(shape.Left + shape.Width + 2));
                                    }
                                }
                            }
                        }
                        // Width is set through row 2's cell, which changes the whole column.
                        // Example: an original width of 10 and at most 3 entries in one cell give
                        // 30, capped at 255; with no entries the original width is restored.
                        Excel.Range currentMaxCell =
                            (Excel.Range)targetSheet.Cells[2, filePathCol];
                        if (maxItems == 0)
                            currentMaxCell.ColumnWidth = cwidth;
                        else
                        {
                            currentMaxCell.ColumnWidth = Math.Min(255, cwidth * maxItems);
                        }
                    }
                }
            }
            targetSheet = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }
        #endregion
        #region Utility Methods

        /// <summary>
        /// Runs the named macro through Application.Run with no arguments; the 30 Type.Missing
        /// values fill the optional macro argument slots.
        /// </summary>
        public void RunMacro(string macroName)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Appl.Run(macroName,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing
                );
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Reads the value of the 1-based cell at row and col on sheetName into cellValue. If no
        /// sheet has that name, cellValue is left unchanged; an empty cell gives null.
        /// </summary>
        public void GetCellValue(string sheetName, ref object cellValue, 
            short row, short col)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            Excel.Worksheet targetSheet = null;
            int sheetcount = wb.Worksheets.Count;
            for (short i = 1; i <= sheetcount; i++)
            {
				Excel.Sheets temp;
				temp = wb.Worksheets;
				Excel.Worksheet checkSheet = ((Excel.Worksheet)temp.get_Item(i));
				if (checkSheet.Name == sheetName)
					targetSheet = ((Excel.Worksheet)wb.Worksheets[(object)i]);
			}
            if (targetSheet != null)
            {
                Excel.Range cells = targetSheet.Cells;
                Excel.Range range = (Excel.Range)cells[row, col];
                cellValue = range.get_Value(Type.Missing);
                cells = null;
                range = null;
            }
            targetSheet = null;
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }

        /// <summary>
        /// Ends the session. With a workbook open, save writes it to its current path, and
        /// otherwise the workbook is closed without saving; Excel is then quit in both cases.
        /// </summary>
        public void Close(bool save)
        {
            if (languageBug) Thread.CurrentThread.CurrentCulture = exportCI;
            if (open)
                if (save)
                {
                    wb.Save();
                    // Marking the workbook saved keeps Quit from showing a save prompt for it.
                    wb.Saved = true;
                }
                else
					wb.Close(false, Type.Missing, Type.Missing);

            Appl.Quit();
            // Appl is nulled, so Close must be the last call on this object; a second Close would
            // call Quit on null.
            Appl = null;
            
            if (open)
            {
                wb = null;
                open = false;
            }

            // Forces a collection so the wrappers of the COM objects dropped above can be
            // finalized.
            GC.Collect();
            if (languageBug) Thread.CurrentThread.CurrentCulture = oldCI;
        }
        #endregion
    #endregion    
    }    
}
