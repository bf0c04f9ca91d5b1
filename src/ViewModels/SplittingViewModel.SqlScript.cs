/*
 * Converts a JSON file into a SQL script made of CREATE DATABASE, CREATE TABLE and one INSERT per
 * record, and repairs malformed JSON when strict parsing fails. ConvertJsonToSql drives the whole
 * path. It reads and parses the text, falling back to RepairJsonText, which runs five text passes
 * in a fixed order. It then picks the records (through FindJsonRows for object roots) and unions
 * their property names case-insensitively into columns. For each column it chooses between the
 * name-based types of GetSqlColumnType and GetSqlValue and plain text through GetSimpleSqlType and
 * GetSimpleSqlValue. Most steps call ThrowIfStopped; cancellation exceptions are rethrown
 * unchanged, while other failures become InvalidOperationException with a message naming the file
 * or step.
 */
using PstSplit.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PstSplit.ViewModels;

public partial class SplittingViewModel : ViewModelBase
{
    /// <summary>
    /// Overwrites outputFile rather than appending to it. progress receives (rows written so far,
    /// total rows) after each INSERT line, so it reaches (total, total) only once the last row is
    /// written.
    /// </summary>
    private void ConvertJsonToSql(
        string jsonFile,
        string outputFile,
        Action<int, int> progress)
    {
        try
        {
            ThrowIfStopped();

            // The decoder is told to throw on invalid UTF-8 bytes, so a file in another encoding
            // fails here and is wrapped by the outer catch, rather than being read with
            // replacement characters.
            string jsonText = File.ReadAllText(
                jsonFile,
                new UTF8Encoding(
                    encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true));

            // Whitespace-only content counts as empty and is rejected before any parse or repair
            // attempt.
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                throw new InvalidOperationException(
                    $"JSON file is empty: {Path.GetFileName(jsonFile)}");
            }

            JsonDocument document;

            try
            {
                // The first attempt is lenient only about trailing commas and comments. Any other
                // syntax error sends the original text through RepairJsonText, followed by a
                // second parse with the same options.
                document = JsonDocument.Parse(
                    jsonText,
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    });
            }
            catch (JsonException)
            {
                string repairedJson = RepairJsonText(jsonText);

                try
                {
                    document = JsonDocument.Parse(
                        repairedJson,
                        new JsonDocumentOptions
                        {
                            AllowTrailingCommas = true,
                            CommentHandling = JsonCommentHandling.Skip
                        });
                }
                catch (JsonException repairException)
                {
                    // Only the second parse's error is reported, so its line and byte position
                    // refer to the repaired text, not to the file as written.
                    throw new InvalidOperationException(
                        $"Invalid JSON in '{Path.GetFileName(jsonFile)}'. " +
                        $"Line: {repairException.LineNumber}, " +
                        $"Position: {repairException.BytePositionInLine}. " +
                        $"The JSON could not be repaired.",
                        repairException);
                }
            }

