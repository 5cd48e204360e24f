/*
 * Describe the JSON shape of a conversion result: one session record holds a state, messages and a
 * list of per-table entries. Each entry carries row counters, messages and a list of rounded
 * numeric values. System.Text.Json attributes fix the names and output order, and every list
 * starts empty, so it serializes as [] rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvibex.Converter.Core.Contracts;

public sealed record ConversionResultDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sessionId")]
    public System.Guid SessionId { get; init; }

    /// <summary>
    /// This is settable with a default of "Applied", so a result reports that state unless it is
    /// reassigned after construction.
    /// </summary>
    [property: JsonPropertyOrder(1), JsonPropertyName("state")]
    public string State { get; set; } = "Applied";

    /// <summary>
    /// The list is init-only but created up front, so its instance cannot be swapped after
    /// construction while entries are still added to it.
    /// </summary>
    [property: JsonPropertyOrder(2), JsonPropertyName("tables")]
    public List<ConversionTableDto> Tables { get; init; } = new();

    [property: JsonPropertyOrder(3), JsonPropertyName("warnings")]
    public List<string> Warnings { get; init; } = new();

    [property: JsonPropertyOrder(4), JsonPropertyName("information")]
    public List<string> Information { get; init; } = new();
}

public sealed record ConversionTableDto
{
    /// <summary>
    /// These four counters have no order attribute, so System.Text.Json gives them the default
    /// order 0, the same as sourceTable. They are written before destination and the other ordered
    /// properties.
    /// </summary>
    [property: JsonPropertyName("updated")] public int Updated { get; set; }
    [property: JsonPropertyName("unchanged")] public int Unchanged { get; set; }
    [property: JsonPropertyName("conflicts")] public int Conflicts { get; set; }
    [property: JsonPropertyName("missing")] public int Missing { get; set; }

    [property: JsonPropertyOrder(0), JsonPropertyName("sourceTable")]
    public string SourceTable { get; init; } = "";

    [property: JsonPropertyOrder(1), JsonPropertyName("destination")]
    public string Destination { get; set; } = "";

    [property: JsonPropertyOrder(2), JsonPropertyName("sourceRows")]
    public long SourceRows { get; init; }

    /// <summary>
    /// The counters are settable, while SourceTable and SourceRows are init-only. A table's name
    /// and source row total are fixed at creation, and its counts can change afterwards.
    /// </summary>
    [property: JsonPropertyOrder(3), JsonPropertyName("created")]
    public int Created { get; set; }

    [property: JsonPropertyOrder(4), JsonPropertyName("reused")]
    public int Reused { get; set; }

    [property: JsonPropertyOrder(5), JsonPropertyName("archiveOnly")]
    public long ArchiveOnly { get; set; }

    [property: JsonPropertyOrder(6), JsonPropertyName("warnings")]
    public List<string> Warnings { get; init; } = new();

    [property: JsonPropertyOrder(7), JsonPropertyName("information")]
    public List<string> Information { get; init; } = new();

    [property: JsonPropertyOrder(8), JsonPropertyName("numericAdjustments")]
    public List<NumericAdjustmentDto> NumericAdjustments { get; init; } = new();
}

/// <summary>
/// Pairs a decimal before and after rounding with its scale, keyed by source key and field name.
/// </summary>
public sealed record NumericAdjustmentDto
{
    [property: JsonPropertyOrder(0), JsonPropertyName("sourceKey")]
    public string SourceKey { get; init; } = "";

    [property: JsonPropertyOrder(1), JsonPropertyName("field")]
    public string Field { get; init; } = "";

    [property: JsonPropertyOrder(2), JsonPropertyName("original")]
    public decimal Original { get; init; }

    [property: JsonPropertyOrder(3), JsonPropertyName("rounded")]
    public decimal Rounded { get; init; }

    [property: JsonPropertyOrder(4), JsonPropertyName("scale")]
    public int Scale { get; init; }
}
