using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;

namespace Garvibex.Converter.Tests;

/// <summary>
/// Small source databases of the tests' own on the loopback servers that .ci/test starts: a Desk
/// database in Firebird and a SFhera database in MariaDB, both shaped alike.
/// </summary>
internal static class SourceDatabases
{
    public static string FirebirdPassword => Environment.GetEnvironmentVariable("FIREBIRD_PASSWORD") ?? "masterkey";

    public static string MySql => Environment.GetEnvironmentVariable("GARVIBEX_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3307;User ID=root";

    private static string Firebird(string path) => new FbConnectionStringBuilder { Database = path, DataSource = "localhost", Port = 3050, UserID = "SYSDBA", Password = FirebirdPassword, Charset = "ISO8859_1", Pooling = false }.ConnectionString;

    /// <summary>
    /// EMPRESAS with two companies; CLIENTES scoped by company with a primary key and a sensitive
    /// SENHA; MOVIMENTOS without a primary key holding two identical rows; BANCOS with no company.
    /// </summary>
    public static string[] DeskSchema =>
    [
        "CREATE TABLE EMPRESAS (IDEMPRESA INTEGER NOT NULL PRIMARY KEY, RAZAOSOCIAL VARCHAR(60))",
        "CREATE TABLE CLIENTES (IDCLIENTE INTEGER NOT NULL PRIMARY KEY, IDEMPRESA INTEGER, NOME VARCHAR(60), SENHA VARCHAR(20))",
        "CREATE TABLE MOVIMENTOS (IDEMPRESA INTEGER, DESCRICAO VARCHAR(40), VALOR NUMERIC(10,2))",
        "CREATE TABLE BANCOS (CODIGO INTEGER NOT NULL PRIMARY KEY, NOME VARCHAR(40))",
        "INSERT INTO EMPRESAS VALUES (1, 'Comercial Alfa Ltda ')",
        "INSERT INTO EMPRESAS VALUES (2, 'Beta Serviços')",
        "INSERT INTO CLIENTES VALUES (10, 1, 'Ana', 'segredo')",
        "INSERT INTO CLIENTES VALUES (11, 1, 'Bruno', 'segredo')",
        "INSERT INTO CLIENTES VALUES (20, 2, 'Carla', 'segredo')",
        "INSERT INTO MOVIMENTOS VALUES (1, 'Venda', 12.50)",
        "INSERT INTO MOVIMENTOS VALUES (1, 'Venda', 12.50)",
        "INSERT INTO MOVIMENTOS VALUES (2, 'Compra', 3.00)",
        "INSERT INTO BANCOS VALUES (1, 'Banco Um')",
    ];

    public static void CreateDesk(string path, params string[] statements)
    {
        FbConnection.CreateDatabase(Firebird(path), 8192, true, true);
        ExecuteDesk(path, statements);
    }

    public static void ExecuteDesk(string path, params string[] statements)
    {
        using var connection = new FbConnection(Firebird(path));
        connection.Open();
        foreach (var statement in statements)
        {
            using var command = new FbCommand(statement, connection);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The same shape in a new MariaDB database, with lower-case names as SFhera has them; returns
    /// the connection string that SfheraBackup.Open would hand to the adapter.
    /// </summary>
    public static string CreateSfhera()
    {
        var database = "sfhera_" + Guid.NewGuid().ToString("N");
        using var connection = new MySqlConnection(MySql);
        connection.Open();
        foreach (var statement in new[] { $"CREATE DATABASE {database}", $"USE {database}" }.Concat(DeskSchema.Select(x => x.Replace("EMPRESAS", "empresas").Replace("IDEMPRESA", "IdEmpresa").Replace("CLIENTES", "clientes").Replace("MOVIMENTOS", "movimentos").Replace("BANCOS", "bancos"))))
        {
            using var command = new MySqlCommand(statement, connection);
            command.ExecuteNonQuery();
        }
        return new MySqlConnectionStringBuilder(MySql) { Database = database, Pooling = false }.ConnectionString;
    }
}
