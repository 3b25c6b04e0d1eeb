using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
namespace EbookDownloader.Windows;
/// <summary>
/// The WebView2 window: shows a page, reads pages for a running job, starts a catalog scan, and
/// finds the archive.org item that a player page plays.
/// </summary>
public partial class BrowserWindow : Window
{
    private readonly BrowserMode _mode;
    private bool _running;
    private bool _closed;
    private bool _detected;
    public event Action? StopRequested;
    public event Action? StartCrawlRequested;
    public event Action<Uri>? AudioItemDetected;

    internal BrowserWindow(BrowserMode mode)
    {
        _mode = mode;
        InitializeComponent();
        Web.CreationProperties = new() { UserDataFolder = System.IO.Path.Combine(App.DataFolder, "WebView2") };
        ScanCatalog.Visibility = mode == BrowserMode.Catalog ? Visibility.Visible : Visibility.Collapsed;
        DetectAudio.Visibility = mode == BrowserMode.Audio ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WebReady(object? sender, CoreWebView2InitializationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
            return;
        // Every media request the page makes is a candidate audio source.
        if (_mode == BrowserMode.Audio)
        {
            Web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Media, CoreWebView2WebResourceRequestSourceKinds.All);
            Web.CoreWebView2.WebResourceRequested += (_, e) => Detect(e.Request.Uri);
        }
    }

    public async Task OpenPreviewAsync(Uri url)
    {
        await Web.EnsureCoreWebView2Async();
        Web.CoreWebView2.Navigate(url.AbsoluteUri);
    }

    /// <summary>
    /// Goes to the page in this window and returns its HTML. An HTTP error answer fails with
    /// "HTTP code" in the message. A read after the window closed fails.
    /// </summary>
    public async Task<string> ReadPageAsync(Uri url, CancellationToken token)
    {
        if (_closed)
            throw new InvalidOperationException(Ui.Text($"Cửa sổ trình duyệt đã đóng: {url}", $"The browser window is closed: {url}"));
        await Web.EnsureCoreWebView2Async();
        var navigation = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) => navigation.TrySetResult(e);
        Web.CoreWebView2.NavigationCompleted += Completed;
        try
        {
            using var cancel = token.Register(() => navigation.TrySetCanceled(token));
            Web.CoreWebView2.Navigate(url.AbsoluteUri);
            var result = await navigation.Task;
            if (result.HttpStatusCode >= 400)
                throw new InvalidOperationException($"HTTP {result.HttpStatusCode}: {url}");
            if (!result.IsSuccess)
                throw new InvalidOperationException($"{result.WebErrorStatus}: {url}");
        }
        finally
        {
            Web.CoreWebView2.NavigationCompleted -= Completed;
        }
        return JsonSerializer.Deserialize<string>(await Web.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML"))!;
    }

    /// <summary>
    /// Stop is enabled only while a job runs and is not already stopping; Scan Catalog only while
    /// no job runs.
    /// </summary>
    public void ShowActivity(bool running, bool stopping, string status, string? line, bool failed = false)
    {
        _running = running;
        StopAction.IsEnabled = running && !stopping;
        ScanCatalog.IsEnabled = !running;
        ActivityState.Text = status;
        ActivityState.Foreground = (Brush)FindResource(failed ? "Error" : "Green");
        ActivityLine.Text = line;
    }

    /// <summary>
    /// True when the source is archive.org media; only the first item found is raised.
    /// </summary>
    private bool Detect(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var media) || Web.Source is not { } page || SourceUrls.ArchiveItemFromMedia(media, page) is not { } item)
            return false;
        if (!_detected)
        {
            _detected = true;
            AudioItemDetected?.Invoke(item);
        }
        return true;
    }

    private async void DetectAudioSource(object sender, RoutedEventArgs args)
    {
        await Web.EnsureCoreWebView2Async();
        var sources = JsonSerializer.Deserialize<string[]>(await Web.CoreWebView2.ExecuteScriptAsync(
            "Array.from(document.querySelectorAll('audio,source'), e => e.src || '')"))!;
        if (!sources.Any(Detect))
            ActivityState.Text = Ui.Text("Không tìm thấy nguồn MP3 trên trang này.", "No audio source was found on this page.");
    }

    private void Reload(object sender, RoutedEventArgs args) => Web.CoreWebView2?.Reload();
    private void StartCrawl(object sender, RoutedEventArgs args) => StartCrawlRequested?.Invoke();
    private void Stop(object sender, RoutedEventArgs args) => StopRequested?.Invoke();
    private void CloseWindow(object sender, RoutedEventArgs args) => Close();
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (_running)
            StopRequested?.Invoke();
    }
    private void WindowClosed(object? sender, EventArgs args) => _closed = true;
}
