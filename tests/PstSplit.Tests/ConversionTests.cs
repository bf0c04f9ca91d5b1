/*
 * Drives each JSON conversion of the splitting view model through the Converter helper, which
 * writes a records file, calls the named conversion by string and returns the output path. Each
 * output is then opened with a library that reads the format on its own terms: SQLite, NPOI,
 * PdfPig, the zip and XML classes, Parquet.Net or YamlDotNet. Three shared checks hold the common
 * expectations: a text search for the tenth record and not the eleventh, a query of the single
 * SQLite table, and a look at the first sheet of a workbook. Several tests rewrite the generated
 * JSON first to inject one edge case, such as a nested value, another encoding or a non-integer
 * id.
 */
using System.Data;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Parquet;
using PDF_Split_and_Merge.Models;
using PstSplit.ViewModels;
using UglyToad.PdfPig;
using Xunit;
using YamlDotNet.Serialization;

namespace PstSplit.Tests
{
    /// <summary>One test a conversion: 12 records in, the demo's first 10 out, read back with a real reader.</summary>
    public class ConversionTests
    {
        /// <summary>
        /// Finding "Name 10" while "Name 11" is absent bounds the output to the first ten records
        /// from both sides, and "City9" checks a second column; "Name 1" alone would be useless as
        /// a probe because it also matches 10 and 11.
        /// </summary>
        private static void AssertDemoRecords(string text)
        {
            Assert.Contains("Name 10", text);
            Assert.Contains("City9", text);
            Assert.DoesNotContain("Name 11", text);
        }

        private static void AssertSqliteRecords(string output)
        {
            using var connection = new SqliteConnection("Data Source=" + output);
            connection.Open();
            using var command = connection.CreateCommand();
            // The table is looked up rather than named, so the check holds whatever name the
            // conversion chose; ExecuteScalar takes the first table listed.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            string table = (string)command.ExecuteScalar();
            // The name is double-quoted so a table name with spaces still parses; ten rows with a
            // highest id of 10 match ids 1 to 10, and the StartsWith check relies on rows coming
            // back in insertion order.
            command.CommandText = $"SELECT COUNT(*), MAX(id), group_concat(name, '|') FROM \"{table}\"";
            using var reader = command.ExecuteReader();
            reader.Read();
            Assert.Equal(10L, reader.GetInt64(0));
            Assert.Equal(10L, reader.GetInt64(1));
            Assert.StartsWith("Name 1|Name 2|", reader.GetString(2));
        }

