// Stands in for Aspose.Cells, handing on to NPOI. A Workbook keeps its cells in a small in-memory
// model; Save writes .xlsx through NPOI XSSF, .xls through NPOI HSSF, and dBASE III (.dbf) by itself,
// since no served package writes DBF. The spreadsheet preview's members load .xls/.xlsx through NPOI
// (or a delimited text file line by line) and write a sheet as an HTML table.
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NpoiAlignment = NPOI.SS.UserModel.HorizontalAlignment;

namespace Aspose.Cells
{
    public enum SaveFormat { Xlsx, Excel97To2003, Dbf }

    public enum BackgroundType { None, Solid }

    public enum TextAlignmentType { General, Center }

    public enum LoadFormat { Tsv }

    public enum MemorySetting { Normal, MemoryPreference }

    public enum CalcModeType { Automatic, Manual }

    public class CellsException : Exception
    {
        public CellsException(string message, Exception inner) : base(message, inner) { }
    }

    public class License
    {
        // There is no Aspose licence here (Lib.AsposeLicense.Get() gives no licence text): every stream is refused.
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("Aspose.Cells stand-in: the stream holds no licence; none is accepted.");
    }

    public class Font
    {
        public bool IsBold { get; set; }
    }

    public class Style
    {
        public Font Font { get; private init; } = new Font();
        public Color ForegroundColor { get; set; } = Color.Empty;
        public BackgroundType Pattern { get; set; }
        public TextAlignmentType HorizontalAlignment { get; set; }
        public int Number { get; set; } // built-in number format, e.g. 14 for a short date

        internal Style Copy() => new Style
        {
            Font = new Font { IsBold = Font.IsBold },
            ForegroundColor = ForegroundColor,
            Pattern = Pattern,
            HorizontalAlignment = HorizontalAlignment,
            Number = Number,
        };

        internal bool IsShaded => Pattern == BackgroundType.Solid && !ForegroundColor.IsEmpty;

        internal (bool, int, bool, TextAlignmentType, int) Key =>
            (Font.IsBold, ForegroundColor.ToArgb(), IsShaded, HorizontalAlignment, Number);
    }

    // Which parts of a style Range.ApplyStyle copies onto the cells.
    public class StyleFlag
    {
        public bool FontBold { get; set; }
        public bool CellShading { get; set; }
        public bool HorizontalAlignment { get; set; }
    }

    public class Cell
    {
        private Style _style;

        // Numbers are kept as double; strings, bools and dates as they are.
        public object Value { get; private set; }

        /// <summary>
        /// Numbers and dates use fixed invariant patterns and ignore the style's Number. A date at
        /// midnight gives only yyyy-MM-dd, and any other time adds HH:mm:ss. In Aspose.Cells,
        /// StringValue follows the cell's display format.
        /// </summary>
        public string StringValue => Value switch
        {
            null => string.Empty,
            bool b => b ? "TRUE" : "FALSE",
            double d => d.ToString(CultureInfo.InvariantCulture),
            DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture),
            _ => (string)Value,
        };

        public void PutValue(object value) => Value = value switch
        {
            null or string or bool or DateTime => value,
            float f => double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            sbyte or byte or short or ushort or int or uint or long or ulong or double or decimal =>
                Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        public Style GetStyle() => _style?.Copy() ?? new Style();

        public void SetStyle(Style style) => _style = style?.Copy();

        internal Style StyleOrNull => _style;
    }

    public class Range
    {
        private readonly Cells _cells;
        private readonly int _firstRow, _firstColumn, _rows, _columns;

        internal Range(Cells cells, int firstRow, int firstColumn, int rows, int columns)
        {
            (_cells, _firstRow, _firstColumn, _rows, _columns) = (cells, firstRow, firstColumn, rows, columns);
        }

