/*
 * Converts JSON files into Parquet files and Access ACCDB databases, and turns worksheets into
 * string tables. The Parquet path takes the tables from GetJsonTables and flattens each record
 * into dotted keys with FlattenJsonValue and FlattenJsonElement. It collects column names in
 * first-seen order, infers one nullable type per column with GetParquetColumnType, and writes a
 * single row group from the matching Create*Column array. The ACCDB path reads the text and has
 * ConvertJsonToDataTable pick a table shape from the root element. It then coerces an Active
 * column to boolean, creates the database and inserts through an OleDb connection. Both converters
 * delete their output file when they fail.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aspose.Cells;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PstSplit.Core;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : PstSplit.Core.ViewModelBase
    {
        /// <summary>
        /// Counts records in a parsed JSON root. For an array it counts only the object elements,
        /// so [{},{},3] gives 2. For an object it returns the length of the first non-empty array
        /// property, and 1 if there is none. Any other kind of root gives 1. Cancellation is
        /// rethrown as is and every other failure is wrapped.
        /// </summary>
        private int CountJsonRecords(JsonElement element)
        {
            try
            {
                ThrowIfStopped();
                if (element.ValueKind == JsonValueKind.Array)
                {
                    int c = 0;
                    foreach (JsonElement e in element.EnumerateArray())
                    {
                        ThrowIfStopped();
                        if (e.ValueKind == JsonValueKind.Object)
                            c++;
                    }
                    return c;
                }

                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in element.EnumerateObject())
                    {
                        ThrowIfStopped();
                        if (p.Value.ValueKind == JsonValueKind.Array)
                        {
                            // The first array property with any elements wins, even if it holds
                            // primitives. For example, {"a":[],"b":[1,2,3]} returns 3 and never
                            // looks past "b".
                            int l = p.Value.GetArrayLength();
                            if (l > 0)
                                return l;
                        }
                    }

                    // An object with no non-empty array property is treated as a single record.
                    return 1;
                }

                return 1;
            }
            catch (OperationCanceledException)
            {
                // Rethrown without wrapping so that callers can tell a stop apart from a
                // conversion failure.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to count JSON records.", ex);
            }
        }

        /// <summary>
        /// Writes every record of the JSON file to one Parquet file as a single row group, with one
        /// nullable column per flattened key. The row callback fires only after all column data has
        /// been written. Any failure deletes the output file and rethrows: cancellation as is,
        /// everything else wrapped with the JSON file name.
        /// </summary>
        private async Task ConvertJsonToParquet(string jsonFile, string outputFile, Action<int, int> progress)
        {
            try
            {
                ThrowIfStopped();

                // Each converted table contributes its rows in order; a null result or an empty
                // table list is rejected at once.
                JsonConversionResult converted = GetJsonTables(jsonFile);

                if (converted == null ||
                    converted.Tables == null ||
                    converted.Tables.Count == 0)
                {
                    throw new InvalidOperationException("No JSON records found.");
                }

                var allRows = new List<Dictionary<string, object>>();

                foreach (var table in converted.Tables)
                {
                    ThrowIfStopped();

                    // Tables without a row list are skipped, so if every table is skipped the
                    // zero-row check below throws.
                    if (table?.Rows == null)
                        continue;

                    foreach (var sourceRow in table.Rows)
                    {
                        ThrowIfStopped();

                        // The case-insensitive comparer merges keys that differ only in case.
                        // "Name" then "name" keep the first spelling as the key but hold the later
                        // value, because flattening assigns by indexer.
                        var row = new Dictionary<string, object>(
                            StringComparer.OrdinalIgnoreCase);

                        foreach (var kv in sourceRow)
                        {
                            // Each top-level property expands into dotted keys, so a nested object
                            // or array becomes several columns of this row.
                            FlattenJsonValue(kv.Key, kv.Value, row);
                        }

                        allRows.Add(row);
                    }
                }

                // The demo limit is applied after flattening and keeps the first DemoRowLimit rows
                // in table order.
                if (_isDemoVersion && allRows.Count > DemoRowLimit)
                {
                    allRows = allRows.Take(DemoRowLimit).ToList();
                }

                int totalRows = allRows.Count;

                // This can still be reached when tables exist but all of them hold zero rows.
                if (totalRows == 0)
                {
                    throw new InvalidOperationException("No JSON records found.");
                }

                // Column order is the order in which keys are first seen across rows. For example,
                // rows {id,name} and {id,email} give [id, name, email]. The case-insensitive
                // Contains also merges "Name" in one row with "name" in another.
                var columnNames = new List<string>();

                foreach (var row in allRows)
                {
                    ThrowIfStopped();

                    foreach (var key in row.Keys)
                    {
                        if (!columnNames.Contains(
                            key,
                            StringComparer.OrdinalIgnoreCase))
                        {
                            columnNames.Add(key);
                        }
                    }
                }

                // This is reached when every row flattened to nothing, for example an array of
                // empty objects.
                if (columnNames.Count == 0)
                {
                    throw new InvalidOperationException(
                        "JSON records do not contain any properties.");
                }

                // Builds one nullable field per column, so a row without a key, or with a value
                // the column type cannot hold, is written as null.
                var fields = new List<Parquet.Schema.DataField>();

                foreach (string columnName in columnNames)
                {
                    ThrowIfStopped();

                    Type columnType =
                        GetParquetColumnType(allRows, columnName);

                    Parquet.Schema.DataField field;

                    if (columnType == typeof(int?))
                    {
                        field = new Parquet.Schema.DataField<int?>(columnName);
                    }
                    else if (columnType == typeof(long?))
                    {
                        field = new Parquet.Schema.DataField<long?>(columnName);
                    }
                    else if (columnType == typeof(double?))
                    {
                        field = new Parquet.Schema.DataField<double?>(columnName);
                    }
                    else if (columnType == typeof(bool?))
                    {
                        field = new Parquet.Schema.DataField<bool?>(columnName);
                    }
                    else if (columnType == typeof(DateTime?))
                    {
                        field = new Parquet.Schema.DataField<DateTime?>(columnName);
                    }
                    else
                    {
                        // Columns with no non-null value, or with mixed kinds, fall back to text.
                        field = new Parquet.Schema.DataField<string>(columnName);
                    }

                    fields.Add(field);
                }

                var schema = new Parquet.Schema.ParquetSchema(fields);

                // Any existing file is removed before FileMode.Create opens a fresh one
                // exclusively.
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                await using var stream =
                    new FileStream(
                        outputFile,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None);

                // Declared after the stream, so it is disposed first and can finish the file while
                // the stream is still open.
                await using var writer =
                    await Parquet.ParquetWriter.CreateAsync(
                        schema,
                        stream);

                // All rows go into this one group, which is disposed before the writer because it
                // is declared later.
                using var rowGroup = writer.CreateRowGroup();

                // Columns must be written in schema order. fields and columnNames were filled in
                // the same loop, so index i names the same column in both.
                for (
                    int columnIndex = 0;
                    columnIndex < columnNames.Count;
                    columnIndex++)
                {
                    ThrowIfStopped();

                    string columnName = columnNames[columnIndex];
                    var dataField = fields[columnIndex];

                    // Repeats the inference used to build the schema. Both runs see the same rows,
                    // so the array type chosen below matches the field type declared for this
                    // index.
                    Type columnType =
                        GetParquetColumnType(allRows, columnName);

                    if (columnType == typeof(int?))
                    {
                        // The array is aligned with allRows, and its null entries become Parquet
                        // nulls under the nullable field.
                        int?[] values =
                            CreateIntColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync<int>(
                            dataField,
                            values);
                    }
                    else if (columnType == typeof(long?))
                    {
                        long?[] values =
                            CreateLongColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync<long>(
                            dataField,
                            values);
                    }
                    else if (columnType == typeof(double?))
                    {
                        double?[] values =
                            CreateDoubleColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync<double>(
                            dataField,
                            values);
                    }
                    else if (columnType == typeof(bool?))
                    {
                        bool?[] values =
                            CreateBoolColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync<bool>(
                            dataField,
                            values);
                    }
                    else if (columnType == typeof(DateTime?))
                    {
                        DateTime?[] values =
                            CreateDateTimeColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync<DateTime>(
                            dataField,
                            values);
                    }
                    else
                    {
                        string[] values =
                            CreateStringColumn(
                                allRows,
                                columnName);

                        await rowGroup.WriteAsync(
                            dataField,
                            values);
                    }
                }

                // Progress is reported row by row only after all data has been written. A stop
                // during this loop still reaches the handler below, which deletes the finished
                // file.
                for (
                    int row = 1;
                    row <= totalRows;
                    row++)
                {
                    ThrowIfStopped();

                    progress?.Invoke(row, totalRows);
                }
            }
            catch (OperationCanceledException)
            {
                // Delete errors are swallowed so that the original cancellation is what
                // propagates.
                if (File.Exists(outputFile))
                {
                    try
                    {
                        File.Delete(outputFile);
                    }
                    catch
                    {
                    }
                }

                throw;
            }
            catch (Exception ex)
            {
                // Delete errors are swallowed here too, and the cause is wrapped with the source
                // file name.
                if (File.Exists(outputFile))
                {
                    try
                    {
                        File.Delete(outputFile);
                    }
                    catch
                    {
                    }
                }

                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to Parquet.",
                    ex);
            }
        }

        /// <summary>
        /// Recursively writes a value into result under dotted paths. For example, key "a" with
        /// value {b:[1,2]} yields "a.b.0"=1 and "a.b.1"=2. A later write to the same path replaces
        /// the earlier value.
        /// </summary>
        private void FlattenJsonValue(
            string key,
            object? value,
            Dictionary<string, object?> result)
        {
            // A null still creates the key, so the column exists even when no value is ever
            // present.
            if (value == null)
            {
                result[key] = null;
                return;
            }

            if (value is JsonElement element)
            {
                FlattenJsonElement(key, element, result);
                return;
            }

            // An empty nested dictionary adds no key at all, unlike an empty list, which is
            // recorded as null below.
            if (value is IDictionary<string, object?> nestedObject)
            {
                foreach (var kv in nestedObject)
                {
                    // A blank key means top level, so child names are used without a leading dot.
                    string nestedKey =
                        string.IsNullOrWhiteSpace(key)
                            ? kv.Key
                            : key + "." + kv.Key;

                    FlattenJsonValue(
                        nestedKey,
                        kv.Value,
                        result);
                }

                return;
            }

            // Strings are excluded because string is itself IEnumerable and would otherwise be
            // split into one key per character.
            if (value is IEnumerable enumerable &&
                !(value is string))
            {
                // Elements are keyed by position, so "tags" holding ["x","y"] becomes "tags.0" and
                // "tags.1".
                int index = 0;

                foreach (object? item in enumerable)
                {
                    FlattenJsonValue(
                        $"{key}.{index}",
                        item,
                        result);

                    index++;
                }

                // An empty list still records its key as null, so the column is not lost.
                if (index == 0)
                {
                    result[key] = null;
                }

                return;
            }

            // Any other scalar is stored unchanged, keeping its runtime type for
            // GetParquetColumnType.
            result[key] = value;
        }

        /// <summary>
        /// Flattens a JsonElement with the same dotted-path rules as FlattenJsonValue. Numbers
        /// become the narrowest CLR type that fits, and strings and booleans become their CLR
        /// values.
        /// </summary>
        private void FlattenJsonElement(
            string key,
            JsonElement element,
            Dictionary<string, object?> result)
        {
            switch (element.ValueKind)
            {
                // An empty object adds no keys, whereas an empty array is recorded as null below.
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        string propertyKey =
                            string.IsNullOrWhiteSpace(key)
                                ? property.Name
                                : key + "." + property.Name;

                        FlattenJsonElement(
                            propertyKey,
                            property.Value,
                            result);
                    }
                    break;

                case JsonValueKind.Array:
                    int index = 0;

                    foreach (var item in element.EnumerateArray())
                    {
                        FlattenJsonElement(
                            $"{key}.{index}",
                            item,
                            result);

                        index++;
                    }

                    if (index == 0)
                    {
                        result[key] = null;
                    }
                    break;

                // A string that looks like a date stays a string, so JSON elements never produce
                // DateTime values here.
                case JsonValueKind.String:
                    result[key] = element.GetString();
                    break;

                case JsonValueKind.Number:
                    // Tries int, then long, then double. For example, 5 gives int, 3000000000
                    // gives long and 1.5 gives double. This ordering is what later lets a column
                    // widen from int to long to double.
                    if (element.TryGetInt32(out int intValue))
                    {
                        result[key] = intValue;
                    }
                    else if (element.TryGetInt64(out long longValue))
                    {
                        result[key] = longValue;
                    }
                    else if (element.TryGetDouble(out double doubleValue))
                    {
                        result[key] = doubleValue;
                    }
                    else
                    {
                        // The raw text is kept as a last resort when no numeric read succeeds.
                        result[key] = element.GetRawText();
                    }
                    break;

                case JsonValueKind.True:
                    result[key] = true;
                    break;

                case JsonValueKind.False:
                    result[key] = false;
                    break;

                case JsonValueKind.Null:
                    result[key] = null;
                    break;

                // Any remaining value kind is stored as its raw JSON text.
                default:
                    result[key] = element.GetRawText();
                    break;
            }
        }

        /// <summary>
        /// Chooses a column's Parquet type in two passes. The first non-null value sets the
        /// starting type, and the second pass widens it for any later value that does not fit. If
        /// the column is absent or always null, the result stays string.
        /// </summary>
        private Type GetParquetColumnType(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            // Default type
            var resultType = typeof(string);

            try
            {
                // The first pass stops at the first row where the key is present and non-null.
                foreach (var row in rows)
                {
                    ThrowIfStopped();

                    if (!row.TryGetValue(columnName, out object? value))
                        continue;

                    if (value == null)
                        continue;

                    if (value is bool)
                    {
                        resultType = typeof(bool?);
                        break;
                    }

                    if (value is int)
                    {
                        resultType = typeof(int?);
                        break;
                    }

                    if (value is long)
                    {
                        resultType = typeof(long?);
                        break;
                    }

                    if (value is float ||
                        value is double ||
                        value is decimal)
                    {
                        resultType = typeof(double?);
                        break;
                    }

                    if (value is DateTime)
                    {
                        resultType = typeof(DateTime?);
                        break;
                    }

                    // Any other runtime type, including string, makes the column text.
                    resultType = typeof(string);
                    break;
                }

                // A later value that the first value's type cannot hold widens the column: whole numbers
                // to long or double, and any other mix to text, so that no value is written as null.
                foreach (var row in rows)
                {
                    if (!row.TryGetValue(columnName, out object? value) || value == null)
                        continue;

                    // int and long count as whole numbers, and float, double and decimal also
                    // count as numbers for widening.
                    bool isWholeNumber = value is int || value is long;
                    bool isNumber = isWholeNumber || value is float || value is double || value is decimal;

                    // Example: values 1 then 3000000000 start as int and widen to long here.
                    // Values 1 then 2.5 go on to double through the next check.
                    if (resultType == typeof(int?) && value is long)
                        resultType = typeof(long?);

                    if ((resultType == typeof(int?) || resultType == typeof(long?)) && isNumber && !isWholeNumber)
                        resultType = typeof(double?);

                    // Any value the current type still cannot hold turns the column to text.
                    // Examples are [true, 1], [1, "x"] and a DateTime among numbers. Text has no
                    // branch here, so once string, the column stays string.
                    if (!(resultType == typeof(int?) && value is int ||
                          resultType == typeof(long?) && isWholeNumber ||
                          resultType == typeof(double?) && isNumber ||
                          resultType == typeof(bool?) && value is bool ||
                          resultType == typeof(DateTime?) && value is DateTime))
                    {
                        resultType = typeof(string);
                    }
                }

                // A double column that later meets an int stays double, because isNumber covers
                // every numeric kind.
                return resultType;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to determine Parquet type for column '" +
                    columnName + "'.",
                    ex);
            }
        }

        /// <summary>
        /// Builds an int array aligned with rows, leaving null wherever the key is missing or the
        /// value is not an int.
        /// </summary>
        private int?[] CreateIntColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new int?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (!rows[i].TryGetValue(columnName, out object? value))
                        continue;

                    if (value is int intValue)
                    {
                        values[i] = intValue;
                    }
                    else if (value is long longValue)
                    {
                        // A long is kept only if it fits in int; a value out of that range becomes
                        // null instead of overflowing.
                        if (longValue >= int.MinValue &&
                            longValue <= int.MaxValue)
                        {
                            values[i] = (int)longValue;
                        }
                    }
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet integer column.",
                    ex);
            }
        }

        /// <summary>
        /// Builds a long array aligned with rows. An int widens losslessly, and anything else stays
        /// null.
        /// </summary>
        private long?[] CreateLongColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new long?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (!rows[i].TryGetValue(columnName, out object? value))
                        continue;

                    if (value is long longValue)
                    {
                        values[i] = longValue;
                    }
                    else if (value is int intValue)
                    {
                        values[i] = intValue;
                    }
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet long column.",
                    ex);
            }
        }

        /// <summary>
        /// Builds a double array aligned with rows, taking every numeric kind the type inference
        /// counts as a number.
        /// </summary>
        private double?[] CreateDoubleColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new double?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (!rows[i].TryGetValue(columnName, out object? value))
                        continue;

                    switch (value)
                    {
                        // A decimal converts to the nearest double, so digits beyond double
                        // precision are lost.
                        case decimal decimalValue:
                            values[i] = (double)decimalValue;
                            break;

                        case double doubleValue:
                            values[i] = doubleValue;
                            break;

                        case float floatValue:
                            values[i] = floatValue;
                            break;

                        case int intValue:
                            values[i] = intValue;
                            break;

                        case long longValue:
                            values[i] = longValue;
                            break;
                    }
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet double column.",
                    ex);
            }
        }

        /// <summary>
        /// Builds a bool array aligned with rows; a missing key or a non-bool value stays null.
        /// </summary>
        private bool?[] CreateBoolColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new bool?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (rows[i].TryGetValue(columnName, out object? value) &&
                        value is bool boolValue)
                    {
                        values[i] = boolValue;
                    }
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet boolean column.",
                    ex);
            }
        }

        /// <summary>
        /// Builds a DateTime array aligned with rows. Since flattened JSON elements never yield
        /// DateTime, this type is chosen only when such values reach FlattenJsonValue already
        /// typed.
        /// </summary>
        private DateTime?[] CreateDateTimeColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new DateTime?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (!rows[i].TryGetValue(columnName, out object? value))
                        continue;

                    // DateTime values are copied as is; a string is parsed with invariant culture,
                    // and text that fails to parse stays null.
                    if (value is DateTime dateValue)
                    {
                        values[i] = dateValue;
                    }
                    else if (value is string text &&
                             DateTime.TryParse(
                                 text,
                                 CultureInfo.InvariantCulture,
                                 DateTimeStyles.None,
                                 out DateTime parsed))
                    {
                        values[i] = parsed;
                    }
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet DateTime column.",
                    ex);
            }
        }

        /// <summary>
        /// Builds a string array aligned with rows. A missing key or a null value stays null, and
        /// other values get invariant-culture text.
        /// </summary>
        private string?[] CreateStringColumn(
            List<Dictionary<string, object?>> rows,
            string columnName)
        {
            try
            {
                var values = new string?[rows.Count];

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    if (!rows[i].TryGetValue(columnName, out object? value))
                    {
                        values[i] = null;
                        continue;
                    }

                    if (value == null)
                    {
                        values[i] = null;
                        continue;
                    }

                    if (value is string text)
                    {
                        values[i] = text;
                        continue;
                    }

                    // Invariant culture keeps output independent of the machine locale: 1.5
                    // becomes "1.5" rather than "1,5", and true becomes "True".
                    values[i] =
                        Convert.ToString(
                            value,
                            CultureInfo.InvariantCulture);
                }

                return values;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create Parquet string column.",
                    ex);
            }
        }

        /// <summary>
        /// Synchronously builds an ACCDB from a JSON file. It reads the text, converts it to a
        /// DataTable, truncates for demo, coerces Active and creates the database. It then opens an
        /// OleDb connection and hands the table to CreateAccessTablesAndInsertData under a name
        /// taken from the JSON file name.
        /// </summary>
        private void ConvertJsonToAccdb(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)
        {
            try
            {
                ThrowIfStopped();

                // Delete existing output file
                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                // Read JSON file
                string json =
                    File.ReadAllText(
                        jsonFile,
                        Encoding.UTF8);

                // Whitespace-only content counts as empty and fails before any parsing.
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new Exception(
                        "JSON file is empty:\r\n" +
                        jsonFile);
                }

                // Remove UTF-8 BOM
                json = json.TrimStart(
                    '\uFEFF');

                // Convert JSON to DataTable
                DataTable dataTable =
                    ConvertJsonToDataTable(
                        jsonFile,
                        json);

                // A table with no columns, or with columns but no rows, is rejected, so no empty
                // database is left behind.
                if (dataTable == null ||
                    dataTable.Columns.Count == 0)
                {
                    throw new Exception(
                        "No JSON columns found.\r\n" +
                        "File: " + jsonFile);
                }

                if (dataTable.Rows.Count == 0)
                {
                    throw new Exception(
                        "No JSON records found.\r\n" +
                        "File: " + jsonFile);
                }

                // Demo mode = first 10 rows only
                if (_isDemoVersion &&
                    dataTable.Rows.Count > DemoRowLimit)
                {
                    // Clone copies only the schema; ImportRow then copies the first DemoRowLimit
                    // rows with their values.
                    DataTable limitedTable =
                        dataTable.Clone();

                    for (int i = 0; i < DemoRowLimit; i++)
                    {
                        limitedTable.ImportRow(
                            dataTable.Rows[i]);
                    }

                    dataTable = limitedTable;
                }
                // Runs after truncation and before the database exists, so only the kept rows are
                // converted and the column reaches Access already typed as bool.
                ConvertActiveColumnToBoolean(dataTable);
                // The database file must exist before the connection below is opened against it.
                CreateAccessDatabase(outputFile);

                // The table name comes from the JSON file name without its extension, so
                // "orders.json" gives "orders" before the identifier helper runs.
                string tableName =
                    Path.GetFileNameWithoutExtension(
                        jsonFile);

                tableName =
                    MakeValidAccessIdentifier(
                        tableName);

                // The connection stays open for all inserts and is disposed when the method
                // returns.
                using var connection =
                    new OleDbConnection(
                        GetAccessConnectionString(
                            outputFile));

                connection.Open();

                CreateAccessTablesAndInsertData(
                    connection,
                    tableName,
                    dataTable,
                    progress);
            }
            catch
            {
                // Any failure deletes the partly built database. Delete errors are swallowed so
                // that they cannot hide the original error.
                try
                {
                    if (File.Exists(outputFile))
                        File.Delete(outputFile);
                }
                catch (Exception)
                {
                }

                // The bare throw rethrows the original exception with its stack trace unchanged.
                throw;
            }
        }
        
        /// <summary>
        /// Replaces the first column named Active, matched case-insensitively, with a bool column
        /// at the same position. Null and DBNull become false, and numbers are true when non-zero.
        /// Text is read as true or false, then as an integer, and falls back to false. For example,
        /// "1" gives true, "TRUE" gives true, "yes" gives false and 2.5 gives true.
        /// </summary>
        private void ConvertActiveColumnToBoolean(DataTable dataTable)
        {
            try
            {
                DataColumn? activeColumn = null;

                foreach (DataColumn column in dataTable.Columns)
                {
                    if (string.Equals(
                        column.ColumnName,
                        "Active",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        activeColumn = column;
                        break;
                    }
                }

                if (activeColumn == null)
                    return;

                if (activeColumn.DataType == typeof(bool))
                    return;

                // The position is saved before the old column is removed, so SetOrdinal can put
                // the new column back in place.
                int originalOrdinal = activeColumn.Ordinal;

                // The temporary name lets both columns coexist while values are copied. Add throws
                // DuplicateNameException if a column with that name already exists, and that
                // exception is wrapped below.
                var temporaryColumn =
                    new DataColumn(
                        activeColumn.ColumnName + "_Boolean",
                        typeof(bool));

                dataTable.Columns.Add(temporaryColumn);

                foreach (DataRow row in dataTable.Rows)
                {
                    object? value = row[activeColumn];
                    bool result = false;

                    // Null and DBNull leave the value false, so missing flags become false rather
                    // than null.
                    if (value != null && value != DBNull.Value)
                    {
                        if (value is bool boolValue)
                        {
                            result = boolValue;
                        }
                        else if (value is int intValue)
                        {
                            result = intValue != 0;
                        }
                        else if (value is long longValue)
                        {
                            result = longValue != 0;
                        }
                        else if (value is decimal decimalValue)
                        {
                            result = decimalValue != 0;
                        }
                        else if (value is double doubleValue)
                        {
                            result = doubleValue != 0;
                        }
                        else
                        {
                            // Text is trimmed first, so " false " still parses.
                            string text =
                                value.ToString()?.Trim() ?? "";

                            // bool.TryParse matches "true" and "false" in any letter case; other
                            // words fall through to an integer parse and otherwise stay false.
                            if (bool.TryParse(text, out bool parsedBool))
                            {
                                result = parsedBool;
                            }
                            else if (int.TryParse(text, out int parsedInt))
                            {
                                result = parsedInt != 0;
                            }
                        }
                    }

                    row[temporaryColumn] = result;
                }

                // The old column is removed before the rename, because renaming to "Active" while
                // it exists would collide.
                dataTable.Columns.Remove(activeColumn);

                temporaryColumn.ColumnName = "Active";
                temporaryColumn.SetOrdinal(originalOrdinal);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert Active column to Boolean.",
                    ex);
            }
        }
        
        /// <summary>
        /// Reads a worksheet into a table with every column typed string. Row 0 supplies the
        /// headers, and rows from 1 through MaxDataRow supply the data.
        /// </summary>
        private DataTable ConvertWorksheetToDataTable(
            Worksheet worksheet)
        {
            try
            {
                var dataTable = new DataTable();

                Cells cells = worksheet.Cells;

                int maxRow = cells.MaxDataRow;
                int maxColumn = cells.MaxDataColumn;

                // A negative maximum row or column means the sheet has no data cells, so an empty
                // table with no columns is returned.
                if (maxRow < 0 || maxColumn < 0)
                    return dataTable;

                // Create columns from first row

                for (
                    int column = 0;
                    column <= maxColumn;
                    column++)
                {
                    // Header text is trimmed, and a blank header gets a one-based positional name:
                    // a blank third header becomes "Column3".
                    string? columnName =
                        cells[0, column]
                            .StringValue
                            ?.Trim();

                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        columnName =
                            "Column" +
                            (column + 1).ToString();
                    }

                    // Every header passes through MakeValidAccessIdentifier and then
                    // MakeUniqueColumnName, so the identifier helper sees the raw name and
                    // uniqueness is checked last.
                    columnName =
                        MakeUniqueColumnName(
                            dataTable,
                            MakeValidAccessIdentifier(columnName));

                    dataTable.Columns.Add(
                        columnName,
                        typeof(string));
                }

                // Add data rows

                for (
                    int row = 1;
                    row <= maxRow;
                    row++)
                {
                    // Data rows start at index 1 to skip the header row. A sheet whose only data
                    // is in row 0 therefore yields columns but no rows.
                    ThrowIfStopped();

                    DataRow dataRow = dataTable.NewRow();

                    for (
                        int column = 0;
                        column <= maxColumn;
                        column++)
                    {
                        string? value =
                            cells[row, column]
                                .StringValue;

                        // A null cell string is stored as "", so empty cells never become DBNull.
                        dataRow[column] =
                            value ?? "";
                    }

                    dataTable.Rows.Add(dataRow);
                }

                return dataTable;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so callers see the library's original
                // exception type.
                throw;
            }
        }

        /// <summary>
        /// Parses JSON text and chooses a table layout from the root's shape and size. Cancellation
        /// and InvalidDataException pass through, parser errors become InvalidDataException, and
        /// anything else becomes InvalidOperationException, each carrying the file path.
        /// </summary>
        private DataTable ConvertJsonToDataTable(string jsonFile, string json)
        {
            try
            {
                // Whitespace-only text is rejected first. Then any mix of leading BOM, zero-width
                // space and NUL characters is trimmed before parsing.
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new InvalidDataException(
                        "JSON file is empty:\r\n" + jsonFile);
                }

                // Remove BOM and hidden characters
                json = json.TrimStart(
                    '\uFEFF',
                    '\u200B',
                    '\0');

                JsonDocument? document = null;

                try
                {
                    // Trailing commas and comments are tolerated, so lenient hand-edited files
                    // still parse.
                    document = JsonDocument.Parse(
                        json,
                        new JsonDocumentOptions
                        {
                            AllowTrailingCommas = true,
                            CommentHandling = JsonCommentHandling.Skip
                        });
                }
                catch (JsonException)
                {
                    // When strict parsing fails, a second attempt parses only the text that
                    // ExtractFirstJsonValue returns.
                    string extractedJson =
                        ExtractFirstJsonValue(json);

                    // A blank extraction means nothing parseable was found, which is reported as
                    // invalid JSON.
                    if (string.IsNullOrWhiteSpace(extractedJson))
                    {
                        throw new InvalidDataException(
                            "The file does not contain valid JSON:\r\n"
                            + jsonFile);
                    }

                    try
                    {
                        document = JsonDocument.Parse(
                            extractedJson,
                            new JsonDocumentOptions
                            {
                                AllowTrailingCommas = true,
                                CommentHandling = JsonCommentHandling.Skip
                            });
                    }
                    catch (JsonException ex)
                    {
                        // A failure on the second attempt reports the parser's message together
                        // with the file path.
                        throw new InvalidDataException(
                            "The file contains invalid JSON:\r\n"
                            + jsonFile
                            + "\r\n\r\nJSON parser error: "
                            + ex.Message,
                            ex);
                    }
                }

                // The document is disposed when this block ends. JsonElement values cannot be used
                // after that, so every branch builds its complete table inside the block.
                using (document)
                {
                    // Checks run in a fixed order: empty roots, root arrays, large or nested data,
                    // root objects, and finally primitive roots.
                    JsonElement root = document.RootElement;

                    // ------------------------------------------------
                    // Empty object => empty table
                    // ------------------------------------------------

                    if (root.ValueKind == JsonValueKind.Object &&
                        !root.EnumerateObject().Any())
                    {
                        return CreateEmptyJsonTable();
                    }

                    // ------------------------------------------------
                    // Empty array => empty table
                    // ------------------------------------------------

                    if (root.ValueKind == JsonValueKind.Array &&
                        root.GetArrayLength() == 0)
                    {
                        return CreateEmptyJsonTable();
                    }

                    // ------------------------------------------------
                    // Root array
                    // ------------------------------------------------

                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        // Arrays of plain objects and arrays of primitives go straight to the
                        // array converter.
                        if (IsSimpleJsonObjectArray(root))
                        {
                            return ConvertJsonArrayToDataTable(root);
                        }

                        if (IsPrimitiveJsonArray(root))
                        {
                            return ConvertJsonArrayToDataTable(root);
                        }

                        // The 500,000 threshold counts characters of the trimmed JSON text, not
                        // records or bytes.
                        if (json.Length > 500_000 ||
                            ContainsComplexNestedData(root))
                        {
                            return ConvertLargeJsonToDataTable(root);
                        }

                        var arrayTable =
                            ConvertJsonArrayToDataTable(root);

                        // If the generic array conversion finds no columns, the large-data path
                        // gets a second try.
                        if (arrayTable.Columns.Count == 0)
                        {
                            return ConvertLargeJsonToDataTable(root);
                        }

                        return arrayTable;
                    }

                    // ------------------------------------------------
                    // Very large or nested datasets
                    // ------------------------------------------------

                    if (json.Length > 500_000 ||
                        ContainsComplexNestedData(root))
                    {
                        // A large or nested object root first tries
                        // ConvertRootObjectWithNestedData and uses the large-data path only when
                        // that yields no columns.
                        if (root.ValueKind == JsonValueKind.Object)
                        {
                            var rootObjectTable =
                                ConvertRootObjectWithNestedData(root);

                            if (rootObjectTable.Columns.Count > 0)
                            {
                                return rootObjectTable;
                            }
                        }

                        return ConvertLargeJsonToDataTable(root);
                    }

                    // ------------------------------------------------
                    // Root object with one array property
                    // Example: { "data": [ ... ] }
                    // ------------------------------------------------

                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        // The first array property whose first element is an object and which
                        // converts to at least one column becomes the table. For example, in
                        // {"data":[{"id":1}],"items":[{"x":2}]} only "data" is used.
                        foreach (JsonProperty property in
                                 root.EnumerateObject())
                        {
                            ThrowIfStopped();

                            if (property.Value.ValueKind !=
                                JsonValueKind.Array)
                            {
                                continue;
                            }

                            JsonElement arrayElement =
                                property.Value;

                            if (arrayElement.GetArrayLength() == 0)
                                continue;

                            // Only the first element is inspected, so a mixed array passes this
                            // check if it starts with an object.
                            JsonElement first =
                                arrayElement
                                    .EnumerateArray()
                                    .FirstOrDefault();

                            if (first.ValueKind !=
                                JsonValueKind.Object)
                            {
                                continue;
                            }

                            // Convert the object records table
                            var dataTable =
                                ConvertJsonArrayToDataTable(
                                    arrayElement);

                            // An array that yields no columns is skipped, and the search moves on
                            // to the next array property.
                            if (dataTable.Columns.Count == 0)
                                continue;

                            // --------------------------------------------
                            // Preserve scalar root properties such as:
                            // success
                            // message
                            // status
                            // ignoredRows
                            // --------------------------------------------

                            var scalarRootProperties =
                                root.EnumerateObject()
                                    .Where(x =>
                                        x.Value.ValueKind !=
                                            JsonValueKind.Array &&
                                        x.Value.ValueKind !=
                                            JsonValueKind.Object)
                                    .ToList();

                            // Scalar root properties are every non-array, non-object property,
                            // including JSON nulls. With none, the records table is returned as
                            // built.
                            if (scalarRootProperties.Count == 0)
                            {
                                return dataTable;
                            }

                            foreach (JsonProperty scalarProperty in
                                     scalarRootProperties)
                            {
                                ThrowIfStopped();

                                string columnName =
                                    scalarProperty.Name;

                                string uniqueColumnName =
                                    columnName;

                                // Avoid duplicate columns
                                if (dataTable.Columns.Contains(
                                        uniqueColumnName))
                                {
                                    // A name clash becomes "root_" plus the name, then
                                    // "root_name_2", "root_name_3" and so on. For example,
                                    // "status" clashes, so "root_status" is used, or
                                    // "root_status_2" if that is also taken.
                                    uniqueColumnName =
                                        "root_" + columnName;

                                    int suffix = 2;

                                    while (
                                        dataTable.Columns.Contains(
                                            uniqueColumnName))
                                    {
                                        uniqueColumnName =
                                            "root_" +
                                            columnName +
                                            "_" +
                                            suffix;

                                        suffix++;
                                    }
                                }

                                dataTable.Columns.Add(
                                    uniqueColumnName,
                                    typeof(string));

                                // The text is computed once and copied into every row, so each
                                // record repeats the root's value.
                                string? columnValue =
                                    JsonElementToString(
                                        scalarProperty.Value);

                                foreach (DataRow row in
                                         dataTable.Rows)
                                {
                                    ThrowIfStopped();

                                    row[uniqueColumnName] =
                                        columnValue;
                                }
                            }

                            return dataTable;
                        }

                        // --------------------------------------------
                        // Normal root object
                        // Example:
                        // {
                        //    "Key": "value",
                        //    "Number": 123
                        // }
                        // --------------------------------------------

                        var objectTable = new DataTable("JsonData");
                        // With no usable array property, the whole object is loaded through
                        // AddJsonObjectToTable.
                        AddJsonObjectToTable(objectTable, root);

                        if (objectTable.Columns.Count > 0)
                        {
                            return objectTable;
                        }

                        // An object that yields no columns falls back to the large-data
                        // conversion.
                        return ConvertLargeJsonToDataTable(root);
                    }

                    // ------------------------------------------------
                    // Primitive JSON root
                    // ------------------------------------------------

                    var valueTable =
                        new DataTable("JsonData")
                        {
                            Columns =
                            {
                                { "Value", typeof(string) }
                            }
                        };

                    // A primitive root such as 42 or "text" becomes one row in a single Value
                    // column.
                    DataRow valueRow = valueTable.NewRow();

                    valueRow["Value"] =
                        JsonElementToString(root);

                    valueTable.Rows.Add(valueRow);

                    return valueTable;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped so callers can tell it apart from a data
                // error.
                throw;
            }
            catch (InvalidDataException)
            {
                // InvalidDataException already carries the file path, so it is rethrown rather
                // than wrapped again.
                throw;
            }
            catch (JsonException ex)
            {
                // Parser errors raised while the table is built are reported as
                // InvalidDataException, like the earlier parse failures.
                throw new InvalidDataException(
                    "Invalid JSON data:\r\n"
                    + jsonFile
                    + "\r\n\r\nJSON parser error: "
                    + ex.Message,
                    ex);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with the file path and keeps the original as its
                // inner exception.
                throw new InvalidOperationException(
                    "Failed to convert JSON to DataTable for ACCDB:\r\n" +
                    jsonFile,
                    ex);
            }
        }  
    }
}
