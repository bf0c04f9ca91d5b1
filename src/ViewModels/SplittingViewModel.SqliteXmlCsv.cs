/*
 * Converts a JSON file into one of three outputs: a new SQLite database, an XML document or a CSV
 * text file. Each converter first loads the input through GetJsonTables as named tables of
 * key/value rows, calls ThrowIfStopped between steps so a stop request can end the work, and
 * reports progress as (processed, total) through an optional callback. When _isDemoVersion is set,
 * rows are capped at DemoRowLimit. The SQLite path picks one column type per column with
 * GetSQLiteType and turns values into parameters with GetSQLiteObjectValue, while names go through
 * SanitizeSQLiteIdentifier and EscapeSQLiteIdentifier; the CSV path quotes fields with
 * EscapeCsvValue. Failures are rethrown as InvalidOperationException naming the file, and
 * cancellation passes through unchanged.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PstSplit.Core;
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Application = System.Windows.Application;
using System.Collections.Generic;
using System.Linq;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds the database in stages: load tables, fall back to a one-row table built from the
        /// raw document, delete any old output, apply the demo cap, then create every table and
        /// insert every row in one transaction. After the commit, the stored CREATE TABLE text in
        /// the schema is rewritten to end in a semicolon.
        /// </summary>
        private void ConvertJsonToSQLite(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)
        {
            try
            {
                // Checking for a stop before any file work means a run cancelled at this point
                // leaves outputFile untouched.
                ThrowIfStopped();

                var data = GetJsonTables(jsonFile);

                if (data == null)
                {
                    throw new InvalidOperationException(
                        $"Unable to read JSON from '{Path.GetFileName(jsonFile)}'.");
                }

                // Tables without a Rows list are dropped so the later Sum and Count calls on Rows
                // never meet null, and a null Tables list becomes an empty list.
                var tables = data.Tables?
                    .Where(x => x != null && x.Rows != null)
                    .ToList()
                    ?? new List<JsonTable>();

                // When GetJsonTables gives no usable table, the raw file is read again and turned
                // into a single-row table, so a database is still produced from any parseable
                // document.
                if (tables.Count == 0)
                {
                    string jsonText;

                    try
                    {
                        // UTF8Encoding(false, true) throws on invalid byte sequences instead of
                        // substituting characters, so a badly encoded file is reported here as a
                        // read failure that names the file.
                        jsonText = File.ReadAllText(
                            jsonFile,
                            new UTF8Encoding(false, true));
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            $"Unable to read '{Path.GetFileName(jsonFile)}'.",
                            ex);
                    }

                    if (string.IsNullOrWhiteSpace(jsonText))
                    {
                        throw new InvalidOperationException(
                            $"JSON file is empty: {Path.GetFileName(jsonFile)}");
                    }

                    JsonDocument? fallbackDoc;

                    try
                    {
                        // Comments are skipped and trailing commas are accepted, so text like
                        // {"a":1,} followed by a // comment parses on the first attempt.
                        fallbackDoc = JsonDocument.Parse(jsonText,
                            new JsonDocumentOptions
                            {
                                CommentHandling = JsonCommentHandling.Skip,
                                AllowTrailingCommas = true
                            });
                    }
                    catch (JsonException)
                    {
                        // Only a JsonException leads to the repair pass. The repaired text gets
                        // one more parse with the same options, and a failure there becomes the
                        // "Invalid JSON" error with the parser exception as its inner exception.
                        string repairedJson = RepairJsonText(jsonText);

                        try
                        {
                            fallbackDoc = JsonDocument.Parse(repairedJson,
                                new JsonDocumentOptions
                                {
                                    CommentHandling = JsonCommentHandling.Skip,
                                    AllowTrailingCommas = true
                                });
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"Invalid JSON in '{Path.GetFileName(jsonFile)}'.",
                                ex);
                        }
                    }

                    using (fallbackDoc)
                    {
                        var root = fallbackDoc.RootElement;

                        // The fallback table is named after the file. For example, "my
                        // data-1.json" gives "my data-1", and sanitising turns the space and
                        // hyphen into underscores, which gives "my_data_1".
                        var tableName =
                        Path.GetFileNameWithoutExtension(
                            jsonFile);

                        tableName =
                            SanitizeSQLiteIdentifier(
                                tableName);

                        var fallbackTable =
                        new JsonTable
                        {
                            Name = tableName,
                            ParentTable = null
                        };

                        var row =
                        new Dictionary<string, object?>(
                            StringComparer.OrdinalIgnoreCase);

                        // A non-empty object becomes one row with a column for each top-level
                        // property, for example {"id":5,"name":"x"} gives columns id and name.
                        // Because the row dictionary ignores case, a later property whose name
                        // differs only in case overwrites the earlier one.
                        if (root.ValueKind ==
                            JsonValueKind.Object &&
                            root
                                .EnumerateObject()
                                .Any())
                        {
                            foreach (var prop in root.EnumerateObject())
                            {
                                row[prop.Name] =
                                    JsonElementToObject(
                                        prop.Value);
                            }
                        }
                        else if (root.ValueKind ==
                                 JsonValueKind.Array &&
                                 root.GetArrayLength() > 0)
                        {
                            // A non-empty array is kept whole as its raw JSON text in a single
                            // Value column, so [1,2] is stored as the text "[1,2]".
                            row["Value"] =
                                root.GetRawText();
                        }
                        else
                        {
                            // Anything else (an empty object, an empty array, a scalar or null) is
                            // also stored as its raw text under Value, so "abc" at the root gives
                            // Value = "\"abc\"".
                            row["Value"] =
                                root.GetRawText();
                        }

                        if (row.Count == 0)
                        {
                            row["Value"] =
                                root.GetRawText();
                        }

                        fallbackTable.Rows.Add(row);
                        // tables was empty on entry to this branch, so the fallback table becomes
                        // the only table written.
                        tables.Add(fallbackTable);
                    }
                }

                tables = tables
                    .Where(x =>
                        x != null &&
                        x.Rows != null)
                    .ToList();

                if (tables.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"No JSON data could be converted from '{Path.GetFileName(jsonFile)}'.");
                }

                // The parent folder is created and any existing file is deleted, so the CREATE
                // TABLE statements below do not run into tables left from an earlier run.
                var folder =
                    Path.GetDirectoryName(outputFile);

                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                // totalRecords is the denominator passed to progress. It is forced to at least 1,
                // so the callback never receives a total of zero.
                int totalRecords =
                    tables.Sum(x => x.Rows.Count);

                if (totalRecords == 0)
                {
                    totalRecords = 1;
                }

                // The cap is applied in place across tables in order. With a limit of 100 and
                // tables of 60, 70 and 30 rows, the first keeps 60, the second is cut to 40 and
                // the third is cleared. This changes the row lists returned by GetJsonTables.
                if (_isDemoVersion &&
                    totalRecords > DemoRowLimit)
                {
                    int remainingLimit =
                        DemoRowLimit;

                    foreach (var table in tables)
                    {
                        ThrowIfStopped();

                        if (remainingLimit <= 0)
                        {
                            table.Rows.Clear();
                            continue;
                        }

                        if (table.Rows.Count > remainingLimit)
                        {
                            table.Rows.RemoveRange(
                                remainingLimit,
                                table.Rows.Count -
                                remainingLimit);
                        }

                        remainingLimit -=
                            table.Rows.Count;
                    }

                    // Tables that the cap emptied are removed so no table is created for them, and
                    // the total is recounted from what is left (100 in the example above).
                    tables =
                        tables
                            .Where(x =>
                                x.Rows.Count > 0)
                            .ToList();

                    totalRecords = tables.Sum(x =>
                        x.Rows.Count);

                    if (totalRecords == 0)
                    {
                        totalRecords = 1;
                    }
                }

                // Pooling = false releases the file handle when the connection is disposed instead
                // of keeping it in a pool, so the finished file can be moved or deleted right
                // after this method returns.
                using var connection =
                    new SqliteConnection(
                        new SqliteConnectionStringBuilder
                        {
                            DataSource = outputFile,
                            Pooling = false
                        }.ToString());

                connection.Open();

                ThrowIfStopped();

                int processed = 0;

                // Every CREATE TABLE and INSERT runs in one transaction, so the rows are written
                // together at Commit instead of one commit per insert. An exception before Commit
                // reaches the catch below, which rolls everything back.
                using var transaction =
                    connection.BeginTransaction();

                try
                {
                    foreach (
                        var jsonTable in
                        tables)
                    {
                        ThrowIfStopped();

                        if (jsonTable.Rows == null)
                            continue;

                        // Table names are sanitised, so "Order Items" becomes Order_Items. Two
                        // JSON tables whose names sanitise to the same text make the second CREATE
                        // TABLE fail, and the whole transaction is rolled back.
                        string tableName =
                            SanitizeSQLiteIdentifier(
                                jsonTable.Name);

                        if (string.IsNullOrWhiteSpace(
                                tableName))
                        {
                            tableName =
                                "JsonData";
                        }

                        // Collect ALL unique columns first
                        var columns =
                            new List<string>();

                        // Columns keep first-seen order across all rows, and columnSet drops keys
                        // that differ only in case. For example, rows with keys {a,b} and {B,c}
                        // give the columns a, b, c. Blank keys are skipped.
                        var columnSet =
                            new HashSet<string>(
                                StringComparer
                                    .OrdinalIgnoreCase);

                        foreach (
                            var row in
                            jsonTable.Rows)
                        {
                            ThrowIfStopped();

                            if (row == null)
                                continue;

                            foreach (
                                var key in
                                row.Keys)
                            {
                                if (string.IsNullOrWhiteSpace(
                                        key))
                                    continue;

                                if (columnSet.Add(key))
                                {
                                    columns.Add(key);
                                }
                            }
                        }

                        // A table with no usable keys gets a single Value column. If it also has
                        // no rows, one row with a null Value is added. That row is inserted and
                        // counted in processed even though totalRecords did not include it.
                        if (columns.Count == 0)
                        {
                            columns.Add("Value");

                            if (jsonTable.Rows.Count == 0)
                            {
                                jsonTable.Rows.Add(
                                    new Dictionary<
                                        string,
                                        object?>
                                    {
                                        ["Value"] = null
                                    });
                            }
                        }

                        // Same type for one column
                        var columnTypes =
                            new Dictionary<string, string>(
                                StringComparer
                                    .OrdinalIgnoreCase);

                        foreach (
                            var column in
                            columns)
                        {
                            ThrowIfStopped();

                            // The type comes from the first non-null value and falls back to TEXT
                            // at the first disagreement. Values 1, 2.5 give INTEGER and then REAL,
                            // so the column becomes TEXT; values 1, null, 3 stay INTEGER. A column
                            // with only nulls or missing keys stays TEXT.
                            string finalType =
                                "TEXT";

                            bool initialized =
                                false;

                            foreach (
                                var row in
                                jsonTable.Rows)
                            {
                                if (row.TryGetValue(
                                        column,
                                        out var value) &&
                                    value != null)
                                {
                                    string valueType =
                                        GetSQLiteType(
                                            value);

                                    if (!initialized)
                                    {
                                        finalType =
                                            valueType;

                                        initialized =
                                            true;
                                    }
                                    else if (
                                        !string.Equals(
                                            finalType,
                                            valueType,
                                            StringComparison
                                                .OrdinalIgnoreCase))
                                    {
                                        finalType =
                                            "TEXT";

                                        break;
                                    }
                                }
                            }

                            columnTypes[column] =
                                finalType;
                        }

                        var columnDefinitions =
                            new List<string>();

                        foreach (
                            var column in
                            columns)
                        {
                            ThrowIfStopped();

                            // Column names are escaped but not sanitised, so spaces and
                            // punctuation survive inside the quotes. Only embedded double quotes
                            // are doubled, so a key a"b is written as "a""b".
                            string escapedColumn =
                                EscapeSQLiteIdentifier(
                                    column);

                            columnDefinitions.Add(
                                $"\"{escapedColumn}\" " +
                                $"{columnTypes[column]}");
                        }

                        string escapedTableName =
                            EscapeSQLiteIdentifier(
                                tableName);

                        // For example, table People with columns id (INTEGER) and name (TEXT)
                        // gives CREATE TABLE "People" ("id" INTEGER, "name" TEXT);
                        string createSql =
                            $"CREATE TABLE \"{escapedTableName}\" " +
                            $"({string.Join(", ", columnDefinitions)});";

                        // Each command is disposed at the end of its own table's pass through the
                        // loop, because using var is scoped to the loop body.
                        using var createCommand =
                            connection
                                .CreateCommand();

                        createCommand.Transaction =
                            transaction;

                        createCommand.CommandText =
                            createSql;

                        createCommand
                            .ExecuteNonQuery();

                        var insertColumns =
                            new List<string>();

                        var parameterNames =
                            new List<string>();

                        using var insertCommand =
                            connection
                                .CreateCommand();

                        insertCommand.Transaction =
                            transaction;

                        // Parameters are named @p0, @p1 and so on by column position and declared
                        // once as Text. The single insert command is reused for every row of the
                        // table, and only the parameter values change.
                        for (
                            int index = 0;
                            index < columns.Count;
                            index++)
                        {
                            ThrowIfStopped();

                            string column =
                                columns[index];

                            string parameterName =
                                "@p" +
                                index;

                            insertColumns.Add(
                                $"\"{EscapeSQLiteIdentifier(column)}\"");

                            parameterNames.Add(
                                parameterName);

                            insertCommand
                                .Parameters
                                .Add(
                                    parameterName,
                                    SqliteType.Text);
                        }

                        insertCommand.CommandText =
                            $"INSERT INTO \"{escapedTableName}\" " +
                            $"({string.Join(", ", insertColumns)}) " +
                            $"VALUES " +
                            $"({string.Join(", ", parameterNames)});";

                        foreach (
                            var row in
                            jsonTable.Rows)
                        {
                            ThrowIfStopped();

                            for (
                                int index = 0;
                                index < columns.Count;
                                index++)
                            {
                                string column =
                                    columns[index];

                                // Parameters are addressed by the same index as columns. A key
                                // missing from a row becomes DBNull, and a present value goes
                                // through GetSQLiteObjectValue, so true is stored as 1.
                                if (row.TryGetValue(
                                        column,
                                        out var value))
                                {
                                    insertCommand
                                        .Parameters[index]
                                        .Value =
                                        GetSQLiteObjectValue(
                                            value);
                                }
                                else
                                {
                                    insertCommand
                                        .Parameters[index]
                                        .Value =
                                        DBNull.Value;
                                }
                            }

                            insertCommand
                                .ExecuteNonQuery();

                            // processed counts rows across all tables, so progress climbs over the
                            // whole file rather than restarting for each table.
                            processed++;

                            progress?.Invoke(
                                processed,
                                totalRecords);
                        }
                    }

                    // The commit comes before the schema rewrite. If the rewrite fails, the catch
                    // below still attempts Rollback, any error from that attempt is swallowed, and
                    // the committed rows stay in the file.
                    transaction.Commit();

                    // Add semicolon terminators to all CREATE TABLE statements
                    try
                    {
                        // writable_schema lets the UPDATE edit sqlite_master directly, appending
                        // ';' to each table's stored CREATE text. The RTRIM and NOT LIKE '%;' test
                        // skips text that already ends in a semicolon, so a second run adds
                        // nothing.
                        using var updateCommand =
                            connection.CreateCommand();

                        // Enable direct writing to sqlite_master
                        updateCommand.CommandText =
                            "PRAGMA writable_schema = ON;";

                        updateCommand.ExecuteNonQuery();

                        // Only update rows whose SQL does not already end with semicolon
                        updateCommand.CommandText =
                            "UPDATE sqlite_master " +
                            "SET sql = RTRIM(sql) || ';' " +
                            "WHERE type = 'table' " +
                            "AND sql IS NOT NULL " +
                            "AND RTRIM(sql) NOT LIKE '%;';";

                        updateCommand.ExecuteNonQuery();

                        updateCommand.CommandText =
                            "PRAGMA writable_schema = OFF;";

                        updateCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // After any failure in the rewrite, writable_schema is switched off on a
                        // best-effort basis, ignoring errors, so the connection is not left with
                        // the schema editable before the failure is reported.
                        try
                        {
                            using var safetyCommand =
                                connection.CreateCommand();

                            safetyCommand.CommandText =
                                "PRAGMA writable_schema = OFF;";

                            safetyCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }

                        throw new InvalidOperationException(
                            "Failed to add SQL statement terminators to SQLite schema.",
                            ex);
                    }
                }
                catch
                {
                    try
                    {
                        // The rollback error is swallowed and the bare throw rethrows the original
                        // exception, which the outer catches then map to a message.
                        transaction.Rollback();
                    }
                    catch
                    {
                    }

                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                // The order of these catches matters. Cancellation and InvalidOperationException
                // pass through unchanged, so the messages built above survive. SqliteException and
                // IOException get messages naming the files, and anything else gets a generic
                // message.
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (SqliteException ex)
            {
                throw new InvalidOperationException(
                    $"SQLite conversion failed for " +
                    $"'{Path.GetFileName(jsonFile)}'. " +
                    $"Database: '{Path.GetFileName(outputFile)}'.",
                    ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    $"File operation failed while converting " +
                    $"'{Path.GetFileName(jsonFile)}' to SQLite.",
                    ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to convert JSON file " +
                    $"'{Path.GetFileName(jsonFile)}' to SQLite.",
                    ex);
            }
        }

        /// <summary>
        /// Maps a value's runtime type to a SQLite column type. bool counts as INTEGER to match the
        /// 1/0 that GetSQLiteObjectValue stores. Strings and every type not listed, such as sbyte,
        /// uint or ulong, map to TEXT.
        /// </summary>
        private string GetSQLiteType(object value)
        {
            try
            {
                if (value == null)
                    return "TEXT";

                if (value is bool)
                    return "INTEGER";

                if (value is byte ||
                    value is short ||
                    value is int ||
                    value is long)
                {
                    return "INTEGER";
                }

                if (value is float ||
                    value is double ||
                    value is decimal)
                {
                    return "REAL";
                }

                return "TEXT";
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to determine SQLite data type.",
                    ex);
            }
        }

        /// <summary>
        /// Turns a row value into something a parameter can hold. null becomes DBNull, bool becomes
        /// 1 or 0, the listed numeric types and strings pass through unchanged, and any other
        /// object becomes its ToString text, or an empty string if that returns null.
        /// </summary>
        private object GetSQLiteObjectValue(object value)
        {
            try
            {
                if (value == null)
                    return DBNull.Value;

                if (value is bool boolValue)
                {
                    return boolValue ? 1 : 0;
                }

                if (value is byte ||
                    value is short ||
                    value is int ||
                    value is long ||
                    value is float ||
                    value is double ||
                    value is decimal ||
                    value is string)
                {
                    return value;
                }

                return value.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON value to SQLite value.",
                    ex);
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit or underscore with '_', so the
        /// length stays the same, and prefixes '_' when the result starts with a digit. For
        /// example, "3d-view" becomes "_3d_view". char.IsLetterOrDigit accepts non-ASCII letters
        /// such as é. Blank input gives "JsonData".
        /// </summary>
        private string SanitizeSQLiteIdentifier(
            string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "JsonData";

                var sb = new StringBuilder();

                foreach (char c in value)
                {
                    if (char.IsLetterOrDigit(c) ||
                        c == '_')
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append('_');
                    }
                }

                string result = sb.ToString();

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = "JsonData";
                }

                if (char.IsDigit(result[0]))
                {
                    result = "_" + result;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to sanitize SQLite identifier.",
                    ex);
            }
        }

        /// <summary>
        /// Doubles each double quote so the name can sit inside "..."; the callers add the
        /// surrounding quotes themselves. A null value yields an empty string.
        /// </summary>
        private string EscapeSQLiteIdentifier(
            string value)
        {
            try
            {
                return (value ?? "")
                    .Replace("\"", "\"\"");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to escape SQLite identifier.",
                    ex);
            }
        }

        /// <summary>
        /// Writes a &lt;Tables&gt; root holding one &lt;Table name="..."&gt; per table and one
        /// &lt;Record&gt; per row, with each field as a child element. A key named active, in any
        /// case, is lifted into an attribute of the record instead.
        /// </summary>
        private void ConvertJsonToXml(
            string jsonFile,
            string outputFile,
            Action<int, int>? progress)
        {
            try
            {
                ThrowIfStopped();

                var data = GetJsonTables(jsonFile)!;

                if (data == null)
                {
                    throw new InvalidOperationException(
                        $"Unable to parse JSON file '{Path.GetFileName(jsonFile)}'.");
                }

                // Null tables are dropped. A table whose Rows is null counts as zero rows toward
                // the total.
                var tables = (data.Tables ?? new List<JsonTable>())
                    .Where(x => x != null)
                    .ToList();

                // With a limit of 100 and 250 rows in all, total is 100, so progress ends at
                // 100/100.
                int total = _isDemoVersion
                    ? Math.Min(DemoRowLimit, tables.Sum(x => x.Rows?.Count ?? 0))
                    : tables.Sum(x => x.Rows?.Count ?? 0);



                int processed = 0;

                // Overwrites outputFile (append is false) as UTF-8 without a byte order mark,
                // matching the encoding named in the declaration written next.
                using var writer = new StreamWriter(
                    outputFile,
                    false,
                    new UTF8Encoding(false));

                writer.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                writer.WriteLine("<Tables>");

                foreach (var table in tables)
                {
                    ThrowIfStopped();

                    // The cap is checked both per table and per row. With a limit of 100 and
                    // tables of 60 and 70 rows, 60 and then 40 records are written, the second
                    // table is closed normally, and no later table is started.
                    if (_isDemoVersion && processed >= DemoRowLimit)
                        break;

                    // Every character outside word characters and hyphen becomes '_', so "Order
                    // Items" becomes Order_Items, and a name left blank becomes "Table".
                    var safeTableName =
                        Regex.Replace(
                            table.Name ?? "",
                            @"[^\w\-]",
                            "_");

                    if (string.IsNullOrWhiteSpace(safeTableName))
                        safeTableName = "Table";

                    writer.WriteLine(
                        "  <Table name=\"" +
                        SecurityElement.Escape(safeTableName) +
                        "\">");

                    foreach (var row in table.Rows)
                    {
                        ThrowIfStopped();

                        if (_isDemoVersion && processed >= DemoRowLimit)
                            break;

                        // If several keys match active, the last one wins. A bool is written as
                        // lowercase "true" or "false", and a blank value produces no attribute at
                        // all.
                        string active = "";

                        var otherFields = new List<KeyValuePair<string, object?>>();

                        foreach (var kv in row)
                        {
                            ThrowIfStopped();

                            if (string.Equals(
                                    kv.Key,
                                    "active",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                object? val = kv.Value;

                                if (val is bool b)
                                    active = b ? "true" : "false";
                                else
                                    active = kv.Value?.ToString() ?? "";
                            }
                            else
                            {
                                otherFields.Add(kv);
                            }
                        }

                        string activeAttr =
                            string.IsNullOrWhiteSpace(active)
                            ? ""
                            : " active=\"" +
                              SecurityElement.Escape(active) +
                              "\"";

                        writer.WriteLine("    <Record" + activeAttr + ">");

                        foreach (var kv in otherFields)
                        {
                            ThrowIfStopped();

                            // Field names get the same replacement and then a '_' prefix when they
                            // do not start with a letter or underscore. For example, "1st name"
                            // becomes _1st_name and "-x" becomes _-x.
                            var safeKey =
                                Regex.Replace(
                                    kv.Key ?? "",
                                    @"[^\w\-]",
                                    "_");

                            if (string.IsNullOrWhiteSpace(safeKey))
                                safeKey = "Field";

                            // an XML name cannot begin with a digit or a hyphen
                            if (!char.IsLetter(safeKey[0]) && safeKey[0] != '_')
                                safeKey = "_" + safeKey;

                            // Values are written from ToString, and SecurityElement.Escape
                            // replaces <, >, &, " and ' with entities, so a<b is written as
                            // a&lt;b. A null value gives an empty element.
                            string val =
                                kv.Value?.ToString() ?? "";

                            val =
                                SecurityElement.Escape(val) ?? "";

                            writer.WriteLine(
                                $"      <{safeKey}>{val}</{safeKey}>");
                        }

                        writer.WriteLine("    </Record>");

                        processed++;

                        progress?.Invoke(processed, total);
                    }

                    writer.WriteLine("  </Table>");
                }

                // When there are no tables, the raw file is parsed again with default options, so
                // comments or trailing commas here raise a JsonException. Each top-level property
                // holding an empty array becomes an empty Table element; for example, {"orders":
                // []} gives a Table named orders with no records.
                if (tables.Count == 0)
                {
                    using var doc = JsonDocument.Parse(
                        File.ReadAllText(jsonFile, Encoding.UTF8));

                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            ThrowIfStopped();

                            if (prop.Value.ValueKind == JsonValueKind.Array &&
                                prop.Value.GetArrayLength() == 0)
                            {
                                var safeTableName =
                                    Regex.Replace(
                                        prop.Name ?? "",
                                        @"[^\w\-]",
                                        "_");

                                if (string.IsNullOrWhiteSpace(safeTableName))
                                    safeTableName = "Table";

                                writer.WriteLine(
                                    "  <Table name=\"" +
                                    SecurityElement.Escape(safeTableName) +
                                    "\">");

                                writer.WriteLine("  </Table>");
                            }
                        }
                    }
                }

                writer.WriteLine("</Tables>");

                // With no rows, no per-row progress call was made, so progress(0, 0) reports the
                // end of the run.
                if (total == 0 && progress != null)
                {
                    progress(0, 0);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and InvalidOperationException pass through as they are, while IO
                // and JSON errors are wrapped with the file name.
                throw;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    $"File operation failed while converting " +
                    $"'{Path.GetFileName(jsonFile)}' to XML.",
                    ex);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    $"Invalid JSON in file " +
                    $"'{Path.GetFileName(jsonFile)}'.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to convert JSON file " +
                    $"'{Path.GetFileName(jsonFile)}' to XML.",
                    ex);
            }
        }

        /// <summary>
        /// Writes each table as a block: a "Table: name" line, a header of the columns in
        /// first-seen order, one line per row and a blank line after the table. With no rows at
        /// all, it returns before opening the writer, so outputFile is neither created nor
        /// overwritten.
        /// </summary>
        private void ConvertJsonToCsv(
            string jsonFile,
            string outputFile,
            Action<int, int>? progress)
        {
            try
            {
                ThrowIfStopped();

                var jsonData = GetJsonTables(jsonFile)!;

                if (jsonData == null ||
                    jsonData.Tables == null ||
                    jsonData.Tables.Count == 0)
                {
                    if (progress != null)
                        progress(0, 0);

                    return;
                }

                // Only tables holding at least one row are written. The rest produce no block at
                // all.
                var tables =
                    jsonData.Tables
                    .Where(x =>
                        x != null &&
                        x.Rows != null &&
                        x.Rows.Count > 0)
                    .ToList();

                if (tables.Count == 0)
                {
                    if (progress != null)
                        progress(0, 0);

                    return;
                }

                int actualTotalRecords =
                    tables.Sum(x => x.Rows.Count);

                int total =
                    _isDemoVersion
                    ? Math.Min(DemoRowLimit, actualTotalRecords)
                    : actualTotalRecords;

                int processed = 0;

                using var writer =
                    new StreamWriter(
                        outputFile,
                        false,
                        new UTF8Encoding(false));

                foreach (var table in tables)
                {
                    ThrowIfStopped();

                    if (_isDemoVersion &&
                        processed >= DemoRowLimit)
                        break;

                    // The table line is written as is, without EscapeCsvValue, so a comma in the
                    // name is not quoted.
                    writer.WriteLine("Table: " + table.Name);

                    var columns =
                        new List<string>();

                    // Columns are the union of keys across all rows, ignoring case. Unlike the
                    // SQLite path, blank keys are kept here.
                    var columnSet =
                        new HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);

                    foreach (var row in table.Rows)
                    {
                        ThrowIfStopped();

                        foreach (var key in row.Keys)
                        {
                            if (columnSet.Add(key))
                            {
                                columns.Add(key);
                            }
                        }
                    }

                    // When rows have no keys, only a blank line is written and those rows do not
                    // add to processed.
                    if (columns.Count == 0)
                    {
                        writer.WriteLine();
                        continue;
                    }

                    writer.WriteLine(
                        string.Join(
                            ",",
                            columns.Select(EscapeCsvValue)));

                    foreach (var row in table.Rows)
                    {
                        ThrowIfStopped();

                        if (_isDemoVersion &&
                            processed >= DemoRowLimit)
                            break;

                        var values =
                            new List<string>();

                        foreach (var column in columns)
                        {
                            ThrowIfStopped();

                            if (row.TryGetValue(
                                    column,
                                    out var value))
                            {
                                values.Add(
                                    EscapeCsvValue(
                                        value?.ToString() ?? ""));
                            }
                            else
                            {
                                values.Add("");
                            }
                        }

                        writer.WriteLine(
                            string.Join(",", values));

                        processed++;

                        progress?.Invoke(
                            processed,
                            total);
                    }

                    writer.WriteLine();
                }

                // Buffered lines reach the file before the final progress call reports completion.
                writer.Flush();

                // processed can stay below total when a table had no columns. The final (total,
                // total) call reports completion anyway.
                if (total > 0 && progress != null)
                {
                    progress(total, total);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    $"File operation failed while converting " +
                    $"'{Path.GetFileName(jsonFile)}' to CSV.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to convert JSON file " +
                    $"'{Path.GetFileName(jsonFile)}' to CSV.",
                    ex);
            }
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, quote, CR or LF. Because a quote always
        /// forces quoting, the doubled quotes are always wrapped: He said "hi" becomes "He said
        /// ""hi""".
        /// </summary>
        private string EscapeCsvValue(string value)
        {
            try
            {
                if (value == null)
                    return "";

                bool needsQuotes =
                    value.Contains(',') ||
                    value.Contains('"') ||
                    value.Contains('\r') ||
                    value.Contains('\n');

                value =
                    value.Replace("\"", "\"\"");

                return needsQuotes
                    ? "\"" + value + "\""
                    : value;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to escape CSV value.",
                    ex);
            }
        }

        /// <summary>
        /// Checks that the path is non-blank, that the file exists and that it has content, then
        /// parses the file with default options and lets CollectJsonRows fill the list from the
        /// root element. FileNotFoundException derives from IOException, so a missing file is
        /// reported as "Unable to read JSON file", while an ArgumentException for a blank path gets
        /// the generic message.
        /// </summary>
        private List<JsonElement> GetJsonRows(
            string jsonFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jsonFile))
                {
                    throw new ArgumentException(
                        "JSON file path cannot be empty.",
                        nameof(jsonFile));
                }

                if (!File.Exists(jsonFile))
                {
                    throw new FileNotFoundException(
                        "JSON file was not found.",
                        jsonFile);
                }

                // ReadAllText without an encoding detects a byte order mark and otherwise reads
                // the file as UTF-8.
                string json = File.ReadAllText(jsonFile);

                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new InvalidOperationException(
                        "JSON file is empty.");
                }

                using JsonDocument doc =
                    JsonDocument.Parse(json);

                var rows = new List<JsonElement>();

                CollectJsonRows(
                    doc.RootElement,
                    rows);

                return rows;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    "Invalid JSON format.",
                    ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    $"Unable to read JSON file '{Path.GetFileName(jsonFile)}'.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to read JSON records.",
                    ex);
            }
        }
    }
}
