using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EbookDownloader.Windows;
namespace EbookDownloader.Tests;
/// <summary>
/// Runs the real downloader through DownloadJob against the stand-in site, one process at a time.
/// </summary>
public class DownloaderTests : IDisposable
{
    private static readonly string Site = StartSite();
    private static readonly HttpClient Http = new();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly List<string> _log = [];

    private static string StartSite()
    {
        // Port 0 lets the system pick a free port, and the probe is stopped so that the stub's
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Stubs.Site.Start(port);
        return $"http://127.0.0.1:{port}/";
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// There is no working directory and no page reader. Without --browser-transport the downloader
    /// fetches pages itself; with it, every page request would be answered null.
    /// </summary>
    private Task<DownloadResult> Run(params string[] arguments) => DownloadJob.RunAsync(arguments, null, null, _log.Add, CancellationToken.None);
    private string[] Books(string layout, params string[] rest) => ["--format", "both", "--layout", layout, "--output", _folder, .. rest];
    private string Saved(params string[] path) => Path.Combine([_folder, .. path]);

    [Fact]
    public async Task BookInBothFormatsByFormat()
    {
        var result = await Run(Books("format", Site + "nha-gia-kim.html"));
        Assert.Equal(0, result.ExitCode);
        Assert.True(File.Exists(Saved("EPUB", "nha-gia-kim.epub")));
        Assert.True(File.Exists(Saved("PDF", "nha-gia-kim.pdf")));
    }

    [Fact]
    public async Task BookPagesComeThroughReadPage()
    {
        var pages = new List<Uri>();
        // Only the book page passes through this callback, because file downloads use the
        // downloader's own HttpClient. The category folder name comes from the book page's link to
        // its category page.
        var result = await DownloadJob.RunAsync(Books("category-format", "--browser-transport", Site + "de-men-phieu-luu-ky.html"), null,
            (url, token) => { pages.Add(url); return Http.GetStringAsync(url, token); }, _log.Add, CancellationToken.None);
        Assert.Equal(0, result.ExitCode);
        Assert.Equal([new Uri(Site + "de-men-phieu-luu-ky.html")], pages);
        Assert.DoesNotContain(_log, line => line.StartsWith("@page"));
        Assert.True(File.Exists(Saved("Thiếu Nhi", "EPUB", "de-men-phieu-luu-ky.epub")));
    }

    [Fact]
    public async Task CatalogScanResumesInTheSameFolder()
    {
        Task<DownloadResult> Scan(int limit) => DownloadJob.RunAsync(Books("flat", "--crawl", "--browser-transport", "--limit", $"{limit}", "--catalog-url", Site + "the-loai-truyen-313.html"),
            null, (url, token) => Http.GetStringAsync(url, token), _log.Add, CancellationToken.None);
        // Limit 2 stops after two book pages with links, before the third entry on catalog page 1.
        // The second scan counts those two as done from crawl-progress.txt and downloads one more
        // page.
        Assert.Equal(0, (await Scan(2)).ExitCode);
        Assert.True(File.Exists(Saved("de-men-phieu-luu-ky.pdf")));
        Assert.False(File.Exists(Saved("so-do.pdf")));
        _log.Clear();
        Assert.Equal(0, (await Scan(3)).ExitCode);
        Assert.Equal(2, _log.Count(line => line.StartsWith("Skipped (done before)")));
        Assert.True(File.Exists(Saved("so-do.pdf")));
        Assert.False(File.Exists(Saved("tat-den.epub")));
    }

    [Fact]
    public async Task ForbiddenBookPageFails()
    {
        // The stub answers this page with an error status, which Check turns into an "HTTP 403"
        // failure, so Book returns false and the exit code is 1.
        Assert.Equal(1, (await Run(Books("flat", Site + "sach-bi-chan.html"))).ExitCode);
        Assert.Contains(_log, line => line.Contains("HTTP 403"));
    }

    [Fact]
    public async Task BadArgumentsShowUsage()
    {
        // An unknown format leaves the extension list empty, so Fail prints the usage line before
        // anything else and returns 2.
        Assert.Equal(2, (await Run("--format", "mobi", "--layout", "flat", "--output", _folder, Site + "nha-gia-kim.html")).ExitCode);
        Assert.StartsWith("Usage:", _log[0]);
    }

    [Fact]
    public async Task CancelledScanEndsTheProcess()
    {
        using var stop = new CancellationTokenSource();
        // The callback cancels before fetching, so the default catalog is never read. Cancelling
        // kills the process tree, and RunAsync throws only after the process has ended.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DownloadJob.RunAsync(Books("flat", "--crawl", "--browser-transport"), null,
            (url, token) => { stop.Cancel(); return Http.GetStringAsync(url, token); }, _log.Add, stop.Token));
        Assert.Empty(Process.GetProcessesByName("EbookDownloader"));
    }

    private record AudioPreview(int Total, int[] Numbers);

    [Fact]
    public async Task ArchiveTrackListCountsPrivateFiles()
    {
        var result = await Run("--audio", Site + "details/tuoi-tho-du-doi", "--audio-preview-list");
        // LastOutput is the last non-blank line, which is the JSON summary that the preview prints
        // after its numbered list.
        var preview = JsonSerializer.Deserialize<AudioPreview>(result.LastOutput!)!;
        Assert.Equal(3, preview.Total);
        Assert.Equal([1, 3], preview.Numbers);
    }

    [Fact]
    public async Task OneTrackOfAnAudiobookPage()
    {
        Assert.Equal(0, (await Run("--audio", Site + "sach-noi/dac-nhan-tam.html", "--output", _folder, "--audio-track", "2")).ExitCode);
        Assert.Equal(["002 02-chuong-1.mp3"], Directory.GetFiles(Saved("Đắc Nhân Tâm")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PrivateTrackIsNotDownloaded()
    {
        // Track 2 is private, so Audio returns 1 before any Save runs, and Save is what would
        // create the title folder.
        Assert.Equal(1, (await Run("--audio", Site + "details/tuoi-tho-du-doi", "--output", _folder, "--audio-track", "2")).ExitCode);
        Assert.False(Directory.Exists(Saved("Tuổi Thơ Dữ Dội")));
    }
}
