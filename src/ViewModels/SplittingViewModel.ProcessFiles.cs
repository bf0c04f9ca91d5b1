/*
 * Converts each selected JSON file into the one export format chosen in the options, one file at a
 * time, and shows per-file rows and progress text in the UI. ProcessFiles checks its inputs, runs
 * a license check per file, adds a ProcessedFileInfo row, and runs the matching converter on a
 * background task with a progress callback. It then updates the shared success and failure
 * counters. Cancellation ends the whole run, while any other exception marks only that file as
 * failed and the loop moves on. ReadLines reads a file lazily, one line at a time, and checks the
 * token before each line.
 */
using LicenseApi;
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.ToolDetails;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Throws InvalidOperationException before doing any work if the options, the file list or
        /// the destination are missing. Files are handled one after another, never in parallel, and
        /// the token is checked before each file and again after each conversion.
        /// </summary>
        private async Task ProcessFiles(CancellationToken token)
        {
            if (_options == null)
                throw new InvalidOperationException("Export options were not initialized.");

            if (_selectedFiles == null || _selectedFiles.Count == 0)
                throw new InvalidOperationException("No JSON files were selected.");

            if (string.IsNullOrWhiteSpace(DestinationPath))
                throw new InvalidOperationException("Destination path is empty.");

            // CreateDirectory does nothing when the folder already exists, so running again into
            // the same destination is fine.
            Directory.CreateDirectory(DestinationPath);

            // Invoke is synchronous, so the display is reset before the first file's row appears.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentFile = "0";
                PercentageMSG = "0 % completed";
                DetailCurrentFile = "0/0";
            });

            foreach (var file in _selectedFiles)
            {
                // Checking here stops the run between files, before another row is added.
                token.ThrowIfCancellationRequested();

                LicenseController controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                // The per-item limit check runs only when the license reports DEMO, so a full
                // license skips it.
                if (controller.GetLicenceStatus(150000) == ToolVersion.DEMO)
                {
                    string sMsg = "License Limit Exceeded";

                    // sMsg is passed by ref, so the text shown in the message box can be replaced
                    // by the license call.
                    if (controller.GetItemStatusOnAddItem(CToolDetails.ModuleId, CToolDetails.ModuleName, file.Path, ref sMsg) == ItemStatus.EXCEEDED_DEMO)
                    {
                        MessageBox.Show(sMsg, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        // break ends the whole loop, not just this file, and no row is added for
                        // it. ProcessFiles then returns normally and the remaining files are left
                        // unprocessed.
                        break;
                    }
                }

                // For example, "orders.json" gives "orders", which becomes "orders.sql",
                // "orders.xml" and so on below.
                var outputBaseName = Path.GetFileNameWithoutExtension(file.FileName);
                var processedFile = new ProcessedFileInfo
                {
                    FileName = file.FileName,
                    Size = file.Size,
                    Status = "Processing...",
                    Recordrow = 0
                };

                // The row is awaited into the collection before conversion starts, so progress
                // callbacks always update a row that is already visible.
                await Application.Current.Dispatcher.InvokeAsync(() => ProcessedFiles.Add(processedFile));

                try
                {
                    // The converters call this from a worker thread. Dispatcher.Invoke blocks that
                    // worker until the UI has applied each update.
                    Action<int, int> progress = (current, total) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            processedFile.Recordrow = current;
                            DetailCurrentFile = $"{current}/{total}";

                            // With current 50 and total 300, percent is 16.67 and "F0" shows "17 %
                            // completed for orders.json". A total of 0 shows 0 instead of dividing
                            // by zero.
                            double percent = total > 0 ? (current * 100.0 / total) : 0;
                            PercentageMSG = $"{percent:F0} % completed for {file.FileName}";
                        });
                    };

                    // Only the first true flag in this order is used, so if several flags are set,
                    // the later formats are ignored.
                    if (_options.IsSqlScript)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".sql");

                        // Passing the token to Task.Run only stops the task from starting if
                        // cancellation is already requested. The converter gets no token and runs
                        // to the end, and the check after the branches catches a cancellation
                        // requested meanwhile.
                        await Task.Run(() =>
                        {
                            ConvertJsonToSql(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsSQLite)
                    {
                        // SQLite and DB output goes into the per-file folder, and
                        // GetDatabaseExtension picks the extension, so neither is fixed here.
                        var databaseFolder = GetOutputDirectoryForFile(file);
                        var extension = GetDatabaseExtension();
                        var outputFile = Path.Combine(databaseFolder, outputBaseName + extension);

                        await Task.Run(() =>
                        {
                            ConvertJsonToSQLite(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsDB)
                    {
                        var databaseFolder = GetOutputDirectoryForFile(file);
                        var extension = GetDatabaseExtension();
                        var outputFile = Path.Combine(databaseFolder, outputBaseName + extension);

                        await Task.Run(() =>
                        {
                            ConvertJsonToDB(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsXml)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".xml");

                        await Task.Run(() =>
                        {
                            ConvertJsonToXml(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsCSV)
                    {
                        var outputFolder = GetOutputDirectoryForFile(file);
                        var outputFile = Path.Combine(outputFolder, outputBaseName + ".csv");

                        // Only the CSV branch avoids an existing name here. If "orders.csv"
                        // exists, it tries "orders_2.csv", then "orders_3.csv", and so on until a
                        // name is free.
                        if (File.Exists(outputFile))
                        {
                            // GetDirectoryName returns null for a root path, so DestinationPath is
                            // used then.
                            var directory = Path.GetDirectoryName(outputFile) ?? DestinationPath;
                            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(outputFile);
                            var extension = Path.GetExtension(outputFile);

                            int counter = 2;
                            string newFile = outputFile;

                            while (File.Exists(newFile))
                            {
                                newFile = Path.Combine(directory, $"{fileNameWithoutExt}_{counter}{extension}");
                                counter++;
                            }

                            outputFile = newFile;
                        }

                        await Task.Run(() =>
                        {
                            ConvertJsonToCsv(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsPDF)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".pdf");

                        await Task.Run(() =>
                        {
                            ConvertJsonToPdf(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsDOC)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".doc");

                        await Task.Run(() =>
                        {
                            ConvertJsonToDoc(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsDOCX)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".docx");

                        await Task.Run(() =>
                        {
                            ConvertJsonToDocx(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsXLS)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".xls");

                        await Task.Run(() =>
                        {
                            ConvertJsonToXls(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsXLSX)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".xlsx");

                        await Task.Run(() =>
                        {
                            ConvertJsonToXlsx(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsTXT)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".txt");

                        await Task.Run(() =>
                        {
                            ConvertJsonToTxt(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsHTML)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".html");

                        await Task.Run(() =>
                        {
                            ConvertJsonToHtml(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsDBF)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".dbf");

                        // This converter reports failure by returning false, and throwing here
                        // sends that into the general catch, so the row shows the error.
                        bool isSuccess = await Task.Run(() =>
                        {
                            return ConvertJsonToDbf(file.Path, outputFile, progress);
                        }, token);

                        if (!isSuccess)
                        {
                            throw new InvalidOperationException($"DBF conversion failed for file '{file.FileName}'.");
                        }
                    }
                    else if (_options.IsYaml)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".yaml");

                        bool isSuccess = await Task.Run(() =>
                        {
                            return ConvertJsonToYaml(file.Path, outputFile, progress);
                        }, token);

                        if (!isSuccess)
                        {
                            throw new InvalidOperationException($"YAML conversion failed for file '{file.FileName}'.");
                        }

                        // YAML output is also checked after a true result: a missing or
                        // zero-length file still counts as a failure.
                        if (!File.Exists(outputFile))
                        {
                            throw new InvalidOperationException($"YAML output file was not created for '{file.FileName}'.");
                        }

                        var fileInfo = new FileInfo(outputFile);
                        if (fileInfo.Length == 0)
                        {
                            throw new InvalidOperationException($"YAML output file is empty for '{file.FileName}'.");
                        }

                    }
                    else if (_options.IsParquet)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".parquet");

                        // The Parquet converter is itself awaited directly, without Task.Run, and
                        // it is given no token.
                        await ConvertJsonToParquet(file.Path, outputFile, progress);
                    }
                    else if (_options.IsACCDB)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".accdb");

                        await Task.Run(() =>
                        {
                            ConvertJsonToAccdb(file.Path, outputFile, progress);
                        }, token);
                    }
                    else if (_options.IsMDB)
                    {
                        var outputFile = Path.Combine(DestinationPath, outputBaseName + ".mdb");

                        await Task.Run(() =>
                        {
                            ConvertJsonToAccdb(file.Path, outputFile, progress);
                        }, token);
                    }
                    else
                    {
                        // This throw is inside the try, so with no format chosen every file is
                        // logged and marked as an error, and the loop does not stop.
                        throw new InvalidOperationException("No export format has been selected.");
                    }

                    // A cancellation requested while the converter ran surfaces here, so that file
                    // is not counted as completed.
                    token.ThrowIfCancellationRequested();

                    // Both counters are raised together on success, and _failedCount is raised
                    // only in the catch.
                    Interlocked.Increment(ref _completedFiles);
                    Interlocked.Increment(ref _successCount);

                    // With 3 files completed and 1 failed out of 5 selected, the text reads "4/5".
                    // The value is captured before the lambda so the UI shows this count.
                    int completed = _completedFiles + _failedCount;

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        processedFile.Status = "Completed";
                        DetailCurrentFile = $"{completed}/{_selectedFiles.Count}";
                    });
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing keeps a cancellation from being recorded as a file failure. The
                    // current row keeps its "Processing..." status.
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _failedCount);
                    // The full exception, stack trace included, goes to the log, while the row
                    // shows only ex.Message.
                    CLogger.GetObject().WriteLog($"ProcessFiles - {file.FileName} : {ex}", 1103, "ProcessFiles");
                    int completed = _completedFiles + _failedCount;

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        processedFile.Status = $"ERROR: {ex.Message}";
                        DetailCurrentFile = $"{completed}/{_selectedFiles.Count}";
                    });
                }
            }
        }

        /// <summary>
        /// The iterator runs nothing until it is enumerated. The file opens on the first MoveNext
        /// and closes when enumeration ends or the enumerator is disposed. FileShare.ReadWrite lets
        /// it read a file that another process still has open for writing.
        /// </summary>
        private static IEnumerable<string> ReadLines(string path, CancellationToken token)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.UTF8))
            {
                while (!reader.EndOfStream)
                {
                    // Cancellation throws from inside the enumeration, and the using block still
                    // closes the reader.
                    token.ThrowIfCancellationRequested();

                    string? line = reader.ReadLine();
                    // A null line is skipped, and the loop then tests EndOfStream again.
                    if (line == null)
                        continue;

                    yield return line;
                }
            }
        }
    }
}
