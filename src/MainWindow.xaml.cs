/*
 * Drives the downloader's main window. The user picks one of three pages (book link, catalog scan,
 * audiobook) and fills in inputs that are checked as they change. Start turns those inputs into a
 * command-line style argument list for DownloadJob.RunAsync. Only one job and one BrowserWindow
 * exist at a time: CanStart and UpdateForm read _job and _browser to lock the form while either is
 * active. Browser-based jobs read pages through that window, which also receives log lines and
 * status. Language, layout and folder are saved as preferences, and closing during a job cancels
 * it first and closes once it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace EbookDownloader.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Preference file names passed to App.ReadPreference and App.SavePreference; the layout file
    /// stores the raw selected value string.
    /// </summary>
    private const string FolderSetting = "last-folder.txt";
    private const string LayoutSetting = "layout.txt";
    /// <summary>
    /// Starts as Book, the enum's first member, so the window opens on the book page.
    /// </summary>
    private Page _page;
    /// <summary>
    /// Set only after the constructor has loaded preferences; change handlers check it so that
    /// events raised while the window is being built neither save preferences nor update the form.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set when the user closes the window mid-job; audio flows then start no further job, and
    /// RunJobAsync closes the window once the current job ends.
    /// </summary>
    private bool _closeWhenDone;
    private string? _folder;
    private BrowserWindow? _browser;
    /// <summary>
    /// Non-null exactly while RunJobAsync is running; its token cancels the job, and its presence
    /// blocks new jobs.
    /// </summary>
    private CancellationTokenSource? _job;
    /// <summary>
    /// Recent log lines of the current job, capped at 120 by AppendLog, and scanned for HTTP 403
    /// when a job fails.
    /// </summary>
    private readonly Queue<string> _lines = new();

    public MainWindow()
    {
        // The saved language is applied before the controls are built; any stored value other than
        // "en", including none, starts in the mode saved as "vi".
        Ui.Apply(App.ReadPreference("language.txt") == "en");
        InitializeComponent();
        LanguageToggle.Content = Ui.Text("EN", "VI");
        LoadPreferences();
        // Change handlers react only from here on; ShowPage then fills titles, hints and button
        // states for the first time.
        _initialized = true;
        ShowPage();
    }

    private void SwitchLanguage(object sender, RoutedEventArgs args)
    {
        // The status is captured before switching so TranslateStatus can map the text shown in the
        // old language to the new one.
        var status = ActivityState.Text;
        Ui.Apply(!Ui.English);
        App.SavePreference("language.txt", Ui.English ? "en" : "vi");
        LanguageToggle.Content = Ui.Text("EN", "VI");
        ActivityState.Text = Ui.TranslateStatus(status);
        ShowPage();
    }

    /// <summary>
    /// Each address parses its text box through SourceUrls and is null when the text is not an
    /// accepted link; validation, hints and button labels all depend on these nulls.
    /// </summary>
    private Uri? BookAddress => SourceUrls.Book(BookUrl.Text);
    private Uri? CatalogAddress => SourceUrls.Catalog(CrawlUrl.Text);
    private Uri? AudioAddress => SourceUrls.Audio(AudioUrl.Text);
    /// <summary>
    /// When neither the EPUB nor the PDF button is checked, both formats are requested.
    /// </summary>
    private string Format => EpubFormat.IsChecked == true ? "epub" : PdfFormat.IsChecked == true ? "pdf" : "both";
    /// <summary>
    /// Falls back to "format" when the combo box has no string value selected.
    /// </summary>
    private string Layout => LayoutChoice.SelectedValue as string ?? "format";

    private static bool IsBlank(string text) => string.IsNullOrWhiteSpace(text);
    /// <summary>
    /// Accepts only whole numbers above zero after trimming, parsed invariantly; "0", "-3", "1.5"
    /// and values beyond int range all give null.
    /// </summary>
    private static int? PositiveNumber(string text) => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
    /// <summary>
    /// Blank means no limit or all tracks, so it counts as valid.
    /// </summary>
    private static bool ValidOptionalNumber(string text) => IsBlank(text) || PositiveNumber(text).HasValue;

    /// <summary>
    /// Starting is allowed only while no job runs and no browser window is open. On the crawl page
    /// a blank catalog box is valid because Start falls back to the catalog home; typed text must
    /// parse.
    /// </summary>
    private bool CanStart() => _job == null && _browser == null && _page switch
    {
        Page.Book => BookAddress != null,
        Page.Crawl => (IsBlank(CrawlUrl.Text) || CatalogAddress != null) && ValidOptionalNumber(CrawlLimit.Text),
        Page.Audio => AudioAddress != null && ValidOptionalNumber(AudioTrack.Text),
        _ => false
    };

    private void ShowPage()
    {
        (PageTitle.Text, PageHelp.Text) = _page switch
        {
            Page.Book => (Ui.Text("Tải theo link", "Download by Link"), Ui.Text("Tải EPUB hoặc PDF từ link trang sách.", "Download EPUB or PDF from a book page.")),
            Page.Crawl => (Ui.Text("Quét danh mục", "Scan Catalog"), Ui.Text("Dò các trang sách trong danh mục. Tiến độ được lưu trong thư mục tải.", "Find books in a catalog. Progress is saved in your download folder.")),
            _ => (Ui.Text("Tải sách nói", "Download Audiobook"), Ui.Text("Tải MP3 hoặc M4A theo từng phần và lưu chung trong thư mục mang tên sách.", "Download MP3 or M4A tracks to a folder named after the book."))
        };
        BookCard.Visibility = VisibleWhen(_page == Page.Book);
        CrawlCard.Visibility = VisibleWhen(_page == Page.Crawl);
        AudioCard.Visibility = VisibleWhen(_page == Page.Audio);
        // Format and layout options apply only to ebook downloads, so they are hidden on the audio
        // page.
        EbookOptions.Visibility = VisibleWhen(_page is Page.Book or Page.Crawl);
        ContentScroll.ScrollToTop();
        UpdateForm();
    }

    private void UpdateForm()
    {
        // While a job runs or a browser window is open, language, navigation and inputs are
        // disabled, so the page and values a job started from stay as they were.
        var idle = _job == null && _browser == null;
        LanguageToggle.IsEnabled = idle;
        Navigation.IsEnabled = idle;
        Inputs.IsEnabled = idle;
        BrowserBook.IsEnabled = BookAddress != null;

        // Each hint turns into an error only when its box is non-blank and invalid; an empty box
        // shows the normal guidance.
        ShowHint(BookHint, BookAddress == null && !IsBlank(BookUrl.Text),
            Ui.Text("Nhập link HTTPS của trang sách được hỗ trợ, kết thúc bằng .html.", "Enter a supported HTTPS book page ending in .html."),
            Ui.Text("Nếu gặp lỗi 403, chọn Tải qua trình duyệt để mở trang sách.", "If you get a 403 error, select Download in Browser."));
        ShowHint(CrawlHint, CatalogAddress == null && !IsBlank(CrawlUrl.Text),
            Ui.Text("Nhập link HTTPS của một trang danh mục được hỗ trợ.", "Enter a supported HTTPS catalog link."),
            Ui.Text("Để trống để quét danh mục mặc định.", "Leave blank to scan the default catalog."));
        ShowHint(LimitHint, !ValidOptionalNumber(CrawlLimit.Text),
            Ui.Text("Nhập số nguyên từ 1 trở lên.", "Enter a whole number of 1 or higher."),
            Ui.Text("Giới hạn số trang có liên kết đúng định dạng. Để trống để quét hết.", "Limit pages with matching download links. Leave blank to scan all."));
        ShowHint(AudioHint, AudioAddress == null && !IsBlank(AudioUrl.Text),
            Ui.Text("Nhập link HTTPS của trang sách nói.", "Enter an HTTPS audiobook link."),
            Ui.Text("Dùng link Internet Archive hoặc trang có trình nghe sách nói.", "Use an Internet Archive link or an audiobook player page."));
        ShowHint(TrackHint, !ValidOptionalNumber(AudioTrack.Text),
            Ui.Text("Nhập số phần từ 1 trở lên.", "Enter a track number of 1 or higher."),
            Ui.Text("Nhập số phần trên trang. Để trống để tải các phần được phép.", "Enter the track number shown on the page. Leave blank to download all available tracks."));

        FolderPath.Text = _folder ?? Ui.Text("Chưa chọn thư mục lưu", "No folder selected");
        FolderPath.ToolTip = _folder;
        // On the audio page the label follows the route Start takes: a SachNoi address downloads
        // directly, an archive item first lists its tracks, and any other link opens a player.
        PrimaryAction.Content = _page switch
        {
            Page.Book => Ui.Text("Tải sách", "Download Book"),
            Page.Crawl => Ui.Text("Mở trình duyệt để quét", "Open Catalog Browser"),
            _ => AudioAddress != null && SourceUrls.IsSachNoi(AudioAddress) ? Ui.Text("Tải sách nói", "Download Audiobook") :
                AudioAddress != null && SourceUrls.IsArchiveItem(AudioAddress) ? Ui.Text("Xem số phần âm thanh", "Check Available Tracks") : Ui.Text("Mở trình nghe", "Open Player")
        };
        PrimaryAction.IsEnabled = CanStart();
        // Stop is disabled once cancellation is requested, so a second press does nothing; while a
        // browser window is open the button is hidden, and that window's StopRequested event is
        // used instead.
        StopAction.IsEnabled = _job is { IsCancellationRequested: false };
        StopAction.Visibility = VisibleWhen(_job != null && _browser == null);
        ActivityProgress.IsIndeterminate = _job != null;
        ActivityProgress.Visibility = VisibleWhen(_job != null);
        OpenOutput.Visibility = VisibleWhen(_folder != null);
        OpenOutput.IsEnabled = idle;
    }

    private static Visibility VisibleWhen(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void ShowHint(TextBlock hint, bool invalid, string error, string normal)
    {
        hint.Text = invalid ? error : normal;
        // Brushes come from resources keyed "Error" and "Muted"; FindResource throws if a key
        // cannot be found.
        hint.Foreground = (System.Windows.Media.Brush)FindResource(invalid ? "Error" : "Muted");
    }

    private void PageChanged(object sender, RoutedEventArgs args)
    {
        // Ignored until construction finishes, since navigation events can be raised while the
        // window is still being built.
        if (!_initialized)
            return;
        // Any sender other than the crawl or audio button selects the book page.
        _page = sender == CrawlNav ? Page.Crawl : sender == AudioNav ? Page.Audio : Page.Book;
        ShowPage();
    }

    private void InputChanged(object sender, TextChangedEventArgs args)
    {
        if (_initialized)
            UpdateForm();
    }

    private async void Start(object sender, RoutedEventArgs args)
    {
        // Nothing happens unless the current page's inputs are valid and no job or browser window
        // is active.
        if (!CanStart())
            return;
        switch (_page)
        {
            case Page.Book:
                await DownloadBookAsync(false);
                break;
            case Page.Crawl:
                // The folder is required before the browser opens, because RunCrawlAsync passes
                // _folder as the output.
                if (!EnsureFolder())
                {
                    break;
                }

                var crawlBrowser = OpenBrowser(BrowserMode.Catalog);
                // The scan starts only when the user asks for it from the browser window, and the
                // job then reads pages through that same window.
                crawlBrowser.StartCrawlRequested += async () => await RunCrawlAsync(crawlBrowser);
                // A blank catalog box falls back to SourceUrls.CatalogHome.
                await crawlBrowser.OpenPreviewAsync(CatalogAddress ?? SourceUrls.CatalogHome);
                break;
            case Page.Audio:
                if (AudioAddress is { } audio)
                {
                    // SachNoi links first try an automatic preview that downloads without a
                    // confirmation prompt; false means no track list was read or the window is
                    // closing.
                    var loaded = SourceUrls.IsSachNoi(audio) && await PreviewAudioAsync(audio, true);
                    // If a close is pending, no fallback preview or player is started.
                    if (!loaded && !_closeWhenDone)
                    {
                        // Archive items are previewed directly with a confirmation prompt; other
                        // links open a player window that reports the audio items it detects.
                        if (SourceUrls.IsArchiveItem(audio))
                        {
                            await PreviewAudioAsync(audio);
                        }
                        else
                        {
                            var player = OpenBrowser(BrowserMode.Audio);
                            player.AudioItemDetected += async source =>
                            {
                                // Ignores detections from a player that is no longer the current
                                // browser, for example one that was closed, which sets _browser to
                                // null.
                                if (!ReferenceEquals(_browser, player))
                                {
                                    return;
                                }

                                // For AudioAzBook pages the detected source downloads without
                                // asking; otherwise the user confirms first.
                                await PreviewAudioAsync(source, SourceUrls.IsAudioAzBook(audio), player);
                            };
                            await player.OpenPreviewAsync(audio);
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Same flow as the book download, but routed through a browser window.
    /// </summary>
    private async void LoadBrowserBook(object sender, RoutedEventArgs args) => await DownloadBookAsync(true);

    private async Task DownloadBookAsync(bool useBrowser)
    {
        // All guards are repeated because the browser button calls this directly without CanStart;
        // cancelling the folder picker also stops here.
        if (_job != null || _browser != null || BookAddress == null || !EnsureFolder()) return;
        // The argument order is format, layout and output options, then the transport flag when a
        // browser is used, with the book URL last.
        var args = BookOptions().ToList();
        var browser = useBrowser ? OpenBrowser(BrowserMode.Book) : null;
        if (useBrowser)
            args.Add("--browser-transport");
        args.Add(BookAddress.AbsoluteUri);
        var result = await RunJobAsync(args, _folder, browser);
        // The browser window is closed only after a zero exit code and only if it is still open,
        // so it remains after a failure.
        if (result?.ExitCode == 0 && browser?.IsLoaded == true)
            browser.Close();
    }

    private async Task RunCrawlAsync(BrowserWindow browser)
    {
        // Catalog scans always read pages through the browser window that showed the preview.
        var args = new List<string> { "--crawl", "--browser-transport" };
        args.AddRange(BookOptions());
        // For example, a limit of "25" adds --limit 25; a blank box adds nothing and the scan
        // covers all pages.
        if (PositiveNumber(CrawlLimit.Text) is { } limit)
            args.AddRange(["--limit", limit.ToString(CultureInfo.InvariantCulture)]);
        if (CatalogAddress is { } catalog)
            args.AddRange(["--catalog-url", catalog.AbsoluteUri]);
        await RunJobAsync(args, _folder, browser);
    }

    /// <summary>
    /// The null-forgiving _folder relies on callers having run EnsureFolder first.
    /// </summary>
    private string[] BookOptions() => ["--format", Format, "--layout", Layout, "--output", _folder!];

    /// <summary>
    /// Runs a preview job whose last output line should be a JSON track list. It then reports a
    /// requested track that is missing, asks for confirmation, or starts the real download. It
    /// returns false only when no list was obtained or a close is pending, which tells callers
    /// whether to fall back.
    /// </summary>
    private async Task<bool> PreviewAudioAsync(Uri source, bool automatic = false, BrowserWindow? player = null)
    {
        // No folder or browser is passed to the preview job.
        var preview = await RunJobAsync(["--audio", source.AbsoluteUri, "--audio-preview-list"]);
        if (preview?.ExitCode != 0 || _closeWhenDone || preview.LastOutput is not { } output ||
            ReadPreview(output) is not { } result)
        {
            return false;
        }

        // For example, if track 7 is requested and the list holds 1, 2 and 3, the user sees the
        // available numbers and nothing downloads.
        if (PositiveNumber(AudioTrack.Text) is { } requested && !result.Numbers.Contains(requested))
        {
            MessageBox.Show(this,
                Ui.Text($"Phần {requested} không có trong danh sách tải. " +
                        $"Các phần tải được: {string.Join(", ", result.Numbers)}.",
                        $"Track {requested} is unavailable. Available tracks: {string.Join(", ", result.Numbers)}."),
                Ui.Text($"Có thể tải {result.Numbers.Length}/{result.Total} phần âm thanh",
                        $"{result.Numbers.Length} of {result.Total} tracks available"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        // Automatic previews skip the prompt; choosing Cancel or declining the folder picker ends
        // here, still returning true because the list was read.
        if (!automatic && MessageBox.Show(this,
            PositiveNumber(AudioTrack.Text) is { } target
                ? Ui.Text($"Tải phần {target}?", $"Download track {target}?")
                : Ui.Text($"Tải {result.Numbers.Length} phần âm thanh được phép tải?",
                          $"Download {result.Numbers.Length} available tracks?"),
            Ui.Text($"Có thể tải {result.Numbers.Length}/{result.Total} phần âm thanh",
                    $"{result.Numbers.Length} of {result.Total} tracks available"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK || !EnsureFolder())
        {
            return true;
        }

        var args = new List<string> { "--audio", source.AbsoluteUri, "--output", _folder! };
        if (PositiveNumber(AudioTrack.Text) is { } selected)
            args.AddRange(["--audio-track", selected.ToString(CultureInfo.InvariantCulture)]);

        // If the player was closed or replaced in the meantime, nothing downloads; otherwise it is
        // closed so the download runs without a browser window and uses the main window's Stop
        // button.
        if (player != null)
        {
            if (!ReferenceEquals(_browser, player) || !player.IsLoaded)
            {
                return true;
            }

            player.Close();
        }

        await RunJobAsync(args, _folder);
        return true;
    }

    private BrowserWindow OpenBrowser(BrowserMode mode)
    {
        // Owned by this window so it stays above it, and it becomes the single tracked browser.
        var browser = new BrowserWindow(mode) { Owner = this };
        _browser = browser;
        browser.StopRequested += StopJob;
        // However the window is closed, this clears _browser and refreshes the form so it unlocks.
        browser.Closed += (_, _) =>
        {
            _browser = null;
            UpdateForm();
        };
        browser.Show();
        UpdateForm();
        return browser;
    }

    /// <summary>
    /// Runs one DownloadJob at a time. It returns null if a job is already active, on cancellation,
    /// or when the job throws; otherwise it returns the result, even for a non-zero exit code. The
    /// log is reset at the start, and finally sets the closing status, disposes the token source
    /// and completes a pending close.
    /// </summary>
    private async Task<DownloadResult?> RunJobAsync(
        IReadOnlyList<string> arguments, string? downloadDirectory = null, BrowserWindow? browser = null)
    {
        if (_job != null)
            return null;
        _job = new CancellationTokenSource();
        _lines.Clear();
        ActivityLog.Clear();
        ActivityCard.Visibility = Visibility.Visible;
        // Preview jobs finish with a different completion text.
        var completionStatus = arguments.Contains("--audio-preview-list")
            ? Ui.Text("Đã kiểm tra danh sách phần", "Track list checked")
            : Ui.Text("Hoàn tất", "Completed");
        var failed = false;
        SetActivity(Ui.Text("Đang xử lý", "Working"));
        UpdateForm();
        try
        {
            var result = await DownloadJob.RunAsync(arguments, downloadDirectory,
                browser == null ? null : browser.ReadPageAsync,
                AppendLog, _job.Token);
            if (result.ExitCode != 0)
            {
                failed = true;
                // A 403 in any kept log line gives a specific status, pointing toward the browser
                // route.
                completionStatus = _lines.Any(line => line.Contains("HTTP 403", StringComparison.Ordinal))
                    ? Ui.Text("Trang trả HTTP 403", "Page returned HTTP 403")
                    : Ui.Text("Cần kiểm tra", "Needs attention");
                // When the job produced no output, its exit code is logged so the failure is not
                // silent.
                if (_lines.Count == 0)
                    AppendLog(Ui.Text($"Chương trình tải sách kết thúc với mã {result.ExitCode}.",
                                      $"Downloader exited with code {result.ExitCode}."));
            }

            return result;
        }
        catch (OperationCanceledException) when (_job.IsCancellationRequested)
        {
            completionStatus = Ui.Text("Đã dừng", "Stopped");
            // For crawls the message says that reusing the folder resumes the scan, since progress
            // is saved there.
            AppendLog(_page == Page.Crawl
                ? Ui.Text("Đã dừng. Dùng lại thư mục lưu để tiếp tục quét.", "Stopped. Use the same folder to resume the scan.")
                : Ui.Text("Đã dừng tác vụ.", "Task stopped."));
        }
        catch (Exception exception)
        {
            failed = true;
            completionStatus = Ui.Text("Cần kiểm tra", "Needs attention");
            AppendLog(exception.Message);
        }
        finally
        {
            // _job is cleared before UpdateForm so the form unlocks and a new job can start.
            _job?.Dispose();
            _job = null;
            SetActivity(completionStatus, failed);
            UpdateForm();
            // Close is queued on the dispatcher so this method finishes first; WindowClosing then
            // finds no job and lets the window close.
            if (_closeWhenDone)
                Dispatcher.BeginInvoke(Close);
        }
        return null;
    }

    private void AppendLog(string line)
    {
        // Empty lines are dropped.
        if (line.Length == 0)
            return;
        _lines.Enqueue(line);
        // Keeps only the 120 newest lines, and rebuilds the whole text box from them each time.
        while (_lines.Count > 120)
            _lines.Dequeue();
        ActivityLog.Text = string.Join(Environment.NewLine, _lines);
        ActivityLog.ScrollToEnd();
        // Mirrors progress into any open browser window: whether a job runs, whether it is
        // stopping, the current status and the new line.
        _browser?.ShowActivity(_job != null, _job?.IsCancellationRequested == true,
                               ActivityState.Text, line);
    }

    private void SetActivity(string status, bool failed = false)
    {
        ActivityState.Text = status;
        ActivityState.Foreground = (System.Windows.Media.Brush)FindResource(failed ? "Error" : "Green");
        ActivityState.Visibility = Visibility.Visible;
        // The final flag marks a failure or a stopped job, comparing against the stopped text in
        // the current language.
        _browser?.ShowActivity(_job != null, _job?.IsCancellationRequested == true,
                               status, _lines.LastOrDefault(), failed || status == Ui.Text("Đã dừng", "Stopped"));
    }

    private void OpenAbout(object sender, RoutedEventArgs args)
    {
        try
        {
            // Opens the page through the shell and disposes the returned process handle at once; a
            // launch failure is shown in a message box.
            using var process = Process.Start(new ProcessStartInfo("https://vendor.example/products/reader-app") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            MessageBox.Show(this, exception.Message, Title);
        }
    }

    private void Stop(object sender, RoutedEventArgs args) => StopJob();

    private void StopJob()
    {
        // Only the first request cancels; later calls while the job is stopping do nothing.
        if (_job is { IsCancellationRequested: false } job)
        {
            job.Cancel();
            SetActivity(Ui.Text("Đang dừng", "Stopping"));
            UpdateForm();
        }
    }

    /// <summary>
    /// An existing saved folder is used as is; otherwise the picker opens, and false means the user
    /// cancelled.
    /// </summary>
    private bool EnsureFolder() => _folder is { } && Directory.Exists(_folder) || SelectFolder();

    private bool SelectFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Ui.Text("Chọn thư mục lưu sách", "Choose download folder"),
            InitialDirectory = _folder != null && Directory.Exists(_folder) ? _folder : ""
        };
        if (dialog.ShowDialog(this) != true)
            return false;
        _folder = dialog.FolderName;
        // The chosen folder is saved right away so the next launch reuses it.
        App.SavePreference(FolderSetting, _folder);
        UpdateForm();
        return true;
    }

    private void ChooseDestination(object sender, RoutedEventArgs args) => SelectFolder();

    private void OpenResult(object sender, RoutedEventArgs args)
    {
        if (_folder is not { } folder) return;
        if (!Directory.Exists(folder))
        {
            MessageBox.Show(this, Ui.Text("Không tìm thấy thư mục lưu đã chọn.", "The selected download folder could not be found."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Shell-executing a folder path opens it in the file manager; the listed launch errors
            // show a message box instead.
            using var process = Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            MessageBox.Show(this, Ui.Text("Không mở được. " + exception.Message, "Could not open folder. " + exception.Message),
                Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadPreferences()
    {
        // Setting SelectedValue to an unknown layout leaves nothing selected, and the next check
        // then picks the first item.
        if (App.ReadPreference(LayoutSetting) is { } layout)
            LayoutChoice.SelectedValue = layout.Trim();
        if (LayoutChoice.SelectedIndex < 0)
            LayoutChoice.SelectedIndex = 0;
        // Only a non-empty, fully qualified path is restored; whether it exists is checked later
        // by EnsureFolder.
        if (App.ReadPreference(FolderSetting) is { Length: > 0 } folder && Path.IsPathFullyQualified(folder))
            _folder = folder;
    }

    private void FolderLayoutChanged(object sender, SelectionChangedEventArgs args)
    {
        // Skipped during construction, so restoring the saved layout does not rewrite it.
        if (_initialized)
            App.SavePreference(LayoutSetting, Layout);
    }

    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // With no job running, the window closes normally.
        if (_job == null)
            return;
        // Closing is postponed: the job is cancelled, and RunJobAsync closes the window when the
        // job ends.
        args.Cancel = true;
        _closeWhenDone = true;
        StopJob();
    }

    /// <summary>
    /// Shape of the JSON track list: Total is the number of tracks on the page, and Numbers lists
    /// those that may be downloaded.
    /// </summary>
    private record AudioPreview(int Total, int[] Numbers);

    /// <summary>Null when the line is not a JSON track list, such as a log message.</summary>
    private static AudioPreview? ReadPreview(string line)
    {
        // Only JsonException is caught, which covers malformed input such as a plain log line.
        try { return JsonSerializer.Deserialize<AudioPreview>(line); }
        catch (JsonException) { return null; }
    }

    private enum Page { Book, Crawl, Audio }
}
