/*
 * Eight link icon kinds: document types, Folder, Web, File and App.
 */
namespace TrailApp.ViewModels;

public enum LinkIcon
{
    Pdf = 0,
    Word = 1,
    Excel = 2,
    Slides = 3,
    Folder = 4,
    Web = 5,
    File = 6,
    App = 7,
}
