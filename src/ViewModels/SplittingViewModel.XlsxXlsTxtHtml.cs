/*
 * Converts a JSON file's tables into XLSX, XLS, plain-text or HTML output for SplittingViewModel.
 * Each converter starts from GetJsonTables, keeps only tables that have rows, and reports progress
 * as (done, total) through the supplied callback; under _isDemoVersion the Excel and TXT paths cap
 * the rows written at DemoRowLimit. The two Excel paths share CreateJsonWorkbook, which builds one
 * worksheet per table and differs only in whether values are written typed or as text. The TXT
 * path lays tables out with GetColumnWidths, BuildTableBorder and BuildTableRow, while the HTML
 * path writes tables or, when no table has columns, the raw file text in a pre block.
 * ThrowIfStopped is called between steps, and each converter rethrows OperationCanceledException
 * and InvalidOperationException unchanged while wrapping IO and other failures in an
 * InvalidOperationException that names the input file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using Aspose.Cells;
using PstSplit.Core;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        //
        // JSON conversion method (to XLSX)
        //
        private void ConvertJsonToXlsx(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)

        {
            // Reads and filters the tables here only to validate them. CreateJsonWorkbook below
            // reads the same file again and applies the same filter before it builds the sheets.
            try
            {
                // Check if the operation was cancelled before starting.
                ThrowIfStopped();
                var result = GetJsonTables(jsonFile);
                if (result == null || result.Tables == null || result.Tables.Count == 0)
                    throw new InvalidOperationException("No JSON tables found.");
                // Null tables and tables with no rows are dropped, so a file whose tables are all
                // empty fails with the second message rather than the first.
                var tables = result.Tables.Where(x => x != null && x.Rows != null && x.Rows.Count > 0).ToList();
                if (tables.Count == 0)
                    throw new InvalidOperationException("No JSON records found.");
                // XLSX supports a maximum of 1,048,575 records per sheet.
                if (!_isDemoVersion)
                {
                    // Each table is checked on its own because each becomes its own sheet; the sum
                    // across tables is not limited. One header row plus 1,048,575 records fills
                    // the 1,048,576 rows an XLSX sheet holds. Demo runs skip this check, since
                    // CreateJsonWorkbook caps their rows at DemoRowLimit.
                    foreach (var table in tables)
                    {
                        if (table.Rows.Count > 1048575)
                        {
                            throw new InvalidOperationException(
                                $"XLSX format supports a maximum of {1048575:N0} JSON records per sheet. " +
                            $"Table '{table.Name}' contains {table.Rows.Count:N0} records.");
                        }
                    }
                }
                // preserveTimezone: false makes CreateJsonWorkbook write typed cells (numbers,
                // booleans, dates) through PutJsonObjectValue. The using declaration disposes the
                // workbook once Save returns or throws.
                using var workbook = CreateJsonWorkbook(jsonFile, progress, preserveTimezone: false);
                // A stop requested while the workbook was being built is honoured before Save, so
                // a cancelled run writes nothing to outputFile from this method.
                ThrowIfStopped();
                workbook.Save(outputFile, SaveFormat.Xlsx);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, ahead of the general Exception catch that would
                // otherwise wrap it.
                throw;
            }
            catch (IOException ex)
            {
                // An IOException raised while reading the JSON or saving the workbook is wrapped
                // with the input file name.
                throw new InvalidOperationException(
                    "File operation failed while creating XLSX from '" +
                    Path.GetFileName(jsonFile) + "' to XLSX.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                // Validation messages raised above, and those coming from CreateJsonWorkbook, pass
                // through unwrapped so the user sees them as written.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to XLSX.",
                    ex);
            }
        }

        //
        // JSON value conversion for Excel text output
        //
        private string ConvertJsonValueToExcelText(object? value)
        {
            // Turns one value into the text the XLS path stores, so dates keep a fixed invariant
            // layout instead of the machine's regional format.
            try
            {
                if (value == null)
                    return string.Empty;

                // A DateTimeOffset keeps its offset in the text, for example 2024-01-05 13:45:00
                // +02:00, because a stored Excel date value carries no offset.
                if (value is DateTimeOffset dateTimeOffsetValue)
                {
                    return dateTimeOffsetValue.ToString(
                        "yyyy-MM-dd HH:mm:ss zzz",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                // A DateTime is written without offset or Kind, so a UTC value and a local value
                // with the same clock time give the same text.
                if (value is DateTime dateTimeValue)
                {
                    return dateTimeValue.ToString(
                        "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture);
                }
                // Everything else, numbers and booleans included, goes through the invariant
                // culture, so a double 1.5 becomes "1.5" on every locale and a bool becomes
                // "True". The result is always text, never a numeric cell.
                return Convert.ToString(
                    value,
                    System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON value for XLS.",
                    ex);
            }
        }

        //
        // JSON workbook creation
        //
        private Workbook CreateJsonWorkbook(
            string jsonFile,
            Action<int, int>? progress,
            bool preserveTimezone)

        {
            // Returns an unsaved workbook with one worksheet per table that has rows. The caller
            // owns it and must dispose it, as both Excel converters do with using.
            try
            {
                ThrowIfStopped();
                // The file is re-read and re-filtered with the same rules as the converters, so
                // these checks also hold for any direct caller.
                var result = GetJsonTables(jsonFile);
                if (result == null || result.Tables == null || result.Tables.Count == 0)
                    throw new InvalidOperationException("No JSON tables found.");
                var tables = result.Tables.Where(x => x != null && x.Rows != null && x.Rows.Count > 0).ToList();
                if (tables.Count == 0)
                    throw new InvalidOperationException("No JSON records found.");
                //
                // Count total Rows
                //
                int totalRows_d = tables.Sum(x => x.Rows.Count);
                if (totalRows_d == 0)
                    throw new InvalidOperationException("No JSON records found.");
                // totalRows is the denominator passed to progress. Under the demo cap it is the
                // smaller of DemoRowLimit and the sum, so the bar ends full even when rows are
                // cut. For example, tables of 3 and 5 rows outside demo give 8, and progress runs
                // from (1,8) to (8,8).
                int totalRows = _isDemoVersion ? Math.Min(DemoRowLimit, totalRows_d) : totalRows_d;
                var workbook = new Workbook();
                // Makes sure Worksheets[0] exists for the first table, whatever the new workbook
                // starts with.
                if (workbook.Worksheets.Count == 0)
                    workbook.Worksheets.Add();
                // written counts rows across all tables, not per sheet, so the demo cap applies to
                // the whole workbook and progress keeps rising from one table to the next.
                int written = 0;
                for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
                {
                    ThrowIfStopped();
                    // Once the cap is reached no further sheets are created, so later tables are
                    // absent rather than appearing as empty sheets.
                    if (_isDemoVersion && written >= DemoRowLimit)
                        break;
                    var table = tables[tableIndex];
                    Worksheet sheet;
                    // The first table reuses the existing sheet; each later one gets a new sheet,
                    // fetched by the index that Add returns.
                    if (tableIndex == 0)
                    {
                        sheet = workbook.Worksheets[0];
                    }
                    else
                    {
                        var index = workbook.Worksheets.Add();
                        sheet = workbook.Worksheets[index];
                    }
                    // The current sheet is already in the collection, so its present name also
                    // takes part in the duplicate check inside GetSafeWorksheetName.
                    sheet.Name = GetSafeWorksheetName(table.Name, workbook);
                    //
                    // Columns
                    //
                    var columns = new List<string>();
                    // Columns are the union of keys over all rows, in first-seen order and merged
                    // case-insensitively, so keys Name and name give one column spelled Name.
                    // Cells are later looked up with that first spelling, so a row that spells the
                    // key differently is matched only if its own dictionary ignores case.
                    var columnSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in table.Rows)
                    {
                        ThrowIfStopped();
                        foreach (var key in row.Keys)
                        {
                            if (columnSet.Add(key))
                                columns.Add(key);
                        }
                    }
                    // A table whose rows have no keys leaves its named sheet without header or
                    // data, and adds nothing to written or progress.
                    if (columns.Count == 0)
                        continue;
                    //
                    // Header
                    //
                    var cells = sheet.Cells;
                    for (int col = 0; col < columns.Count; col++)
                    {
                        ThrowIfStopped();
                        // Row 0 holds the header, so data rows start at row 1 (excelRow =
                        // currentRow + 1).
                        cells[0, col].PutValue(columns[col]);
                    }
                    //
                    // Header style
                    //
                    var style = workbook.CreateStyle();
                    style.Font.IsBold = true;
                    style.ForegroundColor = System.Drawing.Color.LightGray;
                    style.Pattern = BackgroundType.Solid;
                    style.HorizontalAlignment = TextAlignmentType.Center;
                    // The StyleFlag limits ApplyStyle to bold, shading and alignment, leaving
                    // other formatting of the header cells unchanged.
                    var styleFlag = new StyleFlag
                    {
                        FontBold = true,
                        CellShading = true,
                        HorizontalAlignment = true
                    };
                    // The range is one row high and columns.Count wide, starting at the first
                    // cell: exactly the header row.
                    sheet.Cells.CreateRange(0, 0, 1, columns.Count)
                        .ApplyStyle(style, styleFlag);
                    //
                    // Rows
                    //
                    int currentRow = 0;
                    foreach (var row in table.Rows)
                    {
                        ThrowIfStopped();
                        // The cap is checked per row, so the table being written when the limit is
                        // hit is cut mid-way. It still gets its header, frozen first row and
                        // column fitting below.
                        if (_isDemoVersion && written >= DemoRowLimit)
                            break;
                        int excelRow = currentRow + 1;
                        for (int col = 0; col < columns.Count; col++)
                        {
                            ThrowIfStopped();
                            var key = columns[col];
                            // A key missing from this row leaves the cell empty; no placeholder is
                            // written.
                            if (row.TryGetValue(key, out object? value))
                            {
                                // preserveTimezone selects the writer. When true, every value is
                                // written as invariant text via ConvertJsonValueToExcelText (the
                                // XLS path). When false, typed values are written via
                                // PutJsonObjectValue (the XLSX path).
                                if (preserveTimezone)
                                {
                                    cells[excelRow, col].PutValue(
                                        ConvertJsonValueToExcelText(value));
                                }
                                else
                                {
                                    //
                                    // Numeric, Boolean, and DateTime
                                    //
                                    PutJsonObjectValue(cells[excelRow, col], value);
                                }
                            }
                        }
                        // currentRow is per sheet and sets the Excel row, while written spans all
                        // sheets and drives both the demo cap and progress.
                        currentRow++;
                        written++;
                        if (progress != null)
                            progress(written, totalRows);
                    }
                    //
                    // Freeze header
                    //
                    sheet.FreezePanes(1, 0, 1, 0);
                    //
                    // Auto-fit columns
                    //
                    for (int col = 0; col < columns.Count; col++)
                    {
                        ThrowIfStopped();
                        // AutoFitColumn sizes each column to its content; any width that ends up
                        // above 60 is then set back to 60.
                        sheet.AutoFitColumn(col);
                        //
                        // Optional maximum width
                        // 
                        if (sheet.Cells.GetColumnWidth(col) > 60)
                            sheet.Cells.SetColumnWidth(col, 60);
                    }
                }
                // A final stop check after the last sheet, so a stop during column fitting is not
                // returned as a finished workbook.
                ThrowIfStopped();
                return workbook;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                // Its own validation messages pass through unchanged; other errors, such as those
                // from the spreadsheet library, are wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create workbook from JSON.",
                    ex);
            }
        }

        //
        // Writes JSON value
        //
        private void PutJsonObjectValue(
            Cell cell,
            object? value)

        {
            // Keeps numbers, booleans and dates as typed cell values, and writes anything else as
            // text unless it parses as a year-first date.
            try
            {
                ThrowIfStopped();
                if (value == null)
                {
                    cell.PutValue("");
                    return;
                }
                // The checks run in order and the first match returns. Types not listed here, such
                // as uint, ulong or char, fall through to the text path below.
                if (value is bool boolValue)
                {
                    cell.PutValue(boolValue);
                    return;
                }
                if (value is byte byteValue)
                {
                    cell.PutValue(byteValue);
                    return;
                }
                if (value is short shortValue)
                {
                    cell.PutValue(shortValue);
                    return;
                }
                if (value is int intValue)
                {
                    cell.PutValue(intValue);
                    return;
                }
                if (value is long longValue)
                {
                    cell.PutValue(longValue);
                    return;
                }
                if (value is float floatValue)
                {
                    cell.PutValue(floatValue);
                    return;
                }
                if (value is double doubleValue)
                {
                    cell.PutValue(doubleValue);
                    return;
                }
                if (value is decimal decimalValue)
                {
                    cell.PutValue(decimalValue);
                    return;
                }
                // A DateTime gets number format 14 on the cell's style, and parsed date strings
                // below get the same change, so typed and parsed dates display alike.
                if (value is DateTime dateTimeValue)
                {
                    cell.PutValue(dateTimeValue);
                    var style = cell.GetStyle();
                    style.Number = 14;
                    cell.SetStyle(style);
                    return;
                }
                //
                // String, with attempts to parse DateTime
                //
                var textValue = value.ToString() ?? "";
                // only a date written year first, such as 2024-01-05, kept at the time it gives
                if (textValue.Length >= 10 && textValue[4] == '-' && DateTime.TryParse(
                        textValue,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var parsedDate))
                {
                    // The length test and the dash at index 4 run before TryParse, so short
                    // strings and values such as 05/01/2024 or 12.5 stay text without a parse
                    // attempt; 1234-abcdefg passes those tests, fails TryParse and also stays
                    // text. RoundtripKind keeps a trailing Z as UTC, so 2024-01-05T10:00:00Z is
                    // stored as 10:00 rather than shifted to local time.
                    cell.PutValue(parsedDate);
                    var style = cell.GetStyle();
                    style.Number = 14;
                    cell.SetStyle(style);
                    return;
                }
                // Strings that fail the date test, and any type not matched above, are written as
                // the text ToString gave.
                cell.PutValue(textValue);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to write JSON value to spreadsheet cell.",
                    ex);
            }
        }

        //
        // Safe worksheet name for Excel
        //
        private string GetSafeWorksheetName(
            string tableName,
            Workbook workbook)

        {
            try
            {
                // A null, empty or blank name falls back to Table before any cleaning.
                string name = string.IsNullOrWhiteSpace(tableName)
                    ? "Table"
                    : tableName;
                //
                // Invalid characters
                //
                name = System.Text.RegularExpressions.Regex.Replace(
                    name,
                    @"[\\\/\?\*\[\]\:]",
                    "_");
                //
                // Excel worksheet-name limit
                //
                if (string.IsNullOrWhiteSpace(name))
                    name = "Table";
                // Excel sheet names are limited to 31 characters and cannot contain the characters
                // the replacement above turns into underscores, so Q1/Q2 becomes Q1_Q2.
                if (name.Length > 31)
                    name = name.Substring(0, 31);
                //
                // Avoid duplicate worksheet names
                //
                string baseName = name;
                // Suffixes start at _2, so the first clash with Orders gives Orders_2, then
                // Orders_3 and so on. The match ignores case, so orders also clashes with Orders.
                int index = 2;
                while (workbook.Worksheets.Any(x =>
                    string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    string suffix = "_" + index.ToString();
                    // The base is shortened so that base plus suffix stays within 31 characters. A
                    // 31-character base keeps its first 29 characters with _2 and its first 28
                    // with _10. Each suffix is added to the untruncated baseName, so suffixes
                    // never stack as _2_3.
                    int maximumBaseLength = 31 - suffix.Length;
                    string truncatedBaseName =
                        baseName.Length > maximumBaseLength
                            ? baseName.Substring(0, maximumBaseLength)
                            : baseName;
                    name = truncatedBaseName + suffix;
                    index++;
                }
                return name;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create a valid worksheet name.",
                    ex);
            }
        }

        //
        // JSON conversion method (to XLS)
        //
        private void ConvertJsonToXls(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)

        {
            // Follows ConvertJsonToXlsx but with the XLS row limit and text cells: the workbook is
            // built with preserveTimezone: true, so every value, dates included, is stored as
            // invariant text.
            try
            {
                ThrowIfStopped();
                var result = GetJsonTables(jsonFile);
                if (result == null || result.Tables == null || result.Tables.Count == 0)
                    throw new InvalidOperationException("No JSON tables found.");
                var tables = result.Tables.Where(x => x != null && x.Rows != null && x.Rows.Count > 0).ToList();
                if (tables.Count == 0)
                    throw new InvalidOperationException("No JSON records found.");
                //
                // Validate the XLS worksheet limit (65,535 records per worksheet table).
                //
                if (!_isDemoVersion)
                {
                    // One header row plus 65,535 records fills the 65,536 rows of an XLS sheet.
                    // The check is per table because each table is its own sheet, and demo runs
                    // skip it.
                    foreach (var table in tables)
                    {
                        if (table.Rows.Count > 65535)
                        {
                            throw new InvalidOperationException(
                                $"XLS format supports a maximum of {65535:N0} JSON records per sheet. " +
                                $"Table '{table.Name}' contains {table.Rows.Count:N0} records.");
                        }
                    }
                }
                using var workbook = CreateJsonWorkbook(jsonFile, progress, preserveTimezone: true);
                ThrowIfStopped();
                // SaveFormat.Excel97To2003 writes the binary .xls format, and only after the last
                // stop check has passed.
                workbook.Save(outputFile, SaveFormat.Excel97To2003);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "File operation failed while creating XLS from '" +
                    Path.GetFileName(jsonFile) +
                    "'.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to XLS.",
                    ex);
            }
        }

        //
        // JSON conversion method (to TXT)
        //
        private void ConvertJsonToTxt(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)

        {
            // Writes each table as a bordered, fixed-width text grid with one record per line. All
            // of a table's rows are converted before any of that table is written, because the
            // column widths depend on every value.
            try
            {
                ThrowIfStopped();
                var result = GetJsonTables(jsonFile);
                if (result == null || result.Tables == null || result.Tables.Count == 0)
                    throw new InvalidOperationException("No JSON tables found.");
                var tables = result.Tables.Where(x => x != null && x.Rows != null && x.Rows.Count > 0).ToList();
                if (tables.Count == 0)
                    throw new InvalidOperationException("No JSON records found.");
                int totalRows_d = tables.Sum(x => x.Rows.Count);
                // As in CreateJsonWorkbook, the demo cap counts rows across all tables, and
                // totalRows is capped too so progress ends full.
                int totalRows = _isDemoVersion ? Math.Min(DemoRowLimit, totalRows_d) : totalRows_d;
                int processedRows = 0;
                // The file is created or overwritten up front (append is false), and
                // UTF8Encoding(false) writes no byte-order mark. Text already written before a
                // stop or failure stays in the file.
                using var writer = new StreamWriter(outputFile,false,new UTF8Encoding(false));
                foreach (var table in tables)
                {
                    ThrowIfStopped();
                    if (_isDemoVersion && processedRows >= DemoRowLimit)
                        break;
                    // Collect all JSON column names
                    var columns = new List<string>();

                    // Rows converted to lists of text values
                    var convertedRows =
                        new List<List<string>>();

                    // Columns are matched case-sensitively through List.Contains, unlike the Excel
                    // and HTML paths, so Name and name become two columns. Null rows and empty
                    // keys are skipped.
                    foreach (var sourceRow in table.Rows)
                    {
                        ThrowIfStopped();
                        if (sourceRow == null)
                            continue;
                        foreach (var key in sourceRow.Keys)
                        {
                            if (string.IsNullOrEmpty(key))
                                continue;
                            if (!columns.Contains(key))
                                columns.Add(key);
                        }
                    }

                    // JSON table has no rows
                    // or no valid column found.
                    if (columns.Count == 0)
                    {
                        //
                        // Write table name and skip to the next table.
                        //
                        writer.WriteLine("Table: " + table.Name);
                        writer.WriteLine();
                        continue;
                    }
                    //
                    // Convert each row to text values.
                    //
                    foreach (var sourceRow in table.Rows)
                    {
                        ThrowIfStopped();
                        if (sourceRow == null)
                            continue;
                        // The cap check sits inside the row loop, so the table that reaches the
                        // limit is still written, holding only the rows converted so far.
                        if (_isDemoVersion && processedRows >= DemoRowLimit)
                            break;
                        var row =
                            new List<string>();

                        foreach (var column in columns)
                        {
                            ThrowIfStopped();
                            try
                            {
                                // Values use plain ToString, not the invariant culture of the
                                // Excel paths, and then pass through EscapeTxtValue. A missing key
                                // becomes an empty field.
                                if (sourceRow.TryGetValue(column, out object? value))
                                {
                                    row.Add(
                                        EscapeTxtValue(
                                            value?.ToString() ?? ""));
                                }
                                else
                                {
                                    row.Add("");
                                }
                            }
                            catch (Exception)
                            {
                                // A value whose lookup or ToString throws becomes an empty field
                                // instead of failing the whole conversion.
                                row.Add("");
                            }
                        }

                        convertedRows.Add(row);
                        processedRows++;

                        if (progress != null)
                            progress(processedRows, totalRows);
                    }

                    //
                    // Compute column widths.
                    //
                    writer.WriteLine("Table: " + table.Name);

                    // Widths cover both header names and converted values, so the header row and
                    // every data row pad to the same width.
                    var columnWidths =
                        GetColumnWidths(columns, convertedRows);

                    //
                    // Build borders
                    //
                    var tableBorder =
                        BuildTableBorder(columnWidths);

                    //
                    // Write the table with borders.
                    //
                    writer.WriteLine(tableBorder);

                    // For columns Id and Name and one row of 1 and Ann, the widths are 2 and 4 and
                    // the output lines are +----+------+, | Id | Name |, +----+------+, | 1  | Ann
                    // |, +----+------+, followed by a blank line.
                    writer.WriteLine(
                        BuildTableRow(columns, columnWidths));

                    writer.WriteLine(tableBorder);

                    foreach (var row in convertedRows)
                    {
                        ThrowIfStopped();

                        writer.WriteLine(
                            BuildTableRow(row, columnWidths));
                    }

                    writer.WriteLine(tableBorder);

                    writer.WriteLine();
                }

                writer.Flush();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "File operation failed while converting '" +
                    Path.GetFileName(jsonFile) +
                    "' to TXT.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to TXT.",
                    ex);
            }
        }

        //
        // Compute column widths and make tables.
        // 
        private List<int> GetColumnWidths(
            List<string> columnNames,
            List<List<string>> rows)
        {
            // Each width starts at the header's length (at least 1) and grows to the longest value
            // in that column, counted in string characters. For example, header Id with values 1
            // and 1234 gives width 4.
            try
            {
                var columnWidths =
                    columnNames
                        .Select(x => Math.Max(1, x?.Length ?? 0))
                        .ToList();
                foreach (var row in rows)
                {
                    for (int i = 0; i < row.Count; i++)
                    {
                        // A row longer than the header list gets extra widths appended. Rows built
                        // by ConvertJsonToTxt hold exactly one value per column, so for them this
                        // branch is not taken.
                        if (i >= columnWidths.Count)
                        {
                            columnWidths.Add(
                                Math.Max(1, row[i]?.Length ?? 0));
                        }
                        else
                        {
                            columnWidths[i] =
                                Math.Max(
                                    columnWidths[i],
                                    row[i]?.Length ?? 0);
                        }
                    }
                }
                return columnWidths;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to calculate TXT table column widths.",
                    ex);
            }
        }

        //
        // Build table borders.
        //
        private string BuildTableBorder(
            List<int> columnWidths)
        {
            try
            {
                // Each column gets width + 2 dashes, matching the single space of padding on each
                // side in BuildTableRow, so borders and rows line up; widths 2 and 4 give
                // +----+------+.
                var sb = new StringBuilder();

                sb.Append("+");

                foreach (var width in columnWidths)
                {
                    sb.Append(
                        new string(
                            '-',
                            width + 2));

                    sb.Append("+");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to build TXT table border.",
                    ex);
            }
        }

        //
        // Build table rows
        //
        private string BuildTableRow(
            List<string> values,
            List<int> columnWidths)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("|");
                // The loop runs over widths, not values: missing values print as blank padding,
                // and values past the last width are dropped. PadRight never shortens a value, so
                // the widths passed in must already cover every value, as GetColumnWidths ensures.
                for (int i = 0; i < columnWidths.Count; i++)
                {
                    string value =
                        i < values.Count
                            ? values[i] ?? ""
                            : "";
                    sb.Append(" ");
                    sb.Append(
                        value.PadRight(columnWidths[i]));
                    sb.Append(" |");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to build TXT table row.",
                    ex);
            }
        }

        //
        // Escape table values.
        //
        private string EscapeTxtValue(string value)
        {
            try
            {
                // Pipe, tab, CR and LF are each replaced by one space, so a|b keeps its length as
                // "a b" and cannot add a column separator; a CRLF pair becomes two spaces.
                if (value == null)
                    return "";
                // Keep one row per output line
                // and avoid breaking the table format.
                return value
                    .Replace("|", " ")
                    .Replace("\t", " ")
                    .Replace("\r", " ")
                    .Replace("\n", " ");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to escape TXT value.",
                    ex);
            }
        }

        //
        // JSON conversion method (to HTML)
        // 
        private void ConvertJsonToHtml(
            string jsonFile,
            string outputFile,
            Action<int, int> progress)

        {
            // Builds the whole page in a StringBuilder and writes it with a single
            // File.WriteAllText at the end, so the output file is written only once the page is
            // complete. Unlike the other converters, it does not reject a file that yields no
            // tables.
            try
            {
                ThrowIfStopped();

                // Read JSON
                JsonConversionResult jsonResult;

                try
                {
                    // The bare catch takes every exception from GetJsonTables and falls back to an
                    // empty result, which sends the file to the raw-text branch below.
                    jsonResult = GetJsonTables(jsonFile);
                }
                catch
                {
                    //
                    // Large or unusual JSON can still be converted
                    // as raw text below.
                    //
                    jsonResult = new JsonConversionResult();
                }

                // Checked again after the read, because the bare catch above does not let
                // cancellation through.
                ThrowIfStopped();

                //
                // Total records
                //
                int totalRecords =
                    jsonResult.Tables?.Sum(x => x.Rows?.Count ?? 0) ?? 0;

                // totalRecords is the sum of row counts over all tables; this method applies no
                // demo cap and writes every row.
                int processedRecords = 0;

                //
                // HTML
                //
                var html = new StringBuilder();

                // The style block sets up a collapsed, bordered table layout and a wrapping pre
                // block for the raw-JSON fallback.
                html.AppendLine("<!DOCTYPE html>");
                html.AppendLine("<html>");
                html.AppendLine("<head>");
                html.AppendLine("<meta charset=\"UTF-8\">");
                html.AppendLine("<style>");
                html.AppendLine("body{font-family:Arial,sans-serif;margin:12px;font-size:14px;}");
                html.AppendLine("h2{margin:18px 0 8px 0;font-size:22px;}");
                html.AppendLine("table{border-collapse:collapse;margin-bottom:28px;}");
                html.AppendLine("th,td{border:1px solid #999;padding:3px 5px;text-align:left;}");
                html.AppendLine("th{font-weight:bold;}");
                html.AppendLine("pre{white-space:pre-wrap;word-wrap:break-word;background:#f5f5f5;padding:12px;border:1px solid #999;}");
                html.AppendLine("</style>");
                html.AppendLine("</head>");
                html.AppendLine("<body>");

                // hasTables becomes true only once a table with at least one column is written,
                // and it decides whether the raw-JSON fallback runs.
                bool hasTables = false;

                if (jsonResult.Tables != null)
                {
                    foreach (var table in jsonResult.Tables)
                    {
                        ThrowIfStopped();

                        if (table.Rows == null || table.Rows.Count == 0)
                            continue;

                        // Column keys are compared case-insensitively, so Name and name give a
                        // single column.
                        var columns =
                            table.Rows
                                .SelectMany(x => x.Keys)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                        if (columns.Count == 0)
                            continue;

                        hasTables = true;

                        html.Append("<h2>Table: ");
                        // Table names, headers and cell text all go through HtmlEncode, so
                        // characters such as < or & in the JSON show as text instead of being read
                        // as markup.
                        html.Append(HtmlEncode(table.Name));
                        html.AppendLine("</h2>");

                        html.AppendLine("<table>");
                        html.AppendLine("<thead>");
                        html.AppendLine("<tr>");

                        foreach (var column in columns)
                        {
                            html.Append("<th>");
                            html.Append(HtmlEncode(column));
                            html.Append("</th>");
                        }

                        html.AppendLine("</tr>");
                        html.AppendLine("</thead>");

                        html.AppendLine("<tbody>");

                        foreach (var row in table.Rows)
                        {
                            ThrowIfStopped();

                            html.AppendLine("<tr>");

                            foreach (var column in columns)
                            {
                                html.Append("<td>");

                                // A missing key or a null value leaves the cell empty. A JSON null
                                // that arrives as a JsonElement of kind Null reaches the switch's
                                // default case below and also gives empty text.
                                if (row.TryGetValue(column, out var value) && value != null)
                                {
                                    string text;

                                    //
                                    // JSON primitive values arrive here as JsonElement.
                                    //
                                    // For example:
                                    //
                                    //  "Nick Name"
                                    //  14
                                    //  true
                                    //  null
                                    //
                                    // The quotation marks must be removed before
                                    // HTML encoding. Otherwise the generated HTML
                                    // will show text such as:
                                    //
                                    //      &quot;Nick Name&quot;
                                    //
                                    // instead of:
                                    //
                                    //      Nick Name
                                    //
                                    if (value is System.Text.Json.JsonElement element)
                                    {
                                        switch (element.ValueKind)
                                        {
                                            case System.Text.Json.JsonValueKind.Object:
                                            case System.Text.Json.JsonValueKind.Array:

                                                //
                                                // Nested JSON object/array.
                                                // Preserve the raw JSON text.
                                                //
                                                text = element.GetRawText();
                                                break;

                                            case System.Text.Json.JsonValueKind.String:

                                                //
                                                // String evaluated from JSON.
                                                // Quotation marks are removed
                                                // and escape sequences are restored.
                                                //
                                                text = element.GetString() ?? string.Empty;
                                                break;

                                            case System.Text.Json.JsonValueKind.Number:

                                                // Preserve the raw numeric representation.
                                                text = element.GetRawText();
                                                break;

                                            case System.Text.Json.JsonValueKind.True:
                                                text = "true";
                                                break;

                                            case System.Text.Json.JsonValueKind.False:
                                                text = "false";
                                                break;

                                            // Null and Undefined kinds end here and give an empty
                                            // cell.
                                            default:
                                                text = string.Empty;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // Any other object is formatted with the invariant
                                        // culture, so a double 1.5 prints as 1.5 on every locale
                                        // and a bool prints as True.
                                        text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                                    }
                                    html.Append(HtmlEncode(text));
                                }

                                html.Append("</td>");
                            }

                            html.AppendLine("</tr>");

                            // processedRecords rises once per written row and is shared across
                            // tables, so progress continues from one table to the next.
                            processedRecords++;

                            if (progress != null)
                                progress(processedRecords, totalRecords);
                        }

                        html.AppendLine("</tbody>");
                        html.AppendLine("</table>");
                    }
                }

                //
                // No tabular JSON found.
                // Preserve raw JSON.
                //
                if (!hasTables)
                {
                    ThrowIfStopped();

                    // The fallback reads the input file again as UTF-8 text and places it,
                    // encoded, in a single pre block; progress is then reported as 1 of 1.
                    string rawJson =
                        File.ReadAllText(
                            jsonFile,
                            Encoding.UTF8);

                    html.AppendLine("<h2>JSON Data</h2>");

                    html.Append("<pre>");

                    html.Append(
                        HtmlEncode(rawJson));

                    html.AppendLine("</pre>");

                    totalRecords = 1;
                    processedRecords = 1;

                    if (progress != null)
                        progress(processedRecords, totalRecords);
                }

                html.AppendLine("</body>");
                html.AppendLine("</html>");

                // Written as UTF-8, matching the meta charset declared in the head.
                File.WriteAllText(
                    outputFile,
                    html.ToString(),
                    Encoding.UTF8);

                //
                // Final progress
                //
                if (progress != null)
                    progress(processedRecords, totalRecords);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "File operation failed while converting '" +
                    Path.GetFileName(jsonFile) +
                    "' to HTML.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to convert JSON file '" +
                    Path.GetFileName(jsonFile) +
                    "' to HTML.",
                    ex);
            }
        }

        //
        // Create HTML table
        // 
        private string CreateHtmlTable(
            string tableName,
            List<Dictionary<string, string>> rows)

        {
            // Builds one heading-and-table fragment, with no page wrapper, from rows whose values
            // are already strings; null or empty rows give an empty string. Columns are collected
            // case-sensitively with List.Contains in first-seen order, and a row missing a column
            // gets an empty cell.
            try
            {
                if (rows == null || rows.Count == 0)
                    return string.Empty;
                var html = new StringBuilder();
                var columns = new List<string>();
                foreach (var row in rows)
                {
                    foreach (var key in row.Keys)
                    {
                        if (!columns.Contains(key))
                            columns.Add(key);
                    }
                }
                html.Append("<h2>Table: ");
                html.Append(HtmlEncode(tableName));
                html.AppendLine("</h2>");
                html.AppendLine("<table>");
                html.AppendLine("<thead>");
                html.AppendLine("<tr>");
                foreach (var column in columns)
                {
                    html.Append("<th>");
                    html.Append(HtmlEncode(column));
                    html.AppendLine("</th>");
                }
                html.AppendLine("</tr>");
                html.AppendLine("</thead>");
                html.AppendLine("<tbody>");
                foreach (var row in rows)
                {
                    html.AppendLine("<tr>");
                    foreach (var column in columns)
                    {
                        html.Append("<td>");
                        if (row.TryGetValue(column, out string? value))
                            html.Append(HtmlEncode(value));
                        html.AppendLine("</td>");
                    }
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</tbody>");
                html.AppendLine("</table>");
                return html.ToString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to create HTML table '" + tableName + "'.",
                    ex);
            }
        }

        //
        // Differentiate JSON type
        //
        private string GetJsonValue(JsonElement value)
        {
            try
            {
                // Maps a JsonElement to display text: strings without their quotes, true and false
                // in lower case, numbers through ToString, and null as empty text. Objects, arrays
                // and other kinds go through JsonElement.ToString.
                switch (value.ValueKind)
                {
                    case JsonValueKind.String:
                        return value.GetString() ?? string.Empty;
                    case JsonValueKind.True:
                        return "true";
                    case JsonValueKind.False:
                        return "false";
                    case JsonValueKind.Number:
                        // For a Number element, ToString returns the number as written in the
                        // JSON, so 1.50 stays 1.50.
                        return value.ToString();
                    case JsonValueKind.Null:
                        return string.Empty;
                    default:
                        return value.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to read JSON value.",
                    ex);
            }
        }

        // 
        // HTML Encoding
        //
        private string HtmlEncode(string? value)
        {
            // Null becomes empty text before encoding, so callers can pass values straight from
            // lookups.
            return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
        }

        //
        // Table creation
        // 
        private string CreateTable(
            string tableName,
            JsonElement array,
            ref int processedRecords,
            int totalRecords,
            Action<int, int>? progress)

        {
            // Renders a JSON array as an HTML table, then renders each array found in its objects
            // as a further table after it, recursively. processedRecords is passed by ref, so
            // every level adds to the same count that progress reports. This method has no try
            // block, so exceptions reach the caller as raised.
            var html = new StringBuilder();
            var items = array.EnumerateArray().ToList();
            // An empty array produces neither heading nor table, whether it is the top-level array
            // or a nested one.
            if (items.Count == 0)
                return string.Empty;
            var columns = GetColumns(items);
            html.Append("<h2>Table: ");
            html.Append(HtmlEncode(tableName));
            html.Append("</h2>");
            html.Append("<table>");
            //
            // Header
            //
            html.Append("<thead><tr>");
            foreach (var column in columns)
            {
                html.Append("<th>");
                html.Append(HtmlEncode(column));
                html.Append("</th>");
            }
            html.Append("</tr></thead>");
            //
            // Rows
            //
            html.Append("<tbody>");
            foreach (var item in items)
            {
                ThrowIfStopped();
                html.Append("<tr>");
                foreach (var column in columns)
                {
                    html.Append("<td>");
                    // Only object elements fill cells, and only with properties whose values are
                    // neither objects nor arrays; such nested values stay blank here, and arrays
                    // among them are rendered below. A non-object element, such as a bare number,
                    // still yields a row of empty cells and still counts toward progress.
                    if (item.ValueKind == JsonValueKind.Object &&
                        item.TryGetProperty(column, out var value) && value.ValueKind != JsonValueKind.Object &&
                        value.ValueKind != JsonValueKind.Array)
                    {
                        html.Append(HtmlEncode(GetValue(value)));
                    }
                    html.Append("</td>");
                }
                html.Append("</tr>");
                processedRecords++;
                if (progress != null)
                    progress(processedRecords, totalRecords);
            }
            html.Append("</tbody>");
            html.Append("</table>");
            //
            // Nested arrays
            //
            foreach (var item in items)
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                // Each object's own array properties become separate tables named after the
                // property, so three items that each hold a tags array produce three tables headed
                // tags, in item order. Nested objects are not descended into, so arrays inside
                // them are not rendered.
                foreach (var property in item.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Array)
                        continue;
                    html.Append(
                        CreateTable(
                            property.Name,
                            property.Value,
                            ref processedRecords,
                            totalRecords,
                            progress));
                }
            }
            return html.ToString();
        }
    }
}
