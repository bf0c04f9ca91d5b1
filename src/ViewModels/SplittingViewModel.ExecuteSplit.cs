/*
 * Converts each selected JSON file into the chosen output format, one file after another, while
 * keeping the bound progress properties current. Each per-file conversion runs on a worker thread.
 * Every change to bound state goes through the UI dispatcher. A progress callback passed to each
 * converter forwards row counts and also checks for cancellation. Counters are reset before the
 * loop, and each file then records either its completion or its failure, so one bad file does not
 * stop the rest. Cancellation stops the whole run.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PDF_Split_and_Merge.Models;
using LicenseApi;
using Microsoft.Win32;
using Aspose.Cells;
using Aspose.Words;
using PstSplit.Core;
using Newtonsoft.Json;
using Parquet.Schema;
using YamlDotNet.Serialization;

namespace PstSplit.ViewModels
{
public partial class SplittingViewModel : ViewModelBase
{
    public async Task ExecuteSplitAsync(CancellationToken token)
    {
        try
        {

            // Invoke is synchronous, so all counters and bound values are reset before the first
            // file starts. When no Application exists, the null-conditional skips the reset
            // entirely.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Clear existing
                ProcessedFiles.Clear();
                // The total is fixed at the start, so every later percentage is measured against
                // the number of files selected at this moment.
                _totalFiles = _selectedFiles.Count;
                _completedFiles = 0;
                _successCount = 0;
                _failedCount = 0;

                Progress = 0;
                ProcessedCount = 0;
                Recordrow = 0;

                Status = "Starting...";
                IsIndeterminateProgress = false;
            });

            foreach (var file in _selectedFiles)
            {
                // Cancellation is checked before each file, so a request made between conversions
                // stops the run before the next file is added to the list.
                token.ThrowIfCancellationRequested();

                var processedFile = ProcessedFileInfo.FromJsonFile(file);

                // The entry is added to ProcessedFiles before its conversion starts, so the list
                // shows the file while it is still running.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ProcessedFiles.Add(processedFile);

                    CurrentFileName = file.FileName;
                    CurrentFileStatus = "Processing...";
                    CurrentFileSize = file.Size?.ToString() ?? "";
                    Recordrow = 0;

                    Status = "Processing " + file.FileName + "...";
                });

                try
                {
                    // The converters call this from the worker thread. Throwing here aborts a
                    // conversion part-way through, and the exception passes the per-file catch to
                    // reach the outer handler.
                    Action<int, int> progress = (currentRow, totalRows) =>
                    {
                        token.ThrowIfCancellationRequested();
                        UpdateProgress(processedFile, file.FileName, currentRow, totalRows);
                    };

                    // An empty or whitespace destination falls back to the application's base
                    // directory.
                    string baseOutputDir = string.IsNullOrWhiteSpace(_destinationPath)
                    ? AppDomain.CurrentDomain.BaseDirectory
                    : _destinationPath;

                    string outputFile = "";

                    // ToLower makes the match case-insensitive, so "XLSX" selects the xlsx branch.
                    // A null format matches no case, so no converter runs and the file goes
                    // straight to the completion bookkeeping.
                    switch (_outputFormat?.ToLower())
                    {
                        case "docx":
                            // The output name is the input's FileName with the extension appended,
                            // so "orders" becomes "orders.docx" in the output directory.
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".docx");
                            // Task.Run keeps the blocking conversion off the UI thread, and the
                            // await resumes this loop only after the conversion finishes.
                            await Task.Run(() => ConvertJsonToDocx(file.Path, outputFile, progress));
                            break;

                        case "xls":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".xls");
                            await Task.Run(() => ConvertJsonToXls(file.Path, outputFile, progress));
                            break;

                        case "xlsx":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".xlsx");
                            await Task.Run(() => ConvertJsonToXlsx(file.Path, outputFile, progress));
                            break;

                        case "txt":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".txt");
                            await Task.Run(() => ConvertJsonToTxt(file.Path, outputFile, progress));
                            break;
                        case "html":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".html");
                            await Task.Run(() => ConvertJsonToHtml(file.Path, outputFile, progress));
                            break;

                        case "dbf":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".dbf");
                            await Task.Run(() => ConvertJsonToDbf(file.Path, outputFile, progress));
                            break;

                        case "yaml":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".yaml");
                            await Task.Run(() => ConvertJsonToYaml(file.Path, outputFile, progress));
                            break;

                        case "accdb":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".accdb");
                            await Task.Run(() => ConvertJsonToAccdb(file.Path, outputFile, progress));
                            break;

                        case "mdb":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".mdb");
                            await Task.Run(() => ConvertJsonToAccdb(file.Path, outputFile, progress));
                            break;

                        case "sql":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".sql");
                            await Task.Run(() => ConvertJsonToSql(file.Path, outputFile, progress));
                            break;

                        case "sqlite":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".sqlite");
                            await Task.Run(() => ConvertJsonToSQLite(file.Path, outputFile, progress));
                            break;

                        case "db":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".db");
                            await Task.Run(() => ConvertJsonToDB(file.Path, outputFile, progress));
                            break;

                        case "xml":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".xml");
                            await Task.Run(() => ConvertJsonToXml(file.Path, outputFile, progress));
                            break;

                        case "csv":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".csv");
                            await Task.Run(() => ConvertJsonToCsv(file.Path, outputFile, progress));
                            break;

                        case "pdf":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".pdf");
                            await Task.Run(() => ConvertJsonToPdf(file.Path, outputFile, progress));
                            break;

                        case "doc":
                            outputFile = Path.Combine(baseOutputDir, file.FileName + ".doc");
                            await Task.Run(() => ConvertJsonToDoc(file.Path, outputFile, progress));
                            break;
                    }

                    // This counter advances only when the converter returns without throwing.
                    // Failed files never raise it.
                    _completedFiles++;

                    // The lambda captures a local copy, so the dispatched update shows the count
                    // as it was at this point.
                    int completed = _completedFiles;

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        processedFile.Status = "Completed";
                        CurrentFileName = file.FileName;
                        CurrentFileStatus = "Completed";
                        Recordrow = processedFile.Recordrow;
                        ProcessedCount = completed;

                        // With 4 files, the third completion gives 3 / 4.0 * 100 = 75. The zero
                        // check guards the division, even though the loop cannot run when the
                        // total is zero.
                        Progress = _totalFiles == 0 ? 100 : (completed / (double)_totalFiles) * 100;

                        Status = $"Completed {completed} of {_totalFiles} files";
                    });
                }

                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it is not counted as a file failure. The
                    // outer handler then reports it, and no further files are processed.
                    throw;
                }
                catch (Exception ex)
                {
                    // The failure is recorded and the loop continues with the next file.
                    _failedCount++;
                    PstSplit.loggers.CLogger.GetObject().WriteLog($"ExecuteSplitAsync - {file.FileName} : {ex}", 1103, "ExecuteSplitAsync");
                    int completed = _completedFiles;

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        processedFile.Status = "Failed";
                        CurrentFileName = file.FileName;
                        CurrentFileStatus = "Failed";
                        ProcessedCount = completed;

                        // Progress still reflects completed files only. With 4 files, a failure on
                        // the first leaves Progress at 0, and a failure after two successes leaves
                        // it at 50.
                        Progress = _totalFiles == 0 ? 0 :
                            (completed / (double)_totalFiles) * 100;

                        Status = $"Failed: {file.FileName}";
                    });
                }
            }

        }
        catch (OperationCanceledException)
        {
            // Files that already finished keep their "Completed" status. Only the overall status
            // text changes.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Status = "Split cancelled.";
            });

        }
        catch (Exception ex)
        {
            // This catches errors raised outside the per-file handler, such as in the initial
            // reset or in ThrowIfCancellationRequested's surroundings.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Status = "Split failed.";
            });
        }
        finally
        {
            // These flags are cleared whether the run completes, is cancelled or fails, so the
            // view leaves its busy state in every case.
            IsProcessing = false;
            IsIndeterminateProgress = false;
        }
    }
}
}
