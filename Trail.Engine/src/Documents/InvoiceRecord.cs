/*
 * Holds an invoice as immutable data: a model with labels, headings and lists of facts, lines,
 * totals and footer groups, with amounts kept as text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Trail.Engine.Documents;

public sealed record InvoiceModel
{
    /// <summary>
    /// Only this and ItemHeading must be set at initialization.
    /// </summary>
    public required string DocumentLabel { get; init; }
    public string? Reference { get; init; }
    public string? Counterparty { get; init; }
    /// <summary>
    /// Lists default to empty arrays, so unset ones read as empty, not null.
    /// </summary>
    public IReadOnlyList<InvoiceFact> Facts { get; init; } = Array.Empty<InvoiceFact>();
    public string? Currency { get; init; }
    public required string ItemHeading { get; init; }
    public string? QuantityHeading { get; init; }
    public string? UnitPriceHeading { get; init; }
    public string? LineTotalHeading { get; init; }
    public IReadOnlyList<InvoiceLine> Lines { get; init; } = Array.Empty<InvoiceLine>();
    public IReadOnlyList<InvoiceTotal> Totals { get; init; } = Array.Empty<InvoiceTotal>();
    public string? FooterHeading { get; init; }
    public IReadOnlyList<InvoiceGroup> Footer { get; init; } = Array.Empty<InvoiceGroup>();
}

public sealed record InvoiceFact(string Label, string Value);
/// <summary>
/// Amounts stay strings, so nothing here computes or checks totals.
/// </summary>
public sealed record InvoiceLine(string Label, string Quantity, string UnitPrice, string LineTotal);
public sealed record InvoiceTotal(string Label, string Amount);
public sealed record InvoiceGroup(string Label, IReadOnlyList<string> Entries);
