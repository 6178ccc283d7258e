/*
 * Holds one bank's statement export layout as an init-only record that requires its identity and
 * columns and gives defaults for the rest.
 */
using System.Collections.Generic;

namespace Trail.Engine.Ledger;

/// <summary>Describes how one bank's statement export is laid out.</summary>
public record StatementProfile
{
    /// <summary>
    /// Required, so an object initializer that leaves out Id, Name or Columns fails to compile.
    /// </summary>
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

    /// <summary>
    /// Starts as an empty list rather than null, as Strip below does.
    /// </summary>
    public IReadOnlyList<string> StatusAccepts { get; init; } = [];

    public IReadOnlyList<string> Strip { get; init; } = [];
}

// StatementTransfer, BankStatementRow, StatementProblem and ParsedStatement: the fuller copies in StatementTypes.cs are built.