        public void ApplyStyle(Style style, StyleFlag flag)
        {
            for (int r = _firstRow; r < _firstRow + _rows; r++)
            {
                for (int c = _firstColumn; c < _firstColumn + _columns; c++)
                {
                    var cell = _cells[r, c];
                    var s = cell.GetStyle();
                    if (flag.FontBold) s.Font.IsBold = style.Font.IsBold;
                    if (flag.CellShading) (s.ForegroundColor, s.Pattern) = (style.ForegroundColor, style.Pattern);
                    if (flag.HorizontalAlignment) s.HorizontalAlignment = style.HorizontalAlignment;
                    cell.SetStyle(s);
                }
            }
        }
    }

    public class Cells
    {
        internal const double DefaultColumnWidth = 8.43; // in characters, as Excel's default
        internal readonly Dictionary<(int Row, int Column), Cell> Map = new();
        internal readonly Dictionary<int, double> Widths = new();

        public Cell this[int row, int column]
        {
            get
            {
                if (!Map.TryGetValue((row, column), out var cell))
                    Map[(row, column)] = cell = new Cell();
                return cell;
            }
        }

        // The cell if it exists, otherwise null (no cell is created).
        public Cell CheckCell(int row, int column) => Map.GetValueOrDefault((row, column));

        public int MaxDataRow => Map.Where(x => x.Value.Value != null).Select(x => x.Key.Row).DefaultIfEmpty(-1).Max();

        public int MaxDataColumn => Map.Where(x => x.Value.Value != null).Select(x => x.Key.Column).DefaultIfEmpty(-1).Max();

        public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns) =>
            new Range(this, firstRow, firstColumn, totalRows, totalColumns);

        public double GetColumnWidth(int column) => Widths.GetValueOrDefault(column, DefaultColumnWidth);