        private static void AssertSheet(IWorkbook workbook)
        {
            ISheet sheet = workbook.GetSheetAt(0);
            // LastRowNum is zero-based, so 10 means a header at row 0 plus ten data rows; column 1
            // is name because id comes first.
            Assert.Equal(10, sheet.LastRowNum);
            Assert.Equal("name", sheet.GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal("Name 10", sheet.GetRow(10).GetCell(1).StringCellValue);
        }

        [Fact]
        public void SqlScriptInsertsTheDemoRecords()
        {
            // WriteRecords takes extra JSON members to add to the records, here a fractional
            // salary.
            string sql = File.ReadAllText(Converter.Run("ConvertJsonToSql", Converter.WriteRecords(", \"salary\": 1500.5"), ".sql"));

            Assert.Contains("CREATE TABLE [Table] (", sql);
            Assert.Contains("[id] INT,", sql);
            // a salary that the INT its name gives cannot hold is kept as text
            Assert.Contains("[salary] VARCHAR(MAX)", sql);
            // Splitting on the statement prefix gives one more piece than there are statements, so
            // eleven pieces minus one counts ten INSERTs.
            Assert.Equal(10, sql.Split("INSERT INTO [Table]").Length - 1);
            // The tenth row quotes the salary as a string, matching the VARCHAR column.
            Assert.Contains("(10,'Name 10','City10','1500.5');", sql);
            AssertDemoRecords(sql);
        }

        [Fact]
        public void SQLite3KeepsTheExtensionProcessFilesGivesAndHoldsTheDemoRecords()
        {
            var options = new ExportOptions { IsSQLite = true, SQLite1 = false, SQLite3 = true };
            // The extension comes from the model rather than being written out, so the later
            // EndsWith shows the conversion keeps what the model picks for these options.
            string extension = (string)Converter.Call(Converter.Create(Path.GetTempPath(), options), "GetDatabaseExtension");

            string json = Converter.WriteRecords();
            Converter.Run("ConvertJsonToSQLite", json, extension, options);
            // converting the same file again replaces the first output
            string output = Converter.Run("ConvertJsonToSQLite", json, extension, options);

            Assert.EndsWith(".sqlite3", output);
            AssertSqliteRecords(output);
        }

        [Fact]
        public void DBHoldsTheDemoRecords()
        {
            string json = Converter.WriteRecords();
            // The first run leaves a .db behind, so the second run, whose output is checked, has
            // to overwrite it.
            Converter.Run("ConvertJsonToDB", json, ".db");
            AssertSqliteRecords(Converter.Run("ConvertJsonToDB", json, ".db"));
        }

        [Fact]
        public void XmlHoldsTheDemoRecords()
        {
            // "2023" is not a valid XML element name, so each of the ten records is expected to
            // carry it as _2023.
            XDocument document = XDocument.Load(Converter.Run("ConvertJsonToXml", Converter.WriteRecords(", \"2023\": 5"), ".xml"));

            var names = document.Descendants("name").Select(x => x.Value).ToList();
            Assert.Equal(10, names.Count);
            Assert.Equal("Name 10", names[9]);
            Assert.Equal(10, document.Descendants("_2023").Count());
        }

        [Fact]
        public void CsvHasAHeaderAndTheDemoRecords()
        {
            // a UTF-16 file, as Windows PowerShell writes it
            string json = Converter.WriteRecords();
            // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, so the
            // converter must detect the encoding rather than read the file as UTF-8.
            File.WriteAllText(json, File.ReadAllText(json), Encoding.Unicode);
            string[] lines = File.ReadAllLines(Converter.Run("ConvertJsonToCsv", json, ".csv"));

            Assert.Equal("Table: Table", lines[0]);
            Assert.Equal("id,name,city", lines[1]);
            Assert.Equal("10,Name 10,City10", lines[11]);
            Assert.Equal(12, lines.Count(line => line.Length > 0));
        }

        [Fact]
        public void PdfShowsTheDemoRecordsAsText()
        {
            // the records in an array member of the root object
            string json = Converter.WriteRecords();
            File.WriteAllText(json, "{\"people\": " + File.ReadAllText(json) + "}");
            using PdfDocument pdf = PdfDocument.Open(Converter.Run("ConvertJsonToPdf", json, ".pdf"));

            // The Replace rejoins "Name 1 0" for the case where the PDF word extraction splits the
            // digits of Name 10.
            AssertDemoRecords(string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text)).Replace("Name 1 0", "Name 10"));
        }

