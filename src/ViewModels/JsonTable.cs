/*
 * Gathers tables into one result list; each table has a name, a parent table's name, and rows that
 * map string keys to nullable values.
 */
namespace PstSplit.ViewModels
{
    public class JsonTable
    {
        public string Name { get; set; }

        public string ParentTable { get; set; }

        public List<Dictionary<string, object?>> Rows { get; } = new List<Dictionary<string, object?>>();
    }

    public class JsonConversionResult
    {
        public List<JsonTable> Tables { get; set; } = new List<JsonTable>();
    }
}
