/*
 * Formats for saving: Pdf, Json, Csv or Xlsx; Pdf is the default.
 */
namespace TrailApp.Services;

public enum SaveKind
{
    Pdf = 0,
    Json = 1,
    Csv = 2,
    Xlsx = 3,
}
