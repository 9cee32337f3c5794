// Stand-in for Office's Excel interop (Microsoft.Office.Interop.Excel). Excel is a host program that is not on this
// machine, so this is a plain in-memory workbook: applications, workbooks, sheets, cells with their values and
// formats, column widths, text boxes and hyperlinks, holding what is set on them. Workbooks are opened from and saved
// to .xlsx files (Xlsx.cs). Only the members that ExcelWriter (part 005) calls are here.
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public class Application
    {
        private int _books;

        public Application() { Workbooks = new Workbooks(this); }

        /// <summary>The Excel version whose interop this stand-in takes the place of.</summary>
        public string Version => "16.0";
        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();
        public int SheetsInNewWorkbook { get; set; } = 1;
        public Workbooks Workbooks { get; }
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;

        /// <summary>There is no macro engine here, so every macro is one that Excel cannot find.</summary>
        public object Run(object Macro, params object[] Args) =>
            throw new COMException($"Cannot run the macro '{Macro}': no macro is available in this workbook.");

        public void Quit() => Workbooks.List.Clear();

        internal string NextBookName() => "Book" + ++_books;
    }

    public class ApplicationClass : Application { }

    public class LanguageSettings
    {
        /// <summary>The user interface culture stands for every Office language setting.</summary>
        public int get_LanguageID(MsoAppLanguageID Id) => CultureInfo.CurrentUICulture.LCID;
    }

    public class Workbooks
    {
        internal readonly List<Workbook> List = new();
        private readonly Application _app;

        internal Workbooks(Application app) { _app = app; }

        public Workbook Add(object Template = null)
        {
            var wb = new Workbook(_app, _app.NextBookName(), null);
            for (int i = 0; i < _app.SheetsInNewWorkbook; i++)
                wb.NewSheet(i);
            List.Add(wb);
            return wb;
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null,
            object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null,
            object Local = null, object CorruptLoad = null)
        {
            var path = Path.GetFullPath(Filename);
            var wb = new Workbook(_app, Path.GetFileName(path), path);
            Xlsx.Load(wb, path);
            List.Add(wb);
            return wb;
        }
    }

    public class Workbook
    {
        internal readonly List<Worksheet> List = new();
        private int _sheetNo;

        internal Workbook(Application app, string name, string fullName)
        {
            Application = app;
            Name = name;
            FullName = fullName;
            Saved = fullName != null;
        }

        internal Application Application { get; }
        public string Name { get; private set; }
        internal string FullName { get; private set; }
        public bool Saved { get; set; }
        public Sheets Worksheets => new Sheets(this);
        public Sheets Sheets => new Sheets(this);

        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null,
            object Local = null)
        {
            var path = Path.GetFullPath((string)Filename);
            // Saving over the file this workbook came from keeps the rest of that package (styles, charts, macros).
            Xlsx.Save(this, path, path == FullName && File.Exists(path));
            FullName = path;
            Name = Path.GetFileName(path);
            Saved = true;
        }

        /// <summary>A workbook that was never saved goes, as in Excel, to the documents folder under its name.</summary>
        public void Save() =>
            SaveAs(FullName ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Name + ".xlsx"));

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (SaveChanges is true)
            {
                if (Filename is string file) SaveAs(file);
                else Save();
            }
            Application.Workbooks.List.Remove(this);
        }

        internal Worksheet NewSheet(int index)
        {
            string name;
            do name = "Sheet" + ++_sheetNo;
            while (List.Any(s => s.Name == name));
            var sheet = new Worksheet(this, name);
            List.Insert(index, sheet);
            return sheet;
        }
    }

    public class Sheets
    {
        private readonly Workbook _wb;

        internal Sheets(Workbook wb) { _wb = wb; }

        public int Count => _wb.List.Count;

        /// <summary>By 1-based position or by name.</summary>
        public object get_Item(object Index) =>
            Index is string name ? _wb.List.First(s => s.Name == name) : _wb.List[Convert.ToInt32(Index) - 1];

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public object this[object Index] => get_Item(Index);

        /// <summary>Adds Count sheets (one by default) after After or before Before, else at the front.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int at = After is Worksheet after ? _wb.List.IndexOf(after) + 1 : Before is Worksheet before ? _wb.List.IndexOf(before) : 0;
            int n = Count is null or System.Reflection.Missing ? 1 : Convert.ToInt32(Count);
            Worksheet added = null;
            for (int i = 0; i < n; i++)
                added = _wb.NewSheet(at + i);
            return added;
        }
    }

    public class Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal const double RowHeight = 15, StandardWidth = 8.43;
        internal readonly Dictionary<(int Row, int Col), Cell> CellMap = new();
        internal readonly Dictionary<int, double> Widths = new();
        /// <summary>The relationship id of this sheet's part in the file it was last read from or saved to.</summary>
        internal string PartId;
        private readonly Workbook _wb;

        internal Worksheet(Workbook wb, string name)
        {
            _wb = wb;
            Name = name;
        }

        public string Name { get; set; }
        public Shapes Shapes { get; } = new Shapes();
        public Hyperlinks Hyperlinks { get; } = new Hyperlinks();
        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);

        /// <summary>The smallest block holding every cell with a value or a format; A1 on a blank sheet.</summary>
        public Range UsedRange
        {
            get
            {
                if (CellMap.Count == 0)
                    return new Range(this, 1, 1, 1, 1);
                var keys = CellMap.Keys;
                return new Range(this, keys.Min(k => k.Row), keys.Min(k => k.Col), keys.Max(k => k.Row), keys.Max(k => k.Col));
            }
        }

        /// <summary>The block spanning two ranges (Cell2 left out: Cell1 alone).</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var a = (Range)Cell1;
            var b = Cell2 as Range ?? a;
            return new Range(this, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        }

        public void Delete()
        {
            if (_wb.List.Count == 1)
                throw new COMException("A workbook must contain at least one visible worksheet.");
            _wb.List.Remove(this);
        }

        internal object Get(int row, int col) => CellMap.TryGetValue((row, col), out var cell) ? cell.Value : null;

        internal Cell CellAt(int row, int col)
        {
            if (!CellMap.TryGetValue((row, col), out var cell))
                CellMap[(row, col)] = cell = new Cell();
            return cell;
        }

        /// <summary>Stores a value as Excel does: numbers become doubles, a leading apostrophe only marks text,
        /// and an empty value empties the cell.</summary>
        internal void Set(int row, int col, object value)
        {
            if (value is string s && s.StartsWith('\''))
                value = s.Substring(1);
            else if (value is sbyte or byte or short or ushort or int or uint or long or ulong or float or decimal)
                value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (value is null or "")
            {
                if (CellMap.TryGetValue((row, col), out var cell))
                {
                    cell.Value = null;
                    if (cell.Font == null && cell.Interior == null)
                        CellMap.Remove((row, col));
                }
                return;
            }
            CellAt(row, col).Value = value;
        }

        internal double Width(int col) => Widths.TryGetValue(col, out var w) ? w : StandardWidth;

        /// <summary>A width in characters of the standard font as points: 7 pixels a character plus 5 of padding, at 96 dpi.</summary>
        internal double WidthPoints(int col) => Width(col) <= 0 ? 0 : (Math.Truncate(Width(col) * 7) + 5) * 0.75;
    }

    internal class Cell
    {
        public object Value;
        public Font Font;
        public Interior Interior;
    }

    public class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly int R1, C1, R2, C2;
        private readonly int _count;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, int count = -1)
        {
            Sheet = sheet;
            (R1, C1, R2, C2) = (r1, c1, r2, c2);
            _count = count < 0 ? (r2 - r1 + 1) * (c2 - c1 + 1) : count;
        }

        /// <summary>Cells; rows for Rows, columns for Columns.</summary>
        public int Count => _count;
        public Range Rows => new Range(Sheet, R1, C1, R2, C2, R2 - R1 + 1);
        public Range Columns => new Range(Sheet, R1, C1, R2, C2, C2 - C1 + 1);

        /// <summary>The cell at a 1-based row and column, counted from this range's top left corner.</summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = R1 + Convert.ToInt32(RowIndex) - 1, col = C1 + Convert.ToInt32(ColumnIndex) - 1;
                if (row < 1 || col < 1 || row > Worksheet.MaxRows || col > Worksheet.MaxColumns)
                    throw new COMException("Exception from HRESULT: 0x800A03EC");
                return new Range(Sheet, row, col, row, col);
            }
        }

        /// <summary>One cell's value, or a 1-based [row, column] array for a block.</summary>
        public object get_Value(object RangeValueDataType = null)
        {
            if (R1 == R2 && C1 == C2)
                return Sheet.Get(R1, C1);
            var values = Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    values.SetValue(Sheet.Get(r, c), r - R1 + 1, c - C1 + 1);
            return values;
        }

        /// <summary>A single value goes into every cell. A 2-D array fills the block row by row, a 1-D array fills
        /// each row; cells past the array's end get #N/A, as in Excel.</summary>
        public void set_Value(object RangeValueDataType, object value)
        {
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    Sheet.Set(r, c, value is Array a ? ItemAt(a, r - R1, c - C1) : value);
        }

        private static object ItemAt(Array a, int i, int j)
        {
            if (a.Rank == 1)
                return j < a.Length ? a.GetValue(a.GetLowerBound(0) + j) : "#N/A";
            return i < a.GetLength(0) && j < a.GetLength(1) ? a.GetValue(a.GetLowerBound(0) + i, a.GetLowerBound(1) + j) : "#N/A";
        }

        /// <summary>Empties the cells, values and formats.</summary>
        public object Clear()
        {
            foreach (var key in Sheet.CellMap.Keys.Where(Contains).ToList())
                Sheet.CellMap.Remove(key);
            return true;
        }

        /// <summary>Removes the cells; the cells below, in the same columns, move up.</summary>
        public object Delete(object Shift = null)
        {
            Clear();
            int height = R2 - R1 + 1;
            foreach (var key in Sheet.CellMap.Keys.Where(k => k.Row > R2 && k.Col >= C1 && k.Col <= C2).OrderBy(k => k.Row).ToList())
            {
                Sheet.CellMap[(key.Row - height, key.Col)] = Sheet.CellMap[key];
                Sheet.CellMap.Remove(key);
            }
            return true;
        }

        private bool Contains((int Row, int Col) k) => k.Row >= R1 && k.Row <= R2 && k.Col >= C1 && k.Col <= C2;

        /// <summary>The format of the range's first cell (the callers style one cell at a time).</summary>
        public Font Font => Sheet.CellAt(R1, C1).Font ??= new Font();
        public Interior Interior => Sheet.CellAt(R1, C1).Interior ??= new Interior();

        /// <summary>In characters of the standard font; setting it sets every column of the range.</summary>
        public object ColumnWidth
        {
            get => Sheet.Width(C1);
            set
            {
                for (int c = C1; c <= C2; c++)
                    Sheet.Widths[c] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Position and size in points.</summary>
        public object Left => Enumerable.Range(1, C1 - 1).Sum(Sheet.WidthPoints);
        public object Top => (R1 - 1) * Worksheet.RowHeight;
        public object Height => (R2 - R1 + 1) * Worksheet.RowHeight;
    }

    public class Font
    {
        public object Bold { get; set; } = false;
        public object Italic { get; set; } = false;
        public object Underline { get; set; } = false;
        public object Color { get; set; } = 0;
        public object ColorIndex { get; set; }
        public object Size { get; set; } = 11.0;
    }

    public class Interior
    {
        public object Color { get; set; } = 0xFFFFFF;
    }

    public class Shapes
    {
        internal readonly List<Shape> List = new();

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape { Left = Left, Top = Top, Width = Width, Height = Height };
            List.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        public Shape() { TextFrame = new TextFrame(this); }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public TextFrame TextFrame { get; }
        public LineFormat Line { get; } = new LineFormat();
        public FillFormat Fill { get; } = new FillFormat();
    }

    public class TextFrame
    {
        private readonly Shape _shape;
        private bool _autoSize;
        internal string Text = string.Empty;
        internal readonly Font Font = new Font();

        internal TextFrame(Shape shape) { _shape = shape; }

        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;

        /// <summary>The whole text of the box (Start and Length are not used by the callers).</summary>
        public Characters Characters(object Start = null, object Length = null) => new Characters(this);

        /// <summary>Sizes the box to its text: a character is taken as half the font size wide, a line 1.2 times high.</summary>
        public bool AutoSize
        {
            get => _autoSize;
            set
            {
                _autoSize = value;
                if (value) Fit();
            }
        }

        internal void Fit()
        {
            var size = Convert.ToSingle(Font.Size, CultureInfo.InvariantCulture);
            _shape.Width = MarginLeft + MarginRight + Text.Length * size * 0.5f;
            _shape.Height = MarginTop + MarginBottom + size * 1.2f;
        }
    }

    public class Characters
    {
        private readonly TextFrame _frame;

        internal Characters(TextFrame frame) { _frame = frame; }

        public string Text
        {
            get => _frame.Text;
            set
            {
                _frame.Text = value ?? string.Empty;
                if (_frame.AutoSize) _frame.Fit();
            }
        }

        public Font Font => _frame.Font;
    }

    public class LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
    }

    public class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
    }

    public class Hyperlinks
    {
        internal readonly List<Hyperlink> List = new();

        public object Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            var link = new Hyperlink { Anchor = Anchor, Address = Address };
            List.Add(link);
            return link;
        }
    }

    public class Hyperlink
    {
        public object Anchor { get; init; }
        public string Address { get; init; }
    }
}
