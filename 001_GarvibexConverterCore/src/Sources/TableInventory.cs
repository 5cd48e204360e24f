using Garvibex.Converter.Core.Contracts;

namespace Garvibex.Converter.Core.Sources;

/// <summary>
/// One row of the source-database inventory shown in the table picker (refactor-plan
/// Step 1.4). WinAdmin pseudo-tables appear as a single entry ("Winline (FD*, WF…)") whose
/// <see cref="PhysicalTables"/> lists every named part,
/// so <c>Table.Name</c> is a stable key (GEN-20 / /RA-3). <see cref="Status"/> and
/// <see cref="Eligible"/> drive the backend-capability columns; <see cref="ConvertedBy"/>
/// (REN with 1.4c) lists the targets that already converted the table.
/// </summary>
public sealed record TableInventory(SourceTableDto Table, string Status, bool Eligible)
{
    /// <summary>Physical tables that make up this entry.</summary>
    public IReadOnlyList<string> PhysicalTables { get; init; } = [];

    /// <summary>Targets that already converted this table (the "converted → REN" column).</summary>
    public IReadOnlyList<string> ConvertedBy { get; init; } = [];
}
