using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace EbookDownloader;
/// <summary>
/// Downloads EPUB and PDF books, catalog scans and audiobooks. Prints one English line per page and
/// per file; exits 0 when all went well, 1 when anything failed, 2 for bad arguments.
/// </summary>
internal static class Program
{
    private const string Usage = "Usage: EbookDownloader --format epub|pdf|both --layout format|category|category-format|flat --output DIR [--browser-transport] (BOOK_URL | --crawl [--catalog-url URL] [--limit N])\n" +
                                 "       EbookDownloader --audio URL (--audio-preview-list | --output DIR [--audio-track N])";
    private static readonly Uri DefaultCatalog = new("https://dtv-ebook.com.vn/the-loai-truyen-313.html");
    private static readonly HttpClient Http = new();
    private static bool _browser;
    private static string[] _extensions = [];
    private static string _layout = "";
    private static string _output = "";

    private static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var options = new Dictionary<string, string>();
        var urls = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] is "--browser-transport" or "--crawl" or "--audio-preview-list") options[args[i]] = "";
            else if (args[i] is "--format" or "--layout" or "--output" or "--limit" or "--catalog-url" or "--audio" or "--audio-track" && i + 1 < args.Length) options[args[i]] = args[++i];
            else if (args[i].StartsWith('-')) return Fail();
            else urls.Add(args[i]);
        }
        _browser = options.ContainsKey("--browser-transport");
        _output = options.GetValueOrDefault("--output", "");
        int? Number(string name) => options.TryGetValue(name, out var text) ? int.TryParse(text, out var n) && n > 0 ? n : -1 : null;
        try
        {
            if (options.TryGetValue("--audio", out var audio))
            {
                var preview = options.ContainsKey("--audio-preview-list");
                return WebLink(audio) is not { } item || urls.Count > 0 || !preview && _output.Length == 0 || Number("--audio-track") < 0
                    ? Fail() : await Audio(item, preview, Number("--audio-track"));
            }
            _extensions = options.GetValueOrDefault("--format") switch { "epub" => [".epub"], "pdf" => [".pdf"], "both" => [".epub", ".pdf"], _ => [] };
            _layout = options.GetValueOrDefault("--layout", "");
            if (_extensions.Length == 0 || _layout is not ("format" or "category" or "category-format" or "flat") || _output.Length == 0) return Fail();
            if (options.ContainsKey("--crawl"))
            {
                var catalog = options.TryGetValue("--catalog-url", out var link) ? WebLink(link) : DefaultCatalog;
                return catalog == null || urls.Count > 0 || Number("--limit") < 0 ? Fail() : await Crawl(catalog, Number("--limit"));
            }
            return urls.Count == 1 && WebLink(urls[0]) is { } book ? await Book(book) == true ? 0 : 1 : Fail();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Failed: {exception.Message}");
            return 1;
        }
    }

    private static int Fail()
    {
        Console.WriteLine(Usage);
        return 2;
    }

    private static Uri? WebLink(string text) => Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" ? url : null;

    /// <summary>
    /// With --browser-transport a page is asked of the app ("@page URL", answered by one JSON line);
    /// else it is fetched here. An HTTP error fails with "HTTP code" in the message.
    /// </summary>
    private static async Task<string> ReadPage(Uri url)
    {
        string html;
        if (_browser)
        {
            Console.WriteLine("@page " + url.AbsoluteUri);
            html = JsonSerializer.Deserialize<string?>(Console.ReadLine() ?? "null") ?? throw new HttpRequestException($"The app could not read {url}");
        }
        else
        {
            using var response = await Http.GetAsync(url);
            Check(response, url);
            html = await response.Content.ReadAsStringAsync();
        }
        Console.WriteLine($"Page: {url}");
        return html;
    }

    /// <summary>
    /// Null, with a "Failed" line, when the page can't be read.
    /// </summary>
    private static async Task<string?> TryReadPage(Uri url)
    {
        try { return await ReadPage(url); }
        catch (HttpRequestException exception)
        {
            Console.WriteLine($"Failed: {exception.Message}");
            return null;
        }
    }

    private static void Check(HttpResponseMessage response, Uri url)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {url}");
    }

    /// <summary>
    /// The http and https links of href and src attributes, resolved against the page, in page order
    /// and without repeats.
    /// </summary>
    private static List<Uri> Links(string html, Uri page) =>
        Regex.Matches(html, @"\b(?:href|src)\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)
            .Select(m => Uri.TryCreate(page, WebUtility.HtmlDecode(m.Groups[1].Value), out var u) && u.Scheme is "http" or "https" ? u : null)
            .OfType<Uri>().Distinct().ToList();

    private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();

    /// <summary>
    /// Keeps a page's text usable as one folder or file name on any system.
    /// </summary>
    private static string SafeName(string name)
    {
        var safe = string.Concat(name.Select(c => c < ' ' || "\\/:*?\"<>|".Contains(c) ? '_' : c)).Trim(' ', '.');
        return safe.Length == 0 ? "Unknown" : safe;
    }

    private static string FileName(Uri url) => SafeName(Uri.UnescapeDataString(url.Segments[^1]));

    /// <summary>
    /// A file that is already there is skipped. The download is written under a ".part" name and
    /// renamed when whole.
    /// </summary>
    private static async Task<bool> Save(Uri url, string path)
    {
        if (File.Exists(path))
        {
            Console.WriteLine($"Skipped (exists): {path}");
            return true;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            Check(response, url);
            await using (var file = File.Create(path + ".part"))
                await response.Content.CopyToAsync(file);
            File.Move(path + ".part", path, true);
            Console.WriteLine($"Saved: {path}");
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"Failed: {url}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Saves each link of the chosen formats into the layout's folder. Null when the page has no
    /// such link, false when the page or a file failed.
    /// </summary>
    private static async Task<bool?> Book(Uri url)
    {
        if (await TryReadPage(url) is not { } html)
            return false;
        var files = Links(html, url).Where(u => _extensions.Contains(Path.GetExtension(u.AbsolutePath).ToLowerInvariant())).ToList();
        if (files.Count == 0)
        {
            Console.WriteLine($"No {string.Join(" or ", _extensions.Select(e => e[1..].ToUpperInvariant()))} link on {url}");
            return null;
        }
        // The category is the text of the page's link to its category page.
        var link = Regex.Match(html, @"<a\b[^>]*href\s*=\s*[""'][^""']*/the-loai-[^""']*[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var category = SafeName(link.Success ? Text(link.Groups[1].Value) : "");
        var ok = true;
        foreach (var file in files)
        {
            var format = Path.GetExtension(file.AbsolutePath).TrimStart('.').ToUpperInvariant();
            var folder = _layout switch
            {
                "format" => Path.Combine(_output, format),
                "category" => Path.Combine(_output, category),
                "category-format" => Path.Combine(_output, category, format),
                _ => _output
            };
            ok &= await Save(file, Path.Combine(folder, FileName(file)));
        }
        return ok;
    }

    /// <summary>
    /// Reads catalog pages 1, 2, 3 … ("_N" before ".html") and each book page they list, until a
    /// page lists no new book or the limit of book pages with links is reached. Finished book
    /// pages are recorded in the output folder; a later scan there skips them and counts them.
    /// </summary>
    private static async Task<int> Crawl(Uri catalog, int? limit)
    {
        var progressFile = Path.Combine(_output, "crawl-progress.txt");
        Directory.CreateDirectory(_output);
        var finished = File.Exists(progressFile) ? File.ReadAllLines(progressFile).ToHashSet() : [];
        var seen = new HashSet<Uri>();
        var done = 0;
        var failed = false;
        for (var number = 1; limit == null || done < limit; number++)
        {
            var path = catalog.AbsolutePath;
            var page = number == 1 ? catalog : new UriBuilder(catalog) { Path = path.EndsWith(".html", StringComparison.Ordinal) ? $"{path[..^5]}_{number}.html" : $"{path}_{number}" }.Uri;
            if (await TryReadPage(page) is not { } html)
                return 1;
            var books = Links(html, page).Where(u => u.Host == catalog.Host && u.AbsolutePath.EndsWith(".html", StringComparison.Ordinal) && !u.AbsolutePath.Contains("/the-loai-") && seen.Add(u)).ToList();
            if (books.Count == 0)
                break;
            foreach (var book in books.TakeWhile(_ => limit == null || done < limit))
            {
                if (finished.Contains(book.AbsoluteUri))
                {
                    Console.WriteLine($"Skipped (done before): {book}");
                    done++;
                    continue;
                }
                var result = await Book(book);
                failed |= result == false;
                if (result != true)
                    continue;
                done++;
                File.AppendAllLines(progressFile, [book.AbsoluteUri]);
            }
        }
        Console.WriteLine($"Book pages done: {done}");
        return failed ? 1 : 0;
    }

    /// <summary>
    /// An archive.org item (/details/ID): its .mp3 and .m4a files in name order, from the metadata
    /// on the same host; private files count but can't be downloaded. Any other page: its audio
    /// links in page order. Tracks are numbered from 1.
    /// </summary>
    private static async Task<int> Audio(Uri url, bool preview, int? track)
    {
        string title;
        List<(string Name, Uri? Link)> tracks;
        var item = Regex.Match(url.AbsolutePath, @"^/details/([^/]+)/?$");
        bool IsAudio(string name) => Path.GetExtension(name).ToLowerInvariant() is ".mp3" or ".m4a";
        if (item.Success)
        {
            var id = item.Groups[1].Value;
            using var metadata = JsonDocument.Parse(await ReadPage(new Uri(url, "/metadata/" + id)));
            title = metadata.RootElement.GetProperty("metadata").GetProperty("title").GetString() ?? id;
            tracks = metadata.RootElement.GetProperty("files").EnumerateArray()
                .Select(f => (Name: f.GetProperty("name").GetString() ?? "", Private: f.TryGetProperty("private", out var p) && p.ToString() == "true"))
                .Where(f => IsAudio(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => (f.Name, f.Private ? null : new Uri(url, $"/download/{id}/{Uri.EscapeDataString(f.Name)}"))).ToList();
        }
        else
        {
            var html = await ReadPage(url);
            var heading = Regex.Match(html, @"<h1\b[^>]*>(.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            title = heading.Success ? Text(heading.Groups[1].Value) : url.Host;
            tracks = Links(html, url).Where(u => IsAudio(u.AbsolutePath)).Select(u => (FileName(u), (Uri?)u)).ToList();
        }
        if (tracks.Count == 0)
        {
            Console.WriteLine($"No audio track on {url}");
            return 1;
        }
        var numbers = Enumerable.Range(1, tracks.Count).Where(n => tracks[n - 1].Link != null).ToArray();
        if (preview)
        {
            foreach (var n in Enumerable.Range(1, tracks.Count))
                Console.WriteLine($"{n}. {tracks[n - 1].Name} ({(numbers.Contains(n) ? "downloadable" : "not downloadable")})");
            Console.WriteLine(JsonSerializer.Serialize(new { Total = tracks.Count, Numbers = numbers }));
            return 0;
        }
        if (track is { } wanted && !numbers.Contains(wanted))
        {
            Console.WriteLine($"Track {wanted} can't be downloaded. Downloadable tracks: {string.Join(", ", numbers)}");
            return 1;
        }
        var ok = true;
        foreach (var n in numbers.Where(n => track == null || n == track))
            ok &= await Save(tracks[n - 1].Link!, Path.Combine(_output, SafeName(title), $"{n:D3} {SafeName(tracks[n - 1].Name)}"));
        return ok ? 0 : 1;
    }
}