        public void SetColumnWidth(int column, double width) => Widths[column] = width;
    }

    public class Worksheet
    {
        internal (int Row, int Column, int Rows, int Columns)? Freeze;

        internal Worksheet(string name) => Name = name;

        public string Name { get; set; }
        public Cells Cells { get; private set; } = new Cells();
        public bool IsVisible { get; internal set; } = true;

        // The top rows and left columns stay in place; row and column are the first cell that scrolls.
        public void FreezePanes(int row, int column, int freezedRows, int freezedColumns) =>
            Freeze = (row, column, freezedRows, freezedColumns);

        // Widens (or narrows) the column to its longest text.
        public void AutoFitColumn(int column)
        {
            int longest = Cells.Map.Where(x => x.Key.Column == column).Select(x => x.Value.StringValue.Length)
                .DefaultIfEmpty(0).Max();
            Cells.SetColumnWidth(column, Math.Max(Cells.DefaultColumnWidth, longest + 1));
        }

        // Copies the source sheet's cells, styles, widths and frozen panes onto this one.
        public void Copy(Worksheet source)
        {
            Cells = new Cells();
            foreach (var (key, cell) in source.Cells.Map)
            {
                var copy = Cells[key.Row, key.Column];
                copy.PutValue(cell.Value);
                copy.SetStyle(cell.StyleOrNull);
            }
            foreach (var (column, width) in source.Cells.Widths)
                Cells.SetColumnWidth(column, width);
            Freeze = source.Freeze;
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets = new();

        public int Count => _sheets.Count;
        public Worksheet this[int index] => _sheets[index];
        public int ActiveSheetIndex { get; set; }

        // Adds a sheet named SheetN and answers its index.
        public int Add()
        {
            int n = Count + 1;
            while (_sheets.Any(x => string.Equals(x.Name, "Sheet" + n, StringComparison.OrdinalIgnoreCase)))
                n++;
            Add("Sheet" + n);
            return Count - 1;
        }

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(name);
            _sheets.Add(sheet);
            return sheet;
        }

        public void Clear()
        {
            _sheets.Clear();
            ActiveSheetIndex = 0;
        }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LoadOptions
    {
        public string Password { get; set; }
        public MemorySetting MemorySetting { get; set; }
    }

    // A delimited text file: one row a line, one cell a field.
    public class TxtLoadOptions : LoadOptions
    {
        // Tsv is the only text format the callers name: fields are split on tabs unless told otherwise.
        public TxtLoadOptions(LoadFormat format) => Separator = '\t';

        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public char Separator { get; set; }
    }

    public class HtmlSaveOptions
    {
        public bool ExportActiveWorksheetOnly { get; set; }
        public bool ExportHiddenWorksheet { get; set; } = true;
        public bool ExportGridLines { get; set; }
        // There are no images or separate CSS files here, and the page is always the plain table.
        public bool ExportImagesAsBase64 { get; set; }
        public bool ExportWorksheetCSSSeparately { get; set; }
        public bool PresentationPreference { get; set; }
    }

    // Settings the preview turns down for speed; this model has nothing to tune, so they are kept only.
    public class FormulaSettings
    {
        public CalcModeType CalculationMode { get; set; }
    }

    public class WorkbookSettings
    {
        public MemorySetting MemorySetting { get; set; }
        public FormulaSettings FormulaSettings { get; } = new FormulaSettings();
    }

    public class Workbook : IDisposable
    {
        public Workbook() => Worksheets.Add();

        // Reads a delimited text file (TxtLoadOptions) or an .xls/.xlsx file through NPOI, values only.
        public Workbook(string path, LoadOptions options)
        {
            // Only delimited text and .xls/.xlsx through NPOI are read here, and MemorySetting is
            // ignored. Aspose.Cells reads many more formats with its own parser. A file NPOI
            // cannot read becomes a CellsException carrying NPOI's message, while I/O and access
            // errors pass through unchanged.
            try
            {
                if (options is TxtLoadOptions text)
                    LoadText(path, text);
                else
                    LoadNpoi(path, options?.Password);
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
            {
                throw new CellsException("Cannot read the workbook '" + Path.GetFileName(path) + "': " + ex.Message, ex);
            }
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();
        public WorkbookSettings Settings { get; } = new WorkbookSettings();

        public Style CreateStyle() => new Style();

        public void Save(string path, SaveFormat format)
        {
            switch (format)
            {
                case SaveFormat.Xlsx: SaveNpoi(path, new XSSFWorkbook()); break;
                case SaveFormat.Excel97To2003: SaveNpoi(path, new HSSFWorkbook()); break;
                case SaveFormat.Dbf: SaveDbf(path, Worksheets[Worksheets.ActiveSheetIndex]); break;
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        // Writes the sheets as HTML tables, one after the other.
        public void Save(Stream stream, HtmlSaveOptions options)
        {
            var sheets = options.ExportActiveWorksheetOnly
                ? new[] { Worksheets[Worksheets.ActiveSheetIndex] }
                : Worksheets.Where(x => x.IsVisible || options.ExportHiddenWorksheet).ToArray();
            using var w = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
            w.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>table{border-collapse:collapse}td{padding:2px 4px");
            w.Write(options.ExportGridLines ? ";border:1px solid #d4d4d4}" : "}");
            w.Write("</style></head><body>");
            foreach (var sheet in sheets)
            {
                w.Write("<table title=\"" + WebUtility.HtmlEncode(sheet.Name) + "\">");
                for (int r = 0, maxRow = sheet.Cells.MaxDataRow, maxCol = sheet.Cells.MaxDataColumn; r <= maxRow; r++)
                {
                    w.Write("<tr>");
                    for (int c = 0; c <= maxCol; c++)
                    {
                        var cell = sheet.Cells.CheckCell(r, c);
                        var css = cell?.StyleOrNull is { } s ? HtmlCss(s) : "";
                        w.Write(css.Length == 0 ? "<td>" : "<td style=\"" + css + "\">");
                        w.Write(WebUtility.HtmlEncode(cell?.StringValue ?? ""));
                        w.Write("</td>");
                    }
                    w.Write("</tr>");
                }
                w.Write("</table>");
            }
            w.Write("</body></html>");
        }

        /// <summary>
        /// Releases nothing, because loads and saves close their files before returning. In
        /// Aspose.Cells, Dispose frees the workbook's resources.
        /// </summary>
        public void Dispose() { }

        private static string HtmlCss(Style s) =>
            (s.Font.IsBold ? "font-weight:bold;" : "") +
            (s.IsShaded ? $"background-color:#{s.ForegroundColor.R:X2}{s.ForegroundColor.G:X2}{s.ForegroundColor.B:X2};" : "") +
            (s.HorizontalAlignment == TextAlignmentType.Center ? "text-align:center;" : "");

        private void LoadText(string path, TxtLoadOptions options)
        {
            var cells = Worksheets.Add(Path.GetFileNameWithoutExtension(path)).Cells;
            int row = 0;
            foreach (var line in File.ReadLines(path, options.Encoding ?? Encoding.UTF8))
            {
                // Every separator splits the line, even one inside quotes, and each field stays a
                // string. Aspose.Cells honours quoted fields in delimited text.
                var fields = line.Split(options.Separator);
                for (int c = 0; c < fields.Length; c++)
                    cells[row, c].PutValue(fields[c]);
                row++;
            }
        }

        private void LoadNpoi(string path, string password)
        {
            using var file = File.OpenRead(path);
            using var book = WorkbookFactory.Create(file, password, true);
            Worksheets.Clear();
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                var source = book.GetSheetAt(i);
                var sheet = Worksheets.Add(source.SheetName);
                sheet.IsVisible = !book.IsSheetHidden(i) && !book.IsSheetVeryHidden(i);
                foreach (IRow row in source)
                {
                    foreach (var cell in row.Cells)
                    {
                        var value = ReadValue(cell, cell.CellType);
                        if (value != null)
                            sheet.Cells[cell.RowIndex, cell.ColumnIndex].PutValue(value);
                    }
                }
            }
            Worksheets.ActiveSheetIndex = book.ActiveSheetIndex;
        }

        private static object ReadValue(ICell cell, CellType type) => type switch
        {
            CellType.Numeric => DateUtil.IsCellDateFormatted(cell) ? cell.DateCellValue : (object)cell.NumericCellValue,
            CellType.String => cell.StringCellValue,
            CellType.Boolean => cell.BooleanCellValue,
            CellType.Formula => ReadValue(cell, cell.CachedFormulaResultType),
            _ => null,
        };

        private void SaveNpoi(string path, IWorkbook book)
        {
            var styles = new Dictionary<(bool, int, bool, TextAlignmentType, int), ICellStyle>();
            foreach (var sheet in Worksheets)
            {
                var target = book.CreateSheet(sheet.Name);
                if (!sheet.IsVisible)
                    book.SetSheetHidden(book.GetSheetIndex(target), SheetState.Hidden);
                foreach (var ((r, c), cell) in sheet.Cells.Map)
                {
                    // A date with no number format of its own still shows as a date (format 22, date and time).
                    var style = cell.StyleOrNull ?? (cell.Value is DateTime ? new Style { Number = 22 } : null);
                    if (cell.Value == null && style == null)
                        continue;
                    var targetCell = (target.GetRow(r) ?? target.CreateRow(r)).CreateCell(c);
                    switch (cell.Value)
                    {
                        case string s: targetCell.SetCellValue(s.Length > 32767 ? s[..32767] : s); break; // a cell's limit
                        case double d: targetCell.SetCellValue(d); break;
                        case bool b: targetCell.SetCellValue(b); break;
                        case DateTime t: targetCell.SetCellValue(t); break;
                    }
                    if (style != null)
                    {
                        if (!styles.TryGetValue(style.Key, out var cellStyle))
                            styles[style.Key] = cellStyle = CreateNpoiStyle(book, style);
                        targetCell.CellStyle = cellStyle;
                    }
                }
                foreach (var (column, width) in sheet.Cells.Widths)
                    target.SetColumnWidth(column, (int)Math.Round(Math.Min(width, 255) * 256));
                if (sheet.Freeze is var (row, col, rows, cols))
                    target.CreateFreezePane(cols, rows, col, row);
            }
            if (Worksheets.ActiveSheetIndex < Worksheets.Count)
                book.SetActiveSheet(Worksheets.ActiveSheetIndex);
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
            book.Write(file);
        }

        private static ICellStyle CreateNpoiStyle(IWorkbook book, Style style)
        {
            var cellStyle = book.CreateCellStyle();
            if (style.Font.IsBold)
            {
                var font = book.CreateFont();
                font.IsBold = true;
                cellStyle.SetFont(font);
            }
            if (style.IsShaded)
            {
                var color = style.ForegroundColor;
                if (cellStyle is XSSFCellStyle xssf)
                    xssf.SetFillForegroundColor(new XSSFColor(new[] { color.R, color.G, color.B }));
                else
                    cellStyle.FillForegroundColor = ((HSSFWorkbook)book).GetCustomPalette().FindSimilarColor(color.R, color.G, color.B).Indexed;
                cellStyle.FillPattern = FillPattern.SolidForeground;
            }
            cellStyle.Alignment = style.HorizontalAlignment == TextAlignmentType.Center
                ? NpoiAlignment.Center : NpoiAlignment.General;
            cellStyle.DataFormat = (short)style.Number;
            return cellStyle;
        }

        // dBASE III: the first row names the fields (type C, up to 10 characters), each further row is
        // one record. Values are written as UTF-8 text (at most 254 bytes), left-aligned and space-padded.
        private static void SaveDbf(string path, Worksheet sheet)
        {
            var cells = sheet.Cells;
            int records = Math.Max(cells.MaxDataRow, 0), fields = cells.MaxDataColumn + 1;
            byte[] Text(int r, int c)
            {
                var bytes = Encoding.UTF8.GetBytes(cells.CheckCell(r, c)?.StringValue ?? "");
                int n = Math.Min(bytes.Length, 254);
                while (n < bytes.Length && n > 0 && (bytes[n] & 0xC0) == 0x80)
                    n--; // never cut a character in two
                return bytes[..n];
            }
            var widths = new int[fields];
            for (int c = 0; c < fields; c++)
            {
                widths[c] = 1;
                for (int r = 1; r <= records; r++)
                    widths[c] = Math.Max(widths[c], Text(r, c).Length);
            }
            int headerLength = 32 + 32 * fields + 1, recordLength = 1 + widths.Sum();
            using var w = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
            var today = DateTime.Today;
            w.Write((byte)0x03);
            w.Write(new[] { (byte)(today.Year - 1900), (byte)today.Month, (byte)today.Day });
            w.Write(records);
            w.Write((ushort)headerLength);
            w.Write((ushort)recordLength);
            w.Write(new byte[20]);
            for (int c = 0; c < fields; c++)
            {
                var name = cells.CheckCell(0, c)?.StringValue ?? "";
                name = new string(name.Select(ch => ch < 128 && ch > ' ' ? ch : '_').Take(10).ToArray());
                if (name.Length == 0)
                    name = "FIELD" + (c + 1);
                var descriptor = new byte[32];
                Encoding.ASCII.GetBytes(name, descriptor);
                descriptor[11] = (byte)'C';
                descriptor[16] = (byte)widths[c];
                w.Write(descriptor);
            }
            w.Write((byte)0x0D);
            for (int r = 1; r <= records; r++)
            {
                w.Write((byte)' ');
                for (int c = 0; c < fields; c++)
                {
                    var text = Text(r, c);
                    w.Write(text);
                    w.Write(Enumerable.Repeat((byte)' ', widths[c] - text.Length).ToArray());
                }
            }
            w.Write((byte)0x1A);
        }
    }
}
