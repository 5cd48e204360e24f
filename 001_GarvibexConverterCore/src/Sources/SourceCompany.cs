namespace Garvibex.Converter.Core.Sources;

/// <summary>
/// A Windows company (BEDRIJF) offered for conversion, keyed by its 3-character ID
/// (refactor-plan Step 1.4, /StG-NA-8). <see cref="Id"/> is what names the per-company
/// target database; <see cref="Name"/> is the display name (BEDR).
/// </summary>
public sealed record SourceCompany(string Id, string Name)
{
    /// <summary>"AAA — Name" for the conversion-panel list (GEN-20).</summary>
    public override string ToString() => $"{Id} — {Name}";
}
