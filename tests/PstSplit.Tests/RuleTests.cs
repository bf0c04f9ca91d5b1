/*
 * Checks the smaller rules of the splitting view model without a full conversion: which database
 * extension the export options select, where a file's output folder goes, how Access column types
 * are picked and values converted, what the format page shows at start, and that text which is not
 * JSON is refused. Each method is reached by name through the Converter helper, on a model built
 * for a destination folder and options.
 */
using PDF_Split_and_Merge.Models;
using PstSplit.ViewModels;
using Xunit;

namespace PstSplit.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a model with the given options and asks it for the extension, so each assertion
        /// below varies only the options.
        /// </summary>
        private static string Extension(ExportOptions options)
        {
            return (string)Converter.Call(Converter.Create(Path.GetTempPath(), options), "GetDatabaseExtension");
        }

        [Fact]
        public void DatabaseExtensionFollowsTheSubOption()
        {
            Assert.Equal(".sqlite", Extension(new ExportOptions { IsSQLite = true }));
            // Each variant case clears SQLite1 or DB1 before setting another variant, so the
            // chosen variant is the only one set.
            Assert.Equal(".sqlite2", Extension(new ExportOptions { IsSQLite = true, SQLite1 = false, SQLite2 = true }));
            Assert.Equal(".sqlite3", Extension(new ExportOptions { IsSQLite = true, SQLite1 = false, SQLite3 = true }));
            Assert.Equal(".db", Extension(new ExportOptions { IsDB = true }));
            Assert.Equal(".db3", Extension(new ExportOptions { IsDB = true, DB1 = false, DB3 = true }));
        }

        [Fact]
        public void OutputFolderKeepsTheSourceTreeOnlyWhenAsked()
        {
            string destination = Path.Combine(Path.GetTempPath(), "pstsplit-" + Guid.NewGuid().ToString("N"));
            // The file lies two folders under the root, so keeping the tree rebuilds 2024/march
            // under the destination.
            string root = Path.Combine(Path.GetTempPath(), "source");
            var file = new JsonFile { Path = Path.Combine(root, "2024", "march", "a.json"), SourceRootFolder = root };

            string flat = (string)Converter.Call(Converter.Create(destination, new ExportOptions()), "GetOutputDirectoryForFile", file);
            string tree = (string)Converter.Call(Converter.Create(destination, new ExportOptions { MaintainFolderTree = true }), "GetOutputDirectoryForFile", file);

            Assert.Equal(destination, flat);
            Assert.Equal(Path.Combine(destination, "2024", "march"), tree);
            // Nothing else in the test creates this folder, so the lookup itself must create it;
            // the source file does not need to exist.
            Assert.True(Directory.Exists(tree));
        }

        [Fact]
        public void AccessColumnTypeFitsEveryValueAndTextIsKeptAsWritten()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("joined");
            table.Columns.Add("price");
            table.Columns.Add("zip");
            // Joined holds a date and then 7, so no number or date type fits both values and
            // LONGTEXT results; zip stays text to keep its leading zeros, while 1.5 and 2.25 fit
            // DOUBLE.
            table.Rows.Add("2024-01-05", "1.5", "01234");
            table.Rows.Add("7", "2.25", "00501");
            SplittingViewModel model = Converter.Create(Path.GetTempPath());

            Assert.Equal("LONGTEXT", Converter.Call(model, "GetAccessType", table, table.Columns["joined"]));
            Assert.Equal("DOUBLE", Converter.Call(model, "GetAccessType", table, table.Columns["price"]));
            Assert.Equal("LONGTEXT", Converter.Call(model, "GetAccessType", table, table.Columns["zip"]));
            // A value bound for a text column comes back unchanged, even one that reads as a
            // number or a boolean.
            Assert.Equal("1", Converter.Call(model, "ConvertValueForAccess", "1", "LONGTEXT"));
            Assert.Equal("False", Converter.Call(model, "ConvertValueForAccess", "False", "LONGTEXT"));
            // the Active column, made boolean before the insert
            Assert.Equal("true", Converter.Call(model, "ConvertValueForAccess", true, "LONGTEXT"));
        }

        [Fact]
        public void FormatPageShowsTheFolderTreeOptionForTheFormatSelectedAtStart()
        {
            // An empty file list is enough, because only the state right after construction is
            // checked.
            var page = new ViewPageViewModel(new List<JsonFile>());

            Assert.True(page.IsSqlScript);
            Assert.True(page.ShowMaintainFolderTree);
        }

        [Fact]
        public void JsonThatDoesNotParseIsRefused()
        {
            string path = Converter.WriteRecords();
            File.WriteAllText(path, "this is not json");

            // The SQLite conversion reports bad input as InvalidOperationException with "Invalid
            // JSON" in its message, while ConvertJsonToDataTable throws InvalidDataException.
            var sqlite = Assert.Throws<InvalidOperationException>(() => Converter.Run("ConvertJsonToSQLite", path, ".sqlite"));
            Assert.Contains("Invalid JSON", sqlite.Message);
            Assert.Throws<InvalidDataException>(() => Converter.Call(Converter.Create(Path.GetTempPath()), "ConvertJsonToDataTable", path, "this is not json"));
        }
    }
}
