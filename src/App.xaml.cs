using System.IO;
using System.Windows;
namespace EbookDownloader.Windows;
public partial class App : Application
{
    /// <summary>
    /// Preferences and the browser's data live in the user's local application data, one small text
    /// file per preference.
    /// </summary>
    internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROVIA Book");
    /// <summary>
    /// A missing or unreadable file reads null.
    /// </summary>
    internal static string? ReadPreference(string name)
    {
        try { return File.ReadAllText(Path.Combine(DataFolder, name)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// The value is written as it is, with no line break. A failed save is ignored.
    /// </summary>
    internal static void SavePreference(string name, string value)
    {
        try { Directory.CreateDirectory(DataFolder); File.WriteAllText(Path.Combine(DataFolder, name), value); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
