/*
 * Drives a WPF preview pane that renders file contents as HTML in a WebBrowser control and feeds
 * more content into the page as the user scrolls. A list selection change cancels the previous
 * preview's token, tears down streaming state and swaps in a fresh browser. For a file detected as
 * JSON, it then opens a shared reader and navigates to a shell holding the first 64K-character
 * chunk. Script in each generated page calls back through a bridge object exposed as
 * window.external, and the view answers by invoking page functions such as appendJsonBatch,
 * appendPages or appendRows with new HTML. PDF pages and spreadsheet sheets or row ranges follow
 * the same pattern, keeping the open document, a cursor and a set of rendered sheets in fields
 * that later calls read. The shared CancellationTokenSource ties a selection to the work it
 * started: most loaders capture its token and drop their results once a newer selection has
 * cancelled it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Aspose.Cells;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Facades;
using PDF_Split_and_Merge.Models;
using Application = System.Windows.Application;
using Size = System.Windows.Size;
using Workbook = Aspose.Cells.Workbook;

namespace PstSplit.Views;

/// <summary>
/// Interaction logic for HomeView.xaml
/// </summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Object whose public methods page script can call through window.external. Each request
    /// method starts the matching async load on the owning view and discards the Task, so the
    /// script call returns at once and the loader catches its own errors.
    /// </summary>
    private sealed class PreviewScriptBridge
    {
        /// <summary>
        /// View whose lazy-load methods the bridge forwards to; the bridge keeps no other state.
        /// </summary>
        private readonly HomeView _owner;

        public PreviewScriptBridge(HomeView owner)
        {
            _owner = owner;
        }

        // called from the PDF preview when it scrolls near the bottom
        public void RequestNextPage()
        {
            // The PDF shell's loading flag stays set until the view calls __onBatchAppended or
            // __onAllPagesLoaded back, so the page sends one request at a time.
            _ = _owner.LoadNextLazyPageBatchAsync();
        }

        public void CellClicked(string value)
        {
        }

        // called when user switches to a different sheet tab
        public void RequestSheet(int index)
        {
            // The index is the workbook's worksheet index taken from the tab's data-index, not a
            // position among the visible tabs.
            _ = _owner.LoadExcelSheetOnDemandAsync(index);
        }

        // called when user scrolls down in a big sheet - loads the next 500 rows
        public void RequestRows(int sheetIndex, int row)
        {
            // The row is the page's currentRow, the zero-based first row still to render. The
            // shell starts it at 500 because rows 0-499 arrive with the initial page.
            _ = _owner.LoadExcelRowsOnDemandAsync(sheetIndex, row);
        }

        public void RequestJsonBatch()
        {
            // Called by the JSON shell when its editor nears the bottom; the view continues
            // reading from the reader the initial load left open.
            _ = _owner.LoadNextJsonBatchAsync();
        }
    }

    /// <summary>
    /// Workbook opened by the spreadsheet preview. The on-demand sheet and row loaders read from
    /// it, and DisposeExcelState releases it.
    /// </summary>
    private Workbook? _activeWorkbook;
    /// <summary>
    /// Per-preview temp folder for the spreadsheet shell, also recorded in _tempFiles.
    /// </summary>
    private string? _excelTempDir;
    public bool IsExcelPreview { get; private set; }

    /// <summary>
    /// Replaced on every selection change. Work that is already running keeps the token it
    /// captured, and the next selection cancels that token.
    /// </summary>
    private CancellationTokenSource _previewCts = new();
    /// <summary>
    /// Worksheet indices whose HTML is already in the page, so LoadExcelSheetOnDemandAsync renders
    /// each sheet at most once per workbook. Cleared together with the workbook.
    /// </summary>
    private readonly HashSet<int> _renderedSheets = new();
    /// <summary>
    /// Multiplier used by ApplyZoomToBrowser; 1.0 gives 100% zoom and a control width of
    /// BasePreviewWidth.
    /// </summary>
    private double _previewScale = 1.0;

    // some layout constants
    private const double BasePreviewWidth = 60.0;
    private const int PdfInitialBatchSize = 10;
    /// <summary>
    /// Each scroll request renders PdfNextBatchSize more pages, and each page is rasterized to PNG
    /// at PdfPreviewDpi.
    /// </summary>
    private const int PdfNextBatchSize = 2;
    private const int PdfPreviewDpi = 110;
    /// <summary>
    /// PDF whose pages are rasterized on demand. It works with _lazyPageCursor (the count of pages
    /// already rendered, 0 before the first) and _lazyTotalPages to pick the next 1-based pages.
    /// </summary>
    private Aspose.Pdf.Document? _activePdfDoc;
    private int _lazyPageCursor;
    private int _lazyTotalPages;
    /// <summary>
    /// Folder the page PNGs are written into; RenderNextPdfPageBatchAsync returns an empty string
    /// while it is null.
    /// </summary>
    private string? _lazyTempDir;
    /// <summary>
    /// Must be non-empty for LoadNextLazyPageBatchAsync to do anything.
    /// </summary>
    private string _lazyDocKind = "";
    /// <summary>
    /// Single-slot lock, so only one batch render reads and advances the cursor at a time; two
    /// overlapping scroll requests would otherwise render the same pages twice.
    /// </summary>
    private readonly SemaphoreSlim _lazyPageLock = new(1, 1);
    /// <summary>
    /// Temp paths created for previews; the spreadsheet loader adds its folder here.
    /// </summary>
    private readonly List<string> _tempFiles = new();

    private volatile bool _isLoadingNextBatch;
    private int _lazyLoadVersion;
    /// <summary>
    /// The script-driven loaders check this and return immediately when it is set.
    /// </summary>
    private readonly bool _isClosing;
    /// <summary>
    /// Used as the workbook load password when it is not blank.
    /// </summary>
    private readonly string? password;

    private const int JsonPreviewBatchSize = 1000;
    private int _jsonCurrentLine;
    /// <summary>
    /// Used both as the FileStream buffer size and as the number of characters read per JSON chunk.
    /// Chunks do not stop at line breaks, so one can end in the middle of a line.
    /// </summary>
    private const int JsonChunkSize = 65536;
    private string? _jsonPreviewPath;
    /// <summary>
    /// Kept open across chunks so each scroll request continues where the last one stopped.
    /// LoadCodePreviewAsync opens it and DisposeLazyDocState closes it.
    /// </summary>
    private StreamReader? _jsonReader;
    /// <summary>
    /// _jsonLoading rejects a new chunk request while it is set. _jsonFinished is set once the
    /// reader reaches the end, after which LoadNextJsonBatchAsync reads nothing more.
    /// </summary>
    private bool _jsonLoading;
    private bool _jsonFinished;
    private bool _ExcelEndReached;
    /// <summary>
    /// When set, it is completed by PreviewBrowser_LoadCompleted once a navigation finishes.
    /// </summary>
    private TaskCompletionSource<bool>? _navTcs;


    // formats we can actually display
    private readonly HashSet<string> _supportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "pdf",
            "csv",
            "doc",
            "docx",
            "docm",
            "dotm",
            "dot",
            "dotx",
            "rtf",
            "txt",
            "log",
            "odt",
            "xls",
            "xlsx",
            "xlsm",
            "xlsb",
            "ods",
            "epub",
            "xltx",
            "xltm",
            "xlt",
            "tsv",
            "xps",
            "ppt",
            "pptx",
            "jpg",
            "jpeg",
            "png",
            "bmp",
            "gif",
            "tiff",
            "tif",
            "ico",
            "svg",
            "zip",
            "c",
            "cpp",
            "h",
            "hpp",
            "cs",
            "vb",
            "java",
            "php",
            "js",
            "ts",
            "json",
            "xml",
            "html",
            "css",
            "xml",
            "json",
            "razor",
            "csproj",
            "sln",
            "config",
            "py",
            "jsx",
            "tsx",
            "webp"
        };

    /// <summary>
    /// Hooks LoadCompleted and silences script errors on the browser created from XAML. The
    /// scripting bridge is attached later, by RecreatePreviewBrowser, to each replacement browser.
    /// </summary>
    public HomeView()
    {
        InitializeComponent();
        PreviewBrowser.LoadCompleted += PreviewBrowser_LoadCompleted;
        SuppressScriptErrors(PreviewBrowser);
    }

    /// <summary>
    /// Releases the spreadsheet and JSON state left by the previous preview. Each step has its own
    /// try so a failure in one does not skip the rest. The PDF fields are not touched here.
    /// </summary>
    private void DisposeLazyDocState()
    {
        // clean up the excel workbook if one was open
        try { DisposeExcelState(); } catch { }
        // close json file reader
        try
        {
            _jsonReader?.Dispose();
            _jsonReader = null;
        }
        catch { }
        // reset json streaming state
        try
        {
            // Clearing both flags lets a fresh JSON load start; a leftover _jsonFinished would
            // make LoadNextJsonBatchAsync refuse every request.
            _jsonPreviewPath = null;
            _jsonLoading = false;
            _jsonFinished = false;
        }
        catch { }
    }

    // replace the WebBrowser control with a fresh one for each preview
    private void RecreatePreviewBrowser()
    {
        // Swaps the browser for a new instance at the same index in its parent panel, so the
        // previous page's document and script state do not carry over. If the parent is not a
        // Panel, the old browser stays in place.
        try
        {
            var parent = PreviewBrowser.Parent as Panel;
            if (parent == null) return;

            var idx = parent.Children.IndexOf(PreviewBrowser);

            // remove old one first
            PreviewBrowser.LoadCompleted -= PreviewBrowser_LoadCompleted;
            // Unhooking first means the discarded browser can no longer hide the loader or
            // complete _navTcs if it raises LoadCompleted later.
            parent.Children.Remove(PreviewBrowser);

            var newBrowser = new WebBrowser();
            parent.Children.Insert(idx, newBrowser);
            // PreviewBrowser is reassigned, so every later reference in the view, bridge callbacks
            // included, targets the new control.
            PreviewBrowser = newBrowser;

            // re-attach handlers
            PreviewBrowser.LoadCompleted += PreviewBrowser_LoadCompleted;
            // Exposes a bridge constructed with this view as window.external; the generated pages
            // call RequestNextPage, RequestSheet, RequestRows or RequestJsonBatch on it.
            PreviewBrowser.ObjectForScripting = new PstSplit.Views.PreviewScriptBridge(this);
            // Applied again because Silent is a setting of the underlying ActiveX instance, and
            // that instance belongs to the new control.
            SuppressScriptErrors(PreviewBrowser);
        }
        catch
        {
            // recreate failed, just carry on
        }
    }

    /// <summary>
    /// Handles the PDF shell's near-bottom request. It renders the next PdfNextBatchSize pages,
    /// appends them through appendPages, then tells the page either to keep asking
    /// (__onBatchAppended) or to stop and show the end marker (__onAllPagesLoaded). Example with 7
    /// pages and the cursor at 5: pages 6 and 7 render, the cursor reaches 7, and the end marker
    /// appears.
    /// </summary>
    public async Task LoadNextLazyPageBatchAsync()
    {
        if (_isClosing || _activePdfDoc == null || string.IsNullOrEmpty(_lazyDocKind)) return;
        // Nothing left to render, because the cursor counts pages already sent to the page.
        if (_lazyPageCursor >= _lazyTotalPages) return;

        // Token captured before the await, so if the selection changes during rendering the batch
        // is dropped instead of being appended to the new preview.
        var token = _previewCts.Token;
        if (token.IsCancellationRequested) return;

        try
        {
            var batchHtml = await RenderNextPdfPageBatchAsync(PdfNextBatchSize, token);
            if (token.IsCancellationRequested) return;

            if (!string.IsNullOrEmpty(batchHtml))
            {
                // Base64 keeps quotes and markup from interfering with the script argument. The
                // page decodes it with atob and decodeURIComponent(escape(...)), which turns the
                // UTF-8 bytes back into text.
                var encoded = EncodeBase64ForScript(batchHtml);
                try { PreviewBrowser.InvokeScript("appendPages", encoded); }
                catch { }
            }

            if (_lazyPageCursor >= _lazyTotalPages)
            {
                try { PreviewBrowser.InvokeScript("__onAllPagesLoaded"); }
                catch { }
            }
            else
            {
                // Tell the page the batch is in (success path) so it can re-enable loading
                // and re-evaluate whether it still needs more content.
                try { PreviewBrowser.InvokeScript("__onBatchAppended"); }
                catch { }
            }
        }
        catch (OperationCanceledException)
        {
            // user moved on
        }
        catch
        {
            // whatever, fail silently
        }
    }

    /// <summary>
    /// Disposes the workbook and forgets which sheets were rendered, so the next workbook starts
    /// with every sheet unloaded.
    /// </summary>
    private void DisposeExcelState()
    {
        try { _activeWorkbook?.Dispose(); } catch { }
        _activeWorkbook = null;
        _renderedSheets.Clear();
    }

    /// <summary>
    /// Starts a preview for the selected list item. Every run first cancels and replaces the token,
    /// so loaders still running for the previous file stop or drop their output.
    /// </summary>
    private async void FilesListView_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        try
        {
            // Cancel comes before Dispose so work holding the old token sees it as cancelled.
            _previewCts.Cancel();
            _previewCts.Dispose();
            _previewCts = new CancellationTokenSource();

            var token = _previewCts.Token;

            // Old reader and workbook are released before the browser is replaced, so later scroll
            // requests from a stale page find nothing to read.
            DisposeLazyDocState();
            RecreatePreviewBrowser();

            // The overlay stays up until LoadCompleted fires, or until one of the early exits
            // below hides it.
            ShowLoader();

            // Only JsonFile items are previewed; any other selection, including none, leaves the
            // fresh browser blank.
            if (FilesListView.SelectedItem is not JsonFile node)
            {
                HideLoader();
                return;
            }

            var path = node.Path;

            if (!File.Exists(path))
            {
                HideLoader();
                PreviewBrowser.NavigateToString(
                    CreateErrorHtml("JSON file does not exist."));
                return;
            }

            var fileInfo = new FileInfo(path);
            PreviewFileName.Text = fileInfo.Name;

            // Content-based detection takes priority, and the name's extension is the fallback
            // when detection returns nothing. Both are normalized, so ".JSON" becomes "json".
            var detectedExt = MimeDetectionService.DetectFileExtension(path);
            string ext;
            if (!string.IsNullOrEmpty(detectedExt))
            {
                ext = detectedExt.TrimStart('.').ToLowerInvariant();
            }
            else
            {
                ext = Path.GetExtension(path)?.TrimStart('.').ToLowerInvariant() ?? string.Empty;
            }

            // A file whose detected type is not JSON is rejected even if its name ends in .json.
            if (!string.Equals(ext, "json", StringComparison.OrdinalIgnoreCase))
            {
                PreviewBrowser.NavigateToString(
                    CreateErrorHtml("Only JSON files are supported."));
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
                HideLoader();
                return;
            }

            // Passes the token from this selection so the reads stop once a newer selection
            // cancels it; the catches below cover the steps before this call.
            await LoadCodePreviewAsync(path, token);
        }
        catch (OperationCanceledException)
        {
            // expected, user clicked another file
        }
        catch (Exception ex)
        {
            HideLoader();
            MessageBox.Show(
                "JSON preview failed.\n\n" + ex.Message,
                "JSON Preview",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs after every navigation of the current browser, NavigateToString included. This is where
    /// the loader is normally hidden and a pending navigation wait released.
    /// </summary>
    private void PreviewBrowser_LoadCompleted(
        object sender,
        System.Windows.Navigation.NavigationEventArgs e)
    {
        // Repeated here because the ActiveX instance read by reflection may not exist until a
        // document has loaded.
        SuppressScriptErrors(PreviewBrowser);

        try
        {
            // Forces WPF to repaint and re-measure the hosted control after its content changes;
            // failures are ignored.
            PreviewBrowser.InvalidateVisual();
            PreviewBrowser.UpdateLayout();
        }
        catch
        {
        }

        HideLoader();

        // TrySetResult tolerates repeated completions without throwing.
        _navTcs?.TrySetResult(true);
    }

    // shutting off js error popups, can be annoying otherwise
    private static void SuppressScriptErrors(WebBrowser browser)
    {
        // Sets Silent on the underlying ActiveX browser through reflection on WebBrowser's
        // non-public _axIWebBrowser2 field, which stops script error dialogs. Returns quietly if
        // the field is not found or not yet created.
        try
        {
            var field = typeof(WebBrowser)
                .GetField("_axIWebBrowser2",
                    BindingFlags.Instance | BindingFlags.NonPublic);

            if (field == null) return;

            var ocx = field.GetValue(browser);
            if (ocx == null) return;

            ocx.GetType().InvokeMember(
                "Silent",
                BindingFlags.SetProperty,
                null,
                ocx,
                new object[] { true });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Scales the loaded document with CSS zoom and msZoom and widens the control to match.
    /// Example: scale 1.5 gives "150%" and a width of 90. The percentage is truncated, so 1.255
    /// gives 125%.
    /// </summary>
    private void ApplyZoomToBrowser()
    {
        try
        {
            dynamic doc = PreviewBrowser.Document;
            if (doc?.body != null)
            {
                var percent = (int)(_previewScale * 100);
                doc.body.style.zoom = percent + "%";
                doc.body.style.msZoom = percent + "%";
            }

            PreviewBrowser.Width = BasePreviewWidth * _previewScale;
        }
        catch
        {
            // can't zoom right now
        }
    }

    /// <summary>
    /// Rasterizes the pages after _lazyPageCursor to PNG files and returns their HTML, then
    /// advances the cursor to the last page covered. Example: cursor 10, batch 2, total 11 gives
    /// start 11 and end 11, so one page renders and the cursor becomes 11. With cursor 11, start 12
    /// exceeds end 11 and an empty string returns.
    /// </summary>
    private async Task<string> RenderNextPdfPageBatchAsync(int batchSize, CancellationToken token)
    {
        // The wait honours the token, so a cancelled request can stop waiting without taking the
        // lock. Because the wait sits outside the try, the finally only releases a lock that was
        // actually acquired.
        await _lazyPageLock.WaitAsync(token);
        try
        {
            if (_activePdfDoc == null || _lazyTempDir == null) return "";

            var start = _lazyPageCursor + 1; // aspose uses 1-based indexing
            var end = Math.Min(_lazyTotalPages, _lazyPageCursor + batchSize);
            if (start > end) return "";

            var sb = new StringBuilder();

            // actually render the pages on a background thread since it's blocking
            await Task.Run(() =>
            {
                // One device serves the whole batch. The rendering runs on the thread pool because
                // Process blocks.
                var device = new PngDevice(new Resolution(PdfPreviewDpi));
                for (int i = start; i <= end; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Skips numbers outside the document's real page count, in case it differs
                    // from _lazyTotalPages.
                    if (i < 1 || i > _activePdfDoc.Pages.Count) continue;

                    // Each page writes to a file named by its number, so rendering a page again
                    // replaces its PNG.
                    var imgPath = Path.Combine(_lazyTempDir, $"page_{i}.png");
                    using (var fs = new FileStream(imgPath, FileMode.Create, FileAccess.Write))
                    {
                        device.Process(_activePdfDoc.Pages[i], fs);
                    }

                    if (!File.Exists(imgPath)) continue;
                    // The img src points at the PNG on disk as a file URI.
                    var uri = new Uri(imgPath).AbsoluteUri;
                    sb.Append(AddPage(
                        $"<div class='image-page'><img loading='lazy' src='{uri}' /></div>",
                        i,
                        _lazyTotalPages));
                }
            }, token);

            // The cursor moves to end even if some pages were skipped, so the same range is not
            // requested again. If cancellation throws inside the loop, the cursor keeps its old
            // value.
            _lazyPageCursor = end;
            return sb.ToString();
        }
        finally
        {
            _lazyPageLock.Release();
        }
    }

    /// <summary>
    /// Builds the PDF viewer page: the first batch inside #viewer, a hidden end marker, and script
    /// that asks the host for more when the reader is within 900 px of the bottom. Its loading flag
    /// allows one request in flight, and only the host's __onBatchAppended or __onAllPagesLoaded
    /// clears it. The double braces are literal braces in this interpolated string.
    /// </summary>
    private string BuildLazyPageShell(string initialBatchHtml, int totalPages)
    {
        // this gets shown first, more pages get added on scroll
        return $@"
                <html>
                <head>
                <meta charset='utf-8'/>
                <meta http-equiv='X-UA-Compatible' content='IE=edge'/>
                <style>
                {PageViewerCss()}
                </style>
                </head>
                <body>
                <div class='viewer' id='viewer'>
                {initialBatchHtml}
                </div>
                <div id='endOfDoc' style='display:none;text-align:center;color:#94a3b8;font-family:Segoe UI;padding:20px;'>End of document</div>
                <script>
                (function() {{
                    // Plain scroll/resize polling instead of IntersectionObserver - the WebBrowser
                    // control can run in an older IE document mode where that API doesn't exist,
                    // which used to silently break lazy loading (and could pop a script error).
                    var loading = false;
                    var done = false;
                    var THRESHOLD_PX = 900;

                    function nearBottom() {{
                        var scrollBottom = (window.pageYOffset || document.documentElement.scrollTop || 0) + window.innerHeight;
                        var docHeight = Math.max(
                            document.body.scrollHeight, document.documentElement.scrollHeight,
                            document.body.offsetHeight, document.documentElement.offsetHeight);
                        return scrollBottom >= (docHeight - THRESHOLD_PX);
                    }}

                    function requestMore() {{
                        if (loading || done) return;
                        if (!nearBottom()) return;
                        loading = true;
                        try {{ window.external.RequestNextPage(); }} catch (e) {{ loading = false; }}
                    }}

                    // Called from C# after a batch is appended: clears the in-flight flag and
                    // immediately re-checks, so if the newly added pages still don't fill the
                    // viewport (e.g. a very short page, or a tall monitor) we keep loading
                    // automatically instead of waiting for the user to nudge the scrollbar.
                    window.__onBatchAppended = function() {{
                        loading = false;
                        requestMore();
                    }};

                    window.appendPages = function(base64) {{
                        document.getElementById('viewer').insertAdjacentHTML('beforeend', decodeURIComponent(escape(window.atob(base64))));
                    }};

                    window.__onAllPagesLoaded = function() {{
                        loading = false;
                        done = true;
                        var el = document.getElementById('endOfDoc');
                        if (el) el.style.display = 'block';
                    }};

                    window.addEventListener('scroll', requestMore, {{ passive: true }});
                    window.addEventListener('resize', requestMore);

                    // Kick things off in case the initial batch doesn't fill the viewport at all.
                    setTimeout(requestMore, 250);
                }})();
                </script>
                </body>
                </html>";
    }

    /// <summary>
    /// Navigates to the given HTML and hides the placeholder. Blank HTML throws, and the catch
    /// swallows it, so the browser keeps its current content and the placeholder stays as it was.
    /// </summary>
    private void RenderHtmlInBrowser(string html)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(html))
                throw new InvalidOperationException(
                    "Document produced no preview content.");

            PreviewBrowser.NavigateToString(html);

            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // nothing to do if render fails
        }
    }

    private static string CreateErrorHtml(string message)
    {
        return $@"
                <!DOCTYPE html>
                <html>
                <head>
                <meta charset='utf-8'/>
                <style>
                body{{
                    font-family:Segoe UI;
                    display:flex;
                    justify-content:center;
                    align-items:center;
                    height:100vh;
                    background:#f7f7f7;
                    margin:0;
                }}
                .box{{
                    background:white;
                    padding:30px;
                    border-radius:10px;
                    box-shadow:0 2px 10px rgba(0,0,0,.15);
                    max-width:500px;
                    text-align:center;
                }}
                h2{{color:#c62828;}}
                p{{color:#555;}}
                </style>
                </head>
                <body>
                <div class='box'>
                <h2>Preview Not Available</h2>
                <p>{WebUtility.HtmlEncode(message)}</p>
                </div>
                </body>
                </html>";
    }

    /// <summary>
    /// Hidden rather than Collapsed keeps the browser's layout slot while the overlay is shown.
    /// </summary>
    private void ShowLoader()
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        PreviewBrowser.Visibility = Visibility.Hidden;
    }

    private void HideLoader()
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        PreviewBrowser.Visibility = Visibility.Visible;
    }


    /// <summary>
    /// Wraps one page's HTML in a .page card with a corner label and a splitter after it. A
    /// totalPages of 0 means the total is unknown: page 3 of 12 gives "Page 3 / 12", while page 3
    /// with 0 gives "Page 3".
    /// </summary>
    private string AddPage(
        string content,
        int pageNo,
        int totalPages = 0)
    {
        try
        {
            string pageLabel = totalPages > 0
                ? $"Page {pageNo} / {totalPages}"
                : $"Page {pageNo}";

            return $"""

                    <div class='page'>
                        <div class='page-number'>{pageLabel}</div>
                        {content}
                    </div>
                    <div class='splitter'></div>
                    """;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Shared stylesheet for the page viewers. It is a plain verbatim string, so its braces are
    /// single, and the interpolated templates insert it as a value without reinterpreting them.
    /// </summary>
    private static string PageViewerCss()
    {
        return @"
            html,body { margin:0; padding:0; background:#eef1f6; font-family:'Segoe UI', Arial, sans-serif; overflow-y:auto; scroll-behavior:smooth; color:#222; }
            .viewer { display:flex; flex-direction:column; align-items:center; padding:40px 0; gap:18px; }
            .page { width:max-content; min-width:100%; overflow:hidden; background:#fff; border-radius:12px; border:1px solid #e6eaf0; box-shadow:0 6px 20px rgba(0,0,0,0.10); position:relative; display:block; box-sizing:border-box; margin:0 auto; }
            .page:hover { transform: translateY(-2px); box-shadow: 0 10px 28px rgba(0,0,0,0.12); }
            .page-number { position:absolute; top:10px; right:12px; background:rgba(0,0,0,0.7); color:#fff; font-size:11px; padding:4px 10px; border-radius:20px; z-index:10; }
            .splitter { width: 900px; height: 18px; display: flex; justify-content: center; align-items: center; }
            .splitter::before { content: ''; width: 80%; height: 2px; background: linear-gradient(to right, transparent, #9aa4b2, transparent); }
            .image-page { display:flex; justify-content:center; align-items:center; padding:20px; }
            .image-page img { max-width:100%; height:auto; border-radius:10px; box-shadow:0 8px 20px rgba(0,0,0,0.12); background:white; }
            ::-webkit-scrollbar { width:10px; }
            ::-webkit-scrollbar-thumb { background:#c1c7d0; border-radius:10px; }";
    }

    /// <summary>
    /// Same page function LoadNextLazyPageBatchAsync calls inline; the call throws and is ignored
    /// when the loaded page does not define it.
    /// </summary>
    private void NotifyBrowserNoMorePages()
    {
        try { PreviewBrowser.InvokeScript("__onAllPagesLoaded"); }
        catch { }
    }

    /// <summary>
    /// Lets the PDF shell clear its loading flag and re-check whether it still needs pages; ignored
    /// on pages that do not define the function.
    /// </summary>
    private void NotifyBrowserBatchAppended()
    {
        try { PreviewBrowser.InvokeScript("__onBatchAppended"); }
        catch { }
    }

    /// <summary>
    /// Inserts raw HTML at the end of the element with id viewer through the COM DOM, not through
    /// script, so no encoding is needed. Does nothing on pages without that element, such as the
    /// spreadsheet and JSON shells.
    /// </summary>
    private void AppendHtmlToBrowser(string htmlFragment)
    {
        try
        {
            dynamic document = PreviewBrowser.Document;

            var viewer = document?.getElementById("viewer");

            if (viewer == null) return;

            viewer.insertAdjacentHTML("beforeend", htmlFragment);
        }
        catch
        {
            // append failed, silently ignore
        }
    }

    /// <summary>
    /// Static page with the shared CSS and no script, for content that is complete up front.
    /// </summary>
    private string WrapPages(string bodyHtml)
    {
        return $@"
                <html>
                <head>
                <style>
                {PageViewerCss()}
                </style>
                </head>
                <body>
                <div class='viewer'>
                {bodyHtml}
                </div>
                </body>
                </html>";
    }
    /// <summary>
    /// Opens the workbook off the UI thread, lists the visible sheets, and renders the first 500
    /// rows and 500 columns of the first visible sheet. It then navigates to a tabbed shell where
    /// other sheets and further rows load on request.
    /// </summary>
    private async Task LoadExcelPreviewLazyAsync(string path, string ext, CancellationToken token)
    {
        if (token.IsCancellationRequested) return;
        IsExcelPreview = false;

        try
        {
            // heavy IO path - must stay off the UI thread
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                // TSV goes through text load options with a tab separator and UTF-8. Other
                // extensions are loaded with format detection from the file, using the password
                // when one is set.
                if (ext.Equals("tsv", StringComparison.OrdinalIgnoreCase))
                {
                    var txtOpts = new TxtLoadOptions(LoadFormat.Tsv)
                    {
                        Encoding = Encoding.UTF8,
                        Separator = '\t',
                        MemorySetting = MemorySetting.MemoryPreference
                    };
                    _activeWorkbook = new Workbook(path, txtOpts);
                }
                else
                {
                    var loadOpts = new LoadOptions();
                    if (!string.IsNullOrWhiteSpace(password))
                        loadOpts.Password = password;
                    _activeWorkbook = new Workbook(path, loadOpts);
                }

                // Manual calculation keeps formulas from being recalculated during the preview
                // exports, and the memory preference applies to the cell data of large sheets.
                _activeWorkbook!.Settings.MemorySetting = MemorySetting.MemoryPreference;
                _activeWorkbook.Settings.FormulaSettings.CalculationMode =
                    CalcModeType.Manual;
            }, token);

            // _activeWorkbook was assigned on the pool thread; awaiting that task makes the
            // assignment visible here.
            if (token.IsCancellationRequested || _activeWorkbook == null) return;

            // Indices keep the workbook's numbering, so hidden sheets leave gaps: with sheet 1
            // hidden, the tabs are for 0 and 2.
            var visibleSheets = new List<(int index, string name)>();
            for (int i = 0; i < _activeWorkbook.Worksheets.Count; i++)
            {
                if (!_activeWorkbook.Worksheets[i].IsVisible) continue;
                visibleSheets.Add((i, _activeWorkbook.Worksheets[i].Name));
            }

            if (visibleSheets.Count == 0)
            {
                const string emptyMsg =
                    "<!DOCTYPE html><html><body style='font-family:Segoe UI;padding:40px;color:#888;'>" +
                    "<h3>No visible sheets found in this workbook.</h3></body></html>";
                RenderHtmlInBrowser(emptyMsg);
                return;
            }

            // A unique folder per preview; the shell is saved there as shell.html before
            // navigation.
            _excelTempDir = Path.Combine(Path.GetTempPath(), "XlsxPreview_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_excelTempDir);
            _tempFiles.Add(_excelTempDir);

            // Rows 0-499 and columns 0-499 of the first visible sheet; the page's row counter
            // starts at 500 to match.
            var firstSheetHtml = await Task.Run(() =>
                RenderSheetRangeHtml(visibleSheets[0].index, 0, 500, 0, 500),
                token);
            // Marks the first sheet as present, so a RequestSheet for it is ignored.
            _renderedSheets.Add(visibleSheets[0].index);

            var shell = BuildExcelShell(visibleSheets, visibleSheets[0].index, firstSheetHtml);

            await File.WriteAllTextAsync(
                Path.Combine(_excelTempDir, "shell.html"),
                shell, Encoding.UTF8, token);

            if (token.IsCancellationRequested) return;

            PreviewBrowser.NavigateToString(shell);
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch (CellsException ex)
        {
            MessageBox.Show("Spreadsheet preview failed.\n\n" + ex.Message,
                "Spreadsheet Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (IOException ex)
        {
            MessageBox.Show("Unable to read spreadsheet.\n\n" + ex.Message,
                "Spreadsheet Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Spreadsheet preview failed.\n\n" + ex.Message,
                "Spreadsheet Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exports a whole worksheet to HTML by copying it into a throwaway one-sheet workbook. It then
    /// scopes the styles under a sheet_N class so several sheets' CSS can share one page without
    /// clashing, and returns an error paragraph instead of throwing.
    /// </summary>
    private string RenderSingleSheetHtml(int sheetIndex, string sheetName)
    {
        try
        {
            var sourceSheet = _activeWorkbook!.Worksheets[sheetIndex];

            using var previewWb = new Workbook();

            // Clearing the default sheets leaves the copied sheet as the only one exported.
            previewWb.Worksheets.Clear();

            // Create one sheet for preview display
            var previewIndex = previewWb.Worksheets.Add();

            previewWb.Worksheets[previewIndex].Copy(sourceSheet);
            previewWb.Worksheets[previewIndex].Name = sourceSheet.Name;

            previewWb.Worksheets.ActiveSheetIndex = previewIndex;

            previewWb.Settings.MemorySetting = MemorySetting.MemoryPreference;
            previewWb.Settings.FormulaSettings.CalculationMode =
                CalcModeType.Manual;

            var opts = new HtmlSaveOptions()
            {
                ExportImagesAsBase64 = true,
                ExportGridLines = true,
                ExportHiddenWorksheet = false,
                ExportActiveWorksheetOnly = true,
                ExportWorksheetCSSSeparately = false,
                PresentationPreference = true
            };

            using var ms = new MemoryStream();

            previewWb.Save(ms, opts);

            ms.Position = 0;

            using var reader = new StreamReader(ms, Encoding.UTF8);
            var html = reader.ReadToEnd();

            var prefix = $"sheet_{sheetIndex}";

            var styleMatches = Regex.Matches(
                html,
                "<style[^>]*>(.*?)</style>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var sb = new StringBuilder();

            foreach (Match styleMatch in styleMatches)
            {
                // Every selector before a "{" gets the sheet prefix, so "td.x1{" becomes ".sheet_2
                // td.x1{" for sheet 2, while rules starting with "@" keep their text.
                var css = styleMatch.Groups[1].Value;

                // Prefix CSS selectors
                css = Regex.Replace(
                    css,
                    @"([^{}]+)\{",
                    match =>
                    {
                        var selector = match.Groups[1].Value.Trim();

                        if (selector.StartsWith("@"))
                            return match.Value;

                        return $".{prefix} {selector}{{";
                    });

                sb.AppendLine($"<style>{css}</style>");
            }

            var bodyMatch = Regex.Match(
                html,
                "<body[^>]*>(.*?)</body>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Without a body tag the whole export is used.
            var body = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;

            // Remove JavaScript
            body = Regex.Replace(
                body,
                @"<script[\s\S]*?</script>",
                "",
                RegexOptions.IgnoreCase);

            // Replace overflow hidden
            body = body.Replace(
                "overflow:hidden;",
                "overflow:auto;");

            // Safety limit to avoid huge browser memory usage
            if (body.Length > 900_000)
            {
                // Example: a 1,200,000-character body keeps its first 900,000 characters plus the
                // warning paragraph.
                body = body.Substring(0, 900_000)
                    + "<p style='color:red;padding:10px'>⚠ Sheet too large, preview truncated.</p>";
            }

            // The wrapper carries the class that the CSS above was prefixed with, so those rules
            // match only inside this sheet's panel.
            sb.Append($"<div class='{prefix}'>{body}</div>");

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return "<p style='color:red;padding:20px'>Sheet load failed: "
                + WebUtility.HtmlEncode(ex.Message)
                + "</p>";
        }
    }

    // pulls the next sheet on demand when the user clicks its tab
    public async Task LoadExcelSheetOnDemandAsync(int sheetIndex)
    {
        // Renders a sheet the first time its tab opens and injects it through injectSheetHtml. An
        // index already in _renderedSheets, or one out of range, is ignored.
        if (_isClosing || _activeWorkbook == null) return;
        if (_renderedSheets.Contains(sheetIndex)) return;
        if (sheetIndex < 0 || sheetIndex >= _activeWorkbook.Worksheets.Count) return;

        var token = _previewCts.Token;
        try
        {
            var sheetName = _activeWorkbook.Worksheets[sheetIndex].Name;
            var html = await Task.Run(
                () => RenderSingleSheetHtml(sheetIndex, sheetName),
                token);

            if (token.IsCancellationRequested) return;

            // Recorded only after a render that was not cancelled, so a cancelled attempt can be
            // requested again.
            _renderedSheets.Add(sheetIndex);

            // base64 so nothing gets messed up in the escaping
            var base64Html = Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
            // injectSheetHtml replaces the panel's loading text and sets _wholeSheet, which stops
            // row requests for that panel because the full sheet is present.
            try { PreviewBrowser.InvokeScript("injectSheetHtml", sheetIndex, base64Html); }
            catch { }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Copies a rectangular block of cell values and styles to the origin of a one-sheet workbook
    /// and exports it as an HTML document. Returns null when there is no workbook, the sheet has no
    /// data, or the block starts past the last data row or column, and callers treat that as the
    /// end of the data.
    /// </summary>
    private string RenderSheetRangeHtml(
        int sheetIndex,
        int startRow,
        int rowCount,
        int startColumn,
        int columnCount)
    {
        try
        {
            if (_activeWorkbook == null)
                return null!;

            var ws = _activeWorkbook.Worksheets[sheetIndex];

            var maxRow = ws.Cells.MaxDataRow;
            var maxCol = ws.Cells.MaxDataColumn;

            if (maxRow < 0 || maxCol < 0)
                return null!;

            if (startRow > maxRow || startColumn > maxCol)
                return null!;

            // Inclusive ends clipped to the data extent. Example: MaxDataRow 1199, startRow 1000
            // and rowCount 500 give endRow 1199, so 200 rows are copied.
            var endRow = Math.Min(startRow + rowCount - 1, maxRow);
            var endCol = Math.Min(startColumn + columnCount - 1, maxCol);

            // create small workbook only for required range
            using (var previewWb = new Workbook())
            {
                previewWb.Worksheets.Clear();

                var sheet = previewWb.Worksheets.Add("Preview");

                for (int r = startRow; r <= endRow; r++)
                {
                    for (int c = startColumn; c <= endCol; c++)
                    {
                        // CheckCell returns null for cells that were never created, so empty cells
                        // are skipped without being allocated in the source sheet.
                        var sourceCell = ws.Cells.CheckCell(r, c);

                        if (sourceCell == null)
                            continue;

                        // Shifted to the preview origin: source cell (1003, 2) lands at (3, 2)
                        // when startRow is 1000 and startColumn is 0.
                        var newCell = sheet.Cells[r - startRow, c - startColumn];

                        // preserve value
                        if (sourceCell.Value != null)
                            newCell.PutValue(sourceCell.Value);

                        // preserve style
                        try
                        {
                            // A failure to copy one cell's style is ignored, so the rest of the
                            // block still renders.
                            newCell.SetStyle(sourceCell.GetStyle());
                        }
                        catch
                        {
                        }
                    }
                }

                previewWb.Settings.MemorySetting = MemorySetting.MemoryPreference;

                var opts = new HtmlSaveOptions()
                {
                    ExportImagesAsBase64 = true,
                    ExportGridLines = true,
                    ExportActiveWorksheetOnly = true,
                    ExportHiddenWorksheet = false,
                    ExportWorksheetCSSSeparately = false,
                    PresentationPreference = true
                };

                using (var ms = new MemoryStream())
                {
                    previewWb.Save(ms, opts);

                    ms.Position = 0;

                    using (var reader = new StreamReader(ms, Encoding.UTF8))
                    {
                        // The full document, head included, is what appendRows inserts into the
                        // panel.
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors come back as HTML instead of an exception, so LoadExcelRowsOnDemandAsync
            // appends them like rows.
            return @"<html>
            <body>
            <p style='color:red;padding:20px'>
            Preview generation failed:
            " + WebUtility.HtmlEncode(ex.Message) + @"
            </p>
            </body>
           </html>";
        }
    }

    /// <summary>
    /// The page-side decode is atob plus decodeURIComponent(escape(...)), which turns the UTF-8
    /// bytes back into text, so non-ASCII characters survive the trip.
    /// </summary>
    private static string EncodeBase64ForScript(string html)
    {
        // simple base64 encode so we can safely pass it through js
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
    }

    /// <summary>
    /// Builds the tabbed spreadsheet page with one tab and one panel per visible sheet; only the
    /// active panel is filled and marked data-loaded='1'. Page script switches panels and calls
    /// RequestSheet for unloaded ones. When a panel scrolls within 200 px of its bottom, it calls
    /// RequestRows with that sheet's next row, one request at a time through isLoading.
    /// </summary>
    private string BuildExcelShell(
        List<(int index, string name)> sheets,
        int activeIndex,
        string activeSheetHtml)
    {
        try
        {
            var tabs = new StringBuilder();
            var panels = new StringBuilder();

            foreach (var (index, name) in sheets)
            {
                var isActive = index == activeIndex;
                var activeClass = isActive ? "active" : "";

                // Sheet names are HTML-encoded. The tab carries the workbook index, which
                // showSheet and the panel id sheetN both use.
                tabs.AppendLine(
                    $"<div class='tab {activeClass}' data-index='{index}' onclick='showSheet({index})'>{WebUtility.HtmlEncode(name)}</div>");

                var panelContent = isActive
                    ? activeSheetHtml
                    : "<div class='sheet-loading'>Loading sheet…</div>";

                panels.AppendLine(
                    $"<div class='sheet-content {activeClass}' id='sheet{index}' data-loaded='{(isActive ? "1" : "0")}'>{panelContent}</div>");
            }

            // Script and CSS braces are doubled, and script quotes are doubled too, because this
            // is an interpolated verbatim string. Row paging starts each panel at 500, and
            // appendRows adds 500 per batch, so the requests go 500, 1000, 1500 as the user
            // scrolls.
            return $@"<!DOCTYPE html>
                <html><head>
                <meta charset='utf-8'>
                <meta http-equiv='X-UA-Compatible' content='IE=edge'>
                <style>
                *{{box-sizing:border-box;
                    margin:0;
                    padding:0;
                }}

                html,
                body{{width:100%;
                    height:100%;
                    overflow:hidden;
                    font-family:Calibri,Arial,sans-serif;
                    font-size:13px;
                    background:#fff;
                }}

                body{{display:flex;
                    flex-direction:column;
                }}

                .tab-bar{{display:flex;
                    flex-wrap:wrap;
                    background:#e8e8e8;
                    border-bottom:2px solid #217346;
                    padding:6px 8px 0;
                    flex-shrink:0;
                    z-index:999;
                }}

                .tab{{padding:6px 18px;
                    cursor:pointer;
                    border:1px solid #bbb;
                    border-bottom:none;
                    background:#d0d0d0;
                    margin-right:3px;
                    border-radius:4px 4px 0 0;
                    font-size:12px;
                    color:#333;
                    user-select:none;
                    transition:background .15s;
                }}

                .tab:hover{{background:#c0c0c0;
                }}

                .tab.active{{background:#fff;
                    font-weight:bold;
                    color:#217346;
                    border-bottom:2px solid #fff;
                    margin-bottom:-2px;
                }}

                .sheet-content{{display:none;
                    flex:1;
                    width:100%;
                    overflow:auto;
                    background:#fff;
                }}

                .sheet-content.active{{display:block;
                }}

                .sheet-loading{{padding:40px;
                    color:#888;
                    font-style:italic;
                }}

                table{{border-collapse:collapse !important;
                    table-layout:auto !important;
                    width:auto !important;
                }}


                td,
                th{{border:1px solid #d0d0d0 !important;
                    padding:4px 8px !important;
                    white-space:nowrap !important;
                    vertical-align:middle;
                }}


                th{{background:#f2f2f2 !important;
                    font-weight:bold;
                }}

                tr:hover td{{background:#f5f9ff !important;
                }}
                </style>
                </head><body>
                <div class='tab-bar'>
                {tabs}
                </div>
                {panels}
                <script>

                let currentSheet = {activeIndex};
                let currentRow = 500;
                let isLoading = false;

                function attachScroll(panel)
                {{
                    if (!panel) return;

                    if (panel._scrollAttached)
                        return;

                    panel._scrollAttached = true;

                    panel.addEventListener(""scroll"", function ()
                    {{
                        if (isLoading || panel._wholeSheet)
                            return;

                        let bottom = panel.scrollTop + panel.clientHeight;

                        if (bottom >= panel.scrollHeight - 200)
                        {{
                            isLoading = true;

                            try
                            {{
                                window.external.RequestRows(currentSheet, currentRow);
                            }}
                            catch (e)
                            {{
                                isLoading = false;
                            }}
                        }}
                    }});
                }}

                function showSheet(index)
                {{
                    var contents = document.querySelectorAll("".sheet-content"");
                    var tabs = document.querySelectorAll("".tab"");

                    for (var i = 0; i < contents.length; i++)
                    {{
                        contents[i].classList.remove(""active"");
                        tabs[i].classList.remove(""active"");
                    }}

                    var panel = document.getElementById(""sheet"" + index);

                    panel.classList.add(""active"");

                    document
                        .querySelector("".tab[data-index='"" + index + ""']"")
                        .classList.add(""active"");

                    currentSheet = index;
                    currentRow = panel._nextRow || 500;
                    isLoading = false;

                    attachScroll(panel);

                    if (panel.getAttribute(""data-loaded"") !== ""1"")
                    {{
                        try
                        {{
                            window.external.RequestSheet(index);
                        }}
                        catch (e)
                        {{
                        }}
                    }}
                }}

                function injectSheetHtml(index, base64Html)
                {{
                    var panel = document.getElementById(""sheet"" + index);

                    if (!panel)
                        return;

                    var html =
                        decodeURIComponent(
                            escape(window.atob(base64Html)));

                    panel.innerHTML = html;
                    panel._wholeSheet = true;

                    panel.setAttribute(""data-loaded"", ""1"");

                    attachScroll(panel);
                }}

                function appendRows(base64, index)
                {{
                    var panel =
                        document.getElementById(""sheet"" + index);

                    if (!panel)
                        return;

                    var html =
                        decodeURIComponent(
                            escape(window.atob(base64)));

                    panel.insertAdjacentHTML(
                        ""beforeend"",
                        html);

                    panel._nextRow = (panel._nextRow || 500) + 500;
                    if (index === currentSheet) currentRow = panel._nextRow;

                    isLoading = false;
                }}

                function loadFinished()
                {{
                    isLoading = false;
                }}

                document.addEventListener(""DOMContentLoaded"", function ()
                {{
                    currentSheet = {activeIndex};
                    currentRow = 500;

                    var panel =
                        document.querySelector("".sheet-content.active"");

                    attachScroll(panel);
                }});

                </script>
                </body></html>";
        }
        catch
        {
            return "<html><body><p style='color:red;padding:20px'>Failed to build Excel preview shell.</p></body></html>";
        }
    }

    /// <summary>
    /// Renders the next 500 rows (columns 0-499) from startRow and hands them to appendRows. When
    /// the range is empty, it calls loadFinished instead, which only clears the page's isLoading
    /// flag.
    /// </summary>
    public async Task LoadExcelRowsOnDemandAsync(int sheetIndex, int startRow)
    {
        if (_activeWorkbook == null)
            return;

        try
        {
            var html = await Task.Run(() =>
                RenderSheetRangeHtml(
                    sheetIndex,
                    startRow,
                    500,
                    0,
                    500
                ));

            // A null return means the range starts past the data, for example a request from row
            // 1200 on a sheet whose last data row is 1199.
            if (string.IsNullOrWhiteSpace(html))
            {
                // No more data
                await Dispatcher.InvokeAsync(() =>
                {
                    PreviewBrowser.InvokeScript("loadFinished");
                });

                return;
            }

            var base64 =
                Convert.ToBase64String(Encoding.UTF8.GetBytes(html));

            // The browser is touched through the Dispatcher, on the UI thread, whatever thread
            // resumed after the render.
            await Dispatcher.InvokeAsync(() =>
            {
                PreviewBrowser.InvokeScript("appendRows", base64, sheetIndex);
            });
        }
        catch (Exception ex)
        {
            _ = ex;

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PreviewBrowser.InvokeScript("loadFinished");
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// Opens the JSON file for streaming, reads the first chunk, and navigates to the JSON shell
    /// that contains it. The reader stays open in _jsonReader so LoadNextJsonBatchAsync can
    /// continue. Missing or empty files get an error page, and invalid UTF-8 in the first chunk
    /// gets its own message.
    /// </summary>
    private async Task LoadCodePreviewAsync(string path, CancellationToken token)
    {
        try
        {
            // Streaming state is reset before opening, so flags left by a previous file cannot
            // block this one.
            _jsonPreviewPath = path;
            _jsonLoading = false;
            _jsonFinished = false;

            _jsonReader?.Dispose();
            _jsonReader = null;

            var info = new FileInfo(path);

            if (!info.Exists)
            {
                RenderHtmlInBrowser(CreateErrorHtml("JSON file does not exist."));
                return;
            }

            if (info.Length == 0)
            {
                RenderHtmlInBrowser(CreateErrorHtml("JSON file is empty."));
                return;
            }

            // UTF-8 throws on bad bytes instead of substituting them.
            var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                JsonChunkSize,
                useAsync: true);

            // The reader owns the stream, so disposing it closes the file. A byte order mark, if
            // present, can switch decoding away from the strict UTF-8 given here.
            _jsonReader = new StreamReader(
                stream,
                new UTF8Encoding(false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: true,
                JsonChunkSize);

            // A file shorter than one chunk sets _jsonFinished during this read, and the whole
            // file is in the initial page.
            var chunkHtml = await ReadJsonChunkAsync(token);

            if (token.IsCancellationRequested)
                return;

            // Empty output here means the first read returned no characters or hit a non-decoding
            // error that ReadJsonChunkAsync swallowed.
            if (string.IsNullOrEmpty(chunkHtml))
            {
                RenderHtmlInBrowser(CreateErrorHtml("Unable to read JSON file."));
                return;
            }

            var shell = BuildJsonPreviewShell(chunkHtml);

            if (token.IsCancellationRequested)
                return;

            PreviewBrowser.NavigateToString(shell);
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            // user changed file
        }
        catch (DecoderFallbackException)
        {
            HideLoader();
            RenderHtmlInBrowser(CreateErrorHtml("The JSON file is not valid UTF-8."));
        }
        catch (Exception ex)
        {
            HideLoader();

            MessageBox.Show(
                "JSON preview failed.\n\n" + ex.Message,
                "JSON Preview",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task<string> ReadJsonBatchAsync(string path, int startLine, int lineCount, CancellationToken token)
    {
        try
        {
            var sb = new StringBuilder();

            using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, JsonChunkSize, useAsync: true);
            using var reader = new StreamReader(fileStream, Encoding.UTF8, true, JsonChunkSize);

            int currentLine = 0;
            int loadedLines = 0;

            while (!reader.EndOfStream)
            {
                token.ThrowIfCancellationRequested();

                var line = await reader.ReadLineAsync();

                if (currentLine >= startLine)
                {
                    var encoded = WebUtility.HtmlEncode(line ?? "");

                    // Blank lines become a non-breaking space so the row keeps its height.
                    if (string.IsNullOrEmpty(encoded))
                        encoded = "&nbsp;";

                    sb.Append($@"
                            <div class='line'>
                                <span class='line-no'>{currentLine + 1}</span>
                                <span class='line-text'>{encoded}</span>
                            </div>");

                    loadedLines++;

                    if (loadedLines >= lineCount)
                        break;
                }

                currentLine++;
            }

            if (loadedLines < lineCount)
            {
                _jsonFinished = true;
            }

            return sb.ToString();
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other error yields an empty string.
            throw;
        }
        catch
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// Reads up to 65,536 characters from the shared reader and returns them HTML-encoded inside a
    /// pre block. The cut is by character count, so a chunk can end mid-line, and the next chunk
    /// carries on from that exact character.
    /// </summary>
    private async Task<string> ReadJsonChunkAsync(CancellationToken token)
    {
        try
        {
            if (_jsonReader == null)
                return string.Empty;

            var buffer = new char[JsonChunkSize];

            var read =
                await _jsonReader.ReadAsync(
                    buffer,
                    0,
                    buffer.Length);

            // Checked after the read, so a chunk read for an abandoned selection is dropped, not
            // returned.
            token.ThrowIfCancellationRequested();

            if (read <= 0)
            {
                _jsonFinished = true;
                return string.Empty;
            }

            var text =
                new string(
                    buffer,
                    0,
                    read);

            // Marks the end as soon as the last characters are read, so the page receives
            // finished=true with the final chunk instead of needing one more empty request.
            if (_jsonReader.EndOfStream)
            {
                _jsonFinished = true;
            }

            // Encoding makes the JSON display literally: a "<" inside a string value becomes &lt;
            // and is not parsed as markup.
            var escaped =
                WebUtility.HtmlEncode(text);

            return $@"
                <div class='json-chunk'>
                <pre>{escaped}</pre>
                </div>";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DecoderFallbackException)
        {
            // Rethrown so the callers can show the invalid UTF-8 message instead of an empty
            // preview.
            throw;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Answers the JSON shell's scroll request with the next chunk and passes the finished flag to
    /// appendJsonBatch; once that flag is true, the page makes no further requests. The token
    /// captured here lets a selection change drop a chunk that is still being read.
    /// </summary>
    public async Task LoadNextJsonBatchAsync()
    {
        try
        {
            if (_isClosing) return;
            if (_jsonFinished || _jsonLoading || _jsonReader == null)
                return;

            _jsonLoading = true;

            var token = _previewCts.Token;

            if (token.IsCancellationRequested)
                return;

            var html =
                await ReadJsonChunkAsync(token);

            if (token.IsCancellationRequested)
                return;

            // Copied before the dispatcher call, so the value sent matches the chunk just read.
            var finished = _jsonFinished;

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // appendJsonBatch also clears the page's loading flag and schedules another
                    // scroll check, so it can ask for the next chunk.
                    PreviewBrowser.InvokeScript(
                        "appendJsonBatch",
                        html,
                        finished);
                }
                catch
                {
                }
            });
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (DecoderFallbackException)
        {
            // Invalid UTF-8 later in the file replaces the whole preview with the error page, and
            // the chunks already shown are dropped.
            RenderHtmlInBrowser(CreateErrorHtml("The JSON file is not valid UTF-8."));
        }
        catch
        {
            return;
        }
        finally
        {
            _jsonLoading = false;
        }
    }

    /// <summary>
    /// Builds the dark, scrollable JSON page around the first chunk. Its script requests another
    /// chunk when #editor is within 1000 px of its bottom, and shows a #loading element if the page
    /// has one. After each appendJsonBatch it re-checks 50 ms later, so chunks that do not fill the
    /// view keep loading. Setup runs at once if the document is already complete, otherwise on
    /// window.onload, and the first check comes 200 ms after setup.
    /// </summary>
    private string BuildJsonPreviewShell(string initialHtml)
    {
        try
        {
            return $@"
                <!DOCTYPE html>
                <html>
                <head>
                <meta charset='utf-8'>
                <meta http-equiv='X-UA-Compatible' content='IE=edge'>

                <style>
                * {{
                    margin:0;
                    padding:0;
                    box-sizing:border-box;
                }}

                html,
                body {{
                    width:100%;
                    height:100%;
                    overflow:hidden;
                    background:#1e1e1e;
                    color:#d4d4d4;
                    font-family:Consolas,'Courier New',monospace;
                    font-size:13px;
                }}

                #editor {{
                    width:100%;
                    height:100%;
                    overflow:auto;
                    padding-bottom:40px;
                }}

                .json-chunk {{
                    width:max-content;
                    min-width:100%;
                }}

                .json-chunk pre {{
                    margin:0;
                    padding:0 20px 0 16px;
                    white-space:pre;
                    font-family:Consolas,'Courier New',monospace;
                    font-size:13px;
                    line-height:22px;
                    color:#d4d4d4;
                }}

                #loading {{
                    display:none;
                    padding:15px;
                    text-align:center;
                    color:#858585;
                    background:#1e1e1e;
                }}
                </style>
                </head>

                <body>

                <div id='editor'>
                    {initialHtml}
                </div>

                <script>

                var loading = false;
                var finished = false;

                function checkScroll()
                {{
                    try
                    {{
                        var editor =
                            document.getElementById('editor');

                        if (!editor)
                            return;

                        if (loading || finished)
                            return;

                        var bottom =
                            editor.scrollTop +
                            editor.clientHeight;

                        if (bottom >= editor.scrollHeight - 1000)
                        {{
                            loading = true;

                            var loader =
                                document.getElementById('loading');

                            if (loader)
                                loader.style.display = 'block';

                            try
                            {{
                                window.external.RequestJsonBatch();
                            }}
                            catch(e)
                            {{
                                loading = false;

                                if (loader)
                                    loader.style.display = 'none';
                            }}
                        }}
                    }}
                    catch(e)
                    {{
                    }}
                }}

                function appendJsonBatch(
                    html,
                    isFinished)
                {{
                    try
                    {{
                        var editor =
                            document.getElementById('editor');

                        if (!editor)
                            return;

                        var loader =
                            document.getElementById('loading');

                        if (html)
                        {{
                            editor.insertAdjacentHTML(
                                'beforeend',
                                html);
                        }}

                        if (loader)
                            loader.style.display = 'none';

                        loading = false;
                        finished = isFinished;

                        if (!finished)
                            setTimeout(
                                checkScroll,
                                50);
                    }}
                    catch(e)
                    {{
                        loading = false;
                    }}
                }}

                function setJsonFinished()
                {{
                    try
                    {{
                        loading = false;
                        finished = true;

                        var loader =
                            document.getElementById('loading');

                        if (loader)
                            loader.style.display = 'none';
                    }}
                    catch(e)
                    {{
                    }}
                }}

                function initializeJsonPreview()
                {{
                    try
                    {{
                        var editor =
                            document.getElementById('editor');

                        if (!editor)
                            return;

                        editor.onscroll =
                            function()
                            {{
                                checkScroll();
                            }};

                        setTimeout(
                            checkScroll,
                            200);
                    }}
                    catch(e)
                    {{
                    }}
                }}

                if (document.readyState === 'complete')
                {{
                    initializeJsonPreview();
                }}
                else
                {{
                    window.onload =
                        function()
                        {{
                            initializeJsonPreview();
                        }};
                }}

                </script>

                </body>
                </html>";
        }
        catch (Exception ex)
        {
            // CreateErrorHtml encodes the exception message, so its text cannot break the error
            // page markup.
            return CreateErrorHtml(
                "Unable to build JSON preview: " + ex.Message);
        }
    }
}
