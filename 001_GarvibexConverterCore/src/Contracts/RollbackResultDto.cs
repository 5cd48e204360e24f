/*
 * Describe the JSON shape of a rollback result: a session record with a state, a
 * preserved-existing count and items that each name a table, row id, status and reason.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record RollbackResultDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sessionId")]
    public System.Guid SessionId { get; init; }

    /// <summary>
    /// This defaults to "Preview" and is settable, so a result reads as a preview until its state
    /// is assigned.
    /// </summary>
    [property: JsonPropertyOrder(1), JsonPropertyName("state")]
    public string State { get; set; } = "Preview";

    [property: JsonPropertyOrder(2), JsonPropertyName("preservedExisting")]
    public int PreservedExisting { get; set; }

    [property: JsonPropertyOrder(3), JsonPropertyName("items")]
    public List<RollbackItemDto> Items { get; init; } = new();
}

public sealed record RollbackItemDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("table")]
    public string Table { get; init; } = "";

    /// <summary>
    /// The id is an int, so only row keys that fit in 32 bits can be listed here.
    /// </summary>
    [property: JsonPropertyOrder(1), JsonPropertyName("id")]
    public int Id { get; init; }

    [property: JsonPropertyOrder(2), JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [property: JsonPropertyOrder(3), JsonPropertyName("reason")]
    public string Reason { get; init; } = "";
}
