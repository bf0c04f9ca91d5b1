/*
 * Runs a batch split job and shows its progress on screen. The constructor stores the selected
 * files, source nodes, destination and options, sets up the Home, Open-folder and Stop commands,
 * and then starts StartProcess at once. StartProcess checks the licence, resets the counters and
 * bound properties on the UI thread, awaits ProcessFiles with a fresh cancellation token, and then
 * reports completion, cancellation or failure before forcing garbage collection. Reader helpers
 * turn an Access table, a SQLite table, a JSON array file or a line file into lazy sequences of
 * strings. GetJsonTables flattens a JSON file into linked tables. Every helper that calls
 * ThrowIfStopped needs the _cts that StartProcess creates and later disposes and sets to null.
 */
using Microsoft.Data.Sqlite;
using PDF_Split_and_Merge.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using RelayCommand = PstSplit.Core.RelayCommand;
using ViewModelBase = PstSplit.Core.ViewModelBase;
using Window = System.Windows.Window;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : ViewModelBase
    {
        /// <summary>
        /// Created fresh by each StartProcess run and cancelled by StopCommand. ThrowIfStopped
        /// reads it, so it must be non-null whenever the JSON table helpers run. StartProcess's
        /// finally block disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the running ProcessFiles task so a second StartProcess call returns early instead
        /// of starting an overlapping run.
        /// </summary>
        private Task? _processingTask;
        /// <summary>
        /// Only the count of this list is read here, as _totalFiles. A null list gives a total of
        /// 0.
        /// </summary>
        private List<JsonFile> _selectedFiles;
        /// <summary>
        /// Tree roots supplied by the caller; CountItems walks SourceNode trees recursively.
        /// </summary>
        private readonly ObservableCollection<SourceNode> _nodes;

        /// <summary>
        /// The value 10 matches the "first 10 records" text in the demo notice that StartProcess
        /// shows.
        /// </summary>
        private const int DemoRowLimit = 10;
        /// <summary>
        /// Set by StartProcess from the licence check, before any file is processed.
        /// </summary>
        private bool _isDemoVersion;

        /// <summary>
        /// Bound per-file result list. UpdateRecordCount finds entries by file name, ignoring case,
        /// and ReleaseProcessingMemory empties it on the UI thread.
        /// </summary>
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; } = new ObservableCollection<ProcessedFileInfo>();

        /// <summary>
        /// OpenDestinationPath opens this folder when it is non-blank and exists; otherwise it
        /// falls back to DestinationPath.
        /// </summary>
        private string _sessionFolder = "";

        private readonly Dictionary<string, string> _JsonFolders = new Dictionary<string, string>();
        /// <summary>
        /// StartProcess resets the counters below at the start of each run. UpdateProgress divides
        /// by _totalFiles and adds the fraction of the current file to _completedFiles, and the
        /// completion status prints _successCount and _failedCount.
        /// </summary>
        private int _totalFiles;
        private int _completedFiles;
        private int _successCount;
        private int _failedCount;
        private bool _isCompleted;

        /// <summary>
        /// The constructor writes this directly, so the initial value raises no change
        /// notification.
        /// </summary>
        private string _destinationPath;

        /// <summary>
        /// Assigns the value and raises a change notification only when Object.Equals reports a
        /// change. The method returns whether it did so. CallerMemberName fills in the calling
        /// property's name, so each setter notifies under its own name.
        /// </summary>
        protected bool SetProperty<T>(

      ref T storage,

      T value,

      [CallerMemberName] string propertyName = null)

        {

            if (Equals(storage, value))

                return false;

            storage = value;

            OnPropertyChanged(propertyName);

            return true;

        }

        #region Properties


        /// <summary>
        /// Starts true so the view shows a busy state before StartProcess's dispatcher reset runs.
        /// </summary>
        private bool _isProcessing = true;



        private bool _isCancelled;

        private string _destinationFolder;

        private int _processedCount;

        private double _progress;

        /// <summary>
        /// Public backing field for Recordrow. Writing the field directly skips the change
        /// notification that the property setter raises.
        /// </summary>
        public double _recordrow = 0;

        /// <summary>
        /// Required: the constructor throws ArgumentNullException for null. It drives blank-line
        /// skipping, the database file extension and whether output folders mirror the source tree.
        /// </summary>
        private readonly ExportOptions _options;

        /// <summary>
        /// Last row number reported by ReadJsonLines, after a long-to-int cast.
        /// </summary>
        private int _yamlCurrentRow;

        /// <summary>
        /// The Access branch of ReadJson sets this to false while it is suspended at a yield and
        /// sets it back to true when the consumer asks for the next item. If enumeration stops at
        /// that point, the field stays false and later Access reads yield no rows.
        /// </summary>
        private bool updatedRecord = true;

        private string _outputFormat;

        /// <summary>
        /// Access allows 255 fields per table. ReadJson takes at most AccessSafeFieldsPerTable
        /// (250) schema columns from the first table.
        /// </summary>
        private const int AccessMaximumFieldsPerTable = 255;

        private const int AccessSafeFieldsPerTable = 250;

        private const int AccessMaximumIdentifierLength = 64;

        private const int PdfChunkRowCount = 2000;

        private const int MdbSafeRowSize = 7000;

        private const int MaxMdbTextChunkSize = 4000;


        private string _currentFileName = "";

        private string _currentFile = "";

        private string _percentageMSG = "";

        private string _detailCurrentFile = "";


        /// <summary>
        /// Starts true so the progress bar spins until StartProcess switches it to determinate.
        /// </summary>
        private bool _isIndeterminateProgress = true;


        private string _status = "Processing...";


        private string _currentFileSize = "";

        private string _currentFileStatus = "";


        #endregion

        /// <summary>
        /// Lazy iterator: nothing opens until the first MoveNext, and connections or documents stay
        /// open until enumeration ends or the enumerator is disposed. The branch is chosen by a
        /// case-insensitive substring match on the path: "access/" uses OLE DB, "sqlite/" uses
        /// SQLite, and anything else is parsed as a JSON file. The matches use forward slashes, so
        /// a path written only with backslashes takes the JSON branch.
        /// </summary>
        private IEnumerable<string> ReadJson(string path, CancellationToken token)
        {
            // Counts the rows read in the Access branch; the count is not returned.
            int inserted = 0;

            if (path.Contains("access/", StringComparison.OrdinalIgnoreCase))
            {
                // Uses the ACE 12.0 OLE DB provider, which must be installed on the machine for
                // Open to succeed.
                using var conn = new OleDbConnection(
                    $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={path};");

                conn.Open();

                var tables = conn.GetSchema("Tables");

                // ---------- FIND PRIMARY TABLE ----------

                var tableRow = tables.AsEnumerable()

                    .FirstOrDefault(r =>

                        r["TABLE_TYPE"].ToString() == "TABLE" &&
                        !r["TABLE_NAME"].ToString().StartsWith("MSys"));

                // A database with no user table yields an empty sequence.
                if (tableRow == null)
                    yield break;

                string tableName = tableRow["TABLE_NAME"].ToString();
                // A closing bracket inside the name is doubled, so a table named a]b becomes
                // [a]]b].
                string quotedTableName = "[" + tableName.Replace("]", "]]") + "]";   // Access identifier escaping

                // Now check existence
                using (var checkCmd = new OleDbCommand(
                    $"SELECT COUNT(*) FROM [{tableName.Replace("]", "]]")}] WHERE 1=0",   // just check table exists
                    conn))
                {
                    // This will throw if table doesn't exist → catch it
                    try
                    {
                        // Because of WHERE 1=0, this returns a count of 0 without reading any
                        // rows; its only effect is to fail if the table cannot be queried.
                        checkCmd.ExecuteScalar();
                    }
                    catch
                    {
                        yield break;   // table doesn't exist anymore → exit loop gracefully
                    }
                }

                // GetSchema runs here once, but the Where, OrderBy and Take steps are deferred, so
                // they are re-evaluated each time the loop further down enumerates the columns.
                var columns =
                                conn.GetSchema("Columns", new[] { null, null, tableName, null }).AsEnumerable()
                                    .Where(r =>
                                    r["TABLE_NAME"].ToString() == tableName)
                                    .OrderBy(r => r["ORDINAL_POSITION"])
                                    .Take(AccessSafeFieldsPerTable);



                LogMemory("Json count");

                // ---------- GET ROWS ----------

                var dirNumberCommand = new OleDbCommand($@"SELECT * FROM {quotedTableName} WHERE DIR_Number = ?", conn);

                OleDbDataReader reader = null;

                // The outer query reads only rows whose DIR_Number equals 1.
                using (dirNumberCommand)
                using (var cmd = new OleDbCommand(
                           $"SELECT * FROM [{tableName}] Where DIR_Number=1",
                           conn))
                {
                    // The using on the reader covers the whole while loop, so the reader closes
                    // when the iterator finishes or is disposed.
                    using (reader = cmd.ExecuteReader())
                    while (true)
                    {
                        // Cancellation surfaces as an OperationCanceledException thrown out of the
                        // consumer's MoveNext call.
                        token.ThrowIfCancellationRequested();

                        bool hasRow = false;

                        // C# does not allow a yield return inside a try block that has a catch
                        // clause, so only Read is guarded here and its result is carried out
                        // through hasRow.
                        try
                        {
                            hasRow = reader.Read();
                        }
                        catch (Exception ex)
                        {
                            // The table may have been deleted or the OLEDB connection lost.
                            // Exit loop gracefully instead of crashing the split process.
                            PstSplit.loggers.CLogger.GetObject().WriteLog(
                                $"Read loop could not continue: {ex.Message}",
                                313,
                                "ReadJson");
                            yield break;
                        }

                        if (!hasRow)
                            yield break;



                        // Copies every reader field into a name-to-value map, storing DBNull as
                        // null.
                        var obj = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            obj[reader.GetName(i)] =
                                reader.IsDBNull(i)
                                ? null
                                : reader.GetValue(i);
                        }
                        // Writes the first 250 schema columns again, by name, with the same
                        // values. GetOrdinal throws if a schema column is missing from the
                        // reader's result.
                        foreach (var col in columns)
                        {
                            string name = col["COLUMN_NAME"].ToString();

                            object val = reader.IsDBNull(reader.GetOrdinal(name))
                                            ? null
                                            : reader.GetValue(reader.GetOrdinal(name));

                            obj[name] = val;
                        }


                        inserted++;
                        // Convert.ToInt32 throws InvalidCastException when DIR_Number is DBNull,
                        // and rounds non-integer numeric values.
                        int DIR_Number = Convert.ToInt32(reader["DIR_Number"]);
                        // Clearing first keeps exactly one positional parameter on the reused
                        // command.
                        dirNumberCommand.Parameters.Clear();
                        dirNumberCommand.Parameters.AddWithValue("DIR_Number", DIR_Number);
                        // Scoped to this loop pass, so the lookup reader stays open while the
                        // consumer handles the yielded row. A row is yielded only when this lookup
                        // returns at least one match.
                        using var r = dirNumberCommand.ExecuteReader();
                        if (r.Read())
                        {
                            if (updatedRecord)
                            {
                                updatedRecord = false;
                                // Produces compact JSON for the row. Values keep their provider
                                // types, so DBNull entries become JSON null.
                                yield return JsonSerializer.Serialize(obj,
                                    new JsonSerializerOptions
                                    {
                                        WriteIndented = false
                                    });
                                updatedRecord = true;
                            }
                        }
                        token.ThrowIfCancellationRequested();
                    }
                }




                yield break;
            }

            // =================================================
            // SQLITE
            // =================================================

            if (path.Contains("sqlite/", StringComparison.OrdinalIgnoreCase))
            {
                // A missing SQLite file yields an empty sequence; the Access branch has no such
                // check.
                if (!File.Exists(path))
                    yield break;

                using SqliteConnection conn =
                    new($"Data Source={path};");

                conn.Open();

                // Find first user table

                string tableName;

                // Reads the first non-internal table name from sqlite_master. In LIKE, "_" matches
                // any single character, so any name beginning with "sqlite" followed by at least
                // one character is excluded. Without ORDER BY, SQLite decides which table comes
                // first.
                using (SqliteCommand tableCmd =
                       new(@"
                SELECT name
                FROM sqlite_master
                WHERE type='table'
                AND name NOT LIKE 'sqlite_%'
                LIMIT 1;",
                conn))
                {
                    object result = tableCmd.ExecuteScalar();

                    // ExecuteScalar returns null when the query finds no table, and the sequence
                    // then ends empty.
                    if (result == null)
                        yield break;

                    tableName = result.ToString();
                }

                // Double quotes mark the table name as an SQLite identifier.
                string sql = $"SELECT * FROM \"{tableName}\";";

                using SqliteCommand cmd = new(sql, conn);

                using SqliteDataReader reader =
                    cmd.ExecuteReader();

                // Reads every column of every row. GetValue returns long, double, string or
                // byte[], and JsonSerializer writes byte[] values as Base64 strings.
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();

                    var obj =
                        new Dictionary<string, object>();

                    for (int i = 0;
                         i < reader.FieldCount;
                         i++)
                    {
                        string column =
                            reader.GetName(i);

                        obj[column] =
                            reader.IsDBNull(i)
                            ? null
                            : reader.GetValue(i);
                    }

                    yield return JsonSerializer.Serialize(
                        obj,
                        new JsonSerializerOptions
                        {
                            WriteIndented = false
                        });
                }

                yield break;
            }

            // NORMAL JSON ARRAY

            using var doc =
                JsonDocument.Parse(File.ReadAllText(path));

            // Only an array root yields items; any other root yields nothing. For example,
            // [{"a":1},2] yields the strings {"a":1} and 2 exactly as written in the file.
            if (doc.RootElement.ValueKind ==
                JsonValueKind.Array)
            {
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    token.ThrowIfCancellationRequested();

                    yield return item.GetRawText();
                }
            }
        }

        /// <summary>
        /// Lazy line reader. FileShare.ReadWrite lets another process keep writing the file, and
        /// the StreamReader detects a byte-order mark, falling back to UTF-8.
        /// </summary>
        private IEnumerable<string> ReadJsonLines(
      string path,
      CancellationToken token)
        {
            using FileStream fs =
                new(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

            using StreamReader reader =
                new(
                    fs,
                    Encoding.UTF8,
                    true);

            long currentRow = 0;

            while (!reader.EndOfStream)
            {
                token.ThrowIfCancellationRequested();

                string line = reader.ReadLine();

                // When SkipBlankLines is set, blank lines are dropped without advancing the row
                // number. For the lines "a", "" and "b", the reader yields rows 1 and 2; with the
                // option off, it yields three rows, including the empty one.
                if (_options.SkipBlankLines &&
                    string.IsNullOrWhiteSpace(line))
                    continue;

                currentRow++;

                // Records the row number before the yield, so _yamlCurrentRow already matches the
                // line the consumer receives.
                UpdateYamlProgress(currentRow);

                yield return line;
            }
        }







        /// <summary>
        /// Casting long to int wraps to a negative value above int.MaxValue in the default
        /// unchecked context.
        /// </summary>
        private void UpdateYamlProgress(long currentRow)
        {
            _yamlCurrentRow = (int)currentRow;
        }

        /// <summary>
        /// Advances the shared enumerator by up to keepRows items, so the caller's next MoveNext
        /// continues after the header. It returns fewer rows if the source ends early, and an empty
        /// list when keepRows is 0 or less.
        /// </summary>
        private List<string> ReadHeaderRows(
      IEnumerator<string> reader,
      int keepRows)
        {
            List<string> rows = new();

            for (int i = 0;
                 i < keepRows;
                 i++)
            {
                if (!reader.MoveNext())
                    break;

                rows.Add(reader.Current);
            }

            return rows;
        }

        /// <summary>
        /// Makes a separate full pass over the file. Every line is counted, including blank ones,
        /// whatever SkipBlankLines says, so this total can exceed the rows ReadJsonLines yields.
        /// For example, 5 lines with hasHeader true and keepRows 1 gives 4.
        /// </summary>
        private int CountDataRows(
      string path,
      bool hasHeader,
      int keepRows,
      CancellationToken token)
        {
            int count = 0;

            int headerRows = hasHeader
                ? keepRows
                : 0;

            using FileStream fs =
                new(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

            using StreamReader reader =
                new(
                    fs,
                    Encoding.UTF8,
                    true);

            while (!reader.EndOfStream)
            {
                token.ThrowIfCancellationRequested();

                reader.ReadLine();

                if (headerRows > 0)
                {
                    headerRows--;
                    continue;
                }

                count++;
            }

            return count;
        }

        private void ThrowIfStopped()
        {
            // Throws OperationCanceledException once StopCommand has cancelled the token. If
            // StartProcess's finally block has already set _cts to null, this call throws
            // NullReferenceException.
            _cts.Token.ThrowIfCancellationRequested();
        }





        #region Properties

        /// <summary>
        /// Read-only aliases computed on each get. Row truncates Recordrow, so 12.9 would read as
        /// 12.
        /// </summary>
        public int TotalFiles => _totalFiles;

        public int CurrentItemCount => ProcessedCount;

        public string StatusMessage => Status;

        public int Row => (int)Recordrow;

        public double ProgressValue => Progress;

        public string DestinationFolder
        {
            get => _destinationFolder;
            set => SetProperty(ref _destinationFolder, value);
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value);
        }

        public string CurrentFile
        {
            get => _currentFile;
            set => SetProperty(ref _currentFile, value);
        }

        public string PercentageMSG
        {
            get => _percentageMSG;
            set => SetProperty(ref _percentageMSG, value);
        }

        public string DetailCurrentFile
        {
            get => _detailCurrentFile;
            set => SetProperty(ref _detailCurrentFile, value);
        }

        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public bool IsIndeterminateProgress
        {
            get => _isIndeterminateProgress;
            set => SetProperty(ref _isIndeterminateProgress, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public double Recordrow
        {
            get => _recordrow;
            set => SetProperty(ref _recordrow, value);
        }

        /// <summary>
        /// Adds ItemCount for every selected node across the whole subtree, so a parent that is not
        /// selected still contributes its selected children. For example, a selected root with 5
        /// and a selected child with 3 gives 8. An exception anywhere in a subtree is logged and
        /// makes that call return 0, dropping its partial sum, while outer calls keep their own
        /// totals.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int count = 0;

                if (node.IsSelected)
                {
                    count += node.ItemCount;
                }

                foreach (var child in node.Children)
                {
                    count += CountItems(child);
                }

                return count;
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message, 313,
                    "CountItems");

                return 0;
            }
        }

        /// <summary>
        /// Unlike the SetProperty-based setters, this one raises a change notification on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand HomeCommand { get; set; }
        public RelayCommand OpenDestinationPathCommand { get; set; }
        public RelayCommand StopCommand { get; set; }
        /// <summary>
        /// The order matters: fields and commands are set before StartProcess, which is async void
        /// and runs synchronously up to its first await. The licence check and any demo message box
        /// therefore run inside this constructor call. A null options throws before anything
        /// starts.
        /// </summary>
        public SplittingViewModel(
    List<JsonFile> selectedFiles,
    ObservableCollection<SourceNode> nodes,
    string destinationPath,
    ExportOptions options)
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _destinationPath = destinationPath;
            _options = options ?? throw new ArgumentNullException(nameof(options));

            OpenDestinationPathCommand = new RelayCommand(OpenDestinationPath);

            // Asks for confirmation, then switches MainViewModel's current view to the home page.
            HomeCommand = new RelayCommand(o =>
            {
                if (System.Windows.MessageBox.Show(
                    "Do you want to go back to Home?",
                    ToolDetails.CToolDetails.ToolName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question)
                        == System.Windows.MessageBoxResult.Yes)
                {
                    MainViewModel.Instance.CurrentView =
                        MainViewModel.Instance.HomePage;
                }
            });

            // Cancel only signals the token; work stops at the next cancellation check in the
            // running code. When no run is active, _cts is null and nothing is cancelled, but the
            // status text still changes to "Stopping...".
            StopCommand = new RelayCommand(_ =>
            {
                try
                {
                    _cts?.Cancel();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Status = "Stopping...";
                        CurrentFileStatus = "Stopping...";
                    });
                }
                catch (Exception ex)
                {
                    PstSplit.loggers.CLogger.GetObject().WriteLog(
                        $"StopCommand : {ex}",
                        493,
                        ".ctor");
                }
            });

            StartProcess();
        }
        #endregion

        #region Processing
        /// <summary>
        /// Async void, so callers cannot await it; every exception is caught inside. It is re-entry
        /// guarded by _processingTask and runs one pass: licence check, UI reset, ProcessFiles,
        /// then a final status for completion, stop or failure.
        /// </summary>
        private async void StartProcess()
        {
            if (_processingTask != null &&
                !_processingTask.IsCompleted)
            {
                return;
            }

            // Disposes any earlier source before replacing it, so each run gets its own
            // uncancelled token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            var token = _cts.Token;

            try
            {
                var license = new LicenseApi.LicenseController(
                    ToolDetails.CToolDetails.ToolId,
                    ToolDetails.CToolDetails.ToolName);

                LicenseApi.ToolVersion status =
                    license.GetLicenceStatus(150000);

                // Only the Demo status counts as demo; every other licence status runs as the full
                // version.
                _isDemoVersion =
                    status == LicenseApi.ToolVersion.Demo;

                if (_isDemoVersion)
                {
                    System.Windows.MessageBox.Show(
                        "Demo version processes only the first 10 records.\nProfessional version processes all records.",
                        ToolDetails.CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                _totalFiles = _selectedFiles?.Count ?? 0;
                _completedFiles = 0;
                _successCount = 0;
                _failedCount = 0;

                // Awaiting the dispatcher call guarantees the UI is reset before ProcessFiles
                // starts reporting progress.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Progress = 0;
                    ProcessedCount = 0;
                    Recordrow = 0;

                    IsCompleted = false;
                    IsProcessing = true;
                    IsIndeterminateProgress = false;

                    CurrentFileName = string.Empty;
                    CurrentFileSize = string.Empty;
                    CurrentFileStatus = string.Empty;
                    Status = "Preparing...";
                });

                _processingTask = ProcessFiles(token);

                await _processingTask;

                // If ProcessFiles returns normally after Stop was pressed, this line still routes
                // the run to the cancelled branch instead of reporting success.
                token.ThrowIfCancellationRequested();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;

                    Progress = 100;

                    Status =
                        $"Completed: {_successCount} successful, {_failedCount} failed";

                    CurrentFileStatus = "Completed";
                });

                // Shown after the awaited dispatcher update, so the completed state is already
                // visible behind the dialog.
                System.Windows.MessageBox.Show(
                    "Process Successfully Completed.",
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so it also lands
                // here. Progress is left at its last value rather than reset.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Status = "Process Stopped";
                    CurrentFileStatus = "Stopped";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;

                });

                System.Windows.MessageBox.Show(
                    "Processing cancelled.",
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(
                    $"StartProcess : {ex}",
                    601,
                    nameof(StartProcess));

                // CurrentFileStatus is not changed here, so it keeps its last per-file text.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                });

                System.Windows.MessageBox.Show(
                    ex.Message,
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                try
                {
                    // From this point on, ThrowIfStopped cannot be used until another StartProcess
                    // run creates a new source.
                    _processingTask = null;

                    if (_cts != null)
                    {
                        _cts.Dispose();
                        _cts = null;
                    }

                    // CompactOnce applies to the next blocking full collection and then resets
                    // itself. The first Collect compacts the large object heap; waiting for
                    // finalizers and collecting again reclaims objects that were released during
                    // finalization.
                    GCSettings.LargeObjectHeapCompactionMode =
                        GCLargeObjectHeapCompactionMode.CompactOnce;

                    GC.Collect(
                        GC.MaxGeneration,
                        GCCollectionMode.Forced,
                        true,
                        true);

                    GC.WaitForPendingFinalizers();

                    GC.Collect(
                        GC.MaxGeneration,
                        GCCollectionMode.Forced,
                        true,
                        true);
                }
                catch (Exception ex)
                {
                    PstSplit.loggers.CLogger.GetObject().WriteLog(
                        $"StartProcess Cleanup : {ex}",
                        649,
                        nameof(StartProcess));
                }
            }
        }

        #endregion

        #region Helpers

        public string CurrentFileSize
        {
            get => _currentFileSize;
            set => SetProperty(ref _currentFileSize, value);
        }

        public string CurrentFileStatus
        {
            get => _currentFileStatus;
            set => SetProperty(ref _currentFileStatus, value);
        }

        /// <summary>
        /// Clamps the inputs and posts the property updates with BeginInvoke, which does not wait
        /// for them. The row values are captured locals, but _completedFiles and _totalFiles are
        /// read when the update actually runs. A totalRows of 0 means the row count is unknown:
        /// there is no upper clamp, the per-file fraction is 0, and generic status text is shown.
        /// </summary>
        private void UpdateProgress(
    ProcessedFileInfo processedFile,
    string fileName,
    int currentRow,
    int totalRows)
        {
            try
            {
                // Safety checks
                if (currentRow < 0)
                    currentRow = 0;

                if (totalRows < 0)
                    totalRows = 0;

                if (totalRows > 0 &&
                    currentRow > totalRows)
                {
                    currentRow = totalRows;
                }

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        processedFile.Recordrow = currentRow;

                        Recordrow = currentRow;

                        CurrentFileName = fileName;

                        // ---------------------------------------------
                        // Current file progress
                        // ---------------------------------------------

                        double rowProgress =
                            totalRows > 0
                            ? (double)currentRow / totalRows
                            : 0;

                        rowProgress =
                            Math.Clamp(
                                rowProgress,
                                0,
                                1);

                        // ---------------------------------------------
                        // Total files progress
                        // ---------------------------------------------

                        double overallProgress =
                            _totalFiles > 0
                            ? ((_completedFiles + rowProgress) / _totalFiles) * 100
                            : 0;

                        Progress =
                            Math.Clamp(
                                overallProgress,
                                0,
                                100);

                        // ---------------------------------------------
                        // Detailed status
                        // ---------------------------------------------

                        if (totalRows > 0)
                        {
                            double currentFilePercent =
                                rowProgress * 100;

                            // N0 formats with the current culture's digit grouping, so 2000 shows
                            // as "2,000" in English cultures. The per-file percentage uses two
                            // decimals, for example "25.00%".
                            CurrentFileStatus =
                                $"Processing - {currentRow:N0} / {totalRows:N0}";

                            Status =
                                $"Processing {fileName} - " +
                                $"Row {currentRow:N0} of {totalRows:N0} " +
                                $"({currentFilePercent:0.00}%)";
                        }
                        else
                        {
                            CurrentFileStatus =
                                "Processing...";

                            Status =
                                $"Processing {fileName}...";
                        }
                    }
                    catch (Exception ex)
                    {
                        PstSplit.loggers.CLogger.GetObject().WriteLog(
                            $"UpdateProgress Dispatcher : {ex}",
                            1193,
                            nameof(UpdateProgress));
                    }
                });
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(
                    $"UpdateProgress : {ex}",
                    1200,
                    nameof(UpdateProgress));
            }
        }

        /// <summary>
        /// When IsSQLite is set, SQLite3 wins over SQLite2, and the default is ".sqlite". Otherwise
        /// DB3 gives ".db3" and anything else gives ".db".
        /// </summary>
        private string GetDatabaseExtension()
        {
            if (_options.IsSQLite)
            {
                return _options.SQLite3 ? ".sqlite3" : _options.SQLite2 ? ".sqlite2" : ".sqlite";
            }

            return _options.DB3 ? ".db3" : ".db";
        }

        /// <summary>
        /// Creates and returns the output folder. With MaintainFolderTree set and a source root
        /// known, it mirrors the file's subfolder. For example, root C:\in and file
        /// C:\in\a\b\x.json give DestinationPath\a\b. A file directly in the root gives an empty
        /// relative folder and maps to DestinationPath itself.
        /// </summary>
        private string GetOutputDirectoryForFile(JsonFile file)
        {
            if (!_options.MaintainFolderTree)
            {
                Directory.CreateDirectory(DestinationPath);
                return DestinationPath;
            }

            if (string.IsNullOrWhiteSpace(file.SourceRootFolder))
            {
                Directory.CreateDirectory(DestinationPath);
                return DestinationPath;
            }

            string sourceRoot =
                Path.GetFullPath(file.SourceRootFolder);

            string filePath =
                Path.GetFullPath(file.Path);

            string relativeFolder =
                Path.GetDirectoryName(
                    Path.GetRelativePath(sourceRoot, filePath));

            if (string.IsNullOrWhiteSpace(relativeFolder) ||
                relativeFolder == ".")
            {
                Directory.CreateDirectory(DestinationPath);
                return DestinationPath;
            }

            // A file outside the source root produces a relative path beginning with "..", which
            // Path.Combine resolves relative to DestinationPath.
            string outputFolder =
                Path.Combine(DestinationPath, relativeFolder);

            Directory.CreateDirectory(outputFolder);

            return outputFolder;
        }

        /// <summary>
        /// Loads a whole JSON file and turns it into tables. An array root goes through
        /// ProcessJsonArray as "Table". An object root becomes one row, with nested values stored
        /// as raw JSON text. A scalar root becomes one row with a single "Value" column. A blank
        /// path, missing file or empty file returns an empty result. Any error other than
        /// cancellation is logged and returns whatever had been added so far.
        /// </summary>
        private JsonConversionResult GetJsonTables(string jsonFile)
        {
            var result = new JsonConversionResult();

            try
            {
                ThrowIfStopped();

                if (string.IsNullOrWhiteSpace(jsonFile))
                    return result;

                if (!File.Exists(jsonFile))
                    return result;

                var fileInfo = new FileInfo(jsonFile);

                if (fileInfo.Length == 0)
                    return result;

                // Unlike the parse in ReadJson, this one skips comments and accepts trailing
                // commas.
                var documentOptions = new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                using FileStream stream =
                    new(
                        jsonFile,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        65536,
                        FileOptions.SequentialScan);

                using JsonDocument document =
                    JsonDocument.Parse(new StreamReader(stream).ReadToEnd(), documentOptions);

                ThrowIfStopped();

                JsonElement root = document.RootElement;

                if (root.ValueKind == JsonValueKind.Array)
                {
                    ProcessJsonArray("Table", root, null, null, result);
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    // An empty object adds no table at all.
                    if (!root.EnumerateObject().Any())
                        return result;

                    JsonTable objectTable =
                        GetOrCreateTable(result, "Table", null);

                    // This row uses an ordinal comparer, so keys that differ only in case stay
                    // separate columns. The rows built by the array and object helpers ignore case
                    // instead.
                    var row =
                        new Dictionary<string, object>(StringComparer.Ordinal);

                    foreach (JsonProperty property in root.EnumerateObject())
                    {
                        ThrowIfStopped();

                        try
                        {
                            row[property.Name] =
                                JsonElementToObject(property.Value);
                        }
                        catch (Exception)
                        {
                            // A conversion error stores an empty string. A cancellation raised
                            // inside JsonElementToObject is also caught here, but the check at the
                            // top of the next pass, or the one after the loop, throws it again.
                            row[property.Name] = "";
                        }
                    }

                    if (row.Count > 0)
                        objectTable.Rows.Add(row);
                }
                else
                {
                    JsonTable valueTable =
                        GetOrCreateTable(result, "Table", null);

                    var row =
                        new Dictionary<string, object>(StringComparer.Ordinal);

                    row["Value"] = JsonElementToObject(root);

                    valueTable.Rows.Add(row);
                }

                ThrowIfStopped();

                foreach (JsonTable table in result.Tables)
                {
                    ThrowIfStopped();
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that a Stop reaches StartProcess's cancellation branch instead of
                // being logged as a failure here.
                throw;
            }
            catch (JsonException ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog($"GetJsonTables - {Path.GetFileName(jsonFile)} : {ex}", 313, "GetJsonTables");
                return result;
            }
            catch (UnauthorizedAccessException ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog($"GetJsonTables - {Path.GetFileName(jsonFile)} : {ex}", 313, "GetJsonTables");
                return result;
            }
            catch (IOException ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog($"GetJsonTables - {Path.GetFileName(jsonFile)} : {ex}", 313, "GetJsonTables");
                return result;
            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog($"GetJsonTables - {Path.GetFileName(jsonFile)} : {ex}", 313, "GetJsonTables");
                return result;
            }
        }

        /// <summary>
        /// Each array or object property becomes its own table named after the property, with no
        /// parent link. All scalar properties then share one row in "Table". For example,
        /// {"id":1,"tags":["a"],"addr":{"c":"x"}} gives table tags with row tags_Text="a", table
        /// addr with row c="x", and Table with row id=1.
        /// </summary>
        private void ProcessRootObject(
            JsonElement root,
            JsonConversionResult result)
        {
            ThrowIfStopped();

            foreach (JsonProperty property in root.EnumerateObject())
            {
                ThrowIfStopped();

                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    ProcessJsonArray(property.Name, property.Value, null, null, result);
                }
                else if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    ProcessJsonObject(property.Name, property.Value, null, null, result);
                }
            }

            List<JsonProperty> scalarProperties =
                root.EnumerateObject()
                    .Where(x =>
                        x.Value.ValueKind != JsonValueKind.Array &&
                        x.Value.ValueKind != JsonValueKind.Object)
                    .ToList();

            if (scalarProperties.Count > 0)
            {
                JsonTable table =
                    GetOrCreateTable(result, "Table", null);

                var row =
                    new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (JsonProperty property in scalarProperties)
                {
                    row[property.Name] =
                        JsonElementToObject(property.Value);
                }

                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Gets or creates one table for this name and parent and adds one row per element; an
        /// empty array adds no table. Child arrays and objects inside an element go into their own
        /// tables, each row carrying a "&lt;parent table&gt;_Id" column. Failures are wrapped in
        /// InvalidOperationException at every nesting level, so inner messages form a chain.
        /// </summary>
        private void ProcessJsonArray(
            string tableName,
            JsonElement array,
            string parentTable,
            int? parentId,
            JsonConversionResult result)
        {
            try
            {
                ThrowIfStopped();

                if (array.ValueKind != JsonValueKind.Array ||
                    array.GetArrayLength() == 0)
                    return;

                JsonTable table =
                    GetOrCreateTable(result, tableName, parentTable);

                foreach (JsonElement item in array.EnumerateArray())
                {
                    ThrowIfStopped();

                    // This is the index the row will have once it is added. Child rows are written
                    // before the parent row, so the index has to be taken first. For example,
                    // [{"n":1,"items":[{"q":2}]},{"n":3,"items":[{"q":4}]}] gives items rows with
                    // Table_Id 0 and 1.
                    int rowIndex = table.Rows.Count;

                    var row =
                        new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    if (!string.IsNullOrWhiteSpace(parentTable) &&
                        parentId.HasValue)
                    {
                        row[parentTable + "_Id"] = parentId.Value;
                    }

                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        foreach (JsonProperty property in item.EnumerateObject())
                        {
                            ThrowIfStopped();

                            if (property.Value.ValueKind == JsonValueKind.Array)
                            {
                                ProcessJsonArray(property.Name, property.Value, table.Name, rowIndex, result);
                            }
                            else if (property.Value.ValueKind == JsonValueKind.Object)
                            {
                                ProcessJsonObject(property.Name, property.Value, table.Name, rowIndex, result);
                            }
                            else
                            {
                                row[property.Name] =
                                    JsonElementToObject(property.Value);
                            }
                        }

                        table.Rows.Add(row);
                    }
                    else if (item.ValueKind == JsonValueKind.Array)
                    {
                        // A nested array is stored as its raw JSON text. The column is named from
                        // the tableName argument, while parent links use table.Name, which may
                        // have been renamed.
                        row[tableName + "_Text"] = item.GetRawText();
                        table.Rows.Add(row);
                    }
                    else
                    {
                        row[tableName + "_Text"] = JsonElementToObject(item);
                        table.Rows.Add(row);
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
                    "Failed to process JSON array '" + tableName + "'.",
                    ex);
            }
        }

        /// <summary>
        /// Adds exactly one row for this object to the table for this name and parent. Nested
        /// arrays and objects recurse with this row's index as their parentId, and cancellation is
        /// rethrown unwrapped.
        /// </summary>
        private void ProcessJsonObject(
            string tableName,
            JsonElement element,
            string parentTable,
            int? parentId,
            JsonConversionResult result)
        {
            try
            {
                ThrowIfStopped();

                if (element.ValueKind != JsonValueKind.Object)
                    return;

                JsonTable table =
                    GetOrCreateTable(result, tableName, parentTable);

                int rowIndex = table.Rows.Count;

                var row =
                    new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(parentTable) &&
                    parentId.HasValue)
                {
                    row[parentTable + "_Id"] = parentId.Value;
                }

                foreach (JsonProperty property in element.EnumerateObject())
                {
                    ThrowIfStopped();

                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        ProcessJsonArray(property.Name, property.Value, table.Name, rowIndex, result);
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        ProcessJsonObject(property.Name, property.Value, table.Name, rowIndex, result);
                    }
                    else
                    {
                        row[property.Name] =
                            JsonElementToObject(property.Value);
                    }
                }

                table.Rows.Add(row);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Failed to process JSON object '" + tableName + "'.",
                    ex);
            }
        }

        /// <summary>
        /// Looks up an existing table by name and parent, ignoring case. For a new table whose name
        /// is already taken and whose parent is non-blank, the parent name becomes a prefix, with a
        /// counter starting at 2 if needed: "items" under "orders" becomes orders_items, then
        /// orders_items_2. With a null or blank parent, a taken name is kept, so two tables can
        /// share it.
        /// </summary>
        private JsonTable GetOrCreateTable(
            JsonConversionResult result,
            string tableName,
            string parentTable)
        {
            ThrowIfStopped();

            JsonTable existing =
                result.Tables.FirstOrDefault(x =>
                    string.Equals(x.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.ParentTable, parentTable, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
                return existing;

            string finalName = tableName;

            if (result.Tables.Any(x =>
                    string.Equals(x.Name, finalName, StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(parentTable))
            {
                finalName = parentTable + "_" + tableName;

                int suffix = 2;

                while (result.Tables.Any(x =>
                           string.Equals(x.Name, finalName, StringComparison.OrdinalIgnoreCase)))
                {
                    finalName = parentTable + "_" + tableName + "_" + suffix.ToString();
                    suffix++;
                }
            }

            var table = new JsonTable
            {
                Name = finalName,
                ParentTable = parentTable
            };

            result.Tables.Add(table);

            return table;
        }

        /// <summary>
        /// Numbers are tried as long, then decimal, then double, and finally returned as raw text.
        /// For example, 42 gives long 42, 1.5 gives decimal 1.5, and 9223372036854775808 does not
        /// fit in a long, so it comes back as a decimal. Objects and arrays come back as their raw
        /// JSON text.
        /// </summary>
        private object JsonElementToObject(JsonElement element)
        {
            ThrowIfStopped();

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();

                case JsonValueKind.Number:
                    {
                        if (element.TryGetInt64(out long longValue))
                            return longValue;

                        if (element.TryGetDecimal(out decimal decimalValue))
                            return decimalValue;

                        if (element.TryGetDouble(out double doubleValue))
                            return doubleValue;

                        return element.GetRawText();
                    }

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                case JsonValueKind.Null:
                    return null;

                case JsonValueKind.Object:
                case JsonValueKind.Array:
                    return element.GetRawText();

                default:
                    return element.GetRawText();
            }
        }

        private void UpdateRecordCount(
            string fileName,
            int count)
        {
            // Runs synchronously on the UI thread and blocks the caller until it finishes. Only
            // the first entry matching the name, ignoring case, is updated; when no entry matches,
            // nothing changes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var item = ProcessedFiles.FirstOrDefault(x =>

                    x.FileName.Equals(
                        fileName,
                        StringComparison.OrdinalIgnoreCase));

                if (item != null)
                {
                    item.Recordrow = count;
                }
            });
        }

        /// <summary>
        /// Uses binary steps of 1024 and 1048576, formatted with the current culture. For example,
        /// 1536 bytes gives "1.50 KB" and 3145728 gives "3.00 MB". MB is the largest unit, so 2 GiB
        /// shows as "2048.00 MB". A missing file gives an empty string.
        /// </summary>
        private string GetFileSize(string path)
        {
            if (!File.Exists(path))
                return "";

            var fi = new FileInfo(path);

            if (fi.Length < 1024)
                return $"{fi.Length} Bytes";

            if (fi.Length < 1048576)
                return $"{fi.Length / 1024.0:0.00} KB";

            return
                $"{fi.Length / 1048576.0:0.00} MB";
        }

        private static void LogMemory(string message)
        {
            var gcBytes = GC.GetTotalMemory(false);

            using var process = Process.GetCurrentProcess();

            var workingSet = process.WorkingSet64;
            var privateBytes = process.PrivateMemorySize64;
        }

        /// <summary>
        /// Clears the result list on the UI thread, resets the per-file text, and drops the task
        /// and token source, so ThrowIfStopped needs a new run afterwards. It then runs two forced
        /// collect-and-finalize cycles without setting large object heap compaction, unlike
        /// StartProcess's cleanup. Failures are only logged.
        /// </summary>
        private void ReleaseProcessingMemory()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProcessedFiles.Clear();
                });

                CurrentFileName = string.Empty;
                CurrentFileSize = string.Empty;
                CurrentFileStatus = string.Empty;

                _processingTask = null;

                _cts?.Dispose();
                _cts = null;

                GC.Collect(
                    GC.MaxGeneration,
                    GCCollectionMode.Forced,
                    true,
                    true);

                GC.WaitForPendingFinalizers();

                GC.Collect(
                    GC.MaxGeneration,
                    GCCollectionMode.Forced,
                    true,
                    true);

                GC.WaitForPendingFinalizers();

            }
            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(
                    $"ReleaseProcessingMemory : {ex}",
                    450,
                    nameof(ReleaseProcessingMemory));
            }
        }

        /// <summary>
        /// Prefers this run's session folder when it exists; otherwise it creates DestinationPath
        /// if needed. Shell execution opens the folder in the system file browser. Any failure,
        /// such as a blank destination path, is shown in a message box instead of being thrown.
        /// </summary>
        private void OpenDestinationPath(object obj)
        {
            try
            {
                string folder;

                if (!string.IsNullOrWhiteSpace(_sessionFolder) &&
                    Directory.Exists(_sessionFolder))
                {
                    folder = _sessionFolder;
                }
                else
                {
                    folder = DestinationPath;

                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }

                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Unable to open destination path.\n" +
                    ex.Message,
                    ToolDetails.CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        #endregion
    }
}
