/*
 * Names the three kinds of page the browser can be in.
 */
namespace EbookDownloader.Windows;
internal enum BrowserMode { Book,Catalog,Audio }