            // Disposing the document at the end of this block invalidates every JsonElement held
            // in rows, so all reading of values and all writing happens inside it.
            using (document)
            {
                ThrowIfStopped();

                JsonElement root = document.RootElement;

                List<JsonElement> rows = new();
                // Starts as "Table", and only the object branch replaces it. Array and scalar
                // roots therefore produce a table named [Table]. A null from FindJsonRows is
                // replaced by the file name further down.
                string tableName = "Table";

                try
                {
                    // A non-empty object goes through FindJsonRows. An empty object, an empty
                    // array or a scalar root becomes a single record. A non-empty array
                    // contributes each of its elements as a record, whatever their kind.
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.EnumerateObject().Any())
                        {
                            rows = FindJsonRows(root, out tableName);

                            if (rows.Count == 0)
                            {
                                rows.Add(root);
                            }
                        }
                        else
                        {
                            rows.Add(root);
                        }
                    }
                    else if (root.ValueKind == JsonValueKind.Array)
                    {
                        // An empty array root is kept as one record. Since it is not an object, it
                        // later yields the single "Value" column and inserts its raw JSON text,
                        // such as '[]'.
                        if (root.GetArrayLength() == 0)
                        {
                            rows.Add(root);
                        }
                        else
                        {
                            foreach (JsonElement element in root.EnumerateArray())
                            {
                                ThrowIfStopped();
                                rows.Add(element);
                            }
                        }
                    }
                    else
                    {
                        // A scalar root such as 42 becomes one record in a single "Value" column
                        // and is inserted as '42'.
                        rows.Add(root);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to read JSON records from '{Path.GetFileName(jsonFile)}'.",
                        ex);
                }

                // Guard so that column discovery and the INSERT loop always have at least one row.
                if (rows.Count == 0)
                {
                    rows.Add(root);
                }

                // Truncation happens before columns are gathered, so a property that appears only
                // in dropped rows produces no column.
                if (_isDemoVersion && rows.Count > DemoRowLimit)
                {
                    rows = rows.Take(DemoRowLimit).ToList();
                }

                int total = rows.Count;

                // Columns keep first-seen order and first-seen spelling, so a later "id" merges
                // into an earlier "Id". Any row that is not an object adds one "Value" column,
                // which then holds the whole element.
                List<string> columns = new();

                try
                {
                    foreach (JsonElement row in rows)
                    {
                        ThrowIfStopped();

                        if (row.ValueKind == JsonValueKind.Object)
                        {
                            foreach (JsonProperty property in row.EnumerateObject())
                            {
                                ThrowIfStopped();

                                if (!columns.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                                {
                                    columns.Add(property.Name);
                                }
                            }
                        }
                        else if (!columns.Contains("Value", StringComparer.OrdinalIgnoreCase))
                        {
                            columns.Add("Value");
                        }
                    }

                    // Reached when every record is an object without properties, as in [{}, {}].
                    // One "Value" column is created, and each row inserts NULL because
                    // FindPropertyValue finds no property of that name.
                    if (columns.Count == 0)
                    {
                        columns.Add("Value");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to determine JSON columns in '{Path.GetFileName(jsonFile)}'.",
                        ex);
                }

                // A blank name, which occurs when FindJsonRows returns the root itself, falls back
                // to the file name. For example, "sales data.json" gives "sales data", which the
                // next step turns into [sales_data].
                tableName = !string.IsNullOrWhiteSpace(tableName)
                    ? tableName
                    : Path.GetFileNameWithoutExtension(jsonFile);

                // The table name is both sanitized and bracketed. Column names below are only
                // bracketed, so they keep spaces and punctuation exactly as written in the JSON.
                tableName = EscapeSqlIdentifier(SanitizeSqlIdentifier(tableName));

                string? outputDirectory =
                    Path.GetDirectoryName(outputFile);

                if (!string.IsNullOrWhiteSpace(outputDirectory))
                {
                    // GetDirectoryName gives an empty string for a bare file name and null for a
                    // root path; in both cases no directory is created and the writer uses
                    // outputFile as given.
                    Directory.CreateDirectory(outputDirectory);
                }

                using StreamWriter writer =
                    new StreamWriter(
                        outputFile,
                        false,
                        new UTF8Encoding(false));

                // Every script begins with these fixed lines, and the database name is written
                // literally as YourDatabaseName whatever the input.
                writer.WriteLine("CREATE DATABASE YourDatabaseName;");
                writer.WriteLine();
                writer.WriteLine("USE YourDatabaseName;");
                writer.WriteLine();

                // A column whose values do not all fit the type its name gives is written as text.
                HashSet<string> textColumns = new(
                    columns.Where(column => !rows.All(row => IsSqlValue(row, column))),
                    StringComparer.OrdinalIgnoreCase);

                // tableName is already bracketed at this point, so it is used as it stands.
                writer.WriteLine($"CREATE TABLE {tableName} (");

                for (int i = 0; i < columns.Count; i++)
                {
                    ThrowIfStopped();

                    string comma =
                        i == columns.Count - 1 ? "" : ",";

                    // textColumns was built by running the full typed conversion over every row of
                    // each column, stopping at the first failure. One bad value anywhere therefore
                    // demotes the whole column: Id values 1, "2", "x" give Id VARCHAR(MAX) with
                    // values '1','2','x' instead of INT. Columns outside the fixed name set come
                    // out as VARCHAR(MAX) either way.
                    string columnDefinition = textColumns.Contains(columns[i])
                        ? GetSimpleSqlType(rows, columns[i])
                        : GetSqlColumnType(columns[i]);

                    writer.WriteLine(
                        $"    {EscapeSqlIdentifier(columns[i])} {columnDefinition}{comma}");
                }

                writer.WriteLine(");");
                writer.WriteLine();

                // Built once and shared by every INSERT, because all rows list the same columns in
                // the same order; a row that lacks a property inserts NULL in that position.
                string insertColumnList = string.Join(
                    ",",
                    columns.Select(EscapeSqlIdentifier));

                for (int i = 0; i < rows.Count; i++)
                {
                    ThrowIfStopped();

                    JsonElement row = rows[i];
                    List<string> values = new();

                    try
                    {
                        foreach (string column in columns)
                        {
                            ThrowIfStopped();

                            // A non-object row supplies the whole element for every column. For
                            // example, [{"a":1}, 5] gives columns a and Value; row 5 inserts '5'
                            // into both, and row {"a":1} inserts '1' and NULL.
                            JsonElement valueElement =
                                row.ValueKind == JsonValueKind.Object
                                    ? FindPropertyValue(row, column)
                                    : row;

                            // Must follow the same split as the table definition. A text column is
                            // written with GetSimpleSqlValue, which quotes any value. Every other
                            // column goes through GetSqlValue, which IsSqlValue has already run
                            // successfully on this exact element.
                            values.Add(textColumns.Contains(column)
                                ? GetSimpleSqlValue(valueElement)
                                : GetSqlValue(
                                    valueElement,
                                    column));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Row numbers in the message are 1-based.
                        throw new InvalidOperationException(
                            $"Failed to convert JSON row {i + 1} in " +
                            $"'{Path.GetFileName(jsonFile)}'.",
                            ex);
                    }

                    writer.WriteLine(
                        $"INSERT INTO {tableName} " +
                        $"({insertColumnList}) VALUES " +
                        $"({string.Join(",", values)});");

                    // Reported after the row's line is written; total is the count after any demo
                    // truncation.
                    progress(i + 1, total);
                }

                writer.Flush();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the inner steps already names the file and the
            // failing step, so it passes through unwrapped. Other exceptions, such as I/O errors
            // or an invalid UTF-8 byte, get the generic message below with the original kept as
            // the inner exception.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to convert JSON file '{Path.GetFileName(jsonFile)}' to SQL.",
                ex);
        }
    }

    /// <summary>
    /// Maps a column name, compared case-insensitively, to a fixed SQL type: Id and Salary are INT,
    /// Score is DECIMAL(18,2), Active is BIT, and anything else is VARCHAR(MAX). The set of names
    /// here must stay in step with the cases in GetSqlValue, because that method decides whether a
    /// column's values fit this type.
    /// </summary>
    private string GetSqlColumnType(string columnName)
    {
        try
        {
            if (string.Equals(columnName, "Id", StringComparison.OrdinalIgnoreCase))
            {
                return "INT";
            }

            if (string.Equals(columnName, "Name", StringComparison.OrdinalIgnoreCase))
            {
                return "VARCHAR(MAX)";
            }

            if (string.Equals(columnName, "Department", StringComparison.OrdinalIgnoreCase))
            {
                return "VARCHAR(MAX)";
            }

            if (string.Equals(columnName, "Salary", StringComparison.OrdinalIgnoreCase))
            {
                return "INT";
            }

            if (string.Equals(columnName, "Score", StringComparison.OrdinalIgnoreCase))
            {
                return "DECIMAL(18,2)";
            }

            if (string.Equals(columnName, "Active", StringComparison.OrdinalIgnoreCase))
            {
                return "BIT";
            }

            return "VARCHAR(MAX)";
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to determine SQL data type for column '{columnName}'.",
                ex);
        }
    }

    /// <summary>
    /// Converts one value to a SQL literal for a column with a fixed type. It throws
    /// InvalidOperationException when the value does not fit, and IsSqlValue relies on that throw
    /// to demote the column to text. Names outside the fixed set fall through to GetSimpleSqlValue.
    /// </summary>
    private string GetSqlValue(JsonElement value, string columnName)
    {
        try
        {
            // A missing property arrives as a default JsonElement whose kind is Undefined, so
            // absent and null values both become NULL for every column type.
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return "NULL";
            }

            if (string.Equals(columnName, "Id", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(columnName, "Salary", StringComparison.OrdinalIgnoreCase))
            {
                // TryGetInt32 rejects fractions and values outside the Int32 range, so a value
                // such as 1.5 or 3000000000 makes the column text.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int intValue))
                {
                    return intValue.ToString(CultureInfo.InvariantCulture);
                }

                // Numeric strings are also accepted, parsed with invariant integer rules: " 42"
                // becomes 42 because surrounding whitespace is allowed, but "4,200" fails.
                if (value.ValueKind == JsonValueKind.String &&
                    int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                {
                    return parsed.ToString(CultureInfo.InvariantCulture);
                }

                throw new InvalidOperationException($"{columnName} value '{value}' is not a valid INT.");
            }

            if (string.Equals(columnName, "Score", StringComparison.OrdinalIgnoreCase))
            {
                decimal scoreValue;

                // A number must fit in a decimal. A string is parsed with NumberStyles.Number,
                // which also allows thousands separators, so "1,234.5" becomes 1234.50.
                if (value.ValueKind == JsonValueKind.Number)
                {
                    if (!value.TryGetDecimal(out scoreValue))
                    {
                        throw new InvalidOperationException($"Score value '{value}' is not a valid DECIMAL.");
                    }
                }
                else if (value.ValueKind != JsonValueKind.String ||
                    !decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out scoreValue))
                {
                    throw new InvalidOperationException($"Score value '{value}' is not a valid DECIMAL.");
                }

                // Always written with two decimal places to match DECIMAL(18,2): 7 gives 7.00 and
                // 3.14159 gives 3.14.
                return scoreValue.ToString("0.00", CultureInfo.InvariantCulture);
            }

            // Accepts true and false, the numbers 0 and 1, and strings that bool.TryParse
            // understands, such as "True" or "false". The string "1" or the number 2 is rejected
            // and makes the column text.
            if (string.Equals(columnName, "Active", StringComparison.OrdinalIgnoreCase))
            {
                if (value.ValueKind == JsonValueKind.True)
                {
                    return "1";
                }

                if (value.ValueKind == JsonValueKind.False)
                {
                    return "0";
                }

                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int bitValue))
                {
                    if (bitValue == 0 || bitValue == 1)
                    {
                        return bitValue.ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (value.ValueKind == JsonValueKind.String)
                {
                    if (bool.TryParse(value.GetString(), out bool boolValue))
                    {
                        return boolValue ? "1" : "0";
                    }
                }

                throw new InvalidOperationException($"Active value '{value}' is not a valid BIT value.");
            }

            // Other names, including Name and Department, use the quoted text form, so they never
            // make their column text on their own.
            return GetSimpleSqlValue(value);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to convert column '{columnName}' value to SQL.",
                ex);
        }
    }

    /// <summary>
    /// Probes whether GetSqlValue can convert this row's value for the column. GetSqlValue wraps
    /// every failure in InvalidOperationException, so any conversion problem yields false. The
    /// converted string is discarded here and computed again when the INSERT line is written.
    /// </summary>
    private bool IsSqlValue(JsonElement row, string columnName)
    {
        try
        {
            GetSqlValue(row.ValueKind == JsonValueKind.Object ? FindPropertyValue(row, columnName) : row, columnName);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs five text passes in a fixed order. Literals are replaced first, while both quote styles
    /// are still recognized. Single quotes become double quotes before the name and structure
    /// passes, because those passes track only double-quoted strings. Trailing text is cut before
    /// structure repair, so RepairJsonStructure closes only brackets that are still open.
    /// </summary>
    private string RepairJsonText(string json)
    {
        try
        {
            ThrowIfStopped();

            string repaired = json.Trim();

            repaired = RepairInvalidLiterals(repaired);
            repaired = ConvertSingleQuotedStrings(repaired);
            repaired = QuoteUnquotedPropertyNames(repaired);
            repaired = RemoveTrailingGarbage(repaired);
            repaired = RepairJsonStructure(repaired);

            return repaired;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to repair malformed JSON.",
                ex);
        }
    }

    private string RepairInvalidLiterals(string text)
    {
        try
        {
            ThrowIfStopped();

            // Each pattern first matches a whole double- or single-quoted string and puts it back
            // unchanged, so only bare tokens outside strings are replaced. Matching ignores case,
            // so nan and infinity are replaced too.
            text = Regex.Replace(
                text,
                @"(""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')|(?<![A-Za-z0-9_])NaN(?![A-Za-z0-9_])",
                match => match.Groups[1].Success ? match.Value : "null",
                RegexOptions.IgnoreCase);

            // -Infinity is handled before Infinity: the Infinity pattern accepts a preceding '-'
            // as a word boundary, so running it first would leave "-null".
            text = Regex.Replace(
                text,
                @"(""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')|(?<![A-Za-z0-9_])-Infinity(?![A-Za-z0-9_])",
                match => match.Groups[1].Success ? match.Value : "null",
                RegexOptions.IgnoreCase);

            text = Regex.Replace(
                text,
                @"(""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')|(?<![A-Za-z0-9_])Infinity(?![A-Za-z0-9_])",
                match => match.Groups[1].Success ? match.Value : "null",
                RegexOptions.IgnoreCase);

            return text;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to repair invalid JSON numeric values.",
                ex);
        }
    }

    /// <summary>
    /// Rewrites single-quoted strings as double-quoted ones and copies double-quoted strings
    /// unchanged. For example, {'a': 'say "hi"'} becomes {"a": "say \"hi\""}, and an unterminated
    /// single-quoted string is closed at the end of the text.
    /// </summary>
    private string ConvertSingleQuotedStrings(string text)
    {
        try
        {
            ThrowIfStopped();

            StringBuilder sb = new StringBuilder();

            bool inDoubleQuotedString = false;
            bool inSingleQuotedString = false;
            bool isEscaped = false;

            for (int i = 0; i < text.Length; i++)
            {
                ThrowIfStopped();

                char c = text[i];

                // Inside a double-quoted string every character is copied, and only the escape
                // state and the closing quote are tracked, so apostrophes there are left alone.
                if (inDoubleQuotedString)
                {
                    sb.Append(c);

                    if (isEscaped)
                    {
                        isEscaped = false;
                    }
                    else if (c == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (c == '"')
                    {
                        inDoubleQuotedString = false;
                    }

                    continue;
                }

                if (inSingleQuotedString)
                {
                    if (isEscaped)
                    {
                        // The backslash that started the escape was held back, so each case writes
                        // its own replacement: \' becomes a plain apostrophe, \" stays escaped,
                        // and other escapes such as \n are written back with their backslash.
                        if (c == '\'')
                        {
                            sb.Append('\'');
                        }
                        else if (c == '\\')
                        {
                            sb.Append('\\');
                        }
                        else if (c == '"')
                        {
                            sb.Append("\\\"");
                        }
                        else
                        {
                            sb.Append('\\');
                            sb.Append(c);
                        }

                        isEscaped = false;
                        continue;
                    }

                    if (c == '\\')
                    {
                        isEscaped = true;
                        continue;
                    }

                    if (c == '\'')
                    {
                        sb.Append('"');
                        inSingleQuotedString = false;
                        continue;
                    }

                    // A bare double quote inside a single-quoted string has to be escaped once the
                    // delimiters become double quotes.
                    if (c == '"')
                    {
                        sb.Append("\\\"");
                        continue;
                    }

                    sb.Append(c);
                    continue;
                }

                if (c == '"')
                {
                    inDoubleQuotedString = true;
                    sb.Append(c);
                    continue;
                }

                if (c == '\'')
                {
                    inSingleQuotedString = true;
                    sb.Append('"');
                    continue;
                }

                sb.Append(c);
            }

            // Only an open single-quoted string is closed here; an open double-quoted string is
            // left for RepairJsonStructure to close.
            if (inSingleQuotedString)
            {
                sb.Append('"');
            }

            return sb.ToString();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to repair single-quoted JSON strings.",
                ex);
        }
    }

    /// <summary>
    /// Adds double quotes around a bare property name that follows '{' or ',' after optional
    /// whitespace. The name must start with a letter or underscore, continue with letters, digits,
    /// '_' or '-', and be followed by optional whitespace and ':'. For example, {name: 1, _id :2}
    /// becomes {"name": 1, "_id" :2}. Double-quoted strings are copied as they stand, so commas and
    /// braces inside them are ignored.
    /// </summary>
    private string QuoteUnquotedPropertyNames(string text)
    {
        try
        {
            ThrowIfStopped();

            StringBuilder result = new StringBuilder();

            bool inString = false;
            bool isEscaped = false;

            int index = 0;

            while (index < text.Length)
            {
                ThrowIfStopped();

                char current = text[index];

                if (inString)
                {
                    result.Append(current);

                    if (isEscaped)
                    {
                        isEscaped = false;
                    }
                    else if (current == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (current == '"')
                    {
                        inString = false;
                    }

                    index++;
                    continue;
                }

                if (current == '"')
                {
                    inString = true;

                    result.Append(current);

                    index++;

                    continue;
                }

                if (current == '{' || current == ',')
                {
                    result.Append(current);

                    index++;

                    while (
                        index < text.Length &&
                        char.IsWhiteSpace(text[index]))
                    {
                        result.Append(text[index]);
                        index++;
                    }

                    int propertyStart = index;

                    // Uses char.IsLetter, so non-ASCII letters can start a name.
                    if (
                        index < text.Length &&
                        (char.IsLetter(text[index]) ||
                         text[index] == '_'))
                    {
                        index++;

                        while (
                            index < text.Length &&
                            (char.IsLetterOrDigit(text[index]) ||
                             text[index] == '_' ||
                             text[index] == '-'))
                        {
                            index++;
                        }

                        int propertyEnd = index;

                        while (
                            index < text.Length &&
                            char.IsWhiteSpace(text[index]))
                        {
                            index++;
                        }

                        // Any whitespace between the name and the colon is copied back after the
                        // closing quote.
                        if (
                            index < text.Length &&
                            text[index] == ':')
                        {
                            result.Append('"');

                            result.Append(
                                text.Substring(
                                    propertyStart,
                                    propertyEnd - propertyStart));

                            result.Append('"');

                            for (int i = propertyEnd; i < index; i++)
                            {
                                result.Append(text[i]);
                            }

                            result.Append(':');

                            index++;

                            continue;
                        }
                        else
                        {
                            // The word is not a property name, as with true in [1, true]. The
                            // scanned word and any whitespace after it are copied back unchanged,
                            // and scanning resumes at the next character.
                            result.Append(
                                text.Substring(
                                    propertyStart,
                                    index - propertyStart));
                        }
                    }

                    // Also reached when no identifier follows. The next character has not been
                    // consumed, so the main loop handles it.
                    continue;
                }

                result.Append(current);

                index++;
            }

            return result.ToString();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to repair unquoted JSON property names.",
                ex);
        }
    }

    /// <summary>
    /// Keeps only the first complete top-level object or array, so {"a":1} followed by stray text
    /// returns {"a":1}. Text that does not begin with '{' or '[' is returned trimmed but otherwise
    /// unchanged. If the opening bracket is never balanced, the whole text is kept for
    /// RepairJsonStructure to close.
    /// </summary>
    private string RemoveTrailingGarbage(string text)
    {
        try
        {
            ThrowIfStopped();

            text = text.Trim();

            if (text.Length == 0)
            {
                return text;
            }

            int startIndex = 0;

            while (
                startIndex < text.Length &&
                char.IsWhiteSpace(text[startIndex]))
            {
                startIndex++;
            }

            if (startIndex >= text.Length)
            {
                return string.Empty;
            }

            char firstChar = text[startIndex];

            if (firstChar != '{' && firstChar != '[')
            {
                return text;
            }

            // Holds the closer expected for each open bracket; brackets inside double-quoted
            // strings are skipped.
            Stack<char> stack = new Stack<char>();

            bool inString = false;
            bool isEscaped = false;

            for (int i = startIndex; i < text.Length; i++)
            {
                ThrowIfStopped();

                char c = text[i];

                if (inString)
                {
                    if (isEscaped)
                    {
                        isEscaped = false;
                    }
                    else if (c == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{')
                {
                    stack.Push('}');
                    continue;
                }

                if (c == '[')
                {
                    stack.Push(']');
                    continue;
                }

                if (c == '}' || c == ']')
                {
                    if (stack.Count == 0)
                    {
                        return text.Substring(0, i);
                    }

                    // A closer of the wrong kind is ignored rather than popped, so in [1} the '}'
                    // does not close the array.
                    if (stack.Peek() == c)
                    {
                        stack.Pop();

                        if (stack.Count == 0)
                        {
                            return text.Substring(0, i + 1);
                        }
                    }
                }
            }

            return text;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to remove trailing JSON content.",
                ex);
        }
    }

    /// <summary>
    /// Rebuilds the text while tracking open brackets and the kind of the last token. It inserts
    /// commas between adjacent values, drops closers that do not match the innermost open bracket,
    /// closes an unterminated string and appends the missing closers innermost first. Finally it
    /// removes commas that come right before closers. For example, {"a":[1} becomes {"a":[1]}, and
    /// a truncated {"a":1, becomes {"a":1}.
    /// </summary>
    private string RepairJsonStructure(string text)
    {
        try
        {
            ThrowIfStopped();

            StringBuilder sb = new StringBuilder();
            Stack<char> stack = new Stack<char>();

            bool inString = false;
            bool isEscaped = false;
            // Set by ':' and also by ','; it decides whether a string that has just closed counts
            // as a value or as a property name.
            bool afterColon = false;

            // Comma insertion is triggered only when the previous token is Value or PropertyName.
            JsonTokenType previousToken = JsonTokenType.None;

            for (int i = 0; i < text.Length; i++)
            {
                ThrowIfStopped();

                char c = text[i];

                if (inString)
                {
                    sb.Append(c);

                    if (isEscaped)
                    {
                        isEscaped = false;
                    }
                    else if (c == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;

                        // When a string closes, its kind is set again from afterColon, replacing
                        // the lookahead result recorded at its opening quote: after ':' or ',' it
                        // is a Value, otherwise a PropertyName.
                        if (afterColon)
                        {
                            previousToken = JsonTokenType.Value;
                            afterColon = false;
                        }
                        else
                        {
                            previousToken = JsonTokenType.PropertyName;
                        }
                    }

                    continue;
                }

                // A string that directly follows a value gets a comma first, so "a":1 "b":2
                // becomes "a":1,"b":2. The test looks at the first non-whitespace character after
                // the opening quote.
                if (c == '"')
                {
                    if (
                        previousToken == JsonTokenType.Value ||
                        previousToken == JsonTokenType.PropertyName)
                    {
                        int nextIndex = FindNextNonWhiteSpace(text, i + 1);

                        if (nextIndex < text.Length &&
                            text[nextIndex] != ',' &&
                            text[nextIndex] != '}' &&
                            text[nextIndex] != ']')
                        {
                            sb.Append(',');
                        }
                    }

                    inString = true;
                    sb.Append(c);

                    // Looks ahead to the closing quote, or to the last character if the string is
                    // unterminated, to see whether a ':' follows.
                    int stringEndIndex = FindStringEnd(text, i);
                    int nextNonWhiteSpace = FindNextNonWhiteSpace(text, stringEndIndex + 1);

                    if (
                        nextNonWhiteSpace < text.Length &&
                        text[nextNonWhiteSpace] == ':')
                    {
                        previousToken = JsonTokenType.PropertyName;
                    }
                    else
                    {
                        previousToken = JsonTokenType.Value;
                    }

                    continue;
                }

                if (c == '{')
                {
                    if (
                        previousToken == JsonTokenType.Value ||
                        previousToken == JsonTokenType.PropertyName)
                    {
                        // The search starts at the bracket itself, so the tested character is
                        // always '{' and a comma is always inserted after a value or property
                        // name. For example, ["x" {"a":1}] becomes ["x" ,{"a":1}].
                        int nextIndex = FindNextNonWhiteSpace(text, i);

                        if (nextIndex < text.Length &&
                            text[nextIndex] != ',' &&
                            text[nextIndex] != '}' &&
                            text[nextIndex] != ']')
                        {
                            sb.Append(',');
                        }
                    }

                    sb.Append(c);

                    stack.Push('}');

                    previousToken = JsonTokenType.OpenObject;

                    continue;
                }

                if (c == '[')
                {
                    if (
                        previousToken == JsonTokenType.Value ||
                        previousToken == JsonTokenType.PropertyName)
                    {
                        // Same rule as for '{': after a value or property name, a comma is always
                        // inserted.
                        int nextIndex = FindNextNonWhiteSpace(text, i);

                        if (nextIndex < text.Length &&
                            text[nextIndex] != ',' &&
                            text[nextIndex] != '}' &&
                            text[nextIndex] != ']')
                        {
                            sb.Append(',');
                        }
                    }

                    sb.Append(c);

                    stack.Push(']');

                    previousToken = JsonTokenType.OpenArray;

                    continue;
                }

                if (c == ':')
                {
                    sb.Append(c);

                    afterColon = true;

                    previousToken = JsonTokenType.Colon;

                    continue;
                }

                if (c == ',')
                {
                    sb.Append(c);

                    previousToken = JsonTokenType.Comma;

                    afterColon = true;

                    continue;
                }

                // A '}' or ']' is written only when it matches the innermost open bracket.
                // Otherwise it is dropped, and the missing closers are appended at the end.
                if (c == '}')
                {
                    if (stack.Count > 0 && stack.Peek() == '}')
                    {
                        sb.Append(c);

                        stack.Pop();

                        previousToken = JsonTokenType.CloseObject;
                    }

                    continue;
                }

                if (c == ']')
                {
                    if (stack.Count > 0 && stack.Peek() == ']')
                    {
                        sb.Append(c);

                        stack.Pop();

                        previousToken = JsonTokenType.CloseArray;
                    }

                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                    continue;
                }

                // Numbers and true, false and null are copied whole, up to the next ',', '}', ']'
                // or whitespace. Two in a row get a comma before the second one: [1 2] becomes [1
                // ,2], because the space was already copied.
                if (
                    c == '-' ||
                    char.IsDigit(c) ||
                    c == 't' ||
                    c == 'f' ||
                    c == 'n')
                {
                    int primitiveEnd = FindPrimitiveEnd(text, i);

                    string primitive = text.Substring(
                        i,
                        primitiveEnd - i);

                    if (previousToken == JsonTokenType.Value)
                    {
                        int nextIndex = FindNextNonWhiteSpace(text, i);

                        if (nextIndex < text.Length &&
                            text[nextIndex] != ',' &&
                            text[nextIndex] != '}' &&
                            text[nextIndex] != ']')
                        {
                            sb.Append(',');
                        }
                    }

                    sb.Append(primitive);

                    previousToken = JsonTokenType.Value;
                    afterColon = false;

                    // primitiveEnd is always greater than i, because the starting character is not
                    // a delimiter; after the loop increment, scanning resumes at the delimiter.
                    i = primitiveEnd - 1;

                    continue;
                }

                sb.Append(c);
            }

            // An unterminated string is closed before the brackets, so the appended closers land
            // outside it.
            if (inString)
            {
                sb.Append('"');
            }

            // Popping writes the innermost closer first, so an open '{' followed by an open '['
            // appends "]}".
            while (stack.Count > 0)
            {
                sb.Append(stack.Pop());
            }

            string repaired = sb.ToString();

            // Closing a truncated object can leave a comma right before the closer, as in
            // {"a":1,}; this pass removes it.
            repaired = RemoveTrailingCommas(repaired);

            return repaired;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to repair JSON structure.",
                ex);
        }
    }

    /// <summary>
    /// Drops every comma, outside double-quoted strings, whose next non-whitespace character is '}'
    /// or ']'. For example, [1,2, ] becomes [1,2 ].
    /// </summary>
    private string RemoveTrailingCommas(string text)
    {
        try
        {
            ThrowIfStopped();

            StringBuilder sb = new StringBuilder();

            bool inString = false;
            bool isEscaped = false;

            for (int i = 0; i < text.Length; i++)
            {
                ThrowIfStopped();

                char c = text[i];

                if (inString)
                {
                    sb.Append(c);

                    if (isEscaped)
                    {
                        isEscaped = false;
                    }
                    else if (c == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    sb.Append(c);
                    continue;
                }

                if (c == ',')
                {
                    int nextIndex = FindNextNonWhiteSpace(text, i + 1);

                    if (
                        nextIndex < text.Length &&
                        (text[nextIndex] == '}' || text[nextIndex] == ']'))
                    {
                        continue;
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to remove trailing JSON commas.",
                ex);
        }
    }

    /// <summary>
    /// Returns the index of the first non-whitespace character at or after start, or text.Length if
    /// there is none; callers check against text.Length before indexing.
    /// </summary>
    private int FindNextNonWhiteSpace(string text, int start)
    {
        try
        {
            ThrowIfStopped();

            int index = start;

            while (
                index < text.Length &&
                char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            return index;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to inspect JSON structure.",
                ex);
        }
    }

    /// <summary>
    /// start must be the opening quote. Returns the index of the matching unescaped closing quote.
    /// </summary>
    private int FindStringEnd(string text, int start)
    {
        try
        {
            ThrowIfStopped();

            bool isEscaped = false;

            for (int i = start + 1; i < text.Length; i++)
            {
                ThrowIfStopped();

                char c = text[i];

                if (isEscaped)
                {
                    isEscaped = false;
                }
                else if (c == '\\')
                {
                    isEscaped = true;
                }
                else if (c == '"')
                {
                    return i;
                }
            }

            // For an unterminated string the last index is returned, so the lookahead after it
            // finds nothing and the string is treated as a value.
            return text.Length - 1;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to find JSON string boundary.",
                ex);
        }
    }

    /// <summary>
    /// Returns the index of the first ',', '}', ']' or whitespace at or after start, or text.Length
    /// if there is none; a ':' does not end the token.
    /// </summary>
    private int FindPrimitiveEnd(string text, int start)
    {
        try
        {
            ThrowIfStopped();

            int index = start;

            while (index < text.Length)
            {
                ThrowIfStopped();

                char c = text[index];

                if (
                    c == ',' ||
                    c == '}' ||
                    c == ']' ||
                    char.IsWhiteSpace(c))
                {
                    break;
                }

                index++;
            }

            return index;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to find JSON primitive boundary.",
                ex);
        }
    }

    /// <summary>
    /// Finds the record list inside an object and the name to use for its table. It first takes the
    /// first property, in document order, whose value is an array holding at least one object;
    /// non-object elements of that array are dropped. Next it searches object-valued properties
    /// depth-first, and last it returns the object itself if the object has any property. For
    /// example, {"data":{"users":[{"Id":1}]}} returns the users array with the table name users.
    /// </summary>
    private List<JsonElement> FindJsonRows(
    JsonElement element,
    out string tableName)
    {
        try
        {
            // Null means no name was found; the caller then falls back to the file name.
            tableName = null;

            // Root itself is the array
            if (element.ValueKind == JsonValueKind.Array)
            {
                var directRows = element.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.Object)
                    .ToList();

                if (directRows.Count > 0)
                    return directRows;

                foreach (var item in element.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        var nested = FindJsonRows(item, out var nestedName);

                        if (nested.Count > 0)
                        {
                            tableName = nestedName;
                            return nested;
                        }
                    }
                }
            }

            // Root is object
            if (element.ValueKind == JsonValueKind.Object)
            {
                // Direct array property first
                foreach (var property in element.EnumerateObject())
                {
                    // Only arrays containing at least one object count, so an array of plain
                    // values is passed over.
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        var rows = property.Value.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.Object)
                            .ToList();

                        if (rows.Count > 0)
                        {
                            tableName = property.Name;
                            return rows;
                        }
                    }
                }

                // Recursively search nested objects
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        var nested = FindJsonRows(property.Value, out var nestedName);

                        if (nested.Count > 0)
                        {
                            // When the nested object is itself the record, its name comes back
                            // null and the property holding it names the table. Any nested object
                            // with properties returns at least itself, so the first such property
                            // ends the search, even if a later object-valued property contains an
                            // array of records.
                            tableName =
                                string.IsNullOrWhiteSpace(nestedName)
                                    ? property.Name
                                    : nestedName;

                            return nested;
                        }
                    }
                }

                // An object with properties but no records below it is treated as one record, and
                // its name stays null.
                if (element.EnumerateObject().Any())
                {
                    return new List<JsonElement> { element };
                }
            }

            // An empty list results for an object without properties or for an array with no
            // object elements.
            return new List<JsonElement>();
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Type used for every column that has been demoted to text; the rows and the column name are
    /// not consulted.
    /// </summary>
    private string GetSimpleSqlType(
        List<JsonElement> rows,
        string columnName)
    {
        try
        {
            return "VARCHAR(MAX)";
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Turns any JSON value into a quoted text literal with single quotes doubled, or into NULL for
    /// null and missing values. For example, "O'Brien" becomes 'O''Brien'.
    /// </summary>
    private string GetSimpleSqlValue(
        JsonElement value)
    {
        try
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return "NULL";

                // GetString returns the unescaped value, so JSON escapes such as \n are written as
                // the actual characters.
                case JsonValueKind.String:
                    string strValue =
                        value.GetString() ?? "";

                    return "'" +
                        strValue.Replace("'", "''") +
                        "'";

                // Numbers keep their exact source text, so 1.50 stays '1.50' rather than being
                // reformatted.
                case JsonValueKind.Number:
                    return "'" +
                        value.GetRawText()
                             .Replace("'", "''") +
                        "'";

                // Booleans become the text 'true' or 'false', unlike the 1 or 0 written for a
                // typed Active column.
                case JsonValueKind.True:
                    return "'true'";

                case JsonValueKind.False:
                    return "'false'";

                // Nested objects and arrays are stored as their raw JSON text, spacing included.
                case JsonValueKind.Object:
                case JsonValueKind.Array:
                    string jsonValue =
                        value.GetRawText();

                    return "'" +
                        jsonValue.Replace("'", "''") +
                        "'";

                default:
                    string fallback =
                        value.ToString() ?? "";

                    return "'" +
                        fallback.Replace("'", "''") +
                        "'";
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Returns the first property whose name matches, ignoring case. If none matches, or the row is
    /// not an object, it returns a default element of kind Undefined, which callers write as NULL.
    /// If a row has both "Id" and "ID", the earlier one fills the column.
    /// </summary>
    private JsonElement FindPropertyValue(
        JsonElement row,
        string propertyName)
    {
        try
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                return default;
            }

            foreach (JsonProperty property in
                     row.EnumerateObject())
            {
                if (property.Name.Equals(
                        propertyName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }

            return default;
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Wraps a name in square brackets and doubles any ']' inside it, so a]b becomes [a]]b].
    /// </summary>
    private string EscapeSqlIdentifier(string value)
    {
        try
        {
            return "[" + value.Replace("]", "]]") + "]";
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Replaces every character other than a letter, digit or '_' with '_', and prefixes '_' when
    /// the result starts with a digit. For example, "1st sales-data" becomes "_1st_sales_data".
    /// Blank input becomes "JsonTable".
    /// </summary>
    private string SanitizeSqlIdentifier(string value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "JsonTable";
            }

            StringBuilder sb = new StringBuilder();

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
                result = "JsonTable";
            }

            if (char.IsDigit(result[0]))
            {
                result = "_" + result;
            }

            return result;
        }
        catch (Exception)
        {
            throw;
        }
    }
}
