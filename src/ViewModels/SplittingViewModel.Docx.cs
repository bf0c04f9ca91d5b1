/*
 * Turns a JSON file into a Word .docx package, built by hand with ZipArchive and raw
 * WordprocessingML strings. ConvertJsonToDocx first counts records through CountDocxRows and
 * collects column names through GetJsonObjectColumns. It then writes the fixed package parts and
 * streams word/document.xml as one bordered table for each block of up to 63 columns, reading the
 * file again with ReadDocxRows for every block. Rows reach the writer as case-insensitive
 * dictionaries of values already turned into text, and all text passes through XmlEscape before it
 * is written. The result goes to a temporary file, which replaces the target only after it is
 * checked to exist and to be non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using PstSplit.Core;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Writes the .docx to outputFile. progress receives (rows written so far, total rows) and
        /// counts rows only while the first column block is written, so it climbs once from 0 to
        /// the total even when the table is split into several blocks. Cancellation and
        /// InvalidOperationException pass through unchanged; every other failure is rethrown as an
        /// InvalidOperationException naming the JSON file.
        /// </summary>
        private void ConvertJsonToDocx(string jsonFile, string outputFile, Action<int, int> progress)
        {
            // All writing goes to outputFile plus ".tmp", so an existing output stays untouched
            // until a complete package has been built and checked.
            string tempFile = outputFile + ".tmp";
            int totalRows = 0;
            int processedRows = 0;
            // Declared outside the loop because the row callback reads it to recognise the first
            // block. The callback runs synchronously inside ReadDocxRows, so it always sees the
            // current block number.
            int groupIndex;

            try
            {
                ThrowIfStopped();
                // This parses the whole file just to count records. An empty top-level array gives
                // 0 and stops here, while a bare object or a scalar counts as one row.
                totalRows = CountDocxRows(jsonFile);

                if (totalRows <= 0)
                {
                    throw new InvalidOperationException("No JSON records found in '" + Path.GetFileName(jsonFile) + "'.");
                }

                if (_isDemoVersion)
                {
                    // In the demo build the total is capped, so progress reaches its end at the
                    // limit rather than at the real row count.
                    totalRows = Math.Min(DemoRowLimit, totalRows);
                }

                // FileMode.CreateNew below throws if the file already exists, so a leftover temp
                // file is removed first.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                using (FileStream fileStream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan))
                {
                    // leaveOpen is true so the FileStream outlives the archive. Disposing the
                    // archive writes the zip central directory into the stream, and only after
                    // that can Flush(true) push the finished file to disk.
                    using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create, true))
                    {
                        // Each helper disposes its writer before returning, which closes its
                        // entry. In ZipArchiveMode.Create only one entry may be open at a time, so
                        // document.xml can be opened only after these four entries are closed.
                        CreateDocxContentTypes(archive);
                        CreateDocxRootRelationships(archive);
                        CreateDocxDocumentRelationships(archive);
                        CreateDocxStyles(archive);

                        // The main part is streamed straight into its zip entry. Only this entry
                        // uses Fastest compression; the other parts use the default level.
                        using (Stream documentStream = archive.CreateEntry("word/document.xml", CompressionLevel.Fastest).Open())
                        using (StreamWriter writer = new StreamWriter(documentStream, new UTF8Encoding(false), 65536, false))
                        {
                            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
                            writer.Write("<w:body>");

                            // The first paragraph is the JSON file name without its extension,
                            // used as a title.
                            WriteDocxParagraph(writer, Path.GetFileNameWithoutExtension(jsonFile));

                            // Columns come from ReadJsonObjects, which ignores array items that
                            // are not objects. An array of plain values therefore has rows but no
                            // columns, and it ends in the message below.
                            List<string> columns = GetJsonObjectColumns(jsonFile);

                            if (columns.Count == 0)
                            {
                                // This branch closes the body and document without the section
                                // properties that the other branch writes.
                                WriteDocxParagraph(writer, "No JSON records found.");
                                writer.Write("</w:body></w:document>");
                            }
                            else
                            {
                                // Integer ceiling division: 130 columns give groupCount = (130 +
                                // 62) / 63 = 3 blocks, covering columns 1–63, 64–126 and 127–130.
                                int columnsPerPage = 63;
                                int groupCount = (columns.Count + columnsPerPage - 1) / columnsPerPage;

                                for (groupIndex = 0; groupIndex < groupCount; groupIndex++)
                                {
                                    ThrowIfStopped();

                                    // processedRows only grows during block 0. In the demo build,
                                    // once the first block has written DemoRowLimit rows, every
                                    // later block is skipped. If the file holds fewer rows than
                                    // the limit, the limit is never reached and all blocks are
                                    // written.
                                    if (_isDemoVersion && processedRows >= DemoRowLimit)
                                    {
                                        break;
                                    }

                                    int startIndex = groupIndex * columnsPerPage;
                                    int count = Math.Min(columnsPerPage, columns.Count - startIndex);
                                    // The slice is copied into a list so the header row and every
                                    // data row walk the same fixed set of columns.
                                    var columnGroup = columns.Skip(startIndex).Take(count).ToList();

                                    // Labels are 1-based and inclusive, for example "Columns 64 to
                                    // 126" for the second block of 63.
                                    WriteDocxParagraph(writer, "Columns " + (startIndex + 1) + " to " + (startIndex + count));

                                    WriteDocxTableStart(writer);
                                    // The header row has one bold, shaded cell for each column
                                    // name in this block.
                                    writer.Write("<w:tr>");

                                    foreach (string column in columnGroup)
                                    {
                                        ThrowIfStopped();
                                        WriteDocxCell(writer, column, true);
                                    }

                                    WriteDocxRowEnd(writer);

                                    // Each block parses the whole file again. A file is therefore
                                    // read once for counting, once for columns and once more for
                                    // each block.
                                    ReadDocxRows(jsonFile, delegate (Dictionary<string, object> row)
                                    {
                                        ThrowIfStopped();

                                        // Rows past the limit are not written, but ReadDocxRows
                                        // still walks to the end of the file, because the callback
                                        // can only skip a row, not stop the reading.
                                        if (_isDemoVersion && processedRows >= DemoRowLimit)
                                        {
                                            return;
                                        }

                                        writer.Write("<w:tr>");

                                        foreach (string column in columnGroup)
                                        {
                                            ThrowIfStopped();

                                            string value = string.Empty;
                                            object objectValue;

                                            // The lookup is case-insensitive, so a column first
                                            // seen as "Name" is also filled from "name". A missing
                                            // key leaves an empty cell, so every row keeps the
                                            // same cell count as the header.
                                            if (row.TryGetValue(column, out objectValue))
                                            {
                                                try
                                                {
                                                    value = ConvertJsonValueToText(objectValue);
                                                }
                                                catch
                                                {
                                                    // A value that cannot be turned into text yields an
                                                    // empty cell instead of aborting the whole
                                                    // conversion.
                                                    value = string.Empty;
                                                }
                                            }

                                            WriteDocxCell(writer, value, false);
                                        }

                                        WriteDocxRowEnd(writer);

                                        // Counting only in block 0 keeps processedRows equal to
                                        // the number of source rows, not rows times blocks.
                                        if (groupIndex == 0)
                                        {
                                            processedRows++;
                                            progress?.Invoke(processedRows, totalRows);
                                        }
                                    });

                                    WriteDocxTableEnd(writer);
                                }
                                // The section properties close the body. Page width is set greater
                                // than page height, which gives landscape pages, with equal
                                // margins on all four sides.
                                writer.Write("<w:sectPr><w:pgSz w:w=\"15840\" w:h=\"12240\"/><w:pgMar w:top=\"720\" w:right=\"720\" w:bottom=\"720\" w:left=\"720\"/></w:sectPr>");
                                writer.Write("</w:body>");
                                writer.Write("</w:document>");
                            }

                            writer.Flush();
                        }
                    }

                    // Flush(true) asks the operating system to write the file through to disk
                    // before it is checked and moved.
                    fileStream.Flush(true);
                }

                ThrowIfStopped();

                // These checks turn a missing or zero-length temp file into an IOException, which
                // the catch below wraps again with the JSON file name.
                if (!File.Exists(tempFile))
                {
                    throw new IOException("DOCX temporary file was not created: " + tempFile);
                }

                FileInfo tempInfo = new FileInfo(tempFile);
                if (tempInfo.Length == 0)
                {
                    throw new IOException("DOCX temporary file is empty: " + tempFile);
                }

                // File.Move without an overwrite flag throws when the destination exists, so the
                // old output is deleted first. Between the delete and the move, the target briefly
                // does not exist.
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                File.Move(tempFile, outputFile);

                // A stop request after the move still throws, but the finished output stays in
                // place.
                ThrowIfStopped();

                if (!File.Exists(outputFile))
                {
                    throw new IOException("DOCX output file was not created: " + outputFile);
                }

                FileInfo outputInfo = new FileInfo(outputFile);
                if (outputInfo.Length == 0)
                {
                    throw new IOException("DOCX output file is empty: " + outputFile);
                }

                // Reports the final counts once more after the file is in place. When the column
                // list was empty, processedRows is still 0 here.
                progress?.Invoke(processedRows, totalRows);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped, so callers can tell a stop from a
                // failure.
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException("Access denied while creating DOCX from '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("File operation failed while creating DOCX from '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (OutOfMemoryException ex)
            {
                throw new InvalidOperationException("Not enough memory while creating DOCX from '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (InvalidOperationException)
            {
                // Errors that already carry a message from the helpers, such as the no-records
                // message, pass through without being wrapped again.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert JSON file '" + Path.GetFileName(jsonFile) + "' to DOCX.", ex);
            }
            finally
            {
                // After a success the temp file has already been moved away, so this does nothing.
                // After a failure it removes the partial package, and a failed delete is swallowed
                // so it cannot replace the original exception.
                if (File.Exists(tempFile))
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Counts what ReadDocxRows delivers: one per top-level array item, one per item of the
        /// first array-valued property of a root object, or 1 for any other object or scalar root.
        /// For example, [1, {"a":2}] counts 2 and {} counts 1.
        /// </summary>
        private int CountDocxRows(string jsonFile)
        {
            try
            {
                int count = 0;

                ReadDocxRows(jsonFile, delegate (Dictionary<string, object> row)
                {
                    ThrowIfStopped();
                    count++;
                });

                return count;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including the InvalidOperationException already raised by
                // ReadDocxRows, is wrapped once more with a counting message.
                throw new InvalidOperationException("Failed to count DOCX records in '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
        }

        /// <summary>
        /// Loads the whole document with JsonDocument and calls rowAction once per record, with a
        /// new dictionary each time. Keys compare case-insensitively, so two properties that differ
        /// only in case share one entry and the later value wins.
        /// </summary>
        private void ReadDocxRows(string jsonFile, Action<Dictionary<string, object>> rowAction)
        {
            try
            {
                using (FileStream stream = new FileStream(jsonFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                using (JsonDocument document = JsonDocument.Parse(stream))
                {
                    JsonElement root = document.RootElement;

                    // With an array root, every item is a record. Objects contribute their
                    // properties, and any other item becomes a single "Value" entry.
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in root.EnumerateArray())
                        {
                            ThrowIfStopped();

                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                foreach (JsonProperty property in item.EnumerateObject())
                                {
                                    row[property.Name] = ConvertDocxJsonElement(property.Value);
                                }
                            }
                            else
                            {
                                row["Value"] = ConvertDocxJsonElement(item);
                            }

                            rowAction(row);
                        }

                        return;
                    }

                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        // Only the first property whose value is an array is used:
                        // {"meta":1,"items":[...],"more":[...]} reads "items" and ignores "more".
                        // Projecting to a nullable lets FirstOrDefault report "none found" as null
                        // rather than as a default JsonProperty.
                        JsonProperty? arrayProperty = root.EnumerateObject().Where(x => x.Value.ValueKind == JsonValueKind.Array).Select(x => (JsonProperty?)x).FirstOrDefault();

                        if (arrayProperty.HasValue)
                        {
                            JsonElement items = arrayProperty.Value.Value;

                            foreach (JsonElement item in items.EnumerateArray())
                            {
                                ThrowIfStopped();

                                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                                if (item.ValueKind == JsonValueKind.Object)
                                {
                                    foreach (JsonProperty property in item.EnumerateObject())
                                    {
                                        row[property.Name] = ConvertDocxJsonElement(property.Value);
                                    }
                                }
                                else
                                {
                                    row["Value"] = ConvertDocxJsonElement(item);
                                }

                                rowAction(row);
                            }

                            return;
                        }

                        // An object with no array property is one record made of its own
                        // properties. An empty object still produces one empty row.
                        Dictionary<string, object> singleRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                        foreach (JsonProperty property in root.EnumerateObject())
                        {
                            ThrowIfStopped();
                            singleRow[property.Name] = ConvertDocxJsonElement(property.Value);
                        }

                        rowAction(singleRow);
                        return;
                    }

                    // Any other root (string, number, boolean or null) becomes one row with a
                    // single "Value" entry.
                    Dictionary<string, object> scalarRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    scalarRow["Value"] = ConvertDocxJsonElement(root);
                    rowAction(scalarRow);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Invalid JSON file '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (IOException ex)
            {
                // This handler also catches IOExceptions thrown inside rowAction, so a write error
                // in the caller's callback surfaces with this read message.
                throw new InvalidOperationException("Failed to read JSON file '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to read DOCX records from '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
        }

        /// <summary>
        /// Turns a value into the text shown in a cell, and every branch returns a string. Numbers
        /// keep their source spelling, so 1.50 stays "1.50" and 1e3 stays "1e3". Objects and arrays
        /// appear as their raw JSON text.
        /// </summary>
        private object ConvertDocxJsonElement(JsonElement element)
        {
            try
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        return element.GetString() ?? string.Empty;
                    case JsonValueKind.Number:
                        return element.ToString();
                    case JsonValueKind.True:
                        return "true";
                    case JsonValueKind.False:
                        return "false";
                    // JSON null and a missing property both end up as an empty cell.
                    case JsonValueKind.Null:
                        return string.Empty;
                    case JsonValueKind.Object:
                    case JsonValueKind.Array:
                        return element.GetRawText();
                    default:
                        return element.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert JSON value for DOCX.", ex);
            }
        }

        /// <summary>
        /// Works like ReadDocxRows but keeps only object records and types their values through
        /// ConvertJsonElementToCellValue. It makes no stop checks, and a cancellation thrown by
        /// rowAction is wrapped like any other failure.
        /// </summary>
        private void ReadJsonObjects(string jsonFile, Action<Dictionary<string, object>> rowAction)
        {
            try
            {
                using (FileStream stream = new FileStream(jsonFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                using (JsonDocument document = JsonDocument.Parse(stream))
                {
                    JsonElement root = document.RootElement;

                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in root.EnumerateArray())
                        {
                            // Non-object items are skipped here, whereas ReadDocxRows turns them
                            // into "Value" rows.
                            if (item.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }

                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                            foreach (JsonProperty property in item.EnumerateObject())
                            {
                                row[property.Name] = ConvertJsonElementToCellValue(property.Value);
                            }

                            rowAction(row);
                        }

                        return;
                    }

                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        bool foundArray = false;

                        foreach (JsonProperty property in root.EnumerateObject())
                        {
                            if (property.Value.ValueKind != JsonValueKind.Array)
                            {
                                continue;
                            }

                            foundArray = true;

                            foreach (JsonElement item in property.Value.EnumerateArray())
                            {
                                if (item.ValueKind != JsonValueKind.Object)
                                {
                                    continue;
                                }

                                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                                foreach (JsonProperty child in item.EnumerateObject())
                                {
                                    row[child.Name] = ConvertJsonElementToCellValue(child.Value);
                                }

                                rowAction(row);
                            }

                            // Reading stops after the first array-valued property, matching
                            // ReadDocxRows. If that array holds no objects, foundArray is still
                            // true and no rows are produced at all.
                            break;
                        }

                        if (foundArray)
                        {
                            return;
                        }

                        Dictionary<string, object> singleRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                        foreach (JsonProperty property in root.EnumerateObject())
                        {
                            singleRow[property.Name] = ConvertJsonElementToCellValue(property.Value);
                        }

                        // An empty object with no array property gives no row here, whereas
                        // ReadDocxRows gives one empty row.
                        if (singleRow.Count > 0)
                        {
                            rowAction(singleRow);
                        }

                        return;
                    }

                    // a plain value is one row, as the DOCX row reader takes it
                    Dictionary<string, object> scalarRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    scalarRow["Value"] = ConvertJsonElementToCellValue(root);
                    rowAction(scalarRow);
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Invalid JSON while reading '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException("Access denied while reading '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("File operation failed while reading '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to read JSON file '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
        }

        /// <summary>
        /// Keeps JSON numbers and booleans as typed values. Numbers try long, then decimal, then
        /// double: 42 becomes long 42, and 12345678901234567890, which is above long's maximum,
        /// becomes a decimal.
        /// </summary>
        private object ConvertJsonElementToCellValue(JsonElement element)
        {
            try
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        return element.GetString() ?? string.Empty;
                    case JsonValueKind.Number:
                        long longValue;
                        if (element.TryGetInt64(out longValue))
                        {
                            return longValue;
                        }

                        decimal decimalValue;
                        if (element.TryGetDecimal(out decimalValue))
                        {
                            return decimalValue;
                        }

                        return element.GetDouble();
                    case JsonValueKind.True:
                        return true;
                    case JsonValueKind.False:
                        return false;
                    case JsonValueKind.Null:
                    // Null and Undefined both map to an empty string rather than null, so callers
                    // never receive a null value from this method.
                    case JsonValueKind.Undefined:
                        return string.Empty;
                    case JsonValueKind.Object:
                    case JsonValueKind.Array:
                        return element.GetRawText();
                    default:
                        return element.GetRawText();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to convert JSON element to object.", ex);
            }
        }

        /// <summary>
        /// Collects the union of keys across all object records in first-seen order. For example,
        /// rows {"b":1,"a":2} and {"A":3,"c":4} give b, a, c, because the case-insensitive check
        /// keeps the first spelling. Blank or whitespace-only keys are dropped.
        /// </summary>
        private List<string> GetJsonObjectColumns(string jsonFile)
        {
            List<string> columns = new List<string>();

            ReadJsonObjects(jsonFile, delegate (Dictionary<string, object> row)
            {
                foreach (string key in row.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && !columns.Contains(key, StringComparer.OrdinalIgnoreCase))
                    {
                        columns.Add(key);
                    }
                }
            });

            return columns;
        }

        /// <summary>
        /// Counts JSON objects by streaming the file through a 64 KB buffer with Utf8JsonReader,
        /// instead of loading it all. Each counted object is skipped whole, so only objects not
        /// nested inside another counted object are counted: [{"a":{"b":1}},{"c":2}] gives 2, and a
        /// root object counts as 1.
        /// </summary>
        private int CountJsonArrayObjects(string jsonFile)
        {
            try
            {
                byte[] buffer = new byte[65536];

                using (FileStream stream = new FileStream(jsonFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                {
                    // The reader struct cannot be kept between refills, so its state is carried
                    // over and a new reader is built for each refill.
                    JsonReaderState readerState = default(JsonReaderState);
                    int count = 0;
                    int filled = 0;
                    // depth of a counted object that did not fit in the buffer: its nested objects are not records
                    int resumeDepth = -1;

                    while (true)
                    {
                        int read = stream.Read(buffer, filled, buffer.Length - filled);
                        // A zero-byte read marks the end of the stream. The full-buffer check at
                        // the end of the loop ensures there is always free space, so a zero read
                        // never comes from a full buffer.
                        bool isFinalBlock = read == 0;
                        filled += read;

                        // Only the filled prefix is passed in; bytes left over from the last round
                        // sit at the start of the buffer.
                        Utf8JsonReader reader = new Utf8JsonReader(new ReadOnlySpan<byte>(buffer, 0, filled), isFinalBlock, readerState);

                        while (reader.Read())
                        {
                            if (resumeDepth >= 0)
                            {
                                if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject && reader.CurrentDepth == resumeDepth)
                                {
                                    resumeDepth = -1;
                                }

                                continue;
                            }

                            if (reader.TokenType == System.Text.Json.JsonTokenType.StartObject)
                            {
                                count++;

                                // TrySkip jumps past the whole object when all of it is in the
                                // buffer. Otherwise the reader stays on the StartObject, and in
                                // later rounds resumeDepth makes the loop ignore every token until
                                // the matching EndObject at the same depth.
                                if (!reader.TrySkip())
                                {
                                    resumeDepth = reader.CurrentDepth;
                                    break;
                                }
                            }
                        }

                        // BytesConsumed ends at the last complete token, so a token cut off at the
                        // buffer end is kept and moved to the front for the next round.
                        long consumed = reader.BytesConsumed;
                        readerState = reader.CurrentState;

                        if (consumed > 0)
                        {
                            int remaining = filled - (int)consumed;

                            if (remaining > 0)
                            {
                                Buffer.BlockCopy(buffer, (int)consumed, buffer, 0, remaining);
                            }

                            filled = remaining;
                        }

                        if (isFinalBlock)
                        {
                            break;
                        }

                        // If nothing could be consumed and the buffer is still full, one token is
                        // larger than 64 KB and further reads cannot help. This exception is
                        // caught below and wrapped with the counting message.
                        if (filled == buffer.Length)
                        {
                            throw new InvalidOperationException("A JSON token in '" + Path.GetFileName(jsonFile) + "' is larger than the reader buffer.");
                        }
                    }

                    return count;
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Invalid JSON while counting records in '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException("Access denied while reading JSON file '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("File operation failed while reading JSON file '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to count JSON records in '" + Path.GetFileName(jsonFile) + "'.", ex);
            }
        }

        /// <summary>
        /// Maps a Newtonsoft JToken to a plain CLR value. A null token or JSON null gives null,
        /// integers give long, floats give double and strings give string. Dates, objects and
        /// arrays give their compact JSON text rather than a DateTime or a nested structure.
        /// </summary>
        private object ConvertJTokenToObject(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null) return null;

            switch (token.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Null:
                    return null;
                case Newtonsoft.Json.Linq.JTokenType.Boolean:
                    return token.Value<bool>();
                case Newtonsoft.Json.Linq.JTokenType.Integer:
                    return token.Value<long>();
                case Newtonsoft.Json.Linq.JTokenType.Float:
                    return token.Value<double>();
                case Newtonsoft.Json.Linq.JTokenType.String:
                    return token.Value<string>();
                case Newtonsoft.Json.Linq.JTokenType.Date:
                    return token.ToString(Newtonsoft.Json.Formatting.None);
                case Newtonsoft.Json.Linq.JTokenType.Object:
                case Newtonsoft.Json.Linq.JTokenType.Array:
                    return token.ToString(Newtonsoft.Json.Formatting.None);
                default:
                    return token.ToString();
            }
        }

        /// <summary>
        /// Declares the content types. Every .rels and .xml part gets a default type, and the main
        /// document and styles parts get their WordprocessingML types through overrides keyed by
        /// part name.
        /// </summary>
        private void CreateDocxContentTypes(ZipArchive archive)
        {
            var entry = archive.CreateEntry("[Content_Types].xml");
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.Write("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
                writer.Write("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
                writer.Write("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
                writer.Write("<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>");
                writer.Write("<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>");
                writer.Write("</Types>");
            }
        }

        /// <summary>
        /// Writes the package relationship that points readers to word/document.xml as the main
        /// document.
        /// </summary>
        private void CreateDocxRootRelationships(ZipArchive archive)
        {
            var entry = archive.CreateEntry("_rels/.rels");
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.Write("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                writer.Write("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>");
                writer.Write("</Relationships>");
            }
        }

        /// <summary>
        /// Writes the main document's relationship to styles.xml. The Target is relative to the
        /// word folder, so it resolves to word/styles.xml.
        /// </summary>
        private void CreateDocxDocumentRelationships(ZipArchive archive)
        {
            var entry = archive.CreateEntry("word/_rels/document.xml.rels");
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.Write("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                writer.Write("<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                writer.Write("</Relationships>");
            }
        }

        /// <summary>
        /// Defines Normal as the default paragraph style. w:sz is measured in half-points, so 20
        /// sets 10-point text for paragraphs and cells.
        /// </summary>
        private void CreateDocxStyles(ZipArchive archive)
        {
            var entry = archive.CreateEntry("word/styles.xml");
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.Write("<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
                writer.Write("<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\">");
                writer.Write("<w:name w:val=\"Normal\"/>");
                writer.Write("<w:rPr><w:sz w:val=\"20\"/></w:rPr>");
                writer.Write("</w:style>");
                writer.Write("</w:styles>");
            }
        }

        /// <summary>
        /// Opens a table with single-line borders on the outer edges and between all rows and
        /// columns. Callers write the rows next and must close the table with WriteDocxTableEnd.
        /// </summary>
        private void WriteDocxTableStart(StreamWriter writer)
        {
            writer.Write("<w:tbl>");
            writer.Write("<w:tblPr>");
            writer.Write("<w:tblBorders>");
            writer.Write("<w:top w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("<w:left w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("<w:bottom w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("<w:right w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("<w:insideH w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("<w:insideV w:val=\"single\" w:sz=\"4\"/>");
            writer.Write("</w:tblBorders>");
            writer.Write("</w:tblPr>");

        }

        private void WriteDocxTableEnd(StreamWriter writer)
        {
            writer.Write("</w:tbl>");
        }

        private void WriteDocxRowEnd(StreamWriter writer)
        {
            writer.Write("</w:tr>");
        }

        /// <summary>
        /// Writes one table cell holding a single paragraph, which WordprocessingML requires in
        /// every cell. Header cells get a shaded background and a bold run, and
        /// xml:space="preserve" keeps leading and trailing spaces of the value.
        /// </summary>
        private void WriteDocxCell(StreamWriter writer, string value, bool header)
        {
            writer.Write("<w:tc>");
            writer.Write("<w:tcPr>");

            if (header)
            {
                writer.Write("<w:shd w:fill=\"D9E1F2\"/>");
            }

            writer.Write("</w:tcPr>");
            writer.Write("<w:p>");
            writer.Write("<w:r>");

            if (header)
            {
                writer.Write("<w:rPr><w:b/></w:rPr>");
            }

            writer.Write("<w:t xml:space=\"preserve\">");
            writer.Write(XmlEscape(value ?? string.Empty));
            writer.Write("</w:t>");
            writer.Write("</w:r>");
            writer.Write("</w:p>");
            writer.Write("</w:tc>");
        }

        /// <summary>
        /// Writes one plain paragraph with a single run; null text gives an empty paragraph.
        /// </summary>
        private void WriteDocxParagraph(StreamWriter writer, string text)
        {
            writer.Write("<w:p>");
            writer.Write("<w:r>");
            writer.Write("<w:t xml:space=\"preserve\">");
            writer.Write(XmlEscape(text ?? string.Empty));
            writer.Write("</w:t>");
            writer.Write("</w:r>");
            writer.Write("</w:p>");
        }

        /// <summary>
        /// Makes text fit for element content. Characters not allowed in XML are removed, but
        /// surrogate halves are kept so surrogate pairs such as emoji survive.
        /// SecurityElement.Escape then replaces &amp;, &lt;, &gt;, " and ' with entities, so
        /// "A&amp;B" followed by U+0001 becomes "A&amp;amp;B".
        /// </summary>
        private string XmlEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // control characters are not allowed in XML 1.0 and would leave the document unreadable
            value = new string(value.Where(c => System.Xml.XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());

            return System.Security.SecurityElement.Escape(value) ?? string.Empty;
        }

        /// <summary>
        /// Turns a cell value into text with rules that do not depend on culture. Null gives an
        /// empty string and strings are returned as they are. Booleans become lowercase
        /// "true"/"false" rather than Convert's "True", and DateTime uses a fixed yyyy-MM-dd
        /// HH:mm:ss form. Anything else goes through the invariant culture, so decimal 1.5 is "1.5"
        /// under any machine locale.
        /// </summary>
        private string ConvertJsonValueToText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string text = value as string;
            if (text != null)
            {
                return text;
            }

            if (value is bool)
            {
                return ((bool)value) ? "true" : "false";
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
