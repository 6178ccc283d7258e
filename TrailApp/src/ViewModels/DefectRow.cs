using System;
using Trail.Engine.Business;

namespace TrailApp.ViewModels;

/// <summary>Dense per-defect row. HasRisk is true when Risk is not empty.</summary>
public sealed record DefectRow(Guid Uid, Defect Defect, string Meta, string Risk)
{
    /// <summary>
    /// A missing defect number shows as an empty string rather than null.
    /// </summary>
    public string Number => Defect.Number ?? "";
    public string Title => Defect.Title;
    /// <summary>
    /// Risk must not be null, or this throws.
    /// </summary>
    public bool HasRisk => Risk.Length > 0;
}
