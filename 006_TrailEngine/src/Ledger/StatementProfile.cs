using System.Collections.Generic;

namespace Trail.Engine.Ledger;

/// <summary>Describes how one bank's statement export is laid out.</summary>
public record StatementProfile
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public char Delimiter { get; init; } = ';';

    public int HeaderRows { get; init; } = 1;

    public required StatementColumns Columns { get; init; }

    /// <summary>Date rendering in this bank's export.</summary>
    public StatementDateFormat DateFormat { get; init; }

    public string? Currency { get; init; }

    public int CurrencyInHeader { get; init; } = -1;

    public bool NewestFirst { get; init; }

    public IReadOnlyList<string> StatusAccepts { get; init; } = [];

    public IReadOnlyList<string> Strip { get; init; } = [];
}

public record StatementTransfer(string Account, string Name, TransferDirection Direction);

public record BankStatementRow
{
    public required int Line { get; init; }

    public required string Date { get; init; }

    public string? ValueDate { get; init; }

    public required string Text { get; init; }

    public required string RawText { get; init; }

    public required decimal Amount { get; init; }

    public string? Currency { get; init; }

    public decimal? Balance { get; init; }

    public string? Reference { get; init; }

    public int? BatchCount { get; init; }

    public StatementTransfer? Transfer { get; init; }

    public string? Status { get; init; }

    public bool Accepted { get; init; } = true;
}

public record StatementProblem(int Line, string Raw, StatementProblemReason Reason);

public record ParsedStatement(IReadOnlyList<BankStatementRow> Rows, IReadOnlyList<StatementProblem> Problems, string? Currency);
