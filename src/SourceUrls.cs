/*
 * Turns pasted text into URLs and checks which site and page shape each one points to, returning
 * null when the text is rejected. Book and Catalog accept only the catalog host, while Audio
 * accepts any HTTPS address. ArchiveItemFromMedia maps an archive.org MP3 download to its item
 * page.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace EbookDownloader.Windows;
internal static class SourceUrls
{
    public static readonly Uri CatalogHome = new("https://dtv-ebook.com.vn/the-loai-truyen-313.html");
    /// <summary>
    /// Trims the text first. It rejects relative URLs, non-HTTPS schemes, an empty host and any
    /// embedded user info.
    /// </summary>
    private static Uri? Https(string text) => Uri.TryCreate(text.Trim(),UriKind.Absolute,out var u) && u.Scheme=="https" && u.Host.Length>0 && u.UserInfo.Length==0 ? u : null;
    public static bool IsCatalog(Uri url) => url.Scheme=="https" && url.IsDefaultPort && url.UserInfo.Length==0 && url.IdnHost is "dtv-ebook.com.vn" or "www.dtv-ebook.com.vn";
    public static Uri? Book(string text) { var u=Https(text); return u is not null && IsCatalog(u) && u.AbsolutePath.EndsWith(".html",StringComparison.Ordinal) ? u : null; }
    public static Uri? Catalog(string text)
    {
        // The extension test ignores case, so "/x" and "/x.HTML" pass but "/x.php" or any query
        // string fails.
        var u=Https(text); if(u is null || !IsCatalog(u) || u.Query.Length!=0 || Path.GetExtension(u.AbsolutePath).ToLowerInvariant() is not ("" or ".html")) return null;
        // Paths ending in an underscore, digits and ".html" are rejected, so "/abc_2.html" gives
        // null while "/the-loai-truyen-313.html" passes.
        return Regex.IsMatch(u.AbsolutePath,@"_[0-9]+\.html$",RegexOptions.IgnoreCase) ? null : u;
    }
    public static Uri? Audio(string text) => Https(text);
    public static bool IsSachNoi(Uri url) => url.IsDefaultPort && url.IdnHost is "sachnoi.cc" or "www.sachnoi.cc";
    public static bool IsAudioAzBook(Uri url) => url.IsDefaultPort && url.IdnHost is "audioaz.com" or "www.audioaz.com" && Regex.IsMatch(url.AbsolutePath,@"^/(?:[a-z]{2}/)?audiobook/[^/]+/?$");
    public static bool IsArchiveItem(Uri url) => url.IsDefaultPort && url.IdnHost is "archive.org" or "www.archive.org" && Regex.IsMatch(url.AbsolutePath,@"^/details/[a-zA-Z0-9][a-zA-Z0-9_.-]*/?$");
    public static Uri? ArchiveItemFromMedia(Uri source,Uri page)
    {
        // A query on the MP3 is allowed only when the page is an audioaz.com host on the default
        // port and the query is exactly "?cnt=" plus digits. Only the bare archive.org host is
        // accepted.
        if(source.Scheme!="https" || source.IdnHost!="archive.org" || !source.IsDefaultPort || source.UserInfo.Length!=0 || !source.AbsolutePath.EndsWith(".mp3",StringComparison.OrdinalIgnoreCase) || (source.Query.Length!=0 && (!page.IsDefaultPort || page.IdnHost is not ("audioaz.com" or "www.audioaz.com") || !Regex.IsMatch(source.Query,@"^\?cnt=[0-9]+$")))) return null;
        var m=Regex.Match(source.AbsolutePath,@"^/download/([a-zA-Z0-9][a-zA-Z0-9_.-]*)/.+");return m.Success ? new Uri("https://archive.org/details/"+m.Groups[1].Value) : null;
    }
}
