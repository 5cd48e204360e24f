/*
 * Defines the JSON contracts for source column types, source fingerprints, migration job requests
 * and job status with progress details, plus a hashing helper. Wire names are fixed by
 * JsonPropertyName and field order by JsonPropertyOrder, so serialized output keeps a stable
 * shape. MigrationJobDto nests a MigrationProgressDto as its details and carries a free-form JSON
 * result. SourceContent.Hash reduces a dictionary of JSON values to an uppercase hex SHA-256
 * string that does not depend on key order or on how equal numbers are spelled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record SourceColumnTypeDto
{

    [JsonPropertyOrder(0)]
    [JsonPropertyName("typeCode")]
    public int TypeCode { get; init; }

    [JsonPropertyOrder(1)]
    [JsonPropertyName("subType")]
    public int? SubType { get; init; }

    [JsonPropertyOrder(2)]
    [JsonPropertyName("scale")]
    public int? Scale { get; init; }

    [JsonPropertyOrder(3)]
    [JsonPropertyName("byteLength")]
    public int? ByteLength { get; init; }

    [JsonPropertyOrder(4)]
    [JsonPropertyName("characterLength")]
    public int? CharacterLength { get; init; }

    [JsonPropertyOrder(5)]
    [JsonPropertyName("precision")]
    public int? Precision { get; init; }

    [JsonPropertyOrder(6)]
    [JsonPropertyName("charsetId")]
    public int? CharsetId { get; init; }
}

/// <summary>
/// With no JsonPropertyName attributes, its JSON names come from the property names and whatever
/// naming policy the serializer options apply.
/// </summary>
public sealed record SourceFingerprintDto(string SourceKey, string Hash);

public sealed record StartMigrationJobDto
{

    [JsonPropertyName("operation")]
    public string Operation { get; init; } = "";
}

public sealed record MigrationJobDto
{

    [JsonPropertyOrder(0)]
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyOrder(1)]
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyOrder(2)]
    [JsonPropertyName("operation")]
    public string Operation { get; init; } = "";

    [JsonPropertyOrder(3)]
    [JsonPropertyName("state")]
    public string State { get; init; } = "";

    [JsonPropertyOrder(4)]
    [JsonPropertyName("progress")]
    public string Progress { get; init; } = "";

    [JsonPropertyOrder(5)]
    [JsonPropertyName("cancelRequested")]
    public bool CancelRequested { get; init; }

    /// <summary>
    /// A JsonElement lets the result hold any JSON shape without a typed contract; it stays null
    /// when the property is absent.
    /// </summary>
    [JsonPropertyOrder(6)]
    [JsonPropertyName("result")]
    public JsonElement? Result { get; init; }

    [JsonPropertyOrder(7)]
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyOrder(8)]
    [JsonPropertyName("details")]
    public MigrationProgressDto? Details { get; init; }
}

/// <summary>
/// Structured progress snapshot for a running data migration job.
/// </summary>
public sealed record MigrationProgressDto
{

    [JsonPropertyOrder(0)]
    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyOrder(1)]
    [JsonPropertyName("table")]
    public string? Table { get; init; } = "";

    [JsonPropertyOrder(2)]
    [JsonPropertyName("tableProcessed")]
    public long TableProcessed { get; init; }

    [JsonPropertyOrder(3)]
    [JsonPropertyName("tableTotal")]
    public long TableTotal { get; init; }

    [JsonPropertyOrder(4)]
    [JsonPropertyName("processed")]
    public long Processed { get; init; }

    [JsonPropertyOrder(5)]
    [JsonPropertyName("total")]
    public long Total { get; init; }

    [JsonPropertyOrder(6)]
    [JsonPropertyName("completedTables")]
    public int CompletedTables { get; init; }

    [JsonPropertyOrder(7)]
    [JsonPropertyName("totalTables")]
    public int TotalTables { get; init; }
}

/// <summary>
/// Computes a source identity hash over a canonical JSON form: object keys are
/// sorted ordinally at every level and numbers are emitted from their decimal
/// value, then SHA256 is taken over the canonical UTF-8 bytes.
/// </summary>
public static class SourceContent
{
    /// <summary>
    /// Two inputs differing only in key order or number spelling hash alike: {"b":1.0,"a":1e2} and
    /// {"a":100,"b":1} both canonicalize to {"a":100,"b":1}. Dictionary keys cannot repeat, so each
    /// top-level name is written once.
    /// </summary>
    public static string Hash(IReadOnlyDictionary<string, JsonElement> values)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        foreach (var entry in values.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            writer.WritePropertyName(entry.Key);
            Write(writer, entry.Value);
        }

        writer.WriteEndObject();

        // The writer buffers output, so without this flush stream.ToArray would miss bytes and the
        // hash would differ.
        writer.Flush();
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Numbers that fit in decimal are rewritten with G29, which drops trailing zeros, so 1.0, 1.00
    /// and 1e0 all emit 1. Values outside decimal range, such as 1e400, fail TryGetDecimal and keep
    /// their original text, as do strings, booleans and null.
    /// </summary>
    private static void Write(Utf8JsonWriter writer, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            // Nested objects are sorted too, so key order is ignored at every depth.
            foreach (var property in value.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                Write(writer, property.Value);
            }

            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            // Array element order is kept, since reordering items changes the value and must
            // change the hash.
            foreach (var item in value.EnumerateArray())
                Write(writer, item);
            writer.WriteEndArray();
        }
        else if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            writer.WriteRawValue(number.ToString("G29", System.Globalization.CultureInfo.InvariantCulture));
        else
            value.WriteTo(writer);
    }
}
