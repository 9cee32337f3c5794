// Part of the Excel interop stand-in: reads and writes the stand-in's workbooks as .xlsx files with DocumentFormat.OpenXml.
// Cell values travel (numbers, text, true/false; dates as their serial numbers); formats, text boxes and hyperlinks
// stay in memory. Saving over the file a workbook came from keeps the rest of that package.
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Xlsx
    {
        internal static void Load(Workbook wb, string path)
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            var part = doc.WorkbookPart;
            var shared = part.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToArray();
            foreach (var sheet in part.Workbook.Sheets.Elements<S.Sheet>())
            {
                // Chart sheets are not worksheets; they stay in the file untouched.
                if (part.GetPartById(sheet.Id) is not WorksheetPart sheetPart)
                    continue;
                var ws = new Worksheet(wb, sheet.Name) { PartId = sheet.Id };
                wb.List.Add(ws);
                foreach (var cell in sheetPart.Worksheet.Descendants<S.Cell>())
                {
                    var text = cell.CellValue?.Text ?? cell.InlineString?.InnerText;
                    if (text == null || cell.CellReference == null)
                        continue;
                    var type = cell.DataType?.Value;
                    // Error cells come back here as their text, such as #DIV/0!, where Excel's
                    // Range.Value gives an Int32 error code, and a formula cell gives only its
                    // cached result, since the formula itself is not read.
                    object value = type == S.CellValues.SharedString ? shared[int.Parse(text, CultureInfo.InvariantCulture)]
                        : type == S.CellValues.Boolean ? text == "1"
                        : type == null || type == S.CellValues.Number ? double.Parse(text, CultureInfo.InvariantCulture)
                        : text;
                    var (row, col) = Parse(cell.CellReference);
                    ws.CellAt(row, col).Value = value;
                }
            }
        }

        internal static void Save(Workbook wb, string path, bool reuse)
        {
            var type = Path.GetExtension(path).Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
                ? SpreadsheetDocumentType.MacroEnabledWorkbook : SpreadsheetDocumentType.Workbook;
            using var doc = reuse ? SpreadsheetDocument.Open(path, true) : SpreadsheetDocument.Create(path, type);
            var part = doc.WorkbookPart ?? doc.AddWorkbookPart();
            part.Workbook ??= new S.Workbook();
            var sheets = part.Workbook.Sheets ?? part.Workbook.AppendChild(new S.Sheets());
            var old = sheets.Elements<S.Sheet>().ToList();
            uint sheetId = old.Select(s => s.SheetId?.Value ?? 0).DefaultIfEmpty(0u).Max();
            sheets.RemoveAllChildren();
            // Formulas are not kept (cells hold values), so Excel's calculation chain would point at nothing.
            if (part.CalculationChainPart != null)
                part.DeletePart(part.CalculationChainPart);
            foreach (var ws in wb.List)
            {
                var element = reuse ? old.FirstOrDefault(s => s.Id?.Value == ws.PartId) : null;
                WorksheetPart sheetPart;
                if (element != null)
                {
                    old.Remove(element);
                    sheetPart = (WorksheetPart)part.GetPartById(element.Id);
                }
                else
                {
                    sheetPart = part.AddNewPart<WorksheetPart>();
                    sheetPart.Worksheet = new S.Worksheet(new S.SheetData());
                    element = new S.Sheet { Id = part.GetIdOfPart(sheetPart), SheetId = ++sheetId };
                }
                element.Name = ws.Name;
                ws.PartId = element.Id;
                sheets.AppendChild(element);
                var data = sheetPart.Worksheet.GetFirstChild<S.SheetData>();
                data.RemoveAllChildren();
                foreach (var row in ws.CellMap.Where(e => e.Value.Value != null).GroupBy(e => e.Key.Row).OrderBy(g => g.Key))
                    data.AppendChild(new S.Row(row.OrderBy(e => e.Key.Col).Select(e => ToCell(e.Key.Row, e.Key.Col, e.Value.Value)))
                        { RowIndex = (uint)row.Key });
            }
            // Worksheets deleted from the workbook leave the file; chart sheets stay.
            foreach (var sheet in old)
                if (part.GetPartById(sheet.Id) is WorksheetPart)
                    part.DeletePart(sheet.Id);
                else
                    sheets.AppendChild(sheet);
        }

        private static S.Cell ToCell(int row, int col, object value)
        {
            var cell = new S.Cell { CellReference = Reference(row, col) };
            switch (value)
            {
                case double d when double.IsFinite(d):
                    cell.CellValue = new S.CellValue(d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case DateTime date:
                    cell.CellValue = new S.CellValue(date.ToOADate().ToString("R", CultureInfo.InvariantCulture));
                    break;
                case bool b:
                    cell.DataType = S.CellValues.Boolean;
                    cell.CellValue = new S.CellValue(b ? "1" : "0");
                    break;
                default:
                    cell.DataType = S.CellValues.InlineString;
                    cell.InlineString = new S.InlineString(new S.Text(Convert.ToString(value, CultureInfo.InvariantCulture))
                        { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }
            return cell;
        }

        private static string Reference(int row, int col)
        {
            var letters = string.Empty;
            for (; col > 0; col = (col - 1) / 26)
                letters = (char)('A' + (col - 1) % 26) + letters;
            return letters + row;
        }

        private static (int Row, int Col) Parse(string reference)
        {
            int col = 0, i = 0;
            for (; char.IsLetter(reference[i]); i++)
                col = col * 26 + char.ToUpperInvariant(reference[i]) - 'A' + 1;
            return (int.Parse(reference.AsSpan(i), CultureInfo.InvariantCulture), col);
        }
    }
}
