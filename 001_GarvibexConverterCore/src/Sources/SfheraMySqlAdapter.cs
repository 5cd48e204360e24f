/*
 * Reads a MySQL copy of an SFhera database through one shared connection. The first call to Open
 * loads every base table's ordered columns and primary key into a schema cache. Companies,
 * Inventory and Read all build their SQL only from names in that cache. A table with an IDEMPRESA
 * column is filtered by company; a table without one is shared. Sensitive columns are dropped from
 * what is offered and from what may be read. Each row is keyed by a JSON array of its primary-key
 * values or, without a usable key, by a SHA-256 hash of its whole content. Disposal closes the
 * connection before the engine.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvibex.Converter.Core.Contracts;
using MySqlConnector;

namespace Garvibex.Converter.Core.Sources;

/// <summary>
/// Reads the SFhera database restored by SfheraBackup. Each physical table is one inventory entry
/// named "SF_" + its name; the engine that serves the copy is disposed with the adapter.
/// </summary>
public sealed class SfheraMySqlAdapter(string connectionString, IAsyncDisposable engine) : ISourceAdapter
{
    /// <summary>
    /// A single connection serves every call; Open opens it at most once, so all commands run one
    /// after another on it.
    /// </summary>
    private readonly MySqlConnection connection = new(connectionString);
    /// <summary>
    /// Keyed by the table name exactly as MySQL reports it. Columns are in ordinal position order
    /// and PrimaryKey in key order. Filled only by Open and never reloaded.
    /// </summary>
    private readonly Dictionary<string, (List<string> Columns, List<string> PrimaryKey)> schema = new(StringComparer.Ordinal);

    public string SystemId => "sfhera-mysql";

    private async Task Open(CancellationToken ct)
    {
        // Every public method calls Open first; once the connection is open the schema cache is
        // reused as loaded.
        if (connection.State == ConnectionState.Open) return;
        await connection.OpenAsync(ct);
        // Joining TABLES keeps only base tables, so views never enter the cache. DATABASE() limits
        // both queries to the database named in the connection string.
        await using (var columns = new MySqlCommand("SELECT c.TABLE_NAME, c.COLUMN_NAME FROM information_schema.COLUMNS c JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME WHERE c.TABLE_SCHEMA = DATABASE() AND t.TABLE_TYPE = 'BASE TABLE' ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION", connection))
        await using (var reader = await columns.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var name = reader.GetString(0);
                // A table's first column creates its entry; the ORDER BY keeps each table's
                // columns contiguous and in position order.
                if (!schema.ContainsKey(name)) schema[name] = (new(), new());
                schema[name].Columns.Add(reader.GetString(1));
            }
        }
        await using var keys = new MySqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY TABLE_NAME, ORDINAL_POSITION", connection);
        await using var keyReader = await keys.ExecuteReaderAsync(ct);
        // TryGetValue skips key rows for tables that are not in the cache.
        while (await keyReader.ReadAsync(ct))
            if (schema.TryGetValue(keyReader.GetString(0), out var table)) table.PrimaryKey.Add(keyReader.GetString(1));
    }

    /// <summary>
    /// Only names read from the schema reach this, so quoting never has to vouch for user text.
    /// </summary>
    private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// The match ignores case but returns the schema's own spelling, so the quoted name matches the
    /// column exactly.
    /// </summary>
    private static string? Column(List<string> columns, string name) => columns.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));

    public async Task<IReadOnlyList<SourceCompany>> Companies(CancellationToken ct)
    {
        await Open(ct);
        // A missing EMPRESAS table or IDEMPRESA column rejects the whole source, because the
        // company filter depends on IDEMPRESA.
        var table = schema.Keys.FirstOrDefault(x => string.Equals(x, "EMPRESAS", StringComparison.OrdinalIgnoreCase));
        var id = table == null ? null : Column(schema[table].Columns, "IDEMPRESA");
        if (table == null || id == null) throw new InvalidDataException("EMPRESAS não encontrada. O arquivo não corresponde ao SFhera suportado.");
        // The first candidate that exists names the company; with none, each company is called
        // "Empresa " plus its id.
        var name = new[] { "RAZAOSOCIAL", "RAZAO_SOCIAL", "NOME", "NOMEEMPRESA", "FANTASIA" }.Select(x => Column(schema[table].Columns, x)).FirstOrDefault(x => x != null);
        var companies = new List<SourceCompany>();
        await using var command = new MySqlCommand("SELECT " + Quote(id) + (name == null ? "" : ", " + Quote(name)) + " FROM " + Quote(table) + " ORDER BY " + Quote(id), connection);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            companies.Add(new(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!, name == null || reader.IsDBNull(1) ? "Empresa " + reader.GetValue(0) : reader.GetString(1).Trim()));
        return companies;
    }

    public async Task<IReadOnlyList<TableInventory>> Inventory(string company, bool includeShared, IProgress<string>? progress, CancellationToken ct)
    {
        await Open(ct);
        var items = new List<TableInventory>();
        foreach (var (name, definition) in schema)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report("Analisando " + name);
            // A table without IDEMPRESA is shared. It is read unfiltered and is included only when
            // includeShared is set.
            var scope = Column(definition.Columns, "IDEMPRESA");
            var shared = scope == null;
            var excluded = SourceSafety.ExcludedTable(name.ToUpperInvariant());
            // Sensitive columns are reported as OmittedColumns. A table whose columns are all
            // sensitive has none left and is not included.
            var omitted = definition.Columns.Where(SourceSafety.Sensitive).ToList();
            var columns = definition.Columns.Except(omitted).ToList();
            var included = !excluded && columns.Count > 0 && (!shared || includeShared);
            // Tables that are not included keep a count of 0. The count uses the same company
            // filter that Read applies.
            var count = 0L;
            if (included)
            {
                await using var command = Command("SELECT COUNT(*) FROM " + Quote(name), scope, company);
                count = Convert.ToInt64(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            }
            // The key is used only if every key column survived the sensitive filter. For example,
            // a key of (ID, SENHA) with SENHA sensitive falls back to row-content identity.
            var keyed = definition.PrimaryKey.Count > 0 && definition.PrimaryKey.All(columns.Contains);
            var table = new SourceTableDto
            {
                Name = "SF_" + name,
                Columns = columns,
                PrimaryKey = keyed ? definition.PrimaryKey : new(),
                RowCount = count,
                Scope = shared ? "shared-confirmed" : "company",
                OmittedColumns = omitted,
                IdentityStrategy = keyed ? "primary-key" : "row-content"
            };
            // Checked in order: excluded, then no key in the schema, then shared but not
            // requested. A key lost only to sensitive columns still gets the last reason.
            var reason = excluded ? "Infraestrutura ou credenciais — excluída"
                : definition.PrimaryKey.Count == 0 ? "Sem PK: preservação por conteúdo e ocorrência; conversão exige de-para"
                : shared && !includeShared ? "Compartilhada — exige inclusão explícita"
                : "Acervo; conversão será analisada no servidor";
            items.Add(new(table, reason, included) { PhysicalTables = [name] });
        }
        return items;
    }

    private MySqlCommand Command(string sql, string? scope, string company)
    {
        var command = new MySqlCommand(sql + (scope == null ? "" : " WHERE " + Quote(scope) + " = @company"), connection);
        // The company is parsed only for scoped tables; a non-numeric company throws
        // FormatException there.
        if (scope != null) command.Parameters.AddWithValue("@company", int.Parse(company, CultureInfo.InvariantCulture));
        return command;
    }

    public async IAsyncEnumerable<SourceRowDto> Read(SourceTableDto table, string company, [EnumeratorCancellation] CancellationToken ct)
    {
        await Open(ct);
        // Inventory added the SF_ prefix, and it is stripped here. An unknown table, or a column
        // that is absent or sensitive, is rejected before any SQL is built.
        var name = table.Name.StartsWith("SF_", StringComparison.Ordinal) ? table.Name[3..] : null;
        if (name == null || !schema.TryGetValue(name, out var definition) || table.Columns.Any(x => !definition.Columns.Contains(x) || SourceSafety.Sensitive(x)))
            throw new InvalidDataException("Seleção incompatível com a origem.");
        await using var command = Command("SELECT " + string.Join(", ", table.Columns.Select(Quote)) + " FROM " + Quote(name), Column(definition.Columns, "IDEMPRESA"), company);
        // Appended after Command's WHERE clause. Primary-key order makes the row order repeatable;
        // row-content tables come in whatever order the server returns.
        if (table.IdentityStrategy == "primary-key") command.CommandText += " ORDER BY " + string.Join(", ", table.PrimaryKey.Select(Quote));
        // SequentialAccess requires each row's columns to be read in order, once; the loop goes
        // through i ascending.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
        while (await reader.ReadAsync(ct))
        {
            var values = new Dictionary<string, JsonElement>();
            for (var i = 0; i < reader.FieldCount; i++) values[reader.GetName(i)] = SourceValue.Encode(await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i));
            // With key column ID holding 7, the key is the JSON array of its encoded value, such
            // as [7]. Otherwise the key is the 64-character uppercase hex SHA-256 of the
            // serialized row, so identical rows share a key.
            var key = table.IdentityStrategy == "primary-key"
                ? JsonSerializer.Serialize(table.PrimaryKey.Select(p => values[p]))
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values))));
            yield return new() { SourceKey = key, Values = values };
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The connection is closed before the engine that serves the database it points to.
        await connection.DisposeAsync();
        await engine.DisposeAsync();
    }
}