        [Fact]
        public void DocIsRtfWithTheDemoRecordsAndNestedValuesAsJson()
        {
            // the second record has a member that the first has not
            string json = Converter.WriteRecords(", \"address\": {\"zip\": \"411001\"}");
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"id\": 2,", "\"id\": 2, \"email\": \"b@x.com\","));
            string rtf = File.ReadAllText(Converter.Run("ConvertJsonToDoc", json, ".doc"));

            Assert.StartsWith(@"{\rtf1", rtf);
            // Equal counts of opening and closing braces are a rough check that the RTF groups are
            // balanced.
            Assert.Equal(rtf.Count(c => c == '{'), rtf.Count(c => c == '}'));
            AssertDemoRecords(rtf);
            Assert.Contains("\"zip\": \"411001\"", rtf);
            // A collection type's name in the text would mean the nested object was written with
            // ToString instead of as JSON.
            Assert.DoesNotContain("System.Collections", rtf);
            Assert.Contains("b@x.com", rtf);

            // an array with no records is a failed conversion
            File.WriteAllText(json, "[]");
            // The empty array overwrites the same input file, so the same path is reused for the
            // failing case.
            Assert.Throws<InvalidOperationException>(() => Converter.Run("ConvertJsonToDoc", json, ".doc"));
        }

        [Fact]
        public void DocxHoldsTheDemoRecords()
        {
            string json = Converter.WriteRecords();
            // a control character in a value
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"id\": 2,", "\"id\": 2, \"email\": \"b@x.com\\u0001\","));
            using ZipArchive docx = ZipFile.OpenRead(Converter.Run("ConvertJsonToDocx", json, ".docx"));
            // A .docx is a zip package whose body text lives in word/document.xml, with each run's
            // text in a w:t element.
            using var reader = new StreamReader(docx.GetEntry("word/document.xml").Open());

            XDocument document = XDocument.Parse(reader.ReadToEnd());
            string text = string.Join("|", document.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));
            AssertDemoRecords(text);
            Assert.Contains("b@x.com", text);
        }

        [Fact]
        public void XlsHoldsTheDemoRecords()
        {
            using var stream = File.OpenRead(Converter.Run("ConvertJsonToXls", Converter.WriteRecords(), ".xls"));
            // HSSFWorkbook reads the binary .xls format, so .xls and .xlsx share AssertSheet but
            // use different NPOI readers.
            AssertSheet(new HSSFWorkbook(stream));
        }

        [Fact]
        public void XlsxHoldsTheDemoRecords()
        {
            // Version and joined follow id, name and city, so they are read from cells 3 and 4 of
            // row 1, the first record.
            using var stream = File.OpenRead(Converter.Run("ConvertJsonToXlsx", Converter.WriteRecords(", \"version\": \"3.14\", \"joined\": \"2024-01-05\""), ".xlsx"));
            var workbook = new XSSFWorkbook(stream);
            AssertSheet(workbook);
            // text that only looks like a date stays text; a date written year first is a date
            Assert.Equal("3.14", workbook.GetSheetAt(0).GetRow(1).GetCell(3).StringCellValue);
            Assert.Equal(new DateTime(2024, 1, 5), workbook.GetSheetAt(0).GetRow(1).GetCell(4).DateCellValue);
        }

        [Fact]
        public void TxtTableHoldsTheDemoRecords()
        {
            AssertDemoRecords(File.ReadAllText(Converter.Run("ConvertJsonToTxt", Converter.WriteRecords(), ".txt")));
        }

        [Fact]
        public void HtmlTableHoldsTheDemoRecords()
        {
            string html = File.ReadAllText(Converter.Run("ConvertJsonToHtml", Converter.WriteRecords(), ".html"));

            Assert.Contains("<th>name</th>", html);
            Assert.Contains("<td>10</td><td>Name 10</td><td>City10</td>", html);
        }

        [Fact]
        public void DbfCountsAndHoldsTheDemoRecords()
        {
            // Single fails unless exactly one out_*.dbf file is in that folder.
            string output = Converter.Run("ConvertJsonToDbf", Converter.WriteRecords(), ".dbf");

            // one .dbf a table, named after the output file and the table
            byte[] dbf = File.ReadAllBytes(Directory.GetFiles(Path.GetDirectoryName(output), "out_*.dbf").Single());

            // A first byte of 0x03 is the dBASE III marker for a file without memo fields, and
            // bytes 4 to 7 hold the record count.
            Assert.Equal(0x03, dbf[0]);
            Assert.Equal(10, BitConverter.ToInt32(dbf, 4));
            AssertDemoRecords(Encoding.ASCII.GetString(dbf));

            // a target that cannot be written is a failed conversion
            string json = Converter.WriteRecords();
            // A directory sitting on the target .dbf path makes writing the file fail, and the
            // conversion must report that as false rather than throw.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(json), "out_Table.dbf"));
            Action<int, int> progress = (current, total) => { };
            // Call returns the method's result as object, hence the cast to bool.
            Assert.False((bool)Converter.Call(Converter.Create(Path.GetDirectoryName(json)), "ConvertJsonToDbf", json, Path.Combine(Path.GetDirectoryName(json), "out.dbf"), progress));
        }

        [Fact]
        public void YamlListsTheDemoRecordsOfEachFileOfARun()
        {
            // One model serves both runs, so the second run shows that the count the model kept
            // from the first does not cut the records short.
            SplittingViewModel model = Converter.Create(Path.GetTempPath());
            Action<int, int> progress = (current, total) => { };

            for (int run = 0; run < 2; run++)
            {
                // records under a nested object, where the demo's count is kept in the view model
                string json = Converter.WriteRecords(", \"zip\": \"01234\"");
                // The records sit two levels deep, under export and then people, and the output
                // must keep that nesting for the dictionary type below to deserialize.
                File.WriteAllText(json, "{\"export\": {\"people\": " + File.ReadAllText(json) + "}}");
                string output = Path.ChangeExtension(json, ".yaml");
                Converter.Call(model, "ConvertJsonToYaml", json, output, progress);

                // text that would read as a number stays quoted
                Assert.Contains("zip: \"01234\"", File.ReadAllText(output));

                // Every scalar is read as a string, so the check does not depend on how YamlDotNet
                // would type numbers.
                var yaml = new DeserializerBuilder().Build().Deserialize<Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>>>(File.ReadAllText(output));
                var records = yaml["export"]["people"];
                Assert.Equal(10, records.Count);
                Assert.Equal("Name 10", records[9]["name"]);
            }
        }

        [Fact]
        public async Task ParquetHoldsTheDemoRecords()
        {
            // the first id is a whole number, a later one is not
            string json = Converter.WriteRecords();
            // Only id 2 becomes 2.5, so an integer type inferred from the first record could not
            // hold it.
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"id\": 2,", "\"id\": 2.5,"));
            string output = Converter.Run("ConvertJsonToParquet", json, ".parquet");

            await using ParquetReader reader = await ParquetReader.CreateAsync(output);
            using ParquetRowGroupReader group = reader.OpenRowGroupReader(0);
            // The arrays are sized from the row count of group 0, so a length of 10 means the
            // first row group holds exactly ten rows.
            var names = new string[group.RowGroup.NumRows];
            await group.ReadAsync(reader.Schema.DataFields.Single(field => field.Name == "name"), names, null);
            Assert.Equal(10, names.Length);
            Assert.Equal("Name 10", names[9]);
            var ids = new double?[names.Length];
            // Reading id as double matches the column widened by 2.5; ids 1, 2.5 and 3 show that
            // the values and their order survive.
            await group.ReadAsync<double>(reader.Schema.DataFields.Single(field => field.Name == "id"), ids, null);
            Assert.Equal(new double?[] { 1, 2.5, 3 }, ids.Take(3));
        }

        [Fact]
        public void AccessStepFlattensNestedJsonIntoOneTable()
        {
            // Nested members flatten to names such as address_city, and array items take their
            // index as a suffix, so tags becomes tags_0 and tags_1.
            string json = "[{\"id\": 1, \"address\": {\"city\": \"Pune\"}, \"tags\": [\"a\", \"b\"]}, {\"id\": 2, \"address\": {\"city\": \"Goa\"}}]";

            var table = (DataTable)Converter.Call(Converter.Create(Path.GetTempPath()), "ConvertJsonToDataTable", "nested.json", json);

            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Goa", table.Rows[1]["address_city"]);
            Assert.Equal("b", table.Rows[0]["tags_1"]);

            // a second object with its members in another order fills the columns the first made
            var records = new DataTable("JsonData");
            foreach (string record in new[] { "{\"a\": \"1\", \"b\": \"2\"}", "{\"b\": \"3\", \"a\": \"4\"}" })
            {
                // A fresh model for each record shows that column matching comes from the table's
                // own columns, not from state in the model.
                Converter.Call(Converter.Create(Path.GetTempPath()), "AddJsonObjectToTable", records, System.Text.Json.JsonDocument.Parse(record).RootElement);
            }

            // Two columns rather than four show that the second object's members are matched by
            // name, not by position; row 1's a therefore holds 4.
            Assert.Equal(2, records.Columns.Count);
            Assert.Equal("4", records.Rows[1]["a"]);
        }
    }
}
