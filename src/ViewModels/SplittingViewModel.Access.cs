/*
 * Turns parsed System.Text.Json data into DataTables of string columns and writes them into a
 * Microsoft Access database through OLE DB. ConvertJsonArrayToDataTable and
 * ConvertRootObjectWithNestedData read arrays, single objects and root objects that wrap a record
 * array into rows, passing every column name through MakeValidAccessIdentifier and
 * MakeUniqueColumnName. CreateAccessDatabase makes the empty file through Access automation.
 * CreateAccessTablesAndInsertData splits wide tables into column chunks, then calls
 * CreateAccessTable, which renames the DataTable's columns in place and infers types.
 * InsertDataIntoAccess then runs on those renamed columns, repeating the inference to bind typed
 * parameters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel
    {

        #region Json



        /// <summary>
        /// Handles root object with nested data.
        /// </summary>
        private DataTable ConvertRootObjectWithNestedData(JsonElement root)
        {
            // Scans the root members in order and returns at the first array whose first element
            // is an object and whose conversion yields a column; later arrays are ignored. Every
            // scalar member of the root, before or after that array, is then copied into each row.
            // Example: {"total":2,"items":[{"a":1},{"a":2}],"meta":{}} gives columns a and
            // root_total, two rows with a = "1" and "2" and root_total = "2" in both; meta is an
            // object and is skipped.
            try
            {
                ThrowIfStopped();

                foreach (JsonProperty prop in root.EnumerateObject())
                {
                    ThrowIfStopped();

                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        var arr = prop.Value;

                        if (arr.GetArrayLength() > 0)
                        {
                            // Only the first element decides; later elements that are not objects
                            // still become rows, holding their JSON text under a Value column.
                            var firstElement = arr.EnumerateArray().FirstOrDefault();

                            // Handle array of objects
                            if (firstElement.ValueKind == JsonValueKind.Object)
                            {
                                var dataTable = ConvertJsonArrayToDataTable(arr);

                                if (dataTable.Columns.Count > 0)
                                {
                                    // Add sibling properties as columns
                                    foreach (var siblingProp in root.EnumerateObject()
                                        .Where(x => x.Value.ValueKind != JsonValueKind.Array &&
                                                    x.Value.ValueKind != JsonValueKind.Object)
                                        .ToList())
                                    {
                                        ThrowIfStopped();

                                        // Gets a counter only when it clashes with a column from
                                        // the array: root_id, then root_id_2, root_id_3. It is not
                                        // sanitized here, so a member name with spaces keeps them
                                        // until CreateAccessTable rewrites the column names.
                                        string colName = "root_" + siblingProp.Name;
                                        int counter = 2;
                                        while (dataTable.Columns.Contains(colName))
                                        {
                                            colName = "root_" + siblingProp.Name + "_" + counter.ToString();
                                            counter++;
                                        }

                                        dataTable.Columns.Add(colName, typeof(string));
                                        // Converted once per member and the same string written to
                                        // every row; a JSON null becomes an empty string.
                                        string value = JsonElementToString(siblingProp.Value);

                                        foreach (DataRow row in dataTable.Rows)
                                        {
                                            ThrowIfStopped();
                                            row[colName] = value;
                                        }
                                    }

                                    return dataTable;
                                }
                            }
                        }
                    }
                }

                // Returned when the root has no qualifying array, including a root with no
                // members; the table has neither columns nor rows.
                return new DataTable("JsonData");
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps its exception type, while any other error is wrapped with
                // this method's message and kept as the inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert root object with nested data.", ex);
            }

        }

        /// <summary>
        /// Adds a JSON object to a DataTable.
        /// </summary>
        private void AddJsonObjectToTable(DataTable table, JsonElement jsonObject)
        {
            try
            {
                // Arrays and scalars add neither columns nor a row.
                if (jsonObject.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                // the column each member's value goes to: one the table already had under its name, else a new one
                int existingColumns = table.Columns.Count;
                var valueColumns = new List<string>();

                foreach (var prop in jsonObject.EnumerateObject())
                {
                    string columnName = prop.Name?.Trim() ?? "";

                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        columnName = "Column";
                    }

                    columnName = MakeValidAccessIdentifier(columnName);

                    // A column counts as the member's own only if it existed before this call and
                    // no earlier member of this object has claimed it; otherwise a new column is
                    // made. Example: with column a_b in the table and {"a b":1,"a_b":2}, both
                    // names sanitize to a_b, the first member takes the existing column and the
                    // second gets a new a_b_1.
                    int existing = table.Columns.IndexOf(columnName);

                    if (existing >= 0 && existing < existingColumns && !valueColumns.Contains(table.Columns[existing].ColumnName))
                    {
                        valueColumns.Add(table.Columns[existing].ColumnName);
                        continue;
                    }

                    columnName = MakeUniqueColumnName(table, columnName);

                    table.Columns.Add(columnName, typeof(string));
                    valueColumns.Add(columnName);
                }

                // Reached with no columns only when the object has no members and the table had
                // none; an empty object on a table that has columns still adds a row with every
                // field null.
                if (table.Columns.Count == 0)
                {
                    return;
                }

                DataRow row = table.NewRow();

                int columnIndex = 0;

                // The second pass enumerates the members again in the same order, so the nth
                // member's value lands in valueColumns[n]; the first pass added exactly one entry
                // per member.
                foreach (var prop in jsonObject.EnumerateObject())
                {
                    if (columnIndex >= valueColumns.Count)
                    {
                        break;
                    }

                    row[valueColumns[columnIndex]] = JsonElementToString(prop.Value);
                    columnIndex++;
                }

                table.Rows.Add(row);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Ensures a DataTable has at least the provided column.
        /// Used when a JSON property is an empty container and therefore needs a column to remain visible.
        /// </summary>
        private void EnsureColumnExists(DataTable table, string columnName)
        {
            try
            {
                // Any existing column ends the method, even one with another name; the given name
                // is added only to a table that has no columns yet.
                if (table.Columns.Count > 0)
                {
                    return;
                }

                string safeColumnName = MakeValidAccessIdentifier(columnName);
                safeColumnName = MakeUniqueColumnName(table, safeColumnName);

                table.Columns.Add(safeColumnName, typeof(string));
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool IsSimpleJsonObjectArray(JsonElement array)
        {
            // True when every item is an object whose members are all scalars; an empty array
            // gives true because All has no item to fail on. Example: [{"a":1,"b":null}] is true,
            // [{"a":[1]}] is false.
            return array.EnumerateArray().All(item =>
                item.ValueKind == JsonValueKind.Object &&
                item.EnumerateObject().All(property =>
                    property.Value.ValueKind != JsonValueKind.Object &&
                    property.Value.ValueKind != JsonValueKind.Array));
        }

        private bool IsPrimitiveJsonArray(JsonElement array)
        {
            // True when no item is an object or array; null items count as scalars and an empty
            // array gives true. Example: [1,"x",null] is true, [1,[2]] is false.
            return array.EnumerateArray().All(item =>
                item.ValueKind != JsonValueKind.Object &&
                item.ValueKind != JsonValueKind.Array);
        }

        /// <summary>
        /// True when a record holds an object or an array, or a root object holds a nested object.
        /// </summary>
        private bool ContainsComplexNestedData(JsonElement element)
        {
            // For an object, a member that is itself an object counts at once, while an array
            // member counts only when that array holds nested arrays or objects with nested
            // members. Example: {"items":[{"a":1}]} gives false, {"items":[{"a":{"b":1}}]} gives
            // true.
            if (element.ValueKind == JsonValueKind.Object)
            {
                return element.EnumerateObject().Any(property =>
                    property.Value.ValueKind == JsonValueKind.Object ||
                    (property.Value.ValueKind == JsonValueKind.Array && ContainsComplexNestedData(property.Value)));
            }

            // For an array, an item that is an array, or an object with any object or array
            // member, makes it complex; scalars and other kinds give false.
            return element.ValueKind == JsonValueKind.Array &&
                element.EnumerateArray().Any(item =>
                    item.ValueKind == JsonValueKind.Array ||
                    (item.ValueKind == JsonValueKind.Object &&
                     item.EnumerateObject().Any(property =>
                         property.Value.ValueKind == JsonValueKind.Object ||
                         property.Value.ValueKind == JsonValueKind.Array)));
        }

        /// <summary>
        /// Converts each element of a JSON array to a row; nested values stay as JSON text unless flattened.
        /// </summary>
        private DataTable ConvertJsonArrayToDataTable(JsonElement array, bool flatten = false)
        {
            var rows = new List<Dictionary<string, object>>();

            // A value that is not an array is treated as a one-item list, so a single object
            // becomes one row and a scalar becomes one row with a Value column.
            IEnumerable<JsonElement> items = array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray()
                : new[] { array };

            foreach (JsonElement item in items)
            {
                ThrowIfStopped();

                // Keys compare case-insensitively, so "Name" and "name" in one object share an
                // entry and the later member's value wins.
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                if (item.ValueKind != JsonValueKind.Object)
                {
                    // Scalar items and nested arrays become text under a Value key; a string item
                    // keeps its text without quotes.
                    row["Value"] = JsonElementToString(item);
                }
                else
                {
                    foreach (JsonProperty property in item.EnumerateObject())
                    {
                        if (flatten)
                            FlattenJsonElementWithUnderscores(property.Name, property.Value, row);
                        else
                            row[property.Name] = JsonElementToString(property.Value);
                    }
                }

                rows.Add(row);
            }

            var table = new DataTable("JsonData");
            // Maps each key, case-insensitively, to its final column name. Columns are created in
            // first-seen order over all rows, so a key that appears only in a later record still
            // gets a column and earlier rows leave it null.
            var columnNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                foreach (string key in row.Keys)
                {
                    if (!columnNames.ContainsKey(key))
                    {
                        // Keys that sanitize alike get distinct columns: "first name" and
                        // "first_name" become first_name and first_name_1.
                        string columnName = MakeUniqueColumnName(table, MakeValidAccessIdentifier(key));
                        table.Columns.Add(columnName, typeof(string));
                        columnNames[key] = columnName;
                    }
                }
            }

            foreach (var row in rows)
            {
                ThrowIfStopped();

                DataRow dataRow = table.NewRow();

                foreach (var pair in row)
                {
                    // Every value is stored as a string; a column whose key is absent from a
                    // record remains DBNull in that row.
                    dataRow[columnNames[pair.Key]] = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                }

                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// Flattens nested objects and arrays into columns named parent_child.
        /// </summary>
        private DataTable ConvertLargeJsonToDataTable(JsonElement root)
        {
            // Same conversion with each member handed to FlattenJsonElementWithUnderscores instead
            // of being stored as JSON text.
            return ConvertJsonArrayToDataTable(root, true);
        }

        /// <summary>
        /// Creates an empty Access file at the given path through late-bound Access automation,
        /// replacing any file already there; it needs Access itself registered on the machine, not
        /// just an OLE DB provider.
        /// </summary>
        private void CreateAccessDatabase(string accdbFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(accdbFile))
                {
                    throw new ArgumentException("ACCDB file path is empty.", nameof(accdbFile));
                }

                // A bare file name such as "out.accdb" has no directory part and is rejected
                // below, so callers must pass a path that includes a folder.
                string outputFolder = Path.GetDirectoryName(accdbFile);

                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    throw new Exception("Invalid output directory: " + accdbFile);
                }

                Directory.CreateDirectory(outputFolder);

                // An existing file is deleted first so the new database takes its place; a file
                // that cannot be deleted stops the method with the path in the message.
                if (File.Exists(accdbFile))
                {
                    try
                    {
                        File.Delete(accdbFile);
                    }
                    catch (Exception exDelete)
                    {
                        throw new Exception("Cannot delete existing Access file:\r\n" + accdbFile, exDelete);
                    }
                }

                dynamic accessApp = null;

                try
                {
                    // The ProgID is resolved at run time, so no interop assembly is referenced; a
                    // null type means the ProgID is not registered.
                    Type accessType = Type.GetTypeFromProgID("Access.Application");

                    if (accessType == null)
                    {
                        throw new Exception("Microsoft Access is not installed or Access.Application is not registered.");
                    }

                    accessApp = Activator.CreateInstance(accessType);

                    if (accessApp == null)
                    {
                        throw new Exception("Unable to create Access.Application COM object.");
                    }

                    // The second argument is picked from the extension: 10 for a path ending in
                    // ".mdb", 12 for any other, such as ".accdb".
                    accessApp.NewCurrentDatabase(accdbFile, accdbFile.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase) ? 10 : 12);
                    // The database is closed in Access right after creation, so Access no longer
                    // has it open when Quit runs in the finally block.
                    accessApp.CloseCurrentDatabase();

                    if (!File.Exists(accdbFile))
                    {
                        throw new Exception("Access reported that the database was created, but the ACCDB file does not exist:\r\n" + accdbFile);
                    }
                }
                catch (System.Runtime.InteropServices.COMException exCom)
                {
                    // COM failures are rewrapped with the path, HRESULT and process bitness; the
                    // exceptions thrown in this try for a null object or a missing file go to the
                    // next catch instead.
                    throw new Exception(
                        $"Failed to create Access database.\r\n" +
                        $"File: {accdbFile}\r\n" +
                        $"HRESULT: 0x{exCom.HResult:X8}\r\n" +
                        $"Message: {exCom.Message}\r\n" +
                        $"Process bitness: {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}",
                        exCom
                    );
                }
                catch (Exception ex)
                {
                    // The not-installed exception is recognised by its message text and rethrown
                    // unchanged; changing that message above would get it wrapped like the others.
                    if (ex.Message.Contains("Microsoft Access is not installed", StringComparison.OrdinalIgnoreCase))
                    {
                        throw;
                    }

                    throw new Exception(
                        $"Failed to create Access database.\r\n" +
                        $"File: {accdbFile}\r\n" +
                        $"Message: {ex.Message}",
                        ex
                    );
                }
                finally
                {
                    // Runs on success and failure alike; errors from Quit or the release are
                    // swallowed so they cannot replace an exception already in flight.
                    if (accessApp != null && System.Runtime.InteropServices.Marshal.IsComObject(accessApp))
                    {
                        try
                        {
                            accessApp.Quit();
                            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(accessApp);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Forcing a collection and waiting for finalizers collects COM wrappers no
                    // longer referenced, so their references to Access are released before the
                    // method returns.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Detects the best available Microsoft ACE OLEDB provider on the current machine.
        /// Prefers ACE.OLEDB.16.0, then ACE.OLEDB.12.0, then falls back to ACE.OLEDB.16.0.
        /// </summary>
        private string GetAceProvider()
        {
            try
            {
                // Each name gets its own full pass over the provider list, so 16.0 anywhere in the
                // list beats 12.0 even when 12.0 is listed first; a failing enumeration is
                // swallowed and the next step runs.
                try
                {
                    using (var enumerator = System.Data.OleDb.OleDbEnumerator.GetRootEnumerator())
                    {
                        while (enumerator.Read())
                        {
                            string sourcesName = enumerator["SOURCES_NAME"]?.ToString();

                            if (string.Equals(
                                    sourcesName,
                                    "Microsoft.ACE.OLEDB.16.0",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                return "Microsoft.ACE.OLEDB.16.0";
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    using (var enumerator = System.Data.OleDb.OleDbEnumerator.GetRootEnumerator())
                    {
                        while (enumerator.Read())
                        {
                            string sourcesName = enumerator["SOURCES_NAME"]?.ToString();

                            if (string.Equals(
                                    sourcesName,
                                    "Microsoft.ACE.OLEDB.12.0",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                return "Microsoft.ACE.OLEDB.12.0";
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Reached when neither name is listed; the default still names 16.0, so a machine
                // without that provider fails only when the connection is opened.
                return "Microsoft.ACE.OLEDB.16.0";
            }
            catch (Exception)
            {
                return "Microsoft.ACE.OLEDB.16.0";
            }
        }


        private string GetAccessConnectionString(string accdbFile)
        {
            try
            {
                // The provider list is enumerated on every call, up to twice.
                string provider = GetAceProvider();

                // The path goes into Data Source exactly as given.
                return
                    $"Provider={provider};" +
                    $"Data Source={accdbFile};" +
                    $"Persist Security Info=False;";
            }
            catch (Exception)
            {
                throw;
            }
        }


        private string JsonElementToString(JsonElement element)
        {
            try
            {
                switch (element.ValueKind)
                {
                    // Strings come back unescaped and without quotes, while numbers keep their
                    // exact source text, so 1.50 stays "1.50" and 1e3 stays "1e3" instead of being
                    // reformatted.
                    case JsonValueKind.String:
                        return element.GetString() ?? "";
                    case JsonValueKind.Number:
                        return element.GetRawText();
                    case JsonValueKind.True:
                        return "true";
                    case JsonValueKind.False:
                        return "false";
                    // ConvertValueForAccess later turns this empty string into DBNull, so a JSON
                    // null and an empty JSON string end up the same in Access.
                    case JsonValueKind.Null:
                        return "";
                    // Objects and arrays keep their original JSON text, whitespace included, so a
                    // nested value fits in a single text cell.
                    case JsonValueKind.Object:
                    case JsonValueKind.Array:
                        return element.GetRawText();
                    default:
                        return element.GetRawText();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Runs CREATE TABLE for the DataTable and, as a side effect, renames its columns in place;
        /// InsertDataIntoAccess must be called with the same DataTable afterwards so its INSERT
        /// uses the same column names.
        /// </summary>
        private void CreateAccessTable(
            OleDbConnection connection,
            string tableName,
            DataTable dataTable)
        {
            try
            {
                if (dataTable == null)
                {
                    throw new ArgumentNullException(nameof(dataTable));
                }

                // The width check uses the count before any renaming;
                // CreateAccessTablesAndInsertData passes tables of at most
                // AccessSafeFieldsPerTable columns.
                if (dataTable.Columns.Count > AccessMaximumFieldsPerTable)
                {
                    throw new Exception(
                        $"Access table '{tableName}' contains {dataTable.Columns.Count} fields. " +
                        $"Access supports a maximum of {AccessMaximumFieldsPerTable} fields per table.");
                }

                tableName = MakeValidAccessIdentifier(tableName);

                if (string.IsNullOrWhiteSpace(tableName))
                {
                    tableName = "Table1";
                }

                // -------------------------------------------------
                // 1. Sanitize column names to Access-safe names
                // -------------------------------------------------
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    var col = dataTable.Columns[i];
                    // Rewriting the names on the caller's DataTable is what keeps the later INSERT
                    // in line with the table created here.
                    var sanitized = MakeValidAccessIdentifier(col.ColumnName);

                    if (!string.Equals(col.ColumnName, sanitized, StringComparison.Ordinal))
                    {
                        col.ColumnName = sanitized;
                    }
                }


                // -------------------------------------------------
                // 2. Ensure unique column names with Access 64-char limit
                // -------------------------------------------------
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Names compare case-insensitively, so "Name" and "name" become Name and name_1.
                // Each retry trims the original name rather than the last attempt, so suffixes run
                // _1, _2 and on, and a name already at the length limit loses as many characters
                // as its suffix needs.
                foreach (DataColumn dc in dataTable.Columns)
                {
                    string originalName = dc.ColumnName;
                    string newName = originalName;
                    int suffix = 1;

                    while (!usedNames.Add(newName))
                    {
                        string suffixText = "_" + suffix.ToString();

                        int maxBaseLength = AccessMaximumIdentifierLength - suffixText.Length;

                        string trimmedName = originalName;

                        if (trimmedName.Length > maxBaseLength)
                        {
                            trimmedName = trimmedName.Substring(0, maxBaseLength);
                        }

                        newName = trimmedName + suffixText;
                        suffix++;
                    }

                    dc.ColumnName = newName;
                }

                // -------------------------------------------------
                // 3. Build CREATE TABLE SQL
                // -------------------------------------------------
                StringBuilder createSql = new StringBuilder();

                // Names are bracketed; after the steps above they hold only letters, digits and
                // underscores.
                createSql.Append($"CREATE TABLE [{tableName}] (");

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumn column = dataTable.Columns[i];

                    // GetAccessType reads every row of the column, so the SQL type depends on the
                    // data, not on the DataColumn's own DataType.
                    string accessType = GetAccessType(dataTable, column);

                    createSql.Append($"[{column.ColumnName}] {accessType}");

                    if (i < dataTable.Columns.Count - 1)
                    {
                        createSql.Append(", ");
                    }
                }

                createSql.Append(")");

                string finalCreateSql = createSql.ToString();

                // -------------------------------------------------
                // 4. Execute CREATE TABLE
                // -------------------------------------------------
                try
                {
                    // Uses the caller's open connection; a failure is rewrapped with the full SQL
                    // text so the offending name or type shows in the message.
                    using (var command = new OleDbCommand(finalCreateSql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                catch (OleDbException exCreate)
                {
                    throw new Exception(
                        $"Failed to create Access table '{tableName}'.\r\n" +
                        $"SQL:\r\n{finalCreateSql}\r\n\r\n" +
                        $"Error: {exCreate.Message}",
                        exCreate
                    );
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Picks a column type by testing every non-blank trimmed value against int, long, double
        /// and date parsing, all with the invariant culture; a type is chosen only if every value
        /// passes it.
        /// </summary>
        private string GetAccessType(DataTable table, DataColumn column)
        {
            try
            {
                // Always TEXT for this column
                if (string.Equals(
                        column.ColumnName,
                        "Active",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return "LONGTEXT";
                }

                bool hasValue = false;
                bool isPureInt = true;
                bool isPureBigInt = true;
                bool isPureDouble = true;
                bool isPureDateTime = true;
                bool hasNonNumericContent = false;

                foreach (DataRow row in table.Rows)
                {
                    // Values are trimmed and blanks skipped, so empty cells never decide the type.
                    string value = row[column]?.ToString()?.Trim() ?? "";

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    hasValue = true;

                    // a text number with a leading zero, such as a postal code, keeps its zero as text
                    if (value.Length > 1 && value[0] == '0' && value.All(char.IsDigit))
                        hasNonNumericContent = true;

                    bool intOk =
                        int.TryParse(
                            value,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out _);

                    bool bigIntOk =
                        long.TryParse(
                            value,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out _);

                    bool doubleOk =
                        double.TryParse(
                            value,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out _);

                    bool dateOk =
                        DateTime.TryParse(
                            value,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                            out _);

                    isPureInt &= intOk;
                    isPureBigInt &= bigIntOk;
                    isPureDouble &= doubleOk;
                    isPureDateTime &= dateOk;

                    // A value counts as text only when it fails all four parses; values that each
                    // parse somehow, but not all the same way, leave this flag false and are
                    // decided by the pure flags below.
                    if (!intOk && !bigIntOk && !doubleOk && !dateOk)
                    {
                        hasNonNumericContent = true;
                    }
                }

                // Empty or all-empty
                if (!hasValue)
                {
                    return "LONGTEXT";
                }

                // Mixed content -> text
                if (hasNonNumericContent)
                {
                    return "LONGTEXT";
                }

                // Strict typing order

                if (isPureDateTime && !isPureDouble)
                {
                    // Dates win only when not every value is also a double, so numeric values that
                    // the date parser also accepts stay numeric.
                    return "DATETIME";
                }

                // INTEGER needs every value inside the int range; a single 3000000000 moves the
                // column to BIGINT, and a single 1.5 to DOUBLE.
                if (isPureInt)
                {
                    return "INTEGER";
                }

                if (isPureBigInt)
                {
                    return "BIGINT";
                }

                if (isPureDouble)
                {
                    return "DOUBLE";
                }

                // Reached when the values all parse but share no single type, for example a mix of
                // long and date values.
                return "LONGTEXT";
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to determine Access data type for column '" + column.ColumnName + "'.",
                    ex
                );
            }
        }


        private OleDbType GetOleDbType(string accessType)
        {
            try
            {
                // Maps the type names GetAccessType returns to parameter types; any other name, in
                // any case, falls back to long Unicode text.
                switch (accessType.ToUpperInvariant())
                {
                    case "INTEGER":
                        return OleDbType.Integer;

                    case "BIGINT":
                        return OleDbType.BigInt;

                    case "DOUBLE":
                        return OleDbType.Double;

                    case "DATETIME":
                        return OleDbType.Date;

                    case "YESNO":
                        return OleDbType.Boolean;

                    case "LONGTEXT":
                    default:
                        return OleDbType.LongVarWChar;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Inserts every row with one prepared parameterised command inside one transaction; the
        /// column names must already match the Access table, which holds when CreateAccessTable ran
        /// first on this DataTable.
        /// </summary>
        private void InsertDataIntoAccess(
            OleDbConnection connection,
            string tableName,
            DataTable dataTable,
            Action<int, int>? progress)
        {
            try
            {
                int totalRows = dataTable.Rows.Count;

                // With no rows it returns before building SQL or opening a transaction, so
                // progress is never called.
                if (totalRows == 0)
                {
                    return;
                }

                string columnNames = string.Join(
                    ", ",
                    dataTable.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]")
                );

                // OLE DB binds ? placeholders by position, so parameters are added in column order
                // and their names do not matter.
                string placeholders = string.Join(
                    ", ",
                    Enumerable.Repeat("?", dataTable.Columns.Count)
                );

                string insertSql =
                    $"INSERT INTO [{tableName}] " +
                    $"({columnNames}) " +
                    $"VALUES ({placeholders})";

                using (OleDbCommand command = new OleDbCommand(insertSql, connection))
                {
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        // The type is inferred again from the same data, giving the same result
                        // CreateAccessTable put into the CREATE statement.
                        string accessType = GetAccessType(dataTable, column);
                        OleDbType oleType = GetOleDbType(accessType);

                        OleDbParameter parameter =
                            command.Parameters.Add("?", oleType);

                        if (oleType == OleDbType.LongVarWChar)
                        {
                            parameter.Size = -1;
                        }
                    }

                    // The CREATE TABLE ran before this transaction, so the table stays even if
                    // these inserts roll back.
                    var transaction = connection.BeginTransaction();

                    try
                    {
                        // OleDb requires a command on a connection with a pending transaction to
                        // carry that transaction, otherwise ExecuteNonQuery throws.
                        command.Transaction = transaction;

                        int rowIndex = 0;

                        try
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                ThrowIfStopped();

                                for (int colIndex = 0; colIndex < dataTable.Columns.Count; colIndex++)
                                {
                                    DataColumn column = dataTable.Columns[colIndex];

                                    // Recomputed per cell from the same data, so the converted
                                    // value always matches the parameter type bound above.
                                    string accessType =
                                        GetAccessType(dataTable, column);

                                    object converted =
                                        ConvertValueForAccess(
                                            row[colIndex],
                                            accessType
                                        );

                                    // Values are read by column position, matching the parameter
                                    // order.
                                    command.Parameters[colIndex].Value = converted;
                                }

                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (OleDbException exInsert)
                                {
                                    // The failing row's values, joined with " | ", go into the
                                    // message along with its 1-based number.
                                    string rowPreview = string.Join(
                                        " | ",
                                        row.ItemArray.Select(x => x?.ToString() ?? "")
                                    );

                                    throw new Exception(
                                        $"Failed to insert row {rowIndex + 1} of {totalRows}.\r\n" +
                                        $"Table: {tableName}\r\n" +
                                        $"Error: {exInsert.Message}\r\n" +
                                        $"Values: {rowPreview}",
                                        exInsert
                                    );
                                }

                                rowIndex++;

                                // Reports rows inserted so far and the total after each successful
                                // insert.
                                progress?.Invoke(rowIndex, totalRows);
                            }

                            transaction.Commit();
                        }
                        catch
                        {
                            // Any failure, including one from ThrowIfStopped, rolls back every row
                            // inserted into this table; a rollback error is ignored so the
                            // original exception is rethrown.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception)
                            {
                            }

                            throw;
                        }
                    }
                    finally
                    {
                        transaction?.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Converts a string value to a typed value consistent with the Access column type.
        /// </summary>
        private object ConvertValueForAccess(object value, string accessType)
        {
            try
            {
                // Null, DBNull and blank text all become DBNull.
                if (value == null || value == DBNull.Value)
                    return DBNull.Value;

                string text = value.ToString()?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(text))
                    return DBNull.Value;

                // Text columns get the trimmed string, so leading and trailing spaces of stored
                // values are lost.
                if (string.Equals(accessType, "LONGTEXT", StringComparison.OrdinalIgnoreCase))
                {
                    if (value is bool boolValue)
                        return boolValue ? "true" : "false";

                    return text;
                }

                // A value that fails its column's parse becomes DBNull instead of raising an
                // error.
                switch (accessType.ToUpperInvariant())
                {
                    case "INTEGER":
                        if (int.TryParse(text,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out int intValue))
                        {
                            return intValue;
                        }

                        return DBNull.Value;

                    case "BIGINT":
                        if (long.TryParse(text,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out long longValue))
                        {
                            return longValue;
                        }

                        return DBNull.Value;

                    case "DOUBLE":
                        // Thousands separators are accepted here, so "1,234.5" becomes 1234.5.
                        if (double.TryParse(
                            text,
                            System.Globalization.NumberStyles.Float |
                            System.Globalization.NumberStyles.AllowLeadingWhite |
                            System.Globalization.NumberStyles.AllowTrailingWhite |
                            System.Globalization.NumberStyles.AllowLeadingSign |
                            System.Globalization.NumberStyles.AllowDecimalPoint |
                            System.Globalization.NumberStyles.AllowThousands |
                            System.Globalization.NumberStyles.AllowExponent,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out double doubleValue))
                        {
                            return doubleValue;
                        }

                        return DBNull.Value;

                    case "DATETIME":
                        if (DateTime.TryParse(
                            text,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                            out DateTime dateValue))
                        {
                            return dateValue;
                        }

                        // If the invariant culture rejects the text, the current culture is tried,
                        // so the result can depend on the machine's regional settings.
                        if (DateTime.TryParse(
                            text,
                            System.Globalization.CultureInfo.CurrentCulture,
                            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                            out dateValue))
                            return dateValue;

                        return DBNull.Value;

                    default:
                        return text;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert value for Access.", ex);
            }
        }
        private string MakeValidAccessIdentifier(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return "Column";
                }

                StringBuilder sb = new StringBuilder();

                // Every character that is not a letter, digit or underscore becomes one
                // underscore, so "first name" gives first_name and "a-b.c" gives a_b_c; Unicode
                // letters such as é are kept.
                foreach (char c in name)
                {
                    if (char.IsLetterOrDigit(c) || c == '_')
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
                    result = "Column";
                }

                // Access identifiers cannot start with a digit
                if (char.IsDigit(result[0]))
                {
                    // "2nd" becomes "_2nd"; the prefix is added before truncation, so a name
                    // already at the limit loses its last character.
                    result = "_" + result;
                }

                // Enforce 64-character Access limit
                if (result.Length > AccessMaximumIdentifierLength)
                {
                    result = result.Substring(0, AccessMaximumIdentifierLength);
                }

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = "Column";
                }

                // Running the method again on its own result changes nothing, so the repeated
                // sanitizing in MakeUniqueColumnName and GetAccessChunkTableName is harmless.
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }


        private string MakeUniqueColumnName(DataTable table, string columnName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    columnName = "Column";
                }

                columnName = MakeValidAccessIdentifier(columnName);

                string baseName = columnName;
                int suffix = 1;

                // Suffixes count up from _1 and each is put on the base name: if name and name_1
                // exist the result is name_2; the base is trimmed just enough for base plus suffix
                // to fit the length limit.
                while (table.Columns.Contains(columnName))
                {
                    string suffixText = "_" + suffix.ToString();

                    int maxBaseLength = AccessMaximumIdentifierLength - suffixText.Length;

                    if (maxBaseLength < 1)
                    {
                        throw new Exception("Unable to generate a unique Access column name.");
                    }

                    string trimmedBase = baseName;

                    if (trimmedBase.Length > maxBaseLength)
                    {
                        trimmedBase = trimmedBase.Substring(0, maxBaseLength);
                    }

                    columnName = trimmedBase + suffixText;
                    suffix++;
                }

                return columnName;
            }
            catch (Exception)
            {
                throw;
            }
        }


        private List<DataTable> SplitDataTableForAccess(DataTable source, int maxColumns)
        {
            try
            {
                List<DataTable> result = new List<DataTable>();

                // A null or column-less source gives an empty list before maxColumns is checked.
                if (source == null || source.Columns.Count == 0)
                {
                    return result;
                }

                if (maxColumns <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(maxColumns));
                }

                int totalColumns = source.Columns.Count;

                // Cuts the columns into consecutive runs of maxColumns: 600 columns with
                // maxColumns 250 give chunks of columns 0-249, 250-499 and 500-599.
                for (int startColumn = 0; startColumn < totalColumns; startColumn += maxColumns)
                {
                    int endColumn = Math.Min(startColumn + maxColumns, totalColumns);

                    DataTable chunk = new DataTable();

                    for (int colIndex = startColumn; colIndex < endColumn; colIndex++)
                    {
                        DataColumn sourceColumn = source.Columns[colIndex];

                        string columnName = MakeValidAccessIdentifier(sourceColumn.ColumnName);
                        columnName = MakeUniqueColumnName(chunk, columnName);

                        DataColumn newColumn = new DataColumn(columnName, typeof(string));
                        chunk.Columns.Add(newColumn);
                    }

                    // Each chunk gets every source row in the same order, so row n of each chunk
                    // is the same record; no key column is added to join them.
                    foreach (DataRow sourceRow in source.Rows)
                    {
                        ThrowIfStopped();

                        DataRow newRow = chunk.NewRow();

                        int targetIndex = 0;

                        for (int colIndex = startColumn; colIndex < endColumn; colIndex++)
                        {
                            object value = sourceRow[colIndex];
                            // Values are copied as strings and DBNull stays DBNull.
                            newRow[targetIndex] = value != null && value != DBNull.Value ? value.ToString() ?? "" : DBNull.Value;
                            targetIndex++;
                        }

                        chunk.Rows.Add(newRow);
                    }

                    result.Add(chunk);
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds an Access-safe chunk table name.
        /// Example base: Session
        /// Chunk 1: Session
        /// Chunk 2: Session_2
        /// Chunk 3: Session_3
        /// </summary>
        private string GetAccessChunkTableName(string baseTableName, int chunkIndex)
        {
            try
            {
                // The index is zero-based: index 0 gets no suffix, index 1 gets _2, index 2 gets
                // _3.
                string suffix =
                    chunkIndex == 0
                    ? ""
                    : "_" + (chunkIndex + 1).ToString();

                // The base is trimmed so base plus suffix fits the identifier limit; a base
                // already at the limit keeps all but two characters when "_2" is added.
                int maxBaseLength =
                    AccessMaximumIdentifierLength - suffix.Length;

                if (maxBaseLength < 1)
                {
                    throw new Exception(
                        "Unable to create valid Access table name for '" + baseTableName + "'."
                    );
                }

                string tableName =
                    MakeValidAccessIdentifier(baseTableName);

                if (tableName.Length > maxBaseLength)
                {
                    tableName =
                        tableName.Substring(0, maxBaseLength);
                }

                string finalName =
                    tableName + suffix;

                finalName =
                    MakeValidAccessIdentifier(finalName);

                return finalName;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Writes one DataTable as one Access table or, when it has more than
        /// AccessSafeFieldsPerTable columns, as several tables of consecutive columns named base,
        /// base_2, base_3 and so on, each created and then filled.
        /// </summary>
        private void CreateAccessTablesAndInsertData(
            OleDbConnection connection,
            string baseTableName,
            DataTable dataTable,
            Action<int, int>? progress)
        {
            try
            {
                // A table with columns but no rows passes this check and produces empty Access
                // tables.
                if (dataTable == null || dataTable.Columns.Count == 0)
                {
                    throw new Exception(
                        "No columns available for Access table '" + baseTableName + "'."
                    );
                }

                baseTableName =
                    MakeValidAccessIdentifier(baseTableName);

                // Simple normal case
                if (dataTable.Columns.Count <= AccessSafeFieldsPerTable)
                {
                    CreateAccessTable(
                        connection,
                        baseTableName,
                        dataTable
                    );

                    InsertDataIntoAccess(
                        connection,
                        baseTableName,
                        dataTable,
                        progress
                    );

                    return;
                }

                List<DataTable> chunks =
                    SplitDataTableForAccess(
                        dataTable,
                        AccessSafeFieldsPerTable
                    );

                if (chunks.Count == 0)
                {
                    throw new Exception(
                        "Unable to split table '" + baseTableName + "'."
                    );
                }

                int totalRows = dataTable.Rows.Count;

                for (int i = 0; i < chunks.Count; i++)
                {
                    // Checked between chunks; chunks already inserted stay committed when a later
                    // one is stopped or fails.
                    ThrowIfStopped();

                    DataTable chunk = chunks[i];

                    string chunkTableName =
                        GetAccessChunkTableName(
                            baseTableName,
                            i
                        );

                    CreateAccessTable(
                        connection,
                        chunkTableName,
                        chunk
                    );

                    // Progress spans all chunks: with 100 rows in 3 chunks, row 40 of the second
                    // chunk (i = 1) reports 140 of 300.
                    int localStart = i * totalRows;

                    InsertDataIntoAccess(
                        connection,
                        chunkTableName,
                        chunk,
                        (current, total) =>
                        {
                            int combined = localStart + current;
                            int combinedTotal = totalRows * chunks.Count;

                            progress?.Invoke(
                                combined,
                                combinedTotal
                            );
                        }
                    );
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

    }
}
