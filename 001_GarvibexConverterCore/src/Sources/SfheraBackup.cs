/*
 * Restores a SFhera backup archive into a throwaway, read-only MariaDB server so it can be read
 * through a MySQL connection. Open copies the archive into a fresh directory, hashes the copy,
 * vets and extracts it with tar, and initialises a data directory holding the table files in a
 * "sfhera" schema. It then starts the server on a loopback port and polls until it accepts a
 * connection. Run executes each helper tool, and Engine ties the server process's lifetime to the
 * returned adapter.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MySqlConnector;

namespace Garvibex.Converter.Core.Sources;

public static class SfheraBackup
{
    /// <summary>
    /// Returns the adapter plus the uppercase hex SHA-256 of the local copy, hashed before
    /// extraction, so it describes exactly the bytes that were unpacked.
    /// </summary>
    public static async Task<(ISourceAdapter Adapter, string Checksum)> Open(string archive, string snapshotRoot, string runtime, IProgress<string>? progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A restauração física SFhera utiliza o runtime Windows do pacote desktop.");
        if (!File.Exists(Path.Combine(runtime, "bin", "mariadb-install-db.exe"))) throw new InvalidOperationException("O pacote precisa incluir o runtime MySQL/MariaDB para ler o backup SFhera.");
        // The "N"-format GUID gives each call its own directory, so concurrent opens never share a
        // copy, data directory or log.
        var directory = Path.Combine(snapshotRoot, "sfhera-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); var local = Path.Combine(directory, "backup.rar");
        progress?.Report("Copiando o backup SFhera para uma área isolada…");
        await using (var input = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true)) { await using var output = File.Create(local); await input.CopyToAsync(output, ct); }
        string checksum; await using (var stream = File.OpenRead(local)) { var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct); checksum = Convert.ToHexString(hash); }
        // Names are vetted before extraction: over 100000 entries, a leading slash or backslash,
        // any colon or a ".." segment rejects the archive, keeping extracted paths inside the
        // extraction directory.
        var safeNames = (await Run("tar.exe", new[] { "-tf", local }, ct)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); if (safeNames.Length > 100000 || safeNames.Any(name => name.StartsWith('/') || name.StartsWith('\\') || name.Contains(':') || name.Split('/', '\\').Contains(".."))) throw new InvalidDataException("O arquivo contém caminhos inválidos.");
        // Each verbose line starts with the entry type, and only '-' (file) and 'd' (directory)
        // pass.
        var names = await Run("tar.exe", new[] { "-tvf", local }, ct); if (names.Split('\n', StringSplitOptions.RemoveEmptyEntries).Any(line => line[0] != '-' && line[0] != 'd')) throw new InvalidDataException("Links não são permitidos no backup.");
        var extracted = Path.Combine(directory, "extracted"); Directory.CreateDirectory(extracted); progress?.Report("Extraindo uma cópia do SFhera…"); await Run("tar.exe", new[] { "-xf", local, "-C", extracted }, ct);
        // All .frm files must share one directory, which becomes the source schema. Binding to
        // port 0 lets the OS choose a free loopback port, released so the server can take it. The
        // root password is 24 random bytes, giving 48 hex characters.
        var frm = Directory.EnumerateFiles(extracted, "*.frm", SearchOption.AllDirectories).ToArray(); if (frm.Length == 0) throw new InvalidDataException("O backup não contém tabelas MySQL .frm."); if (Directory.EnumerateFiles(extracted, "*.ibd", SearchOption.AllDirectories).Any()) throw new InvalidDataException("Este backup inclui InnoDB físico. Gere um dump SQL consistente; não é seguro restaurar apenas arquivos .ibd."); var source = Path.GetDirectoryName(frm[0])!; if (frm.Any(file => Path.GetDirectoryName(file) != source)) throw new InvalidDataException("Selecione um backup de uma única base SFhera."); var data = Path.Combine(directory, "data"); var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); var root = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        progress?.Report("Preparando o leitor MySQL isolado…"); await Run(Path.Combine(runtime, "bin", "mariadb-install-db.exe"), new[] { "--datadir=" + data, "--password=" + root, "--port=" + port, "--silent" }, ct);
        // Only .frm, .myd, .myi and .opt files, matched case-insensitively, are copied. The folder
        // name matches the connection's Database.
        var schema = Path.Combine(data, "sfhera"); Directory.CreateDirectory(schema); foreach (var file in Directory.EnumerateFiles(source)) if (new[] { ".frm", ".myd", ".myi", ".opt" }.Contains(Path.GetExtension(file).ToLowerInvariant())) File.Copy(file, Path.Combine(schema, Path.GetFileName(file)));
        var startup = new ProcessStartInfo(Path.Combine(runtime, "bin", "mariadbd.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runtime }; foreach (var option in new[] { "--no-defaults", "--datadir=" + data, "--port=" + port, "--bind-address=127.0.0.1", "--skip-log-bin", "--local-infile=0", "--read-only", "--max-allowed-packet=134217728", "--log-error=" + Path.Combine(directory, "mysql.log") }) startup.ArgumentList.Add(option);
        var process = Process.Start(startup) ?? throw new InvalidOperationException("Não foi possível iniciar o leitor SFhera."); var engine = new Engine(process); var builder = new MySqlConnectionStringBuilder { Server = "127.0.0.1", Port = (uint)port, Database = "sfhera", UserID = "root", Password = root, Pooling = false, AllowZeroDateTime = true, SslMode = MySqlSslMode.None, ConnectionTimeout = 2, DefaultCommandTimeout = 180 };
        // Makes at most 45 attempts 500 ms apart, each also bounded by the 2-second connect
        // timeout, and fails at once if the server exits. On success the adapter takes ownership
        // of the engine. On any failure, cancellation included, the engine is disposed, which
        // kills the server.
        try { for (var attempt = 0; attempt < 45; attempt++) { ct.ThrowIfCancellationRequested(); if (process.HasExited) throw new InvalidOperationException("O leitor MySQL não conseguiu abrir a cópia. Consulte o diagnóstico local: " + Path.Combine(directory, "mysql.log")); try { await using var connection = new MySqlConnection(builder.ConnectionString); await connection.OpenAsync(ct); progress?.Report("Backup SFhera aberto em cópia isolada."); return (new SfheraMySqlAdapter(builder.ConnectionString, engine), checksum); } catch (MySqlException) { } await Task.Delay(500, ct); } throw new TimeoutException("O leitor SFhera demorou para iniciar."); } catch { await engine.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Disposal kills the server's process tree if it is still running, then always releases the
    /// Process handle.
    /// </summary>
    private sealed class Engine : IAsyncDisposable { private readonly Process process; public Engine(Process process) { this.process = process; } public ValueTask DisposeAsync() { try { if (!process.HasExited) process.Kill(true); } finally { process.Dispose(); } return ValueTask.CompletedTask; } }
    /// <summary>
    /// Both streams are read while waiting so a full pipe cannot stall the tool. A failed wait,
    /// such as on cancellation, kills the tool's tree before rethrowing. A nonzero exit throws;
    /// otherwise standard output is returned.
    /// </summary>
    private static async Task<string> Run(string executable, IEnumerable<string> arguments, CancellationToken ct) { var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }; foreach (var argument in arguments) info.ArgumentList.Add(argument); using var process = Process.Start(info) ?? throw new InvalidOperationException("Não foi possível iniciar a preparação do backup."); var output = process.StandardOutput.ReadToEndAsync(ct); var errors = process.StandardError.ReadToEndAsync(ct); try { await process.WaitForExitAsync(ct); } catch { if (!process.HasExited) process.Kill(true); throw; } var text = await output; await errors; if (process.ExitCode != 0) throw new InvalidOperationException("Não foi possível preparar o backup SFhera. Verifique o arquivo e o espaço em disco."); return text; }
}
