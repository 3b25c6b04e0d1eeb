using EbookDownloader.Windows;
namespace EbookDownloader.Tests;
public class SourceUrlsTests
{
    [Theory]
    [InlineData(" https://dtv-ebook.com.vn/nha-gia-kim.html ", true)]
    [InlineData("https://www.dtv-ebook.com.vn/nha-gia-kim.html", true)]
    [InlineData("http://dtv-ebook.com.vn/nha-gia-kim.html", false)]
    [InlineData("https://reader@dtv-ebook.com.vn/nha-gia-kim.html", false)]
    [InlineData("https://dtv-ebook.com.vn:8443/nha-gia-kim.html", false)]
    [InlineData("https://sachnoi.cc/nha-gia-kim.html", false)]
    [InlineData("https://dtv-ebook.com.vn/nha-gia-kim.HTML", false)]
    public void BookLinks(string text, bool valid) => Assert.Equal(valid, SourceUrls.Book(text) != null);

    [Theory]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313.html", true)]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313", true)]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313_2.html", false)]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313_2.HTML", false)]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313.html?page=2", false)]
    [InlineData("https://dtv-ebook.com.vn/the-loai-truyen-313.php", false)]
    [InlineData("https://dtv-ebook.com.vn:444/the-loai-truyen-313.html", false)]
    public void CatalogLinks(string text, bool valid) => Assert.Equal(valid, SourceUrls.Catalog(text) != null);

    [Fact]
    public void AudioLinksNeedOnlyHttps()
    {
        Assert.NotNull(SourceUrls.Audio("https://example.com/player"));
        Assert.Null(SourceUrls.Audio("http://sachnoi.cc/dac-nhan-tam.html"));
        Assert.Null(SourceUrls.Audio("https://reader:secret@sachnoi.cc/dac-nhan-tam.html"));
    }

    [Fact]
    public void SiteChecks()
    {
        Assert.True(SourceUrls.IsSachNoi(new("https://www.sachnoi.cc/dac-nhan-tam.html")));
        Assert.False(SourceUrls.IsSachNoi(new("https://sachnoi.cc:8443/dac-nhan-tam.html")));
        Assert.True(SourceUrls.IsAudioAzBook(new("https://audioaz.com/vi/audiobook/dac-nhan-tam/")));
        Assert.False(SourceUrls.IsAudioAzBook(new("https://audioaz.com/vi/audiobook/dac-nhan-tam/chuong-1")));
        Assert.True(SourceUrls.IsArchiveItem(new("https://archive.org/details/tuoi-tho_du.doi")));
        Assert.False(SourceUrls.IsArchiveItem(new("https://archive.org/download/tuoi-tho-du-doi")));
        Assert.False(SourceUrls.IsArchiveItem(new("https://archive.org/details/-tuoi-tho")));
    }

    [Theory]
    [InlineData("https://archive.org/download/tuoi-tho/phan-01.mp3", "https://example.com/player", "https://archive.org/details/tuoi-tho")]
    [InlineData("https://archive.org/download/tuoi-tho/phan-01.MP3?cnt=2", "https://www.audioaz.com/vi/audiobook/tuoi-tho", "https://archive.org/details/tuoi-tho")]
    [InlineData("https://archive.org/download/tuoi-tho/phan-01.mp3?cnt=2", "https://example.com/player", null)]
    [InlineData("https://archive.org/download/tuoi-tho/phan-01.mp3?x=2", "https://audioaz.com/vi/audiobook/tuoi-tho", null)]
    [InlineData("https://ia800.us.archive.org/download/tuoi-tho/phan-01.mp3", "https://example.com/player", null)]
    [InlineData("https://archive.org/download/tuoi-tho/phan-01.ogg", "https://example.com/player", null)]
    [InlineData("https://archive.org/details/tuoi-tho/phan-01.mp3", "https://example.com/player", null)]
    public void ArchiveItemFromMedia(string source, string page, string? item) =>
        Assert.Equal(item, SourceUrls.ArchiveItemFromMedia(new(source), new(page))?.AbsoluteUri);
}
