/*
 * Writes data into an .xlsx workbook with the Open XML SDK, in one of two modes: editing the
 * in-memory DOM of a new or existing workbook, or streaming rows through one OpenXmlWriter per
 * worksheet. The constructor creates or opens the package and sets the sheet id counter. ReOpen
 * then picks the mode; in streaming mode it recreates the file. After that, AddSheet and
 * WriteRange (a header row first, then data blocks) fill the sheets, and Close finishes every
 * sheet writer, writes the workbook part and disposes the package. Without a call to ReOpen, the
 * default DOM mode applies, and there WriteRange hands off to WriteRangeDOM; QuerySheet and
 * ClearSheet read and empty sheets that already exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace DORRIBEX.Shared.WPF.Models;

public class ExcelDocumentWriter
{
    private SpreadsheetDocument _document;
    private WorkbookPart _workbookPart;
    private Sheets _sheetsElement;
    /// <summary>
    /// Set when the constructor opens an existing file; it keeps ReOpen in DOM mode and makes Close
    /// request a full recalculation.
    /// </summary>
    private readonly bool _masterFileBased;
    private readonly string _fileName;

    /// <summary>
    /// Streaming-mode state, keyed by sheet name: the open writer, the worksheet part it writes,
    /// and the next row number to emit.
    /// </summary>
    private readonly Dictionary<string, OpenXmlWriter> _writers = new();
    private readonly Dictionary<string, WorksheetPart> _workSheetParts = new();
    private readonly Dictionary<string, int> _rowNums = new();

    /// <summary>
    /// Next SheetId to hand out; it rises by one for each sheet added (DOM) or closed (streaming).
    /// </summary>
    private UInt32Value _sheetId = 1;
    private bool _useDOM = true;

    public ExcelDocumentWriter(string fileName, bool createNew)
    {
        _fileName = fileName;
        if (createNew)
        {
            _document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
            _workbookPart = _document.AddWorkbookPart();
            _workbookPart.Workbook = new();
            _sheetsElement = new();
            _workbookPart.Workbook.Append(_sheetsElement);
        }
        else
        {
            _masterFileBased = true;
            _document = SpreadsheetDocument.Open(fileName, true);
            _workbookPart = _document.WorkbookPart;
            _sheetsElement = _workbookPart.Workbook.Sheets;
            // One above the highest existing SheetId, with a missing id counted as 0; ids 1, 2 and
            // 5 give 6, and a workbook with no sheets gives 1.
            _sheetId = (_sheetsElement?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>()).Select(s => s.SheetId?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1u;
        }
    }

    public void ReOpen(bool useDOM)
    {
        // Workbooks opened from an existing file always stay in DOM mode, whatever is requested.
        _useDOM = useDOM || _masterFileBased;
        if (!_useDOM)
        {
            // Streaming mode throws away the package opened by the constructor, including any
            // Workbook and Sheets built there, and recreates the file at the same path; the
            // workbook root is written only later, by Close.
            _document.Dispose();
            _document = null;
            _workbookPart = null;
            _sheetsElement = null;

            _document = SpreadsheetDocument.Create(_fileName, SpreadsheetDocumentType.Workbook);
            _workbookPart = _document.AddWorkbookPart();
        }
    }

    public void Close()
    {
        if (_useDOM)
        {
            // ForceFullCalculation asks the spreadsheet application to recalculate every formula
            // when it loads the file.
            if (_masterFileBased)
                _workbookPart.Workbook.CalculationProperties.ForceFullCalculation = true;
            _workbookPart.Workbook.Save();
        }
        else
        {
            // Streams the Workbook root with its Sheets list; CloseSheet ends each sheet's writer
            // and emits its Sheet entry, in the order _writers enumerates its keys.
            using (var writer = OpenXmlWriter.Create(_document.WorkbookPart))
            {
                writer.WriteStartElement(new Workbook());
                writer.WriteStartElement(new Sheets());

                foreach (string s in _writers.Keys)
                    CloseSheet(s, writer);

                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Close();
            }
        }

        _document.Dispose();
    }

    internal void QuerySheet(string sheetName, ref long rowCount, ref int columnCount, ref ArrayList headers)
    {
        // -1 in both outputs means the sheet, its worksheet part or its SheetData was not found;
        // headers is left untouched in that case.
        rowCount = -1;
        columnCount = -1;

        var theSheet = _sheetsElement?.ChildElements.FirstOrDefault(s => (s as Sheet)?.Name == sheetName);

        if (theSheet == null)
            return;

        if (_workbookPart?.GetPartById((theSheet as Sheet)?.Id) is not WorksheetPart wp)
            return;

        var sheetData = wp?.Worksheet?.GetFirstChild<SheetData>();

        if (sheetData == null)
            return;

        // Each SheetData child is a row, so the count includes empty rows.
        rowCount = sheetData.ChildElements.Count;

        if (rowCount == 0)
        {
            columnCount = 0;
            return;
        }

        // Column count is taken from the first row's cell count only.
        columnCount = sheetData.ChildElements[0].ChildElements.Count();
        var c = sheetData.ChildElements[0].ChildElements[0] as Cell;

        // A first row holding one cell with no value counts as no columns, and as no rows if it is
        // also the only row.
        if (columnCount == 1 && ReadCellValue(c) == null)
            columnCount = 0;

        if (rowCount == 1 && ReadCellValue(c) == null)
            rowCount = 0;

        // Header values are appended to the caller's list, which must be non-null; the list is not
        // cleared first.
        bool isEmpty = true;
        if (columnCount > 0)
        {
            for (int i = 1; i <= columnCount; i++)
            {
                c = sheetData.ChildElements[0].ChildElements[i - 1] as Cell;

                headers.Add(ReadCellValue(c));

                if (ReadCellValue(c) != null)
                    isEmpty = false;
            }
        }

        // A header row with no valued cell empties the sheet: one row of three empty cells gives
        // rowCount 1 and columnCount 3 at first, then everything is reset to 0 and the three nulls
        // are removed from headers.
        if (isEmpty)
        {
            ClearSheet(sheetName);
            rowCount = 0;
            columnCount = 0;
            headers.Clear();
        }
    }

    internal void ClearSheet(string sheetName)
    {
        var theSheet = _sheetsElement?.ChildElements.FirstOrDefault(s => (s as Sheet)?.Name == sheetName);

        if (theSheet == null)
            return;

        if (_workbookPart?.GetPartById((theSheet as Sheet)?.Id) is not WorksheetPart wp)
            return;

        var sheetData = wp?.Worksheet?.GetFirstChild<SheetData>();

        if (sheetData == null)
            return;

        // Removes every row but keeps the sheet and its worksheet part.
        sheetData.RemoveAllChildren();
    }

    internal void WriteRange(object data, string sheetName)
    {
        if (_useDOM)
        {
            WriteRangeDOM(data, sheetName);
            return;
        }
        // In streaming mode the first write to a sheet opens it.
        if (!_writers.ContainsKey(sheetName))
            AddSheet(sheetName);

        var writer = _writers[sheetName];

        var attrs = new List<OpenXmlAttribute>();

        // A header is always row 1 and registers the next row as 2; a second header for the same
        // sheet throws from Dictionary.Add, and a data block sent before any header throws at the
        // _rowNums lookup.
        if (data is object[] dataArray) // writing a header row
        {
            var rowNum = 1;
            attrs.Add(new("r", null, rowNum.ToString()));

            writer.WriteStartElement(new Row(), attrs);

            var col = 1;
            foreach (object o in dataArray)
            {
                attrs = new()
                {
                    new("t", null, "str"),
                    new("r", "", $"{GetColumnName(col)}{rowNum}"),
                };
                writer.WriteStartElement(new Cell(), attrs);
                writer.WriteElement(new CellValue(o as string));
                writer.WriteEndElement();
                col++;
            }

            writer.WriteEndElement();

            _rowNums.Add(sheetName, rowNum + 1);
        }
        else if (data is object[,] dataMatrix) // writing a block of data
        {
            // Rows continue from the stored number: after the header it is 2, so a three-row block
            // writes rows 2 to 4 and stores 5.
            var rowNum = _rowNums[sheetName];

            var rowAttrs = new List<OpenXmlAttribute>(1);
            var attrList = new List<OpenXmlAttribute>(2);

            for (int r = 0; r < dataMatrix.GetLength(0); r++)
            {
                rowAttrs.Clear();
                rowAttrs.Add(new("r", null, rowNum.ToString()));
                // The shared template only supplies the element name; the row reference comes from
                // rowAttrs.
                writer.WriteStartElement(RowTemplate, rowAttrs);

                var colNm = 1;
                for (int c = 0; c < dataMatrix.GetLength(1); c++)
                {
                    var theValue = dataMatrix[r, c];

                    // Floats are widened so that they take the numeric branch.
                    if (theValue is float fVal)
                        theValue = (double)fVal;

                    var theRef = $"{GetColumnName(colNm)}{rowNum}";

                    if (theValue is string sVal && (sVal.StartsWith(@".\") || sVal.StartsWith(@"http://")))
                    {
                        // this is a hyperlink
                        attrList.Clear();
                        attrList.Add(new("t", null, "str"));
                        attrList.Add(new("r", "", theRef));
                        writer.WriteStartElement(CellTemplate, attrList);
                        writer.WriteElement(new CellFormula("HyperLink(\"" + sVal + "\")"));
                        writer.WriteEndElement();
                    }
                    else if (theValue is double dVal)
                    {
                        attrList.Clear();
                        attrList.Add(new("t", null, "n"));
                        attrList.Add(new("r", "", theRef));
                        writer.WriteStartElement(CellTemplate, attrList);
                        // Invariant formatting keeps '.' as the decimal separator whatever the
                        // current culture is.
                        writer.WriteElement(new CellValue(dVal.ToString(InvariantNumberFormat)));
                        writer.WriteEndElement();
                    }
                    else if (theValue is int iVal)
                    {
                        attrList.Clear();
                        attrList.Add(new("t", null, "n"));
                        attrList.Add(new("r", "", theRef));
                        writer.WriteStartElement(CellTemplate, attrList);
                        writer.WriteElement(new CellValue(iVal.ToString(InvariantNumberFormat)));
                        writer.WriteEndElement();
                    }
                    else if (theValue is string id)
                    {
                        attrList.Clear();
                        attrList.Add(new("t", null, "str"));
                        attrList.Add(new("r", "", theRef));
                        writer.WriteStartElement(CellTemplate, attrList);
                        writer.WriteElement(new CellValue(id));
                        writer.WriteEndElement();
                    }
                    else if (theValue != null)
                    {
                        attrList.Clear();
                        attrList.Add(new OpenXmlAttribute("t", null, "str"));
                        attrList.Add(new OpenXmlAttribute("r", "", theRef));
                        writer.WriteStartElement(CellTemplate, attrList);
                        writer.WriteElement(new CellValue(theValue.ToString()));
                        writer.WriteEndElement();
                    }

                    colNm++;
                }

                writer.WriteEndElement();
                rowNum++;
            }

            _rowNums[sheetName] = rowNum;
        }
    }

    internal void WriteRangeDOM(object data, string sheetName)
    {
        // Does nothing unless the sheet was already registered, for example by AddSheet; unlike
        // streaming mode, it never adds a sheet itself.
        var theSheet = _sheetsElement?.ChildElements.FirstOrDefault(s => (s as Sheet)?.Name == sheetName);

        if (theSheet == null)
            return;

        if (_workbookPart?.GetPartById((theSheet as Sheet)?.Id) is not WorksheetPart wp)
            return;

        var sheetData = wp?.Worksheet?.GetFirstChild<SheetData>();

        if (sheetData == null)
            return;

        // Rows carry no r attribute, so each one, header included, lands after whatever rows the
        // sheet already has.
        if (data is object[] dataArray) // writing a header row
        {
            var row = new Row();

            foreach (object o in dataArray)
            {
                var cell = new Cell();
                WriteCellValue(o, cell);
                row.AppendChild(cell);
            }

            sheetData.AppendChild(row);
        }
        else if (data is object[,] dataMatrix) // writing a block of data
        {
            for (int r = 0; r < dataMatrix.GetLength(0); r++)
            {
                var row = new Row();

                for (int c = 0; c < dataMatrix.GetLength(1); c++)
                {
                    var cell = new Cell();
                    var theValue = dataMatrix[r, c];
                    WriteCellValue(theValue, cell);
                    row.AppendChild(cell);
                }

                sheetData.AppendChild(row);
            }
        }
    }

    /// <summary>
    /// Sets the type and content of one DOM cell; a cell with no DataType is read as a number.
    /// </summary>
    private void WriteCellValue(object value, Cell cell)
    {
        if (value is string hyperlink && (hyperlink.StartsWith(@".\") || hyperlink.StartsWith(@"http://")))
        {
            cell.DataType = CellValues.String;
            cell.CellFormula = new("HyperLink(\"" + hyperlink + "\")");
        }
        else if (value is string sVal)
        {
            cell.DataType = CellValues.String;
            cell.CellValue = new CellValue(sVal);
        }
        else if (value is bool || value is DateTime)
        {
            // Booleans and dates are stored as invariant-culture text, such as "True", not as
            // native spreadsheet values.
            cell.DataType = CellValues.String;
            cell.CellValue = new CellValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            cell.CellValue = new CellValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            cell.DataType = null;
        }
    }

    private string ReadCellValue(Cell cell)
    {
        // Cells of type SharedString hold an index into this table, so the text read from them is
        // the indexed item's text: a value of 3 yields the fourth item.
        SharedStringTable ssTable = _workbookPart.SharedStringTablePart?.SharedStringTable;

        if (cell?.DataType?.Value == CellValues.SharedString)
        {
            // For shared strings, look up the value in the shared strings table.
            if (ssTable != null)
            {
                if (cell.CellValue.TryGetInt(out int ssIndex))
                    return ssTable.ElementAt(ssIndex).InnerText;
            }

            // If the shared string table is missing, something's wrong.
            // Just return the index that is in the cell.
            return cell.InnerText;
        }
        // For any other cell the raw value text is returned, which is null for a null cell or one
        // without a value.
        return cell?.CellValue?.Text;
    }

    internal void AddSheet(string sheetName)
    {
        if (_useDOM)
        {
            // Creates an empty worksheet part and links it to the workbook through its
            // relationship id.
            var oxmlSheet = _workbookPart.AddNewPart<WorksheetPart>();
            oxmlSheet.Worksheet = new(new SheetData());

            var theSheet = new Sheet() { Id = _document.WorkbookPart.GetIdOfPart(oxmlSheet), SheetId = _sheetId, Name = sheetName };
            // Sheet ids are handed out from the counter, which starts above any existing id, and
            // rise by one per added sheet.
            _sheetId += 1;

            _sheetsElement.Append(theSheet);
        }
        else
        {
            // Streaming mode only opens the writer and leaves Worksheet and SheetData open;
            // CloseSheet closes both and registers the sheet, and a duplicate name throws from
            // Dictionary.Add.
            var oxmlSheet = _document.WorkbookPart.AddNewPart<WorksheetPart>();
            _workSheetParts.Add(sheetName, oxmlSheet);

            var writer = OpenXmlWriter.Create(oxmlSheet);
            _writers.Add(sheetName, writer);

            // Write the start of the worksheet.
            writer.WriteStartElement(new Worksheet());
            writer.WriteStartElement(new SheetData());
        }
    }

    internal void CloseSheet(string sheetName, OpenXmlWriter docWriter)
    {
        // write the closing elements
        var writer = _writers[sheetName];
        // These two end elements close the SheetData and Worksheet that AddSheet opened.
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.Close();
        writer.Dispose();

        var oxmlSheet = _workSheetParts[sheetName];

        // Write the sheet element to the document.
        var theSheet = new Sheet() { Id = _document.WorkbookPart.GetIdOfPart(oxmlSheet), SheetId = _sheetId, Name = sheetName };
        _sheetId += 1;

        docWriter.WriteElement(theSheet);
    }

    /// <summary>
    /// Turns a 1-based column number into letters in base 26 with no zero digit: 1 gives "A" and 26
    /// gives "Z", while 28 gives 'B' (since (27 % 26) = 1), then dividend (28-1)/26 = 1 gives 'A',
    /// for "AB"; 0 or less gives an empty string.
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        int dividend = columnIndex;
        string columnName = string.Empty;

        while (dividend > 0)
        {
            int modulo = (dividend - 1) % 26;
            char clm = Convert.ToChar(65 + modulo);
            columnName = clm + columnName;
            dividend = (dividend - modulo) / 26;
        }

        return columnName;
    }

    /// <summary>
    /// Cached invariant number format used for every numeric cell in streaming mode.
    /// </summary>
    private static readonly NumberFormatInfo InvariantNumberFormat = CultureInfo.InvariantCulture.NumberFormat;

    /// <summary>
    /// Shared across all instances; each use passes its own attribute list, so only the element
    /// name matters.
    /// </summary>
    private static readonly Row RowTemplate = new Row();
    private static readonly Cell CellTemplate = new Cell();
}
