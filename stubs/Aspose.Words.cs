// Stands in for Aspose.Words: a Document built by a DocumentBuilder (paragraphs and tables).
// No served package writes the Word 97 binary format, so SaveFormat.Doc writes the document as
// RTF, which Word and LibreOffice open as a .doc.
using System.Drawing;
using System.Text;

namespace Aspose.Words
{
    public enum SaveFormat
    {
        Doc,
    }

    public class License
    {
        // There is no Aspose licence here (Lib.AsposeLicense.Get() gives no licence text): every stream is refused.
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("Aspose.Words stand-in: the stream holds no licence; none is accepted.");
    }

    public class Shading
    {
        public Color BackgroundPatternColor { get; set; } = Color.Empty;
    }

    public class CellFormat
    {
        public Shading Shading { get; } = new Shading();
    }

    public class Document
    {
        // A block is a paragraph (StringBuilder) or a table (list of rows; a row is a list of cells).
        internal readonly List<object> Blocks = new();

        internal sealed class Cell
        {
            public readonly StringBuilder Text = new();
            public readonly CellFormat Format = new();
        }

        public void Save(string fileName, SaveFormat format) => RtfWriter.Write(this, fileName);

        public void Save(string fileName, Saving.DocSaveOptions options) => Save(fileName, options.SaveFormat);
    }

    public class DocumentBuilder
    {
        private readonly Document _doc;
        private StringBuilder _paragraph; // the open paragraph, already in the document
        private List<List<Document.Cell>> _table;
        private List<Document.Cell> _row;
        private Document.Cell _cell;
        /// <summary>
        /// Shading set while no cell is open lands here and reaches no cell. Aspose.Words applies
        /// the builder's cell format to the cells inserted after it.
        /// </summary>
        private readonly CellFormat _looseFormat = new();

        public DocumentBuilder(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        // The format of the cell being written: each InsertCell starts a cell with no shading.
        public CellFormat CellFormat => _cell?.Format ?? _looseFormat;

        public void Write(string text)
        {
            if (_cell != null) _cell.Text.Append(text);
            else OpenParagraph().Append(text);
        }

        public void Writeln(string text)
        {
            Write(text);
            Writeln();
        }

        public void Writeln()
        {
            // Inside a cell a line break is added, which the RTF shows as a line break, not a new
            // paragraph. Aspose.Words starts a new paragraph in the cell.
            if (_cell != null)
            {
                _cell.Text.Append('\n');
                return;
            }
            OpenParagraph();
            _paragraph = null;
        }

        public void StartTable()
        {
            EndTable();
            _paragraph = null;
            _table = new List<List<Document.Cell>>();
            _doc.Blocks.Add(_table);
        }

        public void InsertCell()
        {
            if (_table == null) StartTable();
            _row ??= new List<Document.Cell>();
            // Each new cell starts unshaded. In Aspose.Words, the builder's CellFormat carries
            // over to every cell inserted after it.
            _cell = new Document.Cell();
            _row.Add(_cell);
        }

        public void EndRow()
        {
            if (_row != null && _row.Count > 0) _table.Add(_row);
            _row = null;
            _cell = null;
        }

        public void EndTable()
        {
            if (_table == null) return;
            EndRow();
            _table = null;
        }

        private StringBuilder OpenParagraph()
        {
            if (_paragraph == null)
            {
                _paragraph = new StringBuilder();
                _doc.Blocks.Add(_paragraph);
            }
            return _paragraph;
        }
    }

    internal static class RtfWriter
    {
        private const int TextWidth = 11906 - 2 * 1134; // A4 width less 2 cm margins, in twips

        public static void Write(Document doc, string fileName)
        {
            var colours = new List<Color>();
            foreach (var table in doc.Blocks.OfType<List<List<Document.Cell>>>())
                foreach (var cell in table.SelectMany(r => r))
                {
                    var c = cell.Format.Shading.BackgroundPatternColor;
                    if (!c.IsEmpty && !colours.Any(k => k.ToArgb() == c.ToArgb())) colours.Add(c);
                }

            using var w = new StreamWriter(fileName, false, Encoding.ASCII);
            w.Write(@"{\rtf1\ansi\ansicpg1252\deff0\uc1");
            w.Write(@"{\fonttbl{\f0\fswiss Arial;}}");
            w.Write(@"{\colortbl;");
            foreach (var c in colours) w.Write($@"\red{c.R}\green{c.G}\blue{c.B};");
            w.WriteLine("}");
            w.WriteLine(@"\paperw11906\paperh16838\margl1134\margr1134\margt1134\margb1134\f0\fs20");

            foreach (var block in doc.Blocks)
            {
                if (block is StringBuilder paragraph)
                {
                    w.WriteLine(@"\pard\plain\f0\fs20 " + Escape(paragraph.ToString()) + @"\par");
                    continue;
                }
                foreach (var row in (List<List<Document.Cell>>)block)
                {
                    var width = Math.Max(TextWidth / row.Count, 1);
                    w.Write(@"\trowd\trgaph60\trleft0");
                    for (int i = 0; i < row.Count; i++)
                    {
                        w.Write(@"\clbrdrt\brdrs\brdrw10\clbrdrl\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\clbrdrr\brdrs\brdrw10");
                        var c = row[i].Format.Shading.BackgroundPatternColor;
                        if (!c.IsEmpty)
                            w.Write($@"\clcbpat{colours.FindIndex(k => k.ToArgb() == c.ToArgb()) + 1}");
                        w.Write($@"\cellx{width * (i + 1)}");
                    }
                    w.WriteLine();
                    foreach (var cell in row)
                        w.WriteLine(@"\pard\plain\intbl\f0\fs20 " + Escape(cell.Text.ToString()) + @"\cell");
                    w.WriteLine(@"\row");
                }
                w.WriteLine(@"\pard");
            }
            w.WriteLine("}");
        }

        private static string Escape(string text)
        {
            var s = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                switch (ch)
                {
                    case '\\': s.Append(@"\\"); break;
                    case '{': s.Append(@"\{"); break;
                    case '}': s.Append(@"\}"); break;
                    case '\n': s.Append(@"\line "); break;
                    case '\t': s.Append(@"\tab "); break;
                    default:
                        if (ch < 32) break; // other control characters are dropped
                        if (ch < 128) s.Append(ch);
                        else s.Append(@"\u").Append((short)ch).Append('?');
                        break;
                }
            }
            return s.ToString();
        }
    }
}

namespace Aspose.Words.Saving
{
    public class DocSaveOptions
    {
        public DocSaveOptions(SaveFormat saveFormat)
        {
            SaveFormat = saveFormat;
        }

        public SaveFormat SaveFormat { get; }

        // Accepted as the caller sets them; the RTF is written straight to the file.
        public bool MemoryOptimization { get; set; }
        public string TempFolder { get; set; }
    }
}
