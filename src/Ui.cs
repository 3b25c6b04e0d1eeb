/*
 * Holds the chosen UI language and supplies Vietnamese or English strings. Apply records the
 * choice and writes every label string into the application's resource dictionary under fixed
 * keys. Text and TranslateStatus then read that stored flag, so anything they return before Apply
 * runs is Vietnamese.
 */
using System.Windows;
namespace EbookDownloader.Windows;
internal static class Ui {
    internal static bool English { get; private set; }
    internal static string Text(string vi,string en)=>English?en:vi;
    /// <summary>
    /// English is set before any of the Text calls below, so every label written here is in the
    /// newly chosen language. This requires Application.Current to exist.
    /// </summary>
    internal static void Apply(bool english){English=english;var r=Application.Current.Resources;
        r["LabelAbout"]=Text("Giới thiệu","About");r["LabelActivityLog"]=Text("Nhật ký","Activity Log");
        r["LabelAudiobookLink"]=Text("Link sách nói","Audiobook link");r["LabelBookPage"]=Text("Link trang sách","Book page");
        r["LabelBrowserContent"]=Text("Nội dung trình duyệt","Browser content");r["LabelByCategory"]=Text("Theo thể loại","By category");
        r["LabelByCategoryAndFormat"]=Text("Thể loại và định dạng","By category and format");r["LabelByFormat"]=Text("Theo định dạng","By format");
        r["LabelCatalogLink"]=Text("Link danh mục","Catalog link");r["LabelChooseFolder"]=Text("Chọn thư mục","Choose Folder");
        r["LabelClose"]=Text("Đóng","Close");r["LabelDetectAudioSource"]=Text("Nhận diện nguồn MP3","Detect Audio Source");
        r["LabelDownloadAudiobook"]=Text("Tải sách nói","Download Audiobook");r["LabelDownloadByLink"]=Text("Tải theo link","Download by Link");
        r["LabelDownloadInBrowser"]=Text("Tải qua trình duyệt","Download in Browser");r["LabelFolderOrganization"]=Text("Sắp xếp thư mục","Folder organization");
        r["LabelFormat"]=Text("Định dạng","Format");r["LabelMaximumBookPages"]=Text("Số trang sách tối đa","Maximum book pages");
        r["LabelOneFolder"]=Text("Một thư mục chung","One folder");r["LabelOpenFolder"]=Text("Mở thư mục","Open Folder");
        r["LabelReload"]=Text("Tải lại","Reload");r["LabelSaveTo"]=Text("Thư mục lưu","Save to");r["LabelScanCatalog"]=Text("Quét danh mục","Scan Catalog");
        r["LabelStop"]=Text("Dừng","Stop");r["LabelTaskLog"]=Text("Nhật ký tác vụ","Task log");r["LabelTrackNumber"]=Text("Số phần MP3","Track number");
    }
    /// <summary>
    /// Each known status is matched in either language and returned in the current one, so a status
    /// stored before a language switch still shows in the new language. For example, "Stopped"
    /// becomes "Đã dừng" when English is false. Any other text, including statuses with extra
    /// detail, is returned unchanged.
    /// </summary>
    internal static string TranslateStatus(string status)=>status switch{
        "Đã kiểm tra danh sách phần" or "Track list checked"=>Text("Đã kiểm tra danh sách phần","Track list checked"),
        "Hoàn tất" or "Completed"=>Text("Hoàn tất","Completed"),"Trang trả HTTP 403" or "Page returned HTTP 403"=>Text("Trang trả HTTP 403","Page returned HTTP 403"),
        "Cần kiểm tra" or "Needs attention"=>Text("Cần kiểm tra","Needs attention"),"Đã dừng" or "Stopped"=>Text("Đã dừng","Stopped"),_=>status};
}
