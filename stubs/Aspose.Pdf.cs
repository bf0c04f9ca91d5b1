// Stands in for Aspose.Pdf (a paid library that cannot be had here), handing on to PdfSharpCore.
// Only what src/ calls: a document of pages holding text fragments and tables, laid out on Save
// (a table longer than a page goes on over new pages with its header rows repeated),
// PdfFileEditor.Concatenate, a License that refuses, and a PngDevice that cannot render.
using System.Globalization;
using System.Text;
using Aspose.Pdf.Text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace Aspose.Pdf
{
    public class License
    {
        // There is no Aspose licence here (Lib.AsposeLicense.Get() gives no licence text): every stream is refused.
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("Aspose.Pdf stand-in: the stream holds no licence; none is accepted.");
    }

    public sealed class Document : IDisposable
    {
        public PageCollection Pages { get; } = new();

        public void Save(string path) => Flow.Save(this, path);

        public void Dispose() { } // holds no open file or native resource
    }

    public sealed class PageCollection
    {
        internal readonly List<Page> List = new();

        public int Count => List.Count;

        public Page this[int number] => List[number - 1]; // 1-based, as HomeView counts pages

        public Page Add()
        {
            var page = new Page();
            List.Add(page);
            return page;
        }
    }

    public sealed class Page
    {
        public PageInfo PageInfo { get; } = new();
        public Paragraphs Paragraphs { get; } = new();
    }

    public sealed class PageInfo
    {
        public double Width { get; set; } = PageSize.A4.Width;
        public double Height { get; set; } = PageSize.A4.Height;
        public MarginInfo Margin { get; set; } = new(36, 36, 36, 36);
    }

    public sealed class PageSize
    {
        public static PageSize A4 { get; } = new(595, 842); // points, portrait

        private PageSize(double width, double height) { Width = width; Height = height; }

        public double Width { get; }
        public double Height { get; }
    }

    public sealed class MarginInfo
    {
        /// <summary>
        /// The sides are fixed when the object is made here, unlike Aspose's MarginInfo, whose
        /// Left, Bottom, Right and Top can each be set afterwards.
        /// </summary>
        internal readonly double Left, Bottom, Right, Top;

        public MarginInfo(double left, double bottom, double right, double top)
        {
            Left = left; Bottom = bottom; Right = right; Top = top;
        }
    }

    public sealed class Paragraphs
    {
        internal readonly List<BaseParagraph> List = new();

        public void Add(BaseParagraph paragraph) => List.Add(paragraph);
    }

    public abstract class BaseParagraph
    {
        internal abstract void Render(Flow flow);
    }

    public sealed class Color
    {
        internal readonly XColor X;

        private Color(int r, int g, int b) => X = XColor.FromArgb(r, g, b);

        /// <summary>
        /// Only these two colours exist here. Aspose's Color also offers many other named colours,
        /// and FromRgb for any mix.
        /// </summary>
        public static Color Gray { get; } = new(128, 128, 128);
        public static Color LightGray { get; } = new(211, 211, 211);
    }

    public enum BorderSide { All }

    public sealed class BorderInfo
    {
        internal readonly XPen Pen;

        public BorderInfo(BorderSide side, float width, Color color) => Pen = new XPen(color.X, width); // only All exists
    }

    public enum HorizontalAlignment { Left, Center }

    /// <summary>
    /// Aspose's VerticalAlignment also has Bottom, which is missing here.
    /// </summary>
    public enum VerticalAlignment { Top, Center } // Top: a cell's default

    public sealed class Table : BaseParagraph
    {
        public string ColumnWidths { get; set; } // widths in points, separated by spaces
        public BorderInfo Border { get; set; }
        public BorderInfo DefaultCellBorder { get; set; }
        public MarginInfo DefaultCellPadding { get; set; } = new(0, 0, 0, 0);
        public bool IsBroken { get; set; } // the stand-in always goes on over new pages, as the callers ask
        public int RepeatingRowsCount { get; set; }
        public Rows Rows { get; } = new();

        internal override void Render(Flow f)
        {
            var pad = DefaultCellPadding;
            int columns = Rows.List.Count == 0 ? 0 : Rows.List.Max(r => r.Cells.List.Count);
            if (columns == 0) return;
            double[] widths = (ColumnWidths ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            if (widths.Length < columns) widths = Enumerable.Repeat(f.Width / columns, columns).ToArray();

            // Wrap every cell's text to its column once; rows are then drawn, split over pages where needed.
            var laid = Rows.List.Select(r => r.Cells.List.Select((c, i) =>
            {
                var font = f.Font(c.DefaultCellTextState);
                return new LaidCell(c, font, font.GetHeight(), widths[i],
                    f.Wrap(c.Text, font, widths[i] - pad.Left - pad.Right));
            }).ToArray()).Where(r => r.Length > 0).ToList();
            int headerRows = Math.Min(RepeatingRowsCount, laid.Count);

            double segmentTop = f.Y;
            bool fresh = f.Y <= f.Top; // nothing but repeated header rows on this page yet
            void CloseSegment()
            {
                if (Border != null && f.Y > segmentTop)
                    f.Gfx.DrawRectangle(Border.Pen, f.Left, segmentTop, widths.Take(columns).Sum(), f.Y - segmentTop);
            }
            void NextPage(bool repeatHeader)
            {
                CloseSegment();
                f.NewPage();
                segmentTop = f.Y;
                foreach (var header in laid.Take(repeatHeader ? headerRows : 0))
                {
                    foreach (var c in header) c.Next = 0;
                    DrawSegment(f, header, header.Max(c => c.Remaining));
                }
                fresh = true;
            }

            for (int r = 0; r < laid.Count; r++)
            {
                var row = laid[r];
                foreach (var c in row) c.Next = 0;
                while (true)
                {
                    double need = row.Max(c => c.Remaining) + pad.Top + pad.Bottom;
                    if (f.Y + need <= f.Bottom) { DrawSegment(f, row, need - pad.Top - pad.Bottom); break; }
                    if (!fresh) { NextPage(r >= headerRows); continue; }
                    // Taller than a whole page: draw what fits (one line at least), go on over the next page.
                    DrawSegment(f, row, Math.Max(f.Bottom - f.Y - pad.Top - pad.Bottom, 0));
                    if (row.All(c => c.Next >= c.Lines.Count)) break;
                    NextPage(r >= headerRows);
                }
                fresh = false;
            }
            CloseSegment();
        }

        // Draws the lines of each cell that fit in `room` points (at least one line) and moves the flow down.
        private void DrawSegment(Flow f, LaidCell[] row, double room)
        {
            var pad = DefaultCellPadding;
            var take = row.Select(c => Math.Min(c.Lines.Count - c.Next, Math.Max(1, (int)Math.Floor(room / c.LineHeight + 1e-6)))).ToArray();
            double height = row.Select((c, i) => take[i] * c.LineHeight).Max() + pad.Top + pad.Bottom;
            double x = f.Left;
            for (int i = 0; i < row.Length; i++)
            {
                var c = row[i];
                var rect = new XRect(x, f.Y, c.Width, height);
                if (c.Cell.BackgroundColor != null) f.Gfx.DrawRectangle(new XSolidBrush(c.Cell.BackgroundColor.X), rect);
                double innerWidth = c.Width - pad.Left - pad.Right;
                double y = f.Y + pad.Top;
                if (c.Cell.VerticalAlignment == VerticalAlignment.Center)
                    y += (height - pad.Top - pad.Bottom - take[i] * c.LineHeight) / 2;
                f.Gfx.Save();
                f.Gfx.IntersectClip(rect);
                foreach (var line in c.Lines.Skip(c.Next).Take(take[i]))
                {
                    double dx = c.Cell.Alignment == HorizontalAlignment.Center
                        ? Math.Max(0, (innerWidth - f.Gfx.MeasureString(line, c.Font).Width) / 2) : 0;
                    f.Gfx.DrawString(line, c.Font, XBrushes.Black, x + pad.Left + dx, y, XStringFormats.TopLeft);
                    y += c.LineHeight;
                }
                f.Gfx.Restore();
                c.Next += take[i];
                x += c.Width;
            }
            x = f.Left;
            foreach (var c in row) // cell borders over the backgrounds of their neighbours
            {
                if (DefaultCellBorder != null) f.Gfx.DrawRectangle(DefaultCellBorder.Pen, x, f.Y, c.Width, height);
                x += c.Width;
            }
            f.Y += height;
        }

        private sealed class LaidCell
        {
            public readonly Cell Cell; public readonly XFont Font; public readonly double LineHeight, Width;
            public readonly List<string> Lines; public int Next;

            public LaidCell(Cell cell, XFont font, double lineHeight, double width, List<string> lines)
            {
                Cell = cell; Font = font; LineHeight = lineHeight; Width = width; Lines = lines;
            }

            public double Remaining => (Lines.Count - Next) * LineHeight;
        }
    }

    public sealed class Rows
    {
        internal readonly List<Row> List = new();

        public Row Add()
        {
            var row = new Row();
            List.Add(row);
            return row;
        }
    }

    public sealed class Row
    {
        public Cells Cells { get; } = new();
    }

    public sealed class Cells
    {
        internal readonly List<Cell> List = new();

        public Cell Add(string text)
        {
            var cell = new Cell(text);
            List.Add(cell);
            return cell;
        }
    }

    public sealed class Cell
    {
        internal readonly string Text;

        internal Cell(string text) => Text = text ?? "";

        public Color BackgroundColor { get; set; }
        public HorizontalAlignment Alignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextState DefaultCellTextState { get; } = new();
    }

    // Lays one Aspose page's paragraphs down PdfSharpCore pages of its size, adding pages as they fill.
    internal sealed class Flow
    {
        private readonly PdfDocument _pdf;
        private readonly PageInfo _info;
        private readonly Dictionary<(double, XFontStyle), XFont> _fonts = new();

        public XGraphics Gfx { get; private set; }
        public double Y { get; set; }
        public double Left => _info.Margin.Left;
        public double Top => _info.Margin.Top;
        public double Bottom => _info.Height - _info.Margin.Bottom;
        public double Width => _info.Width - _info.Margin.Left - _info.Margin.Right;

        static Flow()
        {
            try { GlobalFontSettings.FontResolver = new SansResolver(); }
            catch (InvalidOperationException) { } // fonts already used in this process: PdfSharpCore keeps its resolver
        }

        private Flow(PdfDocument pdf, PageInfo info)
        {
            _pdf = pdf; _info = info;
            NewPage();
        }

        public static void Save(Document document, string path)
        {
            using var pdf = new PdfDocument();
            foreach (var page in document.Pages.List)
            {
                var flow = new Flow(pdf, page.PageInfo);
                foreach (var paragraph in page.Paragraphs.List) paragraph.Render(flow);
                flow.Gfx.Dispose();
            }
            pdf.Save(path);
        }

        public void NewPage()
        {
            Gfx?.Dispose();
            var page = _pdf.AddPage();
            page.Width = XUnit.FromPoint(_info.Width);
            page.Height = XUnit.FromPoint(_info.Height);
            Gfx = XGraphics.FromPdfPage(page);
            Y = Top;
        }

        public XFont Font(TextState state)
        {
            var style = (state.FontStyle.HasFlag(FontStyles.Bold) ? XFontStyle.Bold : 0)
                      | (state.FontStyle.HasFlag(FontStyles.Italic) ? XFontStyle.Italic : 0);
            var key = ((double)state.FontSize, style);
            if (!_fonts.TryGetValue(key, out var font)) // Unicode encoding: the text stays extractable
                _fonts[key] = font = new XFont(SansResolver.Family, key.Item1, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
            return font;
        }

        // Breaks text into lines no wider than `width`: at line breaks, then spaces, then inside over-long words.
        public List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
            {
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (Gfx.MeasureString(joined, font).Width <= width) { line = joined; continue; }
                    if (line.Length > 0) lines.Add(line);
                    var part = new StringBuilder();
                    foreach (char ch in word)
                    {
                        if (part.Length > 0 && Gfx.MeasureString(part.ToString() + ch, font).Width > width)
                        {
                            lines.Add(part.ToString());
                            part.Clear();
                        }
                        part.Append(ch);
                    }
                    line = part.ToString();
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    // DejaVu Sans from the usual Linux font folders; Arial from the Windows fonts folder where DejaVu is absent.
    internal sealed class SansResolver : IFontResolver
    {
        public const string Family = "DejaVu Sans";

        private static readonly string[][] Faces =
        {
            new[] { "DejaVuSans.ttf", "arial.ttf" },
            new[] { "DejaVuSans-Bold.ttf", "arialbd.ttf" },
            new[] { "DejaVuSans-Oblique.ttf", "ariali.ttf" },
            new[] { "DejaVuSans-BoldOblique.ttf", "arialbi.ttf" },
        };

        private static readonly string[] Folders =
        {
            "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF",
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        };

        public string DefaultFontName => Family;

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var names = Faces[(isBold ? 1 : 0) + (isItalic ? 2 : 0)];
            var path = names.SelectMany(n => Folders.Where(d => d.Length > 0).Select(d => Path.Combine(d, n))).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException($"Aspose.Pdf stand-in: no font file {names[0]} (install DejaVu fonts).");
            return new FontResolverInfo(path);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}

namespace Aspose.Pdf.Text
{
    [Flags]
    public enum FontStyles { Regular = 0, Bold = 1, Italic = 2 }

    /// <summary>
    /// Only size and style are kept, so text is always drawn black in DejaVu Sans (or Arial).
    /// Aspose's TextState also sets the font and the foreground colour.
    /// </summary>
    public sealed class TextState
    {
        public float FontSize { get; set; } = 12;
        public FontStyles FontStyle { get; set; }
    }

    public sealed class TextFragment : BaseParagraph
    {
        private readonly string _text;

        /// <summary>
        /// The text is fixed when the fragment is made here, whereas Aspose's TextFragment also
        /// lets Text be read and changed later.
        /// </summary>
        public TextFragment(string text) => _text = text ?? "";

        public TextState TextState { get; } = new();

        internal override void Render(Flow f)
        {
            var font = f.Font(TextState);
            double lineHeight = font.GetHeight();
            foreach (var line in f.Wrap(_text, font, f.Width))
            {
                if (f.Y + lineHeight > f.Bottom && f.Y > f.Top) f.NewPage();
                f.Gfx.DrawString(line, font, XBrushes.Black, f.Left, f.Y, XStringFormats.TopLeft);
                f.Y += lineHeight;
            }
        }
    }
}

namespace Aspose.Pdf.Facades
{
    public sealed class PdfFileEditor
    {
        public bool CopyOutlines { get; set; } // no outlines are copied either way

        // Appends every page of the inputs, in order, into one new file.
        public bool Concatenate(string[] inputFiles, string outputFile)
        {
            using var output = new PdfDocument();
            foreach (var input in inputFiles)
            {
                using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
                foreach (var page in source.Pages) output.AddPage(page);
            }
            output.Save(outputFile);
            // This always gives true, and an input that cannot be read throws from PdfReader
            // instead. In Aspose, errors give false unless AllowConcatenateExceptions is set.
            return true;
        }
    }
}

namespace Aspose.Pdf.Devices
{
    public sealed class Resolution
    {
        public Resolution(int dpi) { } // nothing renders, so the value is not kept
    }

    // Renderer reached only from HomeView's PDF preview, which the program never runs (it previews JSON):
    // PdfSharpCore cannot draw PDF pages to images, so this stand-in always throws.
    public sealed class PngDevice
    {
        public PngDevice(Resolution resolution) { }

        public void Process(Page page, Stream output) =>
            throw new NotSupportedException("Aspose.Pdf stand-in: rendering a PDF page to PNG is not available.");
    }
}
