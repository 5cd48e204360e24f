/*
 * Describes one migration history entry for JSON exchange: the source identity and company, state
 * texts, creation time, received row count and an optional job id and state.
 */
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record MigrationHistoryDto
{
    [JsonPropertyOrder(0)] [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyOrder(1)] [JsonPropertyName("sourceIdentity")] public string SourceIdentity { get; init; } = "";
    [JsonPropertyOrder(2)] [JsonPropertyName("sourceCompany")] public string SourceCompany { get; init; } = "";
    [JsonPropertyOrder(3)] [JsonPropertyName("state")] public string State { get; init; } = "";
    [JsonPropertyOrder(4)] [JsonPropertyName("conversionState")] public string ConversionState { get; init; } = "";
    [JsonPropertyOrder(5)] [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; init; }
    /// <summary>
    /// JsonPropertyOrder, not declaration order, sets the output order, so receivedRows (6) is
    /// written before jobId (7) and jobState (8).
    /// </summary>
    [JsonPropertyOrder(7)] [JsonPropertyName("jobId")] public Guid? JobId { get; init; }
    [JsonPropertyOrder(8)] [JsonPropertyName("jobState")] public string? JobState { get; init; }
    [JsonPropertyOrder(6)] [JsonPropertyName("receivedRows")] public long ReceivedRows { get; init; }
}
