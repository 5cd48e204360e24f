/*
 * Models the user's per-table selection for conversion and resolves the final list. Each
 * TableChoice derives from its mapping whether a Web converter exists, and it can only be selected
 * when the table is eligible and either has a converter or archive-only import is allowed.
 * TableSelection sets the archive permission and, outside advanced mode, the default selection on
 * every row.
 */
using System.ComponentModel;
using System.Linq;
using Garvibex.Converter.Core.Contracts;

namespace Garvibex.Converter.Core.Sources;

public sealed class TableChoice : INotifyPropertyChanged
{
    private bool selected;
    private bool allowArchive;

    public TableChoice(TableInventory entry, MappingEntryDto? mapping)
    {
        Entry = entry;
        // A converter counts only for mode Conditional or Reference with a non-blank destination.
        HasConverter = mapping?.Mode is "Conditional" or "Reference" && !string.IsNullOrWhiteSpace(mapping.Destination);
        IsReference = mapping?.Mode == "Reference";
        Destination = HasConverter ? mapping!.Destination : "Sem conversor no Web";
        // The default selection holds only tables that have a converter; archive-only tables start
        // unselected.
        selected = CanSelect && HasConverter;
    }

    public TableInventory Entry { get; }
    public bool HasConverter { get; }
    public bool IsReference { get; }
    public bool CanSelect => Entry.Eligible && (HasConverter || allowArchive);
    public bool Selected
    {
        get => selected;
        set
        {
            // Requests to select a row that may not be selected are ignored without notification;
            // deselecting is always allowed.
            if (value && !CanSelect) return;
            if (selected == value) return;
            selected = value;
            Changed(nameof(Selected));
        }
    }
    public string Name => Entry.Table.Name;
    /// <summary>
    /// Strips the 7-character prefix, so "SFHERA_CLIENTES" shows as "CLIENTES".
    /// </summary>
    public string DisplayName => Name.StartsWith("SFHERA_", StringComparison.Ordinal) ? Name[7..] : Name;
    public long Count => Entry.Table.RowCount;
    public string Origin => string.Join(", ", Entry.PhysicalTables);
    public string Destination { get; }
    public string Status => Entry.Eligible
        ? HasConverter
            ? Count == 0 ? "Sem registros nesta origem" : IsReference ? "Conciliação com cadastro global já existente no Web" : "Conversor disponível — registros serão validados na simulação"
            : Entry.ConvertedBy.Count > 0 ? "Original já usado na conversão: " + string.Join(", ", Entry.ConvertedBy) : "Somente acervo — sem destino operacional implementado no Web"
        : Entry.Status;
    public void AllowArchive(bool allowed)
    {
        allowArchive = allowed;
        // Withdrawing archive permission deselects rows that depended on it; CanSelect is
        // announced afterwards either way.
        if (!CanSelect) Selected = false;
        Changed(nameof(CanSelect));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public static class TableSelection
{
    public static List<TableChoice> Resolve(IEnumerable<TableChoice> inventory, bool advanced = false, bool includeArchive = false)
    {
        var values = inventory.ToList();
        foreach (var row in values)
        {
            // Archive-only rows become selectable only when both flags are true.
            row.AllowArchive(advanced && includeArchive);
            // Outside advanced mode, any manual choice is replaced by the default of eligible rows
            // with a converter.
            if (!advanced) row.Selected = row.Entry.Eligible && row.HasConverter;
        }
        // The CanSelect check drops selected rows that are no longer selectable.
        return values.Where(row => row.Selected && row.CanSelect).ToList();
    }
}
