/*
 * Tests reading of source databases: a Desk Firebird file and a SFhera MariaDB database built by
 * SourceDatabases, plus the table choice that runs on their inventories. Both adapters follow one
 * flow: Companies lists the companies, Inventory describes each table for one company, and Read
 * streams the rows of a chosen table and company. The tests check which columns are held back, how
 * rows without a primary key get a key, which tables are eligible, and that a table description
 * altered after the inventory is rejected. They need the Firebird and MariaDB servers that
 * SourceDatabases connects to.
 */
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Sources;

namespace Garvibex.Converter.Tests;

public sealed class SourceTests : FolderTest
{
    /// <summary>
    /// Drains the adapter's async stream into a list so rows can be indexed; None is the
    /// uncancelled token from FolderTest.
    /// </summary>
    private static async Task<List<SourceRowDto>> ReadAll(ISourceAdapter adapter, SourceTableDto table, string company)
    {
        var rows = new List<SourceRowDto>();
        await foreach (var row in adapter.Read(table, company, None)) rows.Add(row);
        return rows;
    }

    [Fact]
    public async Task DeskBackupIsReadFromItsSnapshot()
    {
        var original = Path.Combine(folder, "desk.fdb");
        // Company 3 gets a NULL name so the fallback text can be checked.
        SourceDatabases.CreateDesk(original, [.. SourceDatabases.DeskSchema, "INSERT INTO EMPRESAS VALUES (3, NULL)"]);
        // The adapter opens the snapshot copy, not the original file; the hash is 64 upper-case
        // hex characters, the length of a SHA-256 digest in hex.
        var (snapshot, hash) = await SourceSafety.Snapshot(original, Path.Combine(folder, "snapshots"), None);
        Assert.Matches("^[0-9A-F]{64}$", hash);
        await using var adapter = new DeskFirebirdAdapter(snapshot, "SYSDBA", SourceDatabases.FirebirdPassword, null, "localhost", 3050);

        // Names are trimmed, so company 1 loses its trailing space; a NULL name becomes Empresa 3,
        // and ToString joins id and name with a dash.
        Assert.Equal(["1 — Comercial Alfa Ltda", "2 — Beta Serviços", "3 — Empresa 3"], (await adapter.Companies(None)).Select(x => x.ToString()));
        var inventory = (await adapter.Inventory("1", false, new Progress<string>(), None)).ToDictionary(x => x.Table.Name);
        // Only company 1's two clients are counted, not the one of company 2.
        Assert.Equal(2, inventory["CLIENTES"].Table.RowCount);
        // SENHA is listed as omitted and left out of Columns.
        Assert.Equal(["SENHA"], inventory["CLIENTES"].Table.OmittedColumns);
        Assert.DoesNotContain("SENHA", inventory["CLIENTES"].Table.Columns);
        // MOVIMENTOS has no primary key, so rows are identified by their content, and both
        // identical company 1 rows are still counted.
        Assert.Equal("row-content", inventory["MOVIMENTOS"].Table.IdentityStrategy);
        Assert.Equal(2, inventory["MOVIMENTOS"].Table.RowCount);
        // BANCOS has no company column: it is marked shared-confirmed and, with the second
        // Inventory argument false, is not eligible.
        Assert.False(inventory["BANCOS"].Eligible);
        Assert.Equal("shared-confirmed", inventory["BANCOS"].Table.Scope);

        var rows = new Dictionary<string, List<SourceRowDto>>();
        foreach (var entry in inventory.Values.Where(x => x.Eligible)) rows[entry.Table.Name] = await ReadAll(adapter, entry.Table, "1");
        // Rows of keyed tables use their primary key values in brackets as the key.
        Assert.Equal(["[10]", "[11]"], rows["CLIENTES"].Select(x => x.SourceKey));
        Assert.Equal("Ana", rows["CLIENTES"][0].Values["NOME"].GetString());
        Assert.False(rows["CLIENTES"][0].Values.ContainsKey("SENHA"));
        // Rows without a key get a 64-character hex key taken from their content, so the two
        // identical rows share one key.
        Assert.All(rows["MOVIMENTOS"], row => Assert.Matches("^[0-9A-F]{64}$", row.SourceKey));
        Assert.Equal(rows["MOVIMENTOS"][0].SourceKey, rows["MOVIMENTOS"][1].SourceKey);

        // A copy of the inventoried table that asks for SENHA must be refused when read, with
        // exactly this message.
        var tampered = inventory["CLIENTES"].Table with { Columns = ["IDCLIENTE", "SENHA"] };
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ReadAll(adapter, tampered, "1"));
        Assert.Equal("Seleção incompatível com a origem.", error.Message);
    }

    [Fact]
    public async Task DeskFileWithoutCompaniesIsRefused()
    {
        var path = Path.Combine(folder, "other.fdb");
        // A Firebird file without an EMPRESAS table is refused, and the error names the missing
        // table.
        SourceDatabases.CreateDesk(path, "CREATE TABLE PRODUTOS (ID INTEGER NOT NULL PRIMARY KEY)");
        await using var adapter = new DeskFirebirdAdapter(path, "SYSDBA", SourceDatabases.FirebirdPassword);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => adapter.Companies(None));
        Assert.Contains("EMPRESAS", error.Message);
    }

    /// <summary>
    /// Records disposal so the test can check that the SFhera adapter disposes the engine handed to
    /// it.
    /// </summary>
    private sealed class Engine : IAsyncDisposable
    {
        public bool Disposed { get; private set; }
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    [Fact]
    public async Task SfheraDatabaseIsReadThroughMariaDb()
    {
        var engine = new Engine();
        // CreateSfhera makes a database with a unique name each time, so runs do not collide.
        var adapter = new SfheraMySqlAdapter(SourceDatabases.CreateSfhera(), engine);
        Assert.Equal("sfhera-mysql", adapter.SystemId);
        Assert.Equal(["1", "2"], (await adapter.Companies(None)).Select(x => x.Id));

        // With the second argument true, shared tables become eligible; logical names carry an SF_
        // prefix over the lower-case physical tables.
        var inventory = (await adapter.Inventory("2", true, new Progress<string>(), None)).ToDictionary(x => x.Table.Name);
        Assert.Equal(["SF_bancos", "SF_clientes", "SF_empresas", "SF_movimentos"], inventory.Keys.Order());
        Assert.Equal(["clientes"], inventory["SF_clientes"].PhysicalTables);
        // Only one client belongs to company 2.
        Assert.Equal(1, inventory["SF_clientes"].Table.RowCount);
        Assert.True(inventory["SF_bancos"].Eligible);
        Assert.Equal("shared-confirmed", inventory["SF_bancos"].Table.Scope);
        // The same inventory with false leaves SF_bancos ineligible.
        Assert.False((await adapter.Inventory("2", false, new Progress<string>(), None)).Single(x => x.Table.Name == "SF_bancos").Eligible);

        var rows = await ReadAll(adapter, inventory["SF_clientes"].Table, "2");
        Assert.Equal("[20]", Assert.Single(rows).SourceKey);
        Assert.Equal("Carla", rows[0].Values["NOME"].GetString());
        // Company 1's two identical MOVIMENTOS rows both come through; neither is dropped as a
        // duplicate.
        Assert.Equal(2, (await ReadAll(adapter, inventory["SF_movimentos"].Table, "1")).Count);
        // Asking for SENHA is refused here too.
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadAll(adapter, inventory["SF_clientes"].Table with { Columns = ["NOME", "SENHA"] }, "2"));

        // Disposed by hand instead of with await using, so the engine's flag can be checked
        // afterwards.
        await adapter.DisposeAsync();
        Assert.True(engine.Disposed);
    }

    /// <summary>
    /// Builds an inventory entry with five rows that is eligible unless told otherwise.
    /// </summary>
    private static TableInventory Entry(string name, bool eligible = true) => new(new SourceTableDto { Name = name, RowCount = 5 }, "Acervo", eligible);

    [Fact]
    public void AnalysisSelectsTablesWithAConverterAndArchiveOnlyInAdvancedMode()
    {
        var catalog = new List<MappingEntryDto>
        {
            new() { SourceTable = "CLIENTES", Destination = "pessoas", Mode = "Conditional" },
            new() { SourceTable = "CIDADES", Destination = "cidades", Mode = "Reference" },
            new() { SourceTable = "NOTAS", Destination = " ", Mode = "Conditional" },
            new() { SourceTable = "USUARIOS", Destination = "usuarios", Mode = "Conditional" },
        };
        // Covers a mapped table, a Reference table, one with a blank destination, one with no
        // mapping and one mapped but ineligible.
        var tables = new[] { Entry("CLIENTES"), Entry("CIDADES"), Entry("NOTAS"), Entry("MOVIMENTOS"), Entry("USUARIOS", false) };
        var inventory = tables.Select(x => new TableChoice(x, catalog.FirstOrDefault(m => m.SourceTable == x.Table.Name))).ToList();
        var choice = inventory.ToDictionary(x => x.Name);

        // By default only eligible tables with a non-blank destination start selected; USUARIOS is
        // mapped but ineligible.
        Assert.Equal(["CLIENTES", "CIDADES"], inventory.Where(x => x.Selected).Select(x => x.Name));
        Assert.True(choice["CIDADES"].IsReference);
        Assert.False(choice["NOTAS"].HasConverter);
        Assert.Equal(["CLIENTES", "CIDADES"], TableSelection.Resolve(inventory).Select(x => x.Name));

        // Outside advanced mode a table without a converter cannot be selected, and the setter
        // ignores the request.
        choice["MOVIMENTOS"].Selected = true;
        Assert.False(choice["MOVIMENTOS"].Selected);
        // Resolving with advanced mode and archive on is what lets the following Selected changes
        // on MOVIMENTOS stick.
        TableSelection.Resolve(inventory, advanced: true, includeArchive: true);
        choice["MOVIMENTOS"].Selected = true;
        choice["CIDADES"].Selected = false;
        choice["USUARIOS"].Selected = true;
        // USUARIOS stays out because it is ineligible, and CIDADES was cleared by hand.
        Assert.Equal(["CLIENTES", "MOVIMENTOS"], TableSelection.Resolve(inventory, true, true).Select(x => x.Name));

        // Turning archive off drops MOVIMENTOS and clears its flag, and the USUARIOS flag is
        // cleared too.
        Assert.Equal(["CLIENTES"], TableSelection.Resolve(inventory, true, false).Select(x => x.Name));
        Assert.False(choice["MOVIMENTOS"].Selected);
        Assert.False(choice["USUARIOS"].Selected);
        // Leaving advanced mode brings back the default selection, CIDADES included.
        Assert.Equal(["CLIENTES", "CIDADES"], TableSelection.Resolve(inventory).Select(x => x.Name));
    }
}
