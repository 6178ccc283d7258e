/*
 * Adapts an invoice model for display: DocumentView passes its fields through, derives show/hide
 * flags from whether headings are null, and picks title and kind from the counterparty. Two small
 * records carry a delivery row and a rendered line.
 */
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Documents;
using Trail.Engine.Food;

namespace TrailApp.ViewModels;

/// What Documents actually renders. Whether quantities are shown rides on the quantity heading.
public sealed record DocumentView(InvoiceModel Model)
{
    /// <summary>
    /// With no counterparty, the title falls back to the label and Kind returns "", so the label is
    /// never shown twice.
    /// </summary>
    public string Title => Model.Counterparty ?? Model.DocumentLabel;

    public string Kind => Model.Counterparty is null ? "" : Model.DocumentLabel;

    public string Reference => Model.Reference;

    public bool HasReference => Model.Reference is not null;

    public IReadOnlyList<InvoiceFact> Facts => Model.Facts;

    public bool HasQuantity => Model.QuantityHeading is not null;

    public bool HasPrices => Model.UnitPriceHeading is not null;

    public IReadOnlyList<InvoiceLine> Lines => Model.Lines;

    public IReadOnlyList<InvoiceTotal> Totals
    {
        get
        {
            // Every read builds a fresh list. Only the last total gets the currency appended, so
            // "12.50" with "EUR" becomes "12.50 EUR". An empty totals list stays empty.
            var totals = new System.Collections.Generic.List<InvoiceTotal>(
                Model.Totals.Select((t, i) => i == Model.Totals.Count - 1 && Model.Currency is { } c
                    ? t with { Amount = $"{t.Amount} {c}" }
                    : t));

            return totals.AsReadOnly();
        }
    }

    public string? Currency => Model.Currency;

    public bool HasFooter => Model.FooterHeading is not null;

    public IReadOnlyList<InvoiceGroup> Footer => Model.Footer;
}

/// One daily delivery as a selectable list row.
public sealed record DeliveryRow(MealDelivery Delivery, string Day, string Summary);

/// One rendered document line.
public sealed record DocumentLine(string Label, string Quantity, string UnitPrice, string LineTotal);
