/*
 * One page of source rows and an optional continuation cursor, with fixed JSON names and order.
 */
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record ArchivePageDto
{
    [JsonPropertyOrder(0)] [JsonPropertyName("rows")] public List<SourceRowDto> Rows { get; init; } = [];
    [JsonPropertyOrder(1)] [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }
}
