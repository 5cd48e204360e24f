/*
 * Declares the JSON records exchanged during a migration: a session status with its batch receipts
 * and row counts, table mapping entries, the caller context, and reconciliation tables that nest
 * field candidates. Every property has a fixed camelCase JSON name, so renaming a C# property
 * leaves the wire format unchanged. JsonPropertyOrder fixes the order in which properties are
 * written. String and list defaults keep a field that is missing from the JSON empty rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

/// <summary>
/// Status summary for a baseline session.
/// </summary>
public sealed record MigrationStatusDto
{
    /// <summary>
    /// This property has no JsonPropertyOrder, so it takes the default order 0, the same value as
    /// Id below. Being nullable, it can carry null when no baseline session is linked.
    /// </summary>
    [property: JsonPropertyName("baselineSessionId")]
    public Guid? BaselineSessionId { get; init; }

    [property: JsonPropertyOrder(0), JsonPropertyName("id")]
    public Guid Id { get; init; }

    [property: JsonPropertyOrder(1), JsonPropertyName("companyId")]
    public int CompanyId { get; init; }

    [property: JsonPropertyOrder(2), JsonPropertyName("state")]
    public string State { get; init; } = "";

    [property: JsonPropertyOrder(3), JsonPropertyName("sourceIdentity")]
    public string SourceIdentity { get; init; } = "";

    /// <summary>
    /// Starts as an empty list, so a payload without "batches" deserializes to no receipts rather
    /// than null.
    /// </summary>
    [property: JsonPropertyOrder(4), JsonPropertyName("batches")]
    public List<BatchReceiptDto> Batches { get; init; } = new();

    /// <summary>
    /// ReceivedRows and ExpectedRows are separate 64-bit counts. Nothing in these records checks
    /// them against each other or against the batches.
    /// </summary>
    [property: JsonPropertyOrder(5), JsonPropertyName("receivedRows")]
    public long ReceivedRows { get; init; }

    [property: JsonPropertyOrder(6), JsonPropertyName("expectedRows")]
    public long ExpectedRows { get; init; }
}

/// <summary>
/// Mapping or exclusion record for a table.
/// </summary>
public sealed record MappingEntryDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sourceTable")]
    public string SourceTable { get; init; } = "";

    [property: JsonPropertyOrder(1), JsonPropertyName("destination")]
    public string Destination { get; init; } = "";

    [property: JsonPropertyOrder(2), JsonPropertyName("assessment")]
    public string Assessment { get; init; } = "";

    [property: JsonPropertyOrder(3), JsonPropertyName("notes")]
    public string Notes { get; init; } = "";

    /// <summary>
    /// Mode is a free string. When the JSON omits it, the initializer leaves it at ArchiveOnly.
    /// </summary>
    [property: JsonPropertyOrder(4), JsonPropertyName("mode")]
    public string Mode { get; init; } = "ArchiveOnly";
}

/// <summary>
/// Request envelope carrying the caller context.
/// </summary>
public sealed record MigrationContextDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("companyId")]
    public int CompanyId { get; init; }

    [property: JsonPropertyOrder(1), JsonPropertyName("userId")]
    public int UserId { get; init; }

    [property: JsonPropertyOrder(2), JsonPropertyName("environment")]
    public string Environment { get; init; } = "";

    /// <summary>
    /// A payload without "protocolVersion" deserializes to 4, because the initializer value stays
    /// when the property is missing.
    /// </summary>
    [property: JsonPropertyOrder(3), JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; init; } = 4;
}

/// <summary>
/// Source inventory and destination reconciliation contract.
/// </summary>
public sealed record ReconciliationTableDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sourceTable")]
    public string SourceTable { get; init; } = "";

    [property: JsonPropertyOrder(1), JsonPropertyName("rows")]
    public long Rows { get; init; }

    [property: JsonPropertyOrder(2), JsonPropertyName("destination")]
    public string Destination { get; init; } = "";

    [property: JsonPropertyOrder(3), JsonPropertyName("mode")]
    public string Mode { get; init; } = "ArchiveOnly";

    /// <summary>
    /// Field candidates repeat their own source and destination table names, so each one can stand
    /// on its own outside its parent table.
    /// </summary>
    [property: JsonPropertyOrder(4), JsonPropertyName("fields")]
    public List<FieldCandidateDto> Fields { get; init; } = new();

    [property: JsonPropertyOrder(5), JsonPropertyName("warnings")]
    public List<string> Warnings { get; init; } = new();
}

/// <summary>
/// Field-level mapping candidate or exception.
/// </summary>
public sealed record FieldCandidateDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sourceTable")]
    public string SourceTable { get; init; } = "";

    [property: JsonPropertyOrder(1), JsonPropertyName("destinationTable")]
    public string DestinationTable { get; init; } = "";

    [property: JsonPropertyOrder(2), JsonPropertyName("sourceColumn")]
    public string SourceColumn { get; init; } = "";

    [property: JsonPropertyOrder(3), JsonPropertyName("destinationColumn")]
    public string DestinationColumn { get; init; } = "";

    [property: JsonPropertyOrder(4), JsonPropertyName("notes")]
    public string Notes { get; init; } = "";

    /// <summary>
    /// These two flags are set separately, so a candidate can record a column that exists on only
    /// one side.
    /// </summary>
    [property: JsonPropertyOrder(5), JsonPropertyName("sourceExists")]
    public bool SourceExists { get; init; }

    [property: JsonPropertyOrder(6), JsonPropertyName("destinationExists")]
    public bool DestinationExists { get; init; }
}
