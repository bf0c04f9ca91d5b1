/*
 * Turns a JSON file into either dBASE (.dbf) files or one SQLite database, and also holds helpers
 * that count records and read values from parsed JSON elements. ConvertJsonToDbf gets tables from
 * GetJsonTables, then for each table flattens every row into underscore-joined column names. It
 * builds unique dBASE-safe headers, fills an in-memory Aspose.Cells workbook and saves it as one
 * .dbf per table. ConvertJsonToDB gets tables from BuildDbTablesFromJson, recreates the output
 * file, and creates and fills one SQLite table per JSON table inside a single transaction. Both
 * paths share the _isDemoVersion/DemoRowLimit row cap, call ThrowIfStopped between steps, and
 * report (rows done, rows total) through the progress callback. The DBF path reports failure as
 * false, while the DB path throws InvalidOperationException.
 */
using Aspose.Cells;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PstSplit.Core;
using PstSplit.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Counts one record for each element of every array-valued top-level property, plus
        /// whatever CountNestedRecords finds inside object elements. Scalar top-level properties
        /// and a non-object root count as zero. Example: {"a":[{"x":{"y":1}},2]} gives 2 for the
        /// two array items, plus 1 for the nested object under "x", for a total of 3.
        /// </summary>
        private int CountRecords(JsonElement root)
        {
            try
            {
                int count = 0;

                if (root.ValueKind != JsonValueKind.Object)
                    return count;

                foreach (var property in root.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in property.Value.EnumerateArray())
                        {
                            count++;

                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                count += CountNestedRecords(item);
                            }
                        }
                    }
                }

                return count;
            }
            catch (Exception ex)
            {
                // Any failure while walking the element is rethrown as InvalidOperationException,
                // with the original exception kept as the inner exception.
                throw new InvalidOperationException("Failed to calculate JSON record count.", ex);
            }
        }

        /// <summary>
        /// Recursive half of CountRecords. Each object-valued property counts 1 plus its own
        /// contents, and each array item counts 1, with object items also walked. Scalar properties
        /// add nothing. Example: {"p":{"q":[1,{"r":2}]}} gives 1 for p, then 2 for the items of q,
        /// then 0 inside {"r":2}, for a total of 3.
        /// </summary>
        private int CountNestedRecords(JsonElement element)
        {
            try
            {
                int count = 0;

                if (element.ValueKind != JsonValueKind.Object)
                    return count;

                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        count++;
                        count += CountNestedRecords(property.Value);
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in property.Value.EnumerateArray())
                        {
                            count++;

                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                count += CountNestedRecords(item);
                            }
                        }
                    }
                }

                return count;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to calculate nested JSON record count.", ex);
            }
        }

        /// <summary>
        /// Works differently from CountRecords. It starts from the array's length and then descends
        /// only into array-valued properties of object items, so nested plain objects add nothing.
        /// Example: [{"k":[1,2]},3] gives 2 + 2 = 4. There is no try/catch, so a non-array argument
        /// lets the exception from GetArrayLength escape.
        /// </summary>
        private int CountArrayRecords(JsonElement array)
        {
            int count = array.GetArrayLength();

            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in item.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Array)
                        {
                            count += CountArrayRecords(property.Value);
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Collects column names from the scalar properties of object rows, in first-seen order.
        /// Nested objects and arrays are skipped, and non-object rows contribute nothing. Example:
        /// rows {"a":1,"b":{}} and {"A":2,"c":3} give a, A, c.
        /// </summary>
        private List<string> GetColumns(List<JsonElement> rows)
        {
            var columns = new List<string>();

            foreach (var row in rows)
            {
                if (row.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in row.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Object)
                            continue;

                        if (prop.Value.ValueKind == JsonValueKind.Array)
                            continue;

                        // List.Contains uses the default case-sensitive string comparison, so
                        // names that differ only in case become separate columns. Each check also
                        // scans the whole list.
                        if (!columns.Contains(prop.Name))
                        {
                            columns.Add(prop.Name);
                        }
                    }
                }
            }

            return columns;
        }

        /// <summary>
        /// Maps a JSON element to text. Strings give their value, booleans give lowercase
        /// "true"/"false" and null gives an empty string. Numbers keep their raw JSON text, so 1.50
        /// stays "1.50". Objects and arrays fall to the default arm and give their JSON text.
        /// </summary>
        private string GetValue(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.String =>
                    value.GetString() ?? string.Empty,

                JsonValueKind.True =>
                    "true",

                JsonValueKind.False =>
                    "false",

                JsonValueKind.Number =>
                    value.ToString(),

                JsonValueKind.Null =>
                    string.Empty,

                _ =>
                    value.ToString()
            };
        }
        /// <summary>
        /// Writes one .dbf file per non-empty JSON table next to outputFile and returns true if at
        /// least one file was saved. Every failure becomes false, except an
        /// OperationCanceledException raised outside the GetJsonTables call, which is rethrown. The
        /// progress callback receives (rows written so far, total rows) across all tables.
        /// </summary>
        private bool ConvertJsonToDbf(
     string jsonFile,
     string outputFile,
     Action<int, int> progress)
        {
            try
            {
                // This check sits at the top of the method's outer try. Its exception passes
                // through the OperationCanceledException rethrow at the end of the method.
                ThrowIfStopped();

                // Blank paths or a missing input file end the method before any directory or file
                // is touched.
                if (string.IsNullOrWhiteSpace(jsonFile))
                    return false;

                if (string.IsNullOrWhiteSpace(outputFile))
                    return false;

                if (!File.Exists(jsonFile))
                    return false;

                JsonConversionResult result;

                // Each read or parse failure becomes false here. The final general catch also
                // covers an OperationCanceledException raised inside GetJsonTables, so that case
                // returns false instead of propagating.
                try
                {
                    result = GetJsonTables(jsonFile);
                }
                catch (JsonException jsonEx)
                {
                    jsonEx.LineNumber.GetValueOrDefault();
                    jsonEx.BytePositionInLine.GetValueOrDefault();

                    return false;
                }
                catch (DecoderFallbackException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (IOException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

                ThrowIfStopped();

                if (result == null)
                    return false;

                if (result.Tables == null || result.Tables.Count == 0)
                    return false;

                // Only non-null tables with at least one row go on, so later loops can rely on
                // table.Rows being populated.
                List<JsonTable> validTables =
                    result.Tables
                        .Where(x =>
                            x != null &&
                            x.Rows != null &&
                            x.Rows.Count > 0)
                        .ToList();

                if (validTables.Count == 0)
                    return false;

                int totalRows;

                // Enumerable.Sum over int is checked arithmetic, so a total above int.MaxValue
                // throws OverflowException, and this catch turns that into false.
                try
                {
                    totalRows =
                        validTables.Sum(x =>
                            x.Rows != null ? x.Rows.Count : 0);
                }
                catch (Exception)
                {
                    return false;
                }

                if (totalRows <= 0)
                    return false;

                // ================= DEMO MODE LIMIT =================

                if (_isDemoVersion && totalRows > DemoRowLimit)
                {
                    // Takes rows from the tables in order until DemoRowLimit is used up. Example
                    // with a limit of 4 and tables of 3 and 5 rows: the first table keeps 3 rows
                    // and the second keeps 1. Later tables are dropped once the remaining
                    // allowance reaches 0.
                    int remainingRowsAllowed = DemoRowLimit;
                    List<JsonTable> limitedTables = new List<JsonTable>();

                    foreach (JsonTable table in validTables)
                    {
                        ThrowIfStopped();

                        if (remainingRowsAllowed <= 0)
                            break;

                        if (table.Rows == null || table.Rows.Count == 0)
                            continue;

                        // Copies are built so the original tables are left untouched. The copies
                        // keep the same row objects, not clones of them.
                        JsonTable limitedTable = new JsonTable
                        {
                            Name = table.Name,
                            ParentTable = table.ParentTable
                        };

                        int rowsCount =
                            Math.Min(table.Rows.Count, remainingRowsAllowed);

                        for (int index = 0; index < rowsCount; index++)
                        {
                            ThrowIfStopped();

                            limitedTable.Rows.Add(
                                table.Rows[index]);
                        }

                        if (limitedTable.Rows.Count > 0)
                        {
                            limitedTables.Add(limitedTable);
                        }

                        remainingRowsAllowed -= rowsCount;
                    }

                    validTables = limitedTables;

                    // The total is recomputed so the progress denominator matches the capped row
                    // count rather than the original one.
                    totalRows =
                        validTables.Sum(x =>
                            x.Rows != null ? x.Rows.Count : 0);

                    if (validTables.Count == 0 || totalRows == 0)
                        return false;
                }

                // GetDirectoryName returns null for a root path and an empty string for a bare
                // file name. In both cases the empty string makes Path.Combine produce a path
                // relative to the current directory.
                string outputDirectory =
                    Path.GetDirectoryName(outputFile) ?? "";

                string baseName =
                    Path.GetFileNameWithoutExtension(outputFile);

                // CreateDirectory does nothing if the folder already exists. If it fails, the
                // method returns false before any table is written.
                try
                {
                    if (!string.IsNullOrWhiteSpace(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                // convertedRows runs across all tables and drives progress, while savedFiles
                // decides the return value.
                int convertedRows = 0;

                int savedFiles = 0;

                for (int tableIndex = 0;
                     tableIndex < validTables.Count;
                     tableIndex++)
                {
                    ThrowIfStopped();

                    JsonTable table = validTables[tableIndex];

                    if (table == null)
                        continue;

                    if (table.Rows == null || table.Rows.Count == 0)
                        continue;

                    // Falls back to a 1-based positional name, so the third table with a blank
                    // name becomes "Table_3".
                    string tableName =
                        string.IsNullOrWhiteSpace(table.Name)
                            ? $"Table_{tableIndex + 1}"
                            : table.Name;

                    string dbfTableName;

                    // If sanitising fails, that table is skipped and the others still get written.
                    try
                    {
                        dbfTableName =
                            SanitizeDbfFileName(tableName);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(dbfTableName))
                    {
                        dbfTableName =
                            $"Table_{tableIndex + 1}";
                    }

                    // Example: outputFile "out/data.dbf" and table "My Table" give
                    // "out/data_My_Table.dbf". Two tables that sanitise to the same name write to
                    // the same path, and the later one replaces the earlier one.
                    string fileName =
                        baseName + "_" + dbfTableName + ".dbf";

                    string outputPath =
                        Path.Combine(outputDirectory, fileName);

                    // The workbook starts as null so the finally block disposes it only if it was
                    // actually created.
                    Workbook workbook = null;

                    try
                    {
                        // An existing file is deleted before the new content is built. A table
                        // skipped later in this block therefore leaves no file behind, old or new.
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }

                        // ================= CREATE WORKBOOK INMEMORY =================

                        workbook = new Workbook();

                        Worksheet worksheet =
                            workbook.Worksheets[0];

                        worksheet.Name = "Data";

                        List<Dictionary<string, object>> flattenedRows =
                            new List<Dictionary<string, object>>();

                        List<string> allColumns =
                            new List<string>();

                        // Column names are merged case-insensitively, and the first spelling seen
                        // becomes the column. This matches the OrdinalIgnoreCase dictionary that
                        // FlattenJsonRow returns, so the lookup at the TryGetValue line still
                        // finds differently-cased keys.
                        HashSet<string> uniqueColumns =
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (Dictionary<string, object> row in table.Rows)
                        {
                            ThrowIfStopped();

                            if (row == null)
                                continue;

                            try
                            {
                                // FlattenJsonRow swallows its own errors and may return a partial
                                // row. Rows that flatten to nothing are dropped and never counted
                                // in progress, so convertedRows can end below totalRows.
                                Dictionary<string, object> flattenedRow =
                                    FlattenJsonRow(row);

                                if (flattenedRow.Count == 0)
                                    continue;

                                flattenedRows.Add(flattenedRow);

                                foreach (string columnName in flattenedRow.Keys)
                                {
                                    if (uniqueColumns.Add(columnName))
                                    {
                                        allColumns.Add(columnName);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }

                        // A continue inside this try still runs the finally block, so the workbook
                        // is disposed even when a table produces no columns.
                        if (allColumns.Count == 0)
                            continue;

                        // CreateDbfHeaders returns exactly one header per input name, in the same
                        // order. dbfHeaders[i] is therefore the written name of allColumns[i],
                        // which keeps the header row and the data cells aligned.
                        List<string> dbfHeaders =
                            CreateDbfHeaders(allColumns);

                        if (dbfHeaders.Count == 0)
                            continue;

                        // Header Row

                        for (int columnIndex = 0;
                             columnIndex < dbfHeaders.Count;
                             columnIndex++)
                        {
                            ThrowIfStopped();

                            // Row 0 holds the headers, which is why data rows are written at
                            // rowIndex + 1.
                            worksheet.Cells[0, columnIndex]
                                .PutValue(dbfHeaders[columnIndex]);
                        }

                        // Data Rows

                        int actualRows = 0;

                        for (int rowIndex = 0;
                             rowIndex < flattenedRows.Count;
                             rowIndex++)
                        {
                            ThrowIfStopped();

                            Dictionary<string, object> row =
                                flattenedRows[rowIndex];

                            if (row == null)
                                continue;

                            for (int columnIndex = 0;
                                 columnIndex < allColumns.Count;
                                 columnIndex++)
                            {
                                ThrowIfStopped();

                                string columnName =
                                    allColumns[columnIndex];

                                try
                                {
                                    // Because every row fills every column, rows that lack a key
                                    // still get an empty cell, and all rows end up with the same
                                    // width.
                                    if (row.TryGetValue(columnName, out object value))
                                    {
                                        PutObjectIntoCell(
                                            worksheet.Cells[rowIndex + 1, columnIndex],
                                            value);
                                    }
                                    else
                                    {
                                        worksheet.Cells[rowIndex + 1, columnIndex]
                                            .PutValue("");
                                    }
                                }
                                catch (Exception)
                                {
                                    // If a single cell fails to write, for example when
                                    // PutObjectIntoCell rethrows as InvalidOperationException,
                                    // that cell is left empty and the rest of the row continues.
                                    worksheet.Cells[rowIndex + 1, columnIndex]
                                        .PutValue("");
                                }
                            }

                            // actualRows counts rows for this table only, while convertedRows
                            // continues across tables. Example: tables of 3 and 4 rows report
                            // (1,7) through (3,7) and then (4,7) through (7,7).
                            actualRows++;
                            convertedRows++;

                            if (progress != null)
                            {
                                progress(
                                    convertedRows,
                                    totalRows);
                            }
                        }

                        if (actualRows == 0)
                            continue;

                        // ================= SAVE DBF =================

                        ThrowIfStopped();

                        // Aspose.Cells writes the sheet's contents in dBASE format, taking the row
                        // 0 cells as field names.
                        workbook.Save(
                            outputPath,
                            SaveFormat.Dbf);

                        savedFiles++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that the outer handler passes it on, rather
                        // than the table just being skipped.
                        throw;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // After a write failure, any partly written file is removed and the loop
                        // moves on to the next table. An error during the delete itself is ignored
                        // so it cannot hide the skip.
                        if (File.Exists(outputPath))
                        {
                            try
                            {
                                File.Delete(outputPath);
                            }
                            catch
                            {
                            }
                        }

                        continue;
                    }
                    catch (IOException)
                    {
                        if (File.Exists(outputPath))
                        {
                            try
                            {
                                File.Delete(outputPath);
                            }
                            catch
                            {
                            }
                        }

                        continue;
                    }
                    catch (Exception)
                    {
                        if (File.Exists(outputPath))
                        {
                            try
                            {
                                File.Delete(outputPath);
                            }
                            catch
                            {
                            }
                        }

                        continue;
                    }
                    finally
                    {
                        // Each table gets its own workbook, which is disposed at the end of every
                        // pass whether that pass ended in a save, a skip or an error.
                        workbook?.Dispose();
                    }
                }

                ThrowIfStopped();

                // Returns true as soon as any single table was saved, even if other tables were
                // skipped.
                if (savedFiles == 0)
                    return false;

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other failure outside the per-table handlers, such as an error from
                // ThrowIfStopped's siblings or path functions, becomes false.
                return false;
            }
        }

        /// <summary>
        /// Builds a case-insensitive dictionary from one JSON row. Entries with blank keys are
        /// skipped, and each remaining key/value is handed to FlattenJsonValue. If an exception
        /// occurs, the loop stops and whatever was collected so far is returned.
        /// </summary>
        private Dictionary<string, object> FlattenJsonRow(
    Dictionary<string, object> row)
        {
            Dictionary<string, object> result =
                new Dictionary<string, object>(
                    StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (KeyValuePair<string, object> pair in row)
                {
                    if (string.IsNullOrWhiteSpace(pair.Key))
                        continue;

                    FlattenJsonValue(
                        pair.Key,
                        pair.Value,
                        result);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Flattens one value under a column prefix. Nested keys and list positions are joined with
        /// "_", empty containers and null become "", and scalars go through NormalizeDbfScalar.
        /// Example: prefix "p" with a list [10,20] gives p_0=10 and p_1=20.
        /// </summary>
        private void FlattenJsonValueWithUnderscores(
            string prefix,
            object value,
            Dictionary<string, object> result)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(prefix))
                    return;

                // A null value still produces a column, holding an empty string.
                if (value == null)
                {
                    result[prefix] = "";
                    return;
                }

                // JsonElement from System.Text.Json

                if (value is JsonElement jsonElement)
                {
                    // Parsed JSON elements have their own walker, which keeps booleans and numbers
                    // typed.
                    FlattenJsonElementWithUnderscores(
                        prefix,
                        jsonElement,
                        result);

                    return;
                }

                // Dictionary<string, object>

                if (value is Dictionary<string, object> dict)
                {
                    if (dict.Count == 0)
                    {
                        // An empty dictionary still produces a column named by the prefix, so the
                        // field does not disappear from the output.
                        result[prefix] = "";
                        return;
                    }

                    foreach (KeyValuePair<string, object> pair in dict)
                    {
                        if (string.IsNullOrWhiteSpace(pair.Key))
                            continue;

                        // Children of a Dictionary<string, object> are passed to FlattenJsonValue,
                        // whereas children of other IDictionary types, below, are passed back into
                        // this method.
                        string childName =
                            prefix + "_" + pair.Key;

                        FlattenJsonValue(
                            childName,
                            pair.Value,
                            result);
                    }

                    return;
                }

                // IDictionary

                if (value is IDictionary dictionary)
                {
                    if (dictionary.Count == 0)
                    {
                        result[prefix] = "";
                        return;
                    }

                    foreach (DictionaryEntry pair in dictionary)
                    {
                        if (pair.Key == null)
                            continue;

                        // Non-string keys are turned into text with ToString. Entries with null
                        // keys are skipped, while blank keys are kept.
                        string childName =
                            prefix + "_" +
                            pair.Key.ToString();

                        FlattenJsonValueWithUnderscores(
                            childName,
                            pair.Value,
                            result);
                    }

                    return;
                }

                // IEnumerable arrays

                if (value is IEnumerable enumerable &&
                    !(value is string) &&
                    !(value is byte[]))
                {
                    // Strings and byte arrays are excluded from this branch so they are not split
                    // into characters or bytes. Items are numbered from 0, so the second item of
                    // "tags" becomes "tags_1".
                    int index = 0;

                    foreach (object item in enumerable)
                    {
                        string childName =
                            prefix + "_" +
                            index.ToString();

                        FlattenJsonValueWithUnderscores(
                            childName,
                            item,
                            result);

                        index++;
                    }

                    if (index == 0)
                    {
                        // An empty sequence produces no item columns, so the prefix itself is kept
                        // with an empty value.
                        result[prefix] = "";
                    }

                    return;
                }

                // Scalar values

                result[prefix] =
                    NormalizeDbfScalar(value);
            }
            catch (Exception)
            {
                // If flattening fails, the value's text is stored under the prefix. Child columns
                // written before the failure remain in the result.
                result[prefix] =
                    value?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Recursively flattens a JSON element. Example: prefix "addr" with
        /// {"city":"X","tags":["a","b"]} gives addr_city="X", addr_tags_0="a" and addr_tags_1="b".
        /// Scalars are stored under the current prefix as typed values.
        /// </summary>
        private void FlattenJsonElementWithUnderscores(
    string prefix,
    JsonElement element,
    Dictionary<string, object> result)
        {
            try
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.Object:
                        {
                            bool hasProperty = false;

                            foreach (JsonProperty property in element.EnumerateObject())
                            {
                                hasProperty = true;

                                string childName =
                                    prefix + "_" + property.Name;

                                FlattenJsonElementWithUnderscores(
                                    childName,
                                    property.Value,
                                    result);
                            }

                            if (!hasProperty)
                            {
                                // An empty object produces no child columns, so the prefix itself
                                // is kept with an empty value.
                                result[prefix] = "";
                            }

                            break;
                        }

                    case JsonValueKind.Array:
                        {
                            int index = 0;

                            foreach (JsonElement item in element.EnumerateArray())
                            {
                                string childName =
                                    prefix + "_" + index.ToString();

                                FlattenJsonElementWithUnderscores(
                                    childName,
                                    item,
                                    result);

                                index++;
                            }

                            if (index == 0)
                            {
                                // The same applies to an empty array: the prefix is kept with an
                                // empty value, since the array produced no item columns.
                                result[prefix] = "";
                            }

                            break;
                        }

                    case JsonValueKind.Number:
                        {
                            // Numbers are stored as the narrowest CLR type GetJsonNumber can read,
                            // so integers stay integral in the cells.
                            result[prefix] =
                                GetJsonNumber(element);

                            break;
                        }

                    case JsonValueKind.String:
                        {
                            result[prefix] =
                                element.GetString() ?? "";

                            break;
                        }

                    case JsonValueKind.True:
                        {
                            // Booleans are stored as bool here and become 1 or 0 when
                            // PutObjectIntoCell writes them.
                            result[prefix] = true;
                            break;
                        }

                    case JsonValueKind.False:
                        {
                            result[prefix] = false;
                            break;
                        }

                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        {
                            // Null and undefined elements both become an empty string, so the
                            // column still appears.
                            result[prefix] = "";
                            break;
                        }

                    default:
                        {
                            result[prefix] =
                                element.ToString();

                            break;
                        }
                }
            }
            catch (Exception)
            {
                // If walking fails, the element's text is stored under the prefix, alongside any
                // child columns already written.
                result[prefix] =
                    element.ToString();
            }
        }

        /// <summary>
        /// Tries the numeric types from narrowest to widest: int, long, decimal, then double.
        /// Example: 42 gives int, 3000000000 gives long, 1.5 gives decimal 1.5, and 1e30 is too
        /// large for decimal so it gives double.
        /// </summary>
        private object GetJsonNumber(JsonElement element)
        {
            try
            {
                if (element.TryGetInt32(out int intValue))
                    return intValue;

                if (element.TryGetInt64(out long longValue))
                    return longValue;

                // Decimal is tried before double so that values such as 0.1 keep their exact
                // decimal form.
                if (element.TryGetDecimal(out decimal decimalValue))
                    return decimalValue;

                if (element.TryGetDouble(out double doubleValue))
                    return doubleValue;
            }
            catch (Exception)
            {
            }

            // Numbers that none of the readers accept fall back to their raw JSON text.
            return element.ToString();
        }

        /// <summary>
        /// Prepares a scalar for a cell. JSON elements are unwrapped to typed values, common CLR
        /// numeric, bool and date types pass through unchanged, and everything else is turned into
        /// its text.
        /// </summary>
        private object NormalizeDbfScalar(object value)
        {
            try
            {
                if (value is JsonElement jsonElement)
                {
                    switch (jsonElement.ValueKind)
                    {
                        case JsonValueKind.Number:
                            return GetJsonNumber(jsonElement);

                        case JsonValueKind.String:
                            return jsonElement.GetString() ?? "";

                        case JsonValueKind.True:
                            return true;

                        case JsonValueKind.False:
                            return false;

                        case JsonValueKind.Null:
                            return "";

                        default:
                            return jsonElement.ToString() ?? "";
                    }
                }

                // The types listed here pass through unchanged. Of these, PutObjectIntoCell writes
                // only DateTime, bool, int, long, float, double, decimal, byte and short as typed
                // cells, and the rest as text.
                if (value is int ||
                    value is long ||
                    value is short ||
                    value is byte ||
                    value is uint ||
                    value is ulong ||
                    value is ushort ||
                    value is sbyte ||
                    value is float ||
                    value is double ||
                    value is decimal ||
                    value is bool ||
                    value is DateTime ||
                    value is DateTimeOffset)
                {
                    return value;
                }

                // Any other object, such as a Guid or an enum, is stored as its ToString text.
                return value.ToString() ?? "";
            }
            catch (Exception)
            {
                return value.ToString() ?? "";
            }
        }

        /// <summary>
        /// Turns column names into dBASE field names that are unique case-insensitively and at most
        /// 10 characters long, one output per input and in the same order. Example:
        /// "customer_name_full" becomes "customer_n", and the next name that also shortens to
        /// "customer_n" becomes "customer_1".
        /// </summary>
        private List<string> CreateDbfHeaders(List<string> headers)
        {
            try
            {
                List<string> result = new List<string>();

                HashSet<string> usedNames =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string header in headers)
                {
                    ThrowIfStopped();

                    string newHeader =
                        header;

                    if (string.IsNullOrWhiteSpace(newHeader))
                    {
                        // A blank name becomes "FIELD". Repeated blanks then receive numeric
                        // suffixes from the loop below.
                        newHeader = "FIELD";
                    }

                    // Replace all invalid characters.

                    newHeader =
                        System.Text.RegularExpressions.Regex.Replace(
                            newHeader,
                            @"[^A-Za-z0-9_]",
                            "_");

                    if (string.IsNullOrEmpty(newHeader))
                    {
                        newHeader = "FIELD";
                    }

                    // DBF field names must start with a letter.

                    if (!char.IsLetter(newHeader[0]))
                    {
                        // The regex above leaves only ASCII letters, digits and "_". Any name not
                        // starting with a letter is therefore prefixed, so "1st" becomes "F_1st"
                        // and "_id" becomes "F__id".
                        newHeader = "F_" + newHeader;
                    }

                    // dBASE field name limit is 10 characters.

                    newHeader =
                        newHeader.Length > 10
                            ? newHeader.Substring(0, 10)
                            : newHeader;

                    // Suffixes are always added to this truncated base, never to an already
                    // suffixed name.
                    string baseHeader = newHeader;

                    int suffixNumber = 1;

                    // HashSet.Add returns false for a name already taken in any case, and that
                    // restarts the loop with the next suffix. Example: base "customer_n" tries
                    // "customer_1", then "customer_2", and so on.
                    while (!usedNames.Add(newHeader))
                    {
                        string suffix =
                            suffixNumber.ToString();

                        // The base is cut short enough that base plus suffix stays within 10
                        // characters. From suffix 10 onward the base keeps only 8 characters, for
                        // example "customer10".
                        int maximumBaseLength =
                            10 - suffix.Length;

                        newHeader =
                            (baseHeader.Length > maximumBaseLength
                                ? baseHeader.Substring(0, maximumBaseLength)
                                : baseHeader) + suffix;

                        suffixNumber++;
                    }

                    result.Add(newHeader);
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are wrapped with a message about column names, while cancellation
                // is rethrown unchanged just above.
                throw new InvalidOperationException(
                    "Failed to create DBF column names.",
                    ex);
            }
        }

        /// <summary>
        /// Writes one value into a cell with a type the DBF save can use. Null and DBNull become
        /// "", bool becomes 1 or 0, byte and short become int, and long, float and decimal become
        /// double. Types not handled here are written as text.
        /// </summary>
        private void PutObjectIntoCell(
    Cell cell,
    object value)
        {
            try
            {
                ThrowIfStopped();

                if (value == null || value == DBNull.Value)
                {
                    cell.PutValue("");
                    return;
                }

                if (value is DateTime dateTimeValue)
                {
                    cell.PutValue(dateTimeValue);
                    return;
                }

                if (value is bool booleanValue)
                {
                    // Booleans are stored as the numbers 1 and 0, not as true/false.
                    cell.PutValue(
                        booleanValue ? 1 : 0);

                    return;
                }

                if (value is byte byteValue)
                {
                    // Small integer types are widened to int so that every integer-valued cell
                    // uses the same type.
                    cell.PutValue(
                        (int)byteValue);

                    return;
                }

                if (value is short shortValue)
                {
                    cell.PutValue(
                        (int)shortValue);

                    return;
                }

                if (value is int intValue)
                {
                    cell.PutValue(
                        intValue);

                    return;
                }

                if (value is long longValue)
                {
                    // Long, float and decimal are all converted to double before being written.
                    cell.PutValue(
                        (double)longValue);

                    return;
                }

                if (value is float floatValue)
                {
                    cell.PutValue(
                        (double)floatValue);

                    return;
                }

                if (value is double doubleValue)
                {
                    cell.PutValue(
                        doubleValue);

                    return;
                }

                if (value is decimal decimalValue)
                {
                    cell.PutValue(
                        (double)decimalValue);

                    return;
                }

            // Any remaining type, for example uint, DateTimeOffset or a string, is written as its
            // ToString text.
            cell.PutValue(
        value.ToString() ?? "");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The caller's per-cell catch turns this exception into an empty cell.
                // Cancellation is rethrown unchanged so it still stops the conversion.
                throw new InvalidOperationException(
                    "Failed to write value to DBF cell.",
                    ex);
            }
        }

        /// <summary>
        /// Replaces every character other than word characters and "-" with "_", and returns
        /// "Table" for blank input. Example: "a.b c" becomes "a_b_c". \w also matches non-ASCII
        /// letters, so those are kept.
        /// </summary>
        private string SanitizeDbfFileName(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "Table";

                string result =
                    System.Text.RegularExpressions.Regex.Replace(
                        value,
                        @"[^\w\-]",
                        "_");

                if (string.IsNullOrWhiteSpace(result))
                    result = "Table";

                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create DBF file name.",
                    ex);
            }
        }
        /// <summary>
        /// Writes all JSON tables into one new SQLite file, creating one SQL table per JSON table
        /// with every value bound as a parameter. All inserts share one transaction, so a failure
        /// leaves no partial data committed. Failures are thrown as InvalidOperationException
        /// naming the files involved, except cancellation and a missing input file, which are
        /// rethrown unchanged.
        /// </summary>
        private void ConvertJsonToDB(
    string jsonFile,
    string outputFile,
    Action<int, int> progress)
        {
            try
            {
                ThrowIfStopped();

                // The FileNotFoundException is rethrown unchanged by its own catch below, which
                // comes before the IOException handler that would otherwise wrap it.
                if (!File.Exists(jsonFile))
                    throw new FileNotFoundException(
                        "JSON file was not found.",
                        jsonFile);

                // The whole JSON text is read into memory before any tables are built.
                string jsonText =
                    File.ReadAllText(jsonFile);

                List<JsonTable> tables =
                    BuildDbTablesFromJson(
                        jsonText,
                        Path.GetFileNameWithoutExtension(jsonFile));

                ThrowIfStopped();

                // ================= DEMO MODE LIMIT =================

                if (_isDemoVersion)
                {
                    // Unlike the DBF path, this cap applies whenever the demo flag is set. Even
                    // when the total is under the limit, it drops tables that have no rows.
                    int remainingRowsAllowed = DemoRowLimit;
                    List<JsonTable> limitedTables = new List<JsonTable>();

                    foreach (JsonTable table in tables)
                    {
                        ThrowIfStopped();

                        if (remainingRowsAllowed <= 0)
                            break;

                        if (table.Rows == null || table.Rows.Count == 0)
                            continue;

                        JsonTable limitedTable = new JsonTable
                        {
                            Name = table.Name,
                            ParentTable = table.ParentTable
                        };

                        int rowsCount =
                            Math.Min(remainingRowsAllowed, table.Rows.Count);

                        for (int index = 0; index < rowsCount; index++)
                        {
                            ThrowIfStopped();
                            limitedTable.Rows.Add(table.Rows[index]);
                        }

                        if (limitedTable.Rows.Count > 0)
                        {
                            limitedTables.Add(limitedTable);
                        }

                        remainingRowsAllowed -= rowsCount;
                    }

                    tables = limitedTables;
                }

                // ================= PREPARE OUTPUT FILE =================

                string? directory =
                    Path.GetDirectoryName(outputFile);

                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The output is deleted first so that CREATE TABLE starts on an empty database
                // instead of failing on tables left from an earlier run.
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                using SqliteConnection connection =
                    new SqliteConnection(
                        "Data Source=" + outputFile + ";Pooling=False");

                // Opening the connection creates the file. Pooling=False stops a pooled connection
                // from keeping the file open after the connection is disposed.
                connection.Open();

                ThrowIfStopped();

                if (tables.Count == 0)
                {
                    // With no tables at all, a placeholder table is created so the database is not
                    // left without tables. Progress then reports (0,0), so callers must allow a
                    // total of zero.
                    CreateEmptyJsonTable(connection);

                    if (progress != null)
                    {
                        progress(0, 0);
                    }

                    return;
                }

                // Table names are assigned before any SQL runs. Names are compared
                // case-insensitively, as SQLite does for identifiers. If three tables sanitise to
                // "Orders", they become "Orders", "Orders_2" and "Orders_3".
                Dictionary<JsonTable, string> tableNames =
                    new Dictionary<JsonTable, string>();

                HashSet<string> usedTableNames =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (JsonTable table in tables)
                {
                    ThrowIfStopped();

                    string baseName =
                        SanitizeDbTableName(table.Name);

                    string tableName = baseName;

                    int suffix = 2;

                    while (!usedTableNames.Add(tableName))
                    {
                        tableName = baseName + "_" + suffix.ToString();
                        suffix++;
                    }

                    tableNames[table] = tableName;
                }

                // This total is the progress denominator, counted after the demo cap has been
                // applied.
                int totalRows =
                    tables.Sum(x =>
                        x.Rows == null ? 0 : x.Rows.Count);

                int savedRows = 0;

                using SqliteTransaction transaction =
                    connection.BeginTransaction();

                // Every CREATE and INSERT runs inside this one transaction, so any failure rolls
                // back all tables together.
                try
                {
                    foreach (JsonTable table in tables)
                    {
                        ThrowIfStopped();

                        if (table.Rows == null || table.Rows.Count == 0)
                            continue;

                        string dbTableName =
                            tableNames[table];

                        List<string> columns =
                            GetDbColumnNames(table.Rows);

                        if (columns.Count == 0)
                        {
                            // A table whose rows give no column names still gets one column, so
                            // the CREATE TABLE statement stays valid.
                            columns.Add("JsonValue");
                        }

                        List<string> columnDefinitions =
                            new List<string>();

                        foreach (string column in columns)
                        {
                            ThrowIfStopped();

                            // The SQL type is chosen from the values of this column across all
                            // rows of the table.
                            string sqlType =
                                GetDbColumnType(
                                    table.Rows,
                                    column);

                            // Column names are quoted and passed through EscapeDbIdentifier, so
                            // spaces and reserved words can be used as names.
                            columnDefinitions.Add(
                                "\"" +
                                EscapeDbIdentifier(column) +
                                "\" " +
                                sqlType);
                        }

                        string createTableSql =
                            $"CREATE TABLE " +
                            $"\"{EscapeDbIdentifier(dbTableName)}\" " +
                            $"({string.Join(", ", columnDefinitions)});";

                        using (SqliteCommand createCommand =
                            connection.CreateCommand())
                        {
                            // Microsoft.Data.Sqlite requires every command to carry the
                            // connection's open transaction before it can run while that
                            // transaction is active.
                            createCommand.Transaction = transaction;
                            createCommand.CommandText = createTableSql;
                            createCommand.ExecuteNonQuery();
                        }

                        string insertColumns =
                            string.Join(
                                ", ",
                                columns.Select(x =>
                                    "\"" +
                                    EscapeDbIdentifier(x) +
                                    "\""));

                        // Builds the placeholder list by position. Three columns give "@p0, @p1,
                        // @p2", which pairs with insertColumns in the same order.
                        string parameterList =
                            string.Join(
                                ", ",
                                Enumerable
                                    .Range(0, columns.Count)
                                    .Select(x =>
                                        "@p" + x.ToString()));

                        using SqliteCommand insertCommand =
                            connection.CreateCommand();

                        insertCommand.Transaction =
                            transaction;

                        for (int index = 0;
                             index < columns.Count;
                             index++)
                        {
                            // The parameters are created once per table and only their values
                            // change for each row, so the same INSERT command is reused for every
                            // row.
                            insertCommand.Parameters.Add(
                                "@p" + index.ToString(),
                                SqliteType.Text);
                        }

                        insertCommand.CommandText =
                            $"INSERT INTO " +
                            $"\"{EscapeDbIdentifier(dbTableName)}\" " +
                            $"({insertColumns}) " +
                            $"VALUES ({parameterList});";

                        foreach (Dictionary<string, object> row
                                 in table.Rows)
                        {
                            ThrowIfStopped();

                            for (int index = 0;
                                 index < columns.Count;
                                 index++)
                            {
                                string column =
                                    columns[index];

                                object valueObject;

                                if (row.TryGetValue(
                                    column,
                                    out object rawValue))
                                {
                                    valueObject =
                                        GetDbValue(rawValue);
                                }
                                else
                                {
                                    // A key missing from the row is stored as SQL NULL rather than
                                    // an empty string.
                                    valueObject =
                                        DBNull.Value;
                                }

                                insertCommand
                                    .Parameters[index]
                                    .Value = valueObject;
                            }

                            // Progress is reported after each row is inserted, counting across all
                            // tables. Nothing is visible in the file until the commit.
                            insertCommand.ExecuteNonQuery();

                            savedRows++;

                            if (progress != null)
                            {
                                progress(
                                    savedRows,
                                    totalRows);
                            }
                        }
                    }

                    // The commit happens only after every table has been created and filled.
                    transaction.Commit();
                }
                catch
                {
                    try
                    {
                        // A failed rollback is ignored so that the rethrow below still surfaces
                        // the original error.
                        transaction.Rollback();
                    }
                    catch
                    {
                    }

                    throw;
                }

                // The explicit close happens only on success. On failure, the using declaration
                // disposes the connection as the exception leaves the method.
                connection.Close();
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped so that callers can tell it apart from a
                // failed conversion.
                throw;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (JsonException jsonEx)
            {
                // Invalid JSON is reported with the file name and the parser's line and byte
                // position.
                throw new InvalidOperationException(
                    $"Invalid JSON in " +
                    $"'{Path.GetFileName(jsonFile)}'. " +
                    $"Line: {jsonEx.LineNumber}, " +
                    $"Position: {jsonEx.BytePositionInLine}.",
                    jsonEx);
            }
            catch (SqliteException sqliteEx)
            {
                // SQLite errors name both the source JSON file and the target database file.
                throw new InvalidOperationException(
                    $"SQLite conversion failed for " +
                    $"'{Path.GetFileName(jsonFile)}'. " +
                    $"Database: " +
                    $"'{Path.GetFileName(outputFile)}'.",
                    sqliteEx);
            }
            catch (IOException ioEx)
            {
                // Other IOExceptions are wrapped with the file name. The FileNotFoundException for
                // a missing input was already rethrown by its own catch above.
                throw new InvalidOperationException(
                    "File operation failed while converting '" +
                    Path.GetFileName(jsonFile) +
                    "' to DB.",
                    ioEx);
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationExceptions raised by helpers are rethrown as they are, so they
                // are not wrapped a second time by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to DB.",
                    ex);
            }
        }
    }
}
