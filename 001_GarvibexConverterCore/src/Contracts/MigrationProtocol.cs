/*
 * Records that define the JSON messages of a migration exchange: a start message naming the source
 * and listing each table with its columns, keys and types, upload batches of keyed rows, and a
 * receipt for each batch. Property initializers supply the defaults, so a property absent from
 * incoming JSON keeps its default value instead of becoming null.
 */
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record StartMigrationDto
{
    /// <summary>
    /// Has no JsonPropertyOrder, so it takes the default order 0, the same slot as sourceSystem. A
    /// start message without this field deserializes with it set to true.
    /// </summary>
    [JsonPropertyName("incremental")]
    public bool Incremental { get; init; } = true;

    [JsonPropertyName("baselineSessionId")]
    public Guid? BaselineSessionId { get; init; }

    [JsonPropertyOrder(0)]
    [JsonPropertyName("sourceSystem")]
    public string SourceSystem { get; init; } = "garvibex-desk-firebird";

    [JsonPropertyOrder(1)]
    [JsonPropertyName("sourceIdentity")]
    public string SourceIdentity { get; init; } = "";

    [JsonPropertyOrder(2)]
    [JsonPropertyName("sourceRevision")]
    public string SourceRevision { get; init; } = "";

    [JsonPropertyOrder(3)]
    [JsonPropertyName("sourceCompany")]
    public string SourceCompany { get; init; } = "";

    [JsonPropertyOrder(4)]
    [JsonPropertyName("tables")]
    public List<SourceTableDto> Tables { get; init; } = [];
}

public sealed record SourceTableDto
{
    [JsonPropertyOrder(0)]
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyOrder(1)]
    [JsonPropertyName("columns")]
    public List<string> Columns { get; init; } = [];

    [JsonPropertyOrder(2)]
    [JsonPropertyName("primaryKey")]
    public List<string> PrimaryKey { get; init; } = [];

    [JsonPropertyOrder(3)]
    [JsonPropertyName("rowCount")]
    public long RowCount { get; init; }

    [JsonPropertyOrder(4)]
    [JsonPropertyName("scope")]
    public string Scope { get; init; } = "company";

    [JsonPropertyOrder(5)]
    [JsonPropertyName("omittedColumns")]
    public List<string> OmittedColumns { get; init; } = [];

    [JsonPropertyOrder(6)]
    [JsonPropertyName("identityStrategy")]
    public string IdentityStrategy { get; init; } = "primary-key";

    [JsonPropertyOrder(7)]
    [JsonPropertyName("columnTypes")]
    public Dictionary<string, SourceColumnTypeDto> ColumnTypes { get; init; } = new();
}

public sealed record UploadBatchDto
{
    /// <summary>
    /// Has no order attribute, so it defaults to order 0 and shares that slot with sequence.
    /// </summary>
    [JsonPropertyName("reuseHashes")]
    public Dictionary<string, string> ReuseHashes { get; init; } = new();

    [JsonPropertyOrder(0)]
    [JsonPropertyName("sequence")]
    public int Sequence { get; init; }

    [JsonPropertyOrder(1)]
    [JsonPropertyName("rows")]
    public List<SourceRowDto> Rows { get; init; } = [];
}

public sealed record SourceRowDto
{
    [JsonPropertyOrder(0)]
    [JsonPropertyName("sourceKey")]
    public string SourceKey { get; init; } = "";

    /// <summary>
    /// Each value stays a raw JsonElement, so it keeps whatever JSON type the sender wrote and is
    /// not converted to a CLR type here.
    /// </summary>
    [JsonPropertyOrder(1)]
    [JsonPropertyName("values")]
    public Dictionary<string, System.Text.Json.JsonElement> Values { get; init; } = new();
}

public sealed record BatchReceiptDto
{
    [JsonPropertyOrder(0)]
    [JsonPropertyName("tableName")]
    public string TableName { get; init; } = "";

    [JsonPropertyOrder(1)]
    [JsonPropertyName("sequence")]
    public int Sequence { get; init; }

    [JsonPropertyOrder(2)]
    [JsonPropertyName("checksum")]
    public string Checksum { get; init; } = "";

    [JsonPropertyOrder(3)]
    [JsonPropertyName("rowCount")]
    public int RowCount { get; init; }
}
