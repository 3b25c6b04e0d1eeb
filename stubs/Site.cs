// A stand-in for the sites that can't be reached from here: dtv-ebook.com.vn (catalog pages, book
// pages and their EPUB and PDF files), sachnoi.cc (audiobook pages) and archive.org (item metadata
// and downloads). Every answer is built from the data folder; the files it serves are short text.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace EbookDownloader.Stubs;
public static class Site
{
    private const int BooksPerPage = 3;
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    private static readonly string[][] Books = Rows("books.tsv");
    private static readonly string[][] Audiobooks = Rows("audiobooks.tsv");

    /// <summary>
    /// Serves http://127.0.0.1:PORT/ until stopped.
    /// </summary>
    public static async Task Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.WriteLine("Usage: SiteStub PORT");
            return;
        }
        Start(port);
        Console.WriteLine($"Stand-in site on http://127.0.0.1:{port}/ (Ctrl+C stops it)");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var (status, type, body) = Answer(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath));
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static string[][] Rows(string file) =>
        File.ReadAllLines(Path.Combine(Data, file)).Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Split('\t')).ToArray();

    private static (int, string, string) Html(string title, string body) =>
        (200, "text/html; charset=utf-8", $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>");

    private static (int, string, string) Download(string title, string name) => (200, "application/octet-stream", $"{title}: {name} (stand-in file)\n");

    private static (int, string, string) Answer(string path)
    {
        Match m;
        // Catalog: every book, BooksPerPage a page; "_N" before ".html" is page N.
        if ((m = Regex.Match(path, @"^/the-loai-[^/]*?(?:_(\d+))?\.html$")).Success)
        {
            var page = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1;
            return Html("Thể loại", string.Concat(Books.Skip((page - 1) * BooksPerPage).Take(BooksPerPage).Select(b => $"<p><a href=\"/{b[0]}.html\">{b[1]}</a></p>")));
        }
        if ((m = Regex.Match(path, @"^/([^/]+)\.html$")).Success && Books.FirstOrDefault(b => b[0] == m.Groups[1].Value) is { } book)
            return book[4].Length > 0 ? (int.Parse(book[4]), "text/plain", "Forbidden") :
                Html(book[1], $"<p><a href=\"/the-loai-{Uri.EscapeDataString(book[2])}.html\">{book[2]}</a></p>" +
                              string.Concat(book[3].Split(' ').Select(f => $"<p><a href=\"/files/{book[0]}.{f}\">{f.ToUpperInvariant()}</a></p>")));
        if ((m = Regex.Match(path, @"^/files/([^/]+)\.(\w+)$")).Success && Books.FirstOrDefault(b => b[0] == m.Groups[1].Value && b[3].Split(' ').Contains(m.Groups[2].Value)) is { } file)
            return Download(file[1], m.Groups[2].Value);
        if ((m = Regex.Match(path, @"^/sach-noi/([^/]+)\.html$")).Success && Audiobooks.FirstOrDefault(a => a[0] == m.Groups[1].Value) is { } audiobook)
            return Html(audiobook[1], string.Concat(audiobook[2].Split(' ').Select(t => $"<p>{t}<audio controls src=\"/audio/{audiobook[0]}/{t}\"></audio></p>")));
        if ((m = Regex.Match(path, @"^/audio/([^/]+)/([^/]+)$")).Success && Audiobooks.FirstOrDefault(a => a[0] == m.Groups[1].Value && a[2].Split(' ').Contains(m.Groups[2].Value)) is { } track)
            return Download(track[1], m.Groups[2].Value);
        // archive.org: an item's metadata, and its files unless marked private.
        if ((m = Regex.Match(path, @"^/(metadata|download)/([\w.-]+)(?:/(.+))?$")).Success && File.Exists(Path.Combine(Data, "archive", m.Groups[2].Value + ".json")))
        {
            var json = File.ReadAllText(Path.Combine(Data, "archive", m.Groups[2].Value + ".json"));
            if (m.Groups[1].Value == "metadata")
                return (200, "application/json", json);
            using var item = JsonDocument.Parse(json);
            var entry = item.RootElement.GetProperty("files").EnumerateArray().FirstOrDefault(f => f.GetProperty("name").GetString() == m.Groups[3].Value);
            if (entry.ValueKind == JsonValueKind.Object)
                return entry.TryGetProperty("private", out _) ? (403, "text/plain", "Forbidden") : Download(item.RootElement.GetProperty("metadata").GetProperty("title").GetString()!, m.Groups[3].Value);
        }
        return (404, "text/plain", "Not found");
    }
}
