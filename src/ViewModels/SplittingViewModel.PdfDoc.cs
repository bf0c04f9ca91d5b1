/*
 * Converts a JSON file into a landscape PDF table or a legacy Word DOC table, calling
 * ThrowIfStopped between records so a long conversion can be interrupted. The PDF path parses the
 * whole file with JsonDocument and turns each record object into a case-insensitive dictionary
 * through JsonObjectToDictionary. It writes batches of PdfChunkRowCount rows to numbered PDFs in a
 * private temp folder via CreatePdfChunk, joins them into the output, then deletes the folder. The
 * DOC path splits the columns into groups of at most 63 and re-reads the file once per group
 * through ReadJsonObjects, building one table per group. Both paths report progress as (done,
 * total) row counts and cap rows at DemoRowLimit in demo mode. CollectJsonRows, CollectNestedRows,
 * CountJsonRecordsStreaming and CollectStreamingRows walk the same JSON shapes to gather, count or
 * batch-write records.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Aspose.Words;
using Aspose.Words.Saving;
using Microsoft.Win32;
using PstSplit.Core;
using Application = System.Windows.Application;

namespace PstSplit.ViewModels;

public partial class SplittingViewModel : ViewModelBase
{
    /// <summary>
    /// Gathers every JSON object reachable through arrays as a record: each object in an array,
    /// each object-valued property of such an object (with its nested objects via
    /// CollectNestedRows), and the contents of any array met along the way. Elements are cloned so
    /// they stay usable after the owning JsonDocument is disposed. For example, [{"a":{"b":{}}}]
    /// adds three rows: the array item, a and b. A scalar element adds nothing.
    /// </summary>
    private void CollectJsonRows(JsonElement element, List<JsonElement> rows)
    {
        try
        {
            ThrowIfStopped();

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    ThrowIfStopped();

                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        // The object itself is added before its children, so in rows a parent
                        // always comes before the objects nested inside it.
                        rows.Add(item.Clone());

                        foreach (var property in item.EnumerateObject())
                        {
                            if (property.Value.ValueKind == JsonValueKind.Object)
                            {
                                rows.Add(property.Value.Clone());
                                CollectNestedRows(property.Value, rows);
                            }
                            else if (property.Value.ValueKind == JsonValueKind.Array)
                            {
                                // An array-valued property recurses, so objects inside it become
                                // rows exactly like top-level array items.
                                CollectJsonRows(property.Value, rows);
                            }
                        }
                    }
                    else if (item.ValueKind == JsonValueKind.Array)
                    {
                        // Arrays directly inside arrays are flattened: [[{},{}]] yields the two
                        // inner objects as rows.
                        CollectJsonRows(item, rows);
                    }
                }

                return;
            }

            // For an object element the element itself is not added; only its object-valued
            // properties and the records under its array-valued properties are.
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    ThrowIfStopped();

                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        CollectJsonRows(property.Value, rows);
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        rows.Add(property.Value.Clone());
                        CollectNestedRows(property.Value, rows);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped so callers can tell a stop from a failure; the
            // general catch below would otherwise turn it into an InvalidOperationException.
            throw;
        }
        catch (Exception ex)
        {
            // Recursive calls land in this catch too, so an error deep in the tree arrives wrapped
            // once per level of nesting.
            throw new InvalidOperationException(
                "Failed while collecting JSON records.",
                ex);
        }
    }

    /// <summary>
    /// Walks an object that was already added as a row and adds each object-valued property below
    /// it, depth first, while array-valued properties go back to CollectJsonRows. A non-object
    /// element returns without adding anything.
    /// </summary>
    private void CollectNestedRows(JsonElement element, List<JsonElement> rows)
    {
        try
        {
            ThrowIfStopped();

            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var property in element.EnumerateObject())
            {
                ThrowIfStopped();

                if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    rows.Add(property.Value.Clone());
                    CollectNestedRows(property.Value, rows);
                }
                else if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    CollectJsonRows(property.Value, rows);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed while collecting nested JSON records.",
                ex);
        }
    }

    /// <summary>
    /// Writes jsonFile as a PDF table at outputFile. An empty file, an object root and an array
    /// root each take a separate path. Rows are converted in batches of PdfChunkRowCount into chunk
    /// PDFs under tempDirectory; a single chunk is then copied and several are concatenated.
    /// progress receives (processedRows, totalRows) after each chunk and once more at the end.
    /// </summary>
    private void ConvertJsonToPdf(
    string jsonFile,
    string outputFile,
    Action<int, int>? progress)
    {
        // A fresh GUID in N format (32 hex digits, no hyphens) gives each call its own temp
        // folder, so separate conversions do not share chunk files and the finally block can
        // delete the whole folder.
        var tempDirectory =
            Path.Combine(
                Path.GetTempPath(),
                "JsonPdf_" + Guid.NewGuid().ToString("N"));

        var chunkFiles = new List<string>();

        try
        {
            ThrowIfStopped();

            if (string.IsNullOrWhiteSpace(jsonFile))
            {
                throw new InvalidOperationException(
                    "JSON file path is empty.");
            }

            if (!File.Exists(jsonFile))
            {
                throw new FileNotFoundException(
                    "JSON file was not found.",
                    jsonFile);
            }

            var fi = new FileInfo(jsonFile);

            // A zero-byte file is not valid JSON, so it gets a placeholder PDF here instead of
            // failing in the parser; a file holding only whitespace still reaches the parser and
            // fails there as a JsonException.
            if (fi.Length == 0)
            {
                CreateEmptyPdf(outputFile, "No JSON records found.");
                progress?.Invoke(0, 0);
                return;
            }

            Directory.CreateDirectory(tempDirectory);

            // JsonDocument.Parse reads the whole file into memory; the 64 KB buffer and
            // SequentialScan only tune how the stream is read.
            using var stream =
                new FileStream(
                    jsonFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    64 * 1024,
                    FileOptions.SequentialScan);

            // Comments are skipped and trailing commas accepted, so input such as [{"a":1},]
            // parses instead of failing.
            using var document =
                JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });

            ThrowIfStopped();

            var root = document.RootElement;

            // the records in the first array member of a root object are the rows, as the DOC and DOCX readers take them
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Array &&
                        property.Value.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object))
                    {
                        root = property.Value;
                        break;
                    }
                }
            }

            // For an array, totalRows is its full length, counting non-object items that the loop
            // below skips; an object root counts as 1. A scalar root or [] leaves 0 and ends in
            // the empty PDF.
            int totalRows = 0;

            if (root.ValueKind == JsonValueKind.Array)
            {
                totalRows = root.GetArrayLength();
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                totalRows = 1;
            }

            if (totalRows <= 0)
            {
                CreateEmptyPdf(outputFile, "No JSON records found.");
                progress?.Invoke(0, 0);
                return;
            }

            // Capping the total keeps progress measured against the rows that will actually be
            // written in demo mode.
            if (_isDemoVersion && totalRows > DemoRowLimit)
            {
                totalRows = DemoRowLimit;
            }

            int processedRows = 0;
            int chunkNumber = 0;

            // An object root at this point means no member array held objects, so the root object
            // itself becomes the single row.
            if (root.ValueKind == JsonValueKind.Object)
            {
                var singleRow =
                    new List<Dictionary<string, object?>>(1);

                singleRow.Add(JsonObjectToDictionary(root));

                ThrowIfStopped();

                // D6 zero-pads the index (chunk_000000.pdf, chunk_000001.pdf), so the names sort
                // in write order.
                var chunkFile =
                    Path.Combine(
                        tempDirectory,
                        $"chunk_{chunkNumber:D6}.pdf");

                CreatePdfChunk(singleRow, "Table", chunkFile);

                chunkFiles.Add(chunkFile);

                processedRows = 1;

                progress?.Invoke(
                    processedRows,
                    totalRows);

                singleRow.Clear();
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                var rows =
                    new List<Dictionary<string, object?>>(
                        PdfChunkRowCount);

                int takenRows = 0;

                foreach (var item in root.EnumerateArray())
                {
                    ThrowIfStopped();

                    // takenRows counts only objects, so skipped non-object items do not use up the
                    // demo limit.
                    if (_isDemoVersion &&
                        takenRows >= DemoRowLimit)
                    {
                        break;
                    }

                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var row =
                        JsonObjectToDictionary(item);

                    rows.Add(row);
                    takenRows++;

                    // A full batch is written out and cleared. For example, with PdfChunkRowCount
                    // at 2, five objects produce chunk_000000 and chunk_000001 here, and the fifth
                    // object goes to the tail write below.
                    if (rows.Count >=
                        PdfChunkRowCount)
                    {
                        var chunkFile =
                            Path.Combine(
                                tempDirectory,
                                $"chunk_{chunkNumber:D6}.pdf");

                        CreatePdfChunk(
                            rows,
                            "Table",
                            chunkFile);

                        chunkFiles.Add(chunkFile);

                        processedRows += rows.Count;

                        progress?.Invoke(
                            processedRows,
                            totalRows);

                        rows.Clear();

                        chunkNumber++;

                        // Requests a full, non-blocking, non-compacting collection in Optimized
                        // mode, where the runtime may judge a collection not worthwhile, so memory
                        // from the finished chunk's document and rows can be given back.
                        GC.Collect(
                            GC.MaxGeneration,
                            GCCollectionMode.Optimized,
                            false,
                            false);
                    }
                }

                // Writes the last partial batch under the current chunkNumber, which was already
                // advanced after the previous full batch.
                if (rows.Count > 0)
                {
                    ThrowIfStopped();

                    var chunkFile =
                        Path.Combine(
                            tempDirectory,
                            $"chunk_{chunkNumber:D6}.pdf");

                    CreatePdfChunk(
                        rows,
                        "Table",
                        chunkFile);

                    chunkFiles.Add(chunkFile);

                    processedRows += rows.Count;

                    progress?.Invoke(
                        processedRows,
                        totalRows);

                    rows.Clear();
                }
            }

            ThrowIfStopped();

            // No chunks despite a positive total happens when an array holds only non-object
            // items: [1,2] gives totalRows 2 and no rows, so the result is an empty-records PDF
            // with progress (2, 2).
            if (chunkFiles.Count == 0)
            {
                CreateEmptyPdf(
                    outputFile,
                    "No JSON records found.");

                progress?.Invoke(
                    totalRows,
                    totalRows);

                return;
            }

            if (chunkFiles.Count == 1)
            {
                // A single chunk is copied rather than merged, replacing any existing output.
                File.Copy(
                    chunkFiles[0],
                    outputFile,
                    overwrite: true);
            }
            else
            {
                // Concatenate joins the chunk files in list order, which is row order, without
                // copying bookmarks. It reports failure by returning false, which is turned into
                // an exception below.
                var editor =
                    new Aspose.Pdf.Facades.PdfFileEditor
                    {
                        CopyOutlines = false
                    };

                bool success =
                    editor.Concatenate(
                        chunkFiles.ToArray(),
                        outputFile);

                if (!success)
                {
                    throw new InvalidOperationException(
                        "Failed to combine PDF chunks.");
                }
            }

            ThrowIfStopped();

            // The final report uses totalRows for both numbers, even when fewer object rows were
            // written.
            progress?.Invoke(
                totalRows,
                totalRows);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            // Parser errors are reported with only the file name, not its full path, plus the
            // parser's message.
            throw new InvalidOperationException(
                $"Invalid JSON file '{Path.GetFileName(jsonFile)}': " +
                ex.Message,
                ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException(
                $"Access denied while creating PDF from '{Path.GetFileName(jsonFile)}'.",
                ex);
        }
        catch (IOException ex)
        {
            // A missing input raises FileNotFoundException, which is an IOException, so it arrives
            // here and is reported as a failed file operation.
            throw new InvalidOperationException(
                $"File operation failed while creating PDF from '{Path.GetFileName(jsonFile)}'.",
                ex);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is rethrown unchanged. This keeps the messages raised
            // above, and the ones already wrapped by CreatePdfChunk or CreateEmptyPdf, from being
            // wrapped again by the general catch.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to convert JSON file '{Path.GetFileName(jsonFile)}' to PDF.",
                ex);
        }
        finally
        {
            // delete temporary chunk files
            try
            {
                // Runs on every exit, including early returns and cancellation. A delete failure
                // is swallowed so it cannot replace the result or the exception already in flight.
                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(
                        tempDirectory,
                        recursive: true);
                }
            }
            catch
            {
                // ignore cleanup errors
            }

            // By the time this runs, the using declarations in the try block have disposed the
            // stream and the parsed document, so this collection can reclaim their memory.
            GC.Collect(
                GC.MaxGeneration,
                GCCollectionMode.Optimized,
                false,
                false);
        }
    }

    /// <summary>
    /// Counts record objects: the objects directly in an array root, or, for an object root, the
    /// objects directly inside every array-valued property, not only the first. Nested arrays and
    /// non-object items are not counted, a scalar root gives 0, and in demo mode counting stops at
    /// DemoRowLimit. The whole file is parsed into a JsonDocument before counting starts.
    /// </summary>
    private int CountJsonRecordsStreaming(string jsonFile)
    {
        try
        {
            ThrowIfStopped();

            int count = 0;

            using var stream =
                new FileStream(
                    jsonFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    64 * 1024,
                    FileOptions.SequentialScan);

            using var document =
                JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });

            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    ThrowIfStopped();

                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        count++;

                        if (_isDemoVersion &&
                            count >= DemoRowLimit)
                        {
                            break;
                        }
                    }
                }

                return count;
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in root.EnumerateObject())
                {
                    ThrowIfStopped();

                    if (property.Value.ValueKind ==
                        JsonValueKind.Array)
                    {
                        foreach (
                            var item in property.Value.EnumerateArray())
                        {
                            ThrowIfStopped();

                            if (item.ValueKind ==
                                JsonValueKind.Object)
                            {
                                count++;

                                if (_isDemoVersion &&
                                    count >= DemoRowLimit)
                                {
                                    // Returns directly because a break would only leave the inner
                                    // loop, and counting would go on with the next property.
                                    return count;
                                }
                            }
                        }
                    }
                }
            }

            return count;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "Invalid JSON: " + ex.Message,
                ex);
        }
        catch (IOException ex)
        {
            // A missing file raises FileNotFoundException, an IOException, so it is reported here
            // as unable to count.
            throw new InvalidOperationException(
                $"Unable to count JSON records in '{Path.GetFileName(jsonFile)}'.",
                ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to count JSON records.",
                ex);
        }
    }

    /// <summary>
    /// Walks the same shapes as CollectJsonRows but converts objects straight to dictionaries and
    /// writes a chunk PDF whenever rows reaches batchSize. currentRow and chunkNumber are passed by
    /// ref so every recursion level shares one count. Only objects in arrays and object-valued
    /// properties of an object are taken; the object-valued properties of array items are not. Rows
    /// left below batchSize stay in rows on return for the caller to write.
    /// </summary>
    private void CollectStreamingRows(
    JsonElement element,
    List<Dictionary<string, object?>> rows,
    int totalRows,
    ref int currentRow,
    int batchSize,
    List<string> chunkFiles,
    string tempDirectory,
    ref int chunkNumber,
    Action<int, int>? progress)
    {
        try
        {
            ThrowIfStopped();

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    ThrowIfStopped();

                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        rows.Add(
                            JsonObjectToDictionary(item));

                        if (rows.Count >= batchSize)
                        {
                            var chunkFile = Path.Combine(
                                tempDirectory,
                                $"chunk_{chunkNumber:D6}.pdf");

                            CreatePdfChunk(
                                rows,
                                "Table",
                                chunkFile);

                            chunkFiles.Add(chunkFile);

                            currentRow += rows.Count;

                            progress?.Invoke(
                                currentRow,
                                totalRows);

                            rows.Clear();
                            chunkNumber++;
                        }
                    }
                    else if (item.ValueKind == JsonValueKind.Array)
                    {
                        // Nested arrays recurse with the same list and counters, so one batch can
                        // mix rows from different depths.
                        CollectStreamingRows(
                            item,
                            rows,
                            totalRows,
                            ref currentRow,
                            batchSize,
                            chunkFiles,
                            tempDirectory,
                            ref chunkNumber,
                            progress);
                    }
                }

                return;
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    ThrowIfStopped();

                    if (property.Value.ValueKind ==
                        JsonValueKind.Array)
                    {
                        CollectStreamingRows(
                            property.Value,
                            rows,
                            totalRows,
                            ref currentRow,
                            batchSize,
                            chunkFiles,
                            tempDirectory,
                            ref chunkNumber,
                            progress);
                    }
                    else if (property.Value.ValueKind ==
                             JsonValueKind.Object)
                    {
                        rows.Add(
                            JsonObjectToDictionary(property.Value));

                        if (rows.Count >= batchSize)
                        {
                            var chunkFile = Path.Combine(
                                tempDirectory,
                                $"chunk_{chunkNumber:D6}.pdf");

                            // The chunk is titled with the property whose row filled the batch,
                            // although earlier rows in the same batch may come from other
                            // properties or arrays.
                            CreatePdfChunk(
                                rows,
                                property.Name,
                                chunkFile);

                            chunkFiles.Add(chunkFile);

                            currentRow += rows.Count;

                            progress?.Invoke(
                                currentRow,
                                totalRows);

                            rows.Clear();
                            chunkNumber++;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed while streaming JSON records.",
                ex);
        }
    }

    /// <summary>
    /// Copies an object's properties into a dictionary with case-insensitive keys, converting each
    /// value with JsonElementToObject. Keys that differ only in case collapse to one entry holding
    /// the last value: {"Id":1,"id":2} gives Id → 2. A non-object element yields an empty
    /// dictionary.
    /// </summary>
    private Dictionary<string, object?>
    JsonObjectToDictionary(JsonElement element)
    {
        var dictionary =
            new Dictionary<string, object?>(
                StringComparer.OrdinalIgnoreCase);

        try
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return dictionary;
            }

            foreach (var property in element.EnumerateObject())
            {
                ThrowIfStopped();

                dictionary[property.Name] =
                    JsonElementToObject(property.Value);
            }

            return dictionary;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to convert JSON object to record.",
                ex);
        }
    }

    /// <summary>
    /// Renders one batch of rows as a landscape A4 PDF with a heading and a bordered table that
    /// flows across pages. The columns are the union of all rows' keys, compared case-insensitively
    /// and kept in first-seen order, so a row that lacks a key gets an empty cell. Null or empty
    /// rows write no file. A batch made only of empty objects, such as [{}, {}], writes the
    /// empty-records PDF instead.
    /// </summary>
    private void CreatePdfChunk(
        List<Dictionary<string, object?>> rows,
        string tableName,
        string outputFile)
    {
        try
        {
            ThrowIfStopped();

            if (rows == null || rows.Count == 0)
            {
                return;
            }

            var columns = rows
                .SelectMany(x => x.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (columns.Count == 0)
            {
                CreateEmptyPdf(outputFile, "No JSON records found.");
                return;
            }

            using var pdfDocument = new Aspose.Pdf.Document();

            // 🔹 Use landscape A4 page
            var page = pdfDocument.Pages.Add();

            // Swapping the A4 width and height gives landscape orientation.
            page.PageInfo.Width = Aspose.Pdf.PageSize.A4.Height;
            page.PageInfo.Height = Aspose.Pdf.PageSize.A4.Width;

            // 🔹 Smaller margins
            page.PageInfo.Margin =
                new Aspose.Pdf.MarginInfo(20, 20, 20, 20);

            // 🔹 Heading
            var heading = new Aspose.Pdf.Text.TextFragment(
                $"Table: {tableName}");

            heading.TextState.FontSize = 10;
            heading.TextState.FontStyle =
                Aspose.Pdf.Text.FontStyles.Bold |
                Aspose.Pdf.Text.FontStyles.Italic;

            page.Paragraphs.Add(heading);

            var table = new Aspose.Pdf.Table();

            table.Border = new Aspose.Pdf.BorderInfo(
                Aspose.Pdf.BorderSide.All,
                0.5f,
                Aspose.Pdf.Color.Gray);

            table.DefaultCellBorder = new Aspose.Pdf.BorderInfo(
                Aspose.Pdf.BorderSide.All,
                0.5f,
                Aspose.Pdf.Color.Gray);

            table.DefaultCellPadding =
                new Aspose.Pdf.MarginInfo(2, 2, 2, 2);

            // 🔹 Allows the table to continue across pages
            table.IsBroken = true;
            // The first row, which is the header, repeats at the top of each page the table flows
            // onto.
            table.RepeatingRowsCount = 1;

            // The usable width is the landscape page width minus the two 20-unit side margins set
            // above.
            double availableWidth =
                Aspose.Pdf.PageSize.A4.Height - 40;

            // 🔹 Assign proportional column widths
            double[] columnWidths = columns.Select(column =>
            {
                // Weights are matched in order on the lower-cased name, and the first hit wins.
                // "customer_name" matches "name" (1.35) before "customer", and "email_address"
                // takes 1.8 from "email". Only an exact "id" gets 0.65, while "customer_id" gets
                // 1.5.
                string name = column.ToLowerInvariant();

                if (name == "id")
                    return 0.65;

                if (name == "active" ||
                    name == "status" ||
                    name == "type")
                    return 0.75;

                if (name.Contains("email"))
                    return 1.8;

                if (name.Contains("name"))
                    return 1.35;

                if (name.Contains("customer"))
                    return 1.5;

                if (name.Contains("address"))
                    return 1.7;

                if (name.Contains("phone"))
                    return 1.15;

                if (name.Contains("date") ||
                    name.Contains("created") ||
                    name.Contains("updated") ||
                    name.Contains("time"))
                    return 1.45;

                if (name.Contains("balance") ||
                    name.Contains("amount") ||
                    name.Contains("price") ||
                    name.Contains("total") ||
                    name.Contains("cost"))
                    return 1.1;

                if (name.Contains("description") ||
                    name.Contains("comment") ||
                    name.Contains("message") ||
                    name.Contains("text"))
                    return 2.0;

                return 1.0;
            }).ToArray();

            // Each column gets availableWidth × weight / totalWeight. For columns id, email and
            // city the weights 0.65, 1.8 and 1.0 sum to 3.45, so id takes about 18.8 % of the
            // width and email about 52.2 %.
            double totalWeight = columnWidths.Sum();

            if (totalWeight <= 0)
            {
                totalWeight = 1;
            }

            // ColumnWidths takes a space-separated list, so each width is formatted with the
            // invariant culture to keep a decimal point where the current culture would write a
            // comma.
            table.ColumnWidths =
                string.Join(
                    " ",
                    columnWidths.Select(weight =>
                        ((availableWidth *
                          weight /
                          totalWeight).ToString(
                              CultureInfo.InvariantCulture))));

            // 🔹 Header row
            var header = table.Rows.Add();

            foreach (var column in columns)
            {
                var cell = header.Cells.Add(column);

                cell.BackgroundColor =
                    Aspose.Pdf.Color.LightGray;

                cell.Alignment =
                    Aspose.Pdf.HorizontalAlignment.Center;

                cell.VerticalAlignment =
                    Aspose.Pdf.VerticalAlignment.Center;

                cell.DefaultCellTextState.FontSize = 7.5f;

                cell.DefaultCellTextState.FontStyle =
                    Aspose.Pdf.Text.FontStyles.Bold;
            }

            // 🔹 Data rows
            foreach (var row in rows)
            {
                ThrowIfStopped();

                var pdfRow = table.Rows.Add();

                foreach (var column in columns)
                {
                    // A missing key or a null value leaves the cell empty.
                    string value = string.Empty;

                    object? rawValue = null;

                    try
                    {
                        // Convert.ToString with the invariant culture gives culture-independent
                        // text for numbers and dates. If that throws, plain ToString is tried, and
                        // if that also throws the cell stays empty, so one bad value does not fail
                        // the chunk.
                        if (row.TryGetValue(column, out rawValue) &&
                            rawValue != null)
                        {
                            value =
                                Convert.ToString(
                                    rawValue,
                                    CultureInfo.InvariantCulture) ?? string.Empty;
                        }
                    }
                    catch
                    {
                        try
                        {
                            value =
                                rawValue?.ToString() ?? string.Empty;
                        }
                        catch
                        {
                            value = string.Empty;
                        }
                    }

                    var cell =
                        pdfRow.Cells.Add(value);

                    cell.Alignment =
                        Aspose.Pdf.HorizontalAlignment.Left;

                    cell.VerticalAlignment =
                        Aspose.Pdf.VerticalAlignment.Center;

                    cell.DefaultCellTextState.FontSize = 7.5f;
                }
            }

            page.Paragraphs.Add(table);

            // The table is added only after all its rows are built; Save then lays it out over as
            // many pages as it needs.
            pdfDocument.Save(outputFile);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "Unable to create PDF chunk '" +
                Path.GetFileName(outputFile) + "'.",
                ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to create PDF chunk '" +
                Path.GetFileName(outputFile) + "'.",
                ex);
        }
    }

    /// <summary>
    /// Writes a one-page landscape A4 PDF holding one line of text, used wherever there are no
    /// records to show. Any failure, including one from Save, is wrapped in an
    /// InvalidOperationException that names the file.
    /// </summary>
    private void CreateEmptyPdf(
    string outputFile,
    string messageText)
    {
        try
        {
            using var pdfDocument =
                new Aspose.Pdf.Document();

            var page =
                pdfDocument.Pages.Add();

            // Landscape orientation
            page.PageInfo.Width =
                Aspose.Pdf.PageSize.A4.Height;

            page.PageInfo.Height =
                Aspose.Pdf.PageSize.A4.Width;

            page.PageInfo.Margin =
                new Aspose.Pdf.MarginInfo(
                    25,
                    25,
                    25,
                    25);

            var text =
                new Aspose.Pdf.Text.TextFragment(
                    messageText);

            text.TextState.FontSize = 12;

            page.Paragraphs.Add(text);

            pdfDocument.Save(outputFile);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to create PDF '" +
                Path.GetFileName(outputFile) + "'.",
                ex);
        }
    }

    /// <summary>
    /// Writes the JSON records to a legacy .doc file, under a title line with the file name, as one
    /// or more tables of at most 63 columns each. The row count and column list come from
    /// CountJsonArrayObjects and GetJsonObjectColumns, and the records are read once per column
    /// group through ReadJsonObjects. The document is saved to a temp file that is then moved over
    /// outputFile, so an existing output is only replaced after the save has finished.
    /// </summary>
    private void ConvertJsonToDoc(
        string jsonFile,
        string outputFile,
        Action<int, int>? progress)
    {
        Document? doc = null;
        // For report.doc the temp file is report.doc.tmp, in the same folder.
        var tempFile = outputFile + ".tmp";

        try
        {
            ThrowIfStopped();

            var totalRows =
                CountJsonArrayObjects(jsonFile);

            if (totalRows <= 0)
            {
                progress?.Invoke(0, 0);
                // This exception is not rethrown as it is: the general catch below wraps it again
                // as "Failed to convert JSON file … to DOC", with this message as the inner
                // exception.
                throw new InvalidOperationException("No JSON records found in '" + Path.GetFileName(jsonFile) + "'.");
            }

            // Demo limit
            if (_isDemoVersion)
            {
                totalRows =
                    Math.Min(DemoRowLimit, totalRows);
            }

            doc = new Document();
            var builder = new DocumentBuilder(doc);

            builder.Writeln(
                Path.GetFileNameWithoutExtension(jsonFile));

            var columns =
                GetJsonObjectColumns(jsonFile);

            if (columns.Count == 0)
            {
                builder.Writeln("No JSON records found.");

                // With no columns, the placeholder document is saved straight to outputFile and
                // skips the temp-file step.
                doc.Save(
                    outputFile,
                    SaveFormat.Doc);

                progress?.Invoke(0, 0);
                return;
            }

            int processedRows = 0;

            int chunkSize = 63;

            int totalColumns = columns.Count;

            // Ceiling division: 150 columns give (150 + 62) / 63 = 3 groups, covering columns
            // 1–63, 64–126 and 127–150.
            int totalChunks =
                (totalColumns + chunkSize - 1) /
                chunkSize;

            for (int chunkIndex = 0;
                 chunkIndex < totalChunks;
                 chunkIndex++)
            {
                ThrowIfStopped();

                int startColumn =
                    chunkIndex * chunkSize;

                int currentChunkSize =
                    Math.Min(
                        chunkSize,
                        totalColumns - startColumn);

                var chunkColumns =
                    columns
                        .Skip(startColumn)
                        .Take(currentChunkSize)
                        .ToList();

                builder.Writeln(
                    $"Columns {startColumn + 1} to {startColumn + currentChunkSize}");

                builder.StartTable();

                // Header
                foreach (var column in chunkColumns)
                {
                    builder.InsertCell();

                    builder.CellFormat.Shading
                        .BackgroundPatternColor =
                        System.Drawing.Color.LightGray;

                    builder.Write(column);
                }

                builder.EndRow();

                // Every column group re-reads the whole JSON file, so the amount of reading grows
                // with the number of groups.
                ReadJsonObjects(
                    jsonFile,
                    row =>
                    {
                        ThrowIfStopped();

                        // DEMO: stop after 10 rows
                        if (_isDemoVersion &&
                            processedRows >= DemoRowLimit)
                        {
                            return;
                        }

                        foreach (var column in chunkColumns)
                        {
                            builder.InsertCell();

                            // A record that lacks this column still gets an inserted, empty cell,
                            // so every row matches the header's width; a value that fails to
                            // convert is also left blank.
                            if (row.TryGetValue(
                                    column,
                                    out var value))
                            {
                                try
                                {
                                    var text =
                                        ConvertJsonValueToText(value);

                                    if (!string.IsNullOrEmpty(text))
                                    {
                                        builder.Write(text);
                                    }
                                }
                                catch
                                {
                                    // Skip invalid cell value
                                }
                            }
                        }

                        builder.EndRow();

                        // Rows are counted and reported only during the first group, because later
                        // groups revisit the same records; later groups add cells but leave
                        // processedRows unchanged.
                        if (chunkIndex == 0)
                        {
                            processedRows++;

                            progress?.Invoke(
                                processedRows,
                                totalRows);
                        }
                    });

                builder.EndTable();
                builder.Writeln();

                // In demo mode, once the first group reaches DemoRowLimit rows the loop ends after
                // that table, so later column groups are not written. A file with fewer rows than
                // the limit still gets all its groups.
                if (_isDemoVersion &&
                    processedRows >= DemoRowLimit)
                {
                    break;
                }
            }

            ThrowIfStopped();

            // Remove old temp if exists
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            // Save compatible DOC
            var saveOptions =
                new DocSaveOptions(SaveFormat.Doc)
                {
                    MemoryOptimization = true,
                    TempFolder = Path.GetTempPath()
                };

            // MemoryOptimization makes the library favour lower memory use while saving, with the
            // system temp folder as the place for its working data.
            doc.Save(tempFile, saveOptions);

            ThrowIfStopped();

            // Remove old output if exists
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }

            // Final replace
            File.Move(tempFile, outputFile);

            ThrowIfStopped();

            // The final report uses processedRows, which is the number of rows read during the
            // first group.
            progress?.Invoke(
                processedRows,
                totalRows);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException(
                "Access denied while creating DOC from '" +
                Path.GetFileName(jsonFile) +
                "'.",
                ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "File operation failed while creating DOC from '" +
                Path.GetFileName(jsonFile) +
                "'.",
                ex);
        }
        catch (OutOfMemoryException ex)
        {
            // Running out of memory gets its own message naming the file rather than the general
            // conversion message.
            throw new InvalidOperationException(
                "Not enough memory while creating DOC from '" +
                Path.GetFileName(jsonFile) +
                "'.",
                ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Failed to convert JSON file '" +
                Path.GetFileName(jsonFile) +
                "' to DOC.",
                ex);
        }
        finally
        {
            doc = null;

            // cleanup temp file
            if (File.Exists(tempFile))
            {
                // The temp file still exists only if the method left before the move, for example
                // when it was stopped right after saving; deleting it here keeps a stale .tmp from
                // staying beside the output.
                try
                {
                    File.Delete(tempFile);
                }
                catch
                {
                    // ignore cleanup errors
                }
            }
        }
    }
}
