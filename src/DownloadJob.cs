using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
namespace EbookDownloader.Windows;
public record DownloadResult(int ExitCode, string? LastOutput);
/// <summary>
/// Runs the downloader program EbookDownloader that is built beside the app. Holds no WPF types.
/// </summary>
public static class DownloadJob
{
    /// <summary>
    /// Every output line except an "@page URL" request goes to log. A request is answered on
    /// standard input with the page's HTML as a JSON string, or null when readPage is missing or
    /// fails (its message is logged). Callbacks run on the caller's context. Cancelling kills the
    /// process tree and throws OperationCanceledException once the process has ended.
    /// </summary>
    public static async Task<DownloadResult> RunAsync(IReadOnlyList<string> arguments, string? workingDirectory,
        Func<Uri, CancellationToken, Task<string>>? readPage, Action<string> log, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "EbookDownloader.exe" : "EbookDownloader"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? ""
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        string? last = null;
        async Task Pump(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (!line.StartsWith("@page ", StringComparison.Ordinal))
                {
                    if (line.Trim().Length > 0) last = line;
                    log(line);
                    continue;
                }
                string? html = null;
                try { html = readPage == null ? null : await readPage(new Uri(line[6..]), token); }
                catch (Exception exception) when (!token.IsCancellationRequested) { log(exception.Message); }
                await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(html));
                await process.StandardInput.FlushAsync();
            }
        }
        using (token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
        {
            try { await Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError)); }
            catch (Exception) when (token.IsCancellationRequested) { }
            await process.WaitForExitAsync(CancellationToken.None);
        }
        token.ThrowIfCancellationRequested();
        return new DownloadResult(process.ExitCode, last);
    }
}
