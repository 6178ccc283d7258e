using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>Model/schema standing relative to the database.</summary>
public enum SchemaStand
{
    /// <summary>No database was found.</summary>
    Missing,
    /// <summary>The database is on the current schema version.</summary>
    Same,
    /// <summary>The database is on an older schema version.</summary>
    Older,
    /// <summary>The database is on a newer schema version than this build understands.</summary>
    Newer
}

/// <summary>Part of a tax year's work.</summary>
public enum TaxPart
{
    /// <summary>The return itself.</summary>
    Return,
    /// <summary>The assessment.</summary>
    Assessment,
    /// <summary>A payment.</summary>
    Payment,
    /// <summary>Supporting evidence.</summary>
    Evidence
}
