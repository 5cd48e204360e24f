using System.Runtime.CompilerServices;
using Garvibex.Converter.Core.Contracts;

namespace Garvibex.Converter.Core.Sources;

/// <summary>
/// Contract that each source-system adapter must implement. Every company-specific method takes the
/// target company so the adapter never has to switch database orientation mid-service.
/// </summary>
public interface ISourceAdapter : IAsyncDisposable
{
    /// <summary>Fixed per-adapter identifier mapped server-side via <c>exa.source_systems</c>.</summary>
    string SystemId { get; }

    Task<IReadOnlyList<SourceCompany>> Companies(CancellationToken ct);

    /// <summary>
    /// Returns the table inventory for one company; includeShared also lists tables not bound to a
    /// company, and progress receives status text while scanning.
    /// </summary>
    Task<IReadOnlyList<TableInventory>> Inventory(string company, bool includeShared, IProgress<string> progress, CancellationToken ct);

    /// <summary>
    /// Streams rows lazily, so the adapter's connection stays in use until enumeration ends or is
    /// cancelled.
    /// </summary>
    IAsyncEnumerable<SourceRowDto> Read(SourceTableDto table, string company, CancellationToken ct);
}
