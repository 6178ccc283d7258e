/*
 * Two immutable records describe a sheet's cells and columns; their trailing fields default to
 * null or false.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record BookingSheetCell(string? Main, string? Sub = null, bool Open = false);

public sealed record BookingSheetColumn(string Label, int Width, bool Num = false);
