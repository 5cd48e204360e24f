/*
 * Helpers that guard access to a Firebird source: they validate and quote identifiers, flag
 * sensitive column names and excluded tables, derive a resume key, and copy the database file to a
 * hashed snapshot.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvibex.Converter.Core.Sources;

public static partial class SourceSafety
{
    /// <summary>
    /// Uppercase letter first, then up to 62 uppercase letters, digits, underscores or dollar
    /// signs, so at most 63 characters.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Z0-9_$]{0,62}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierPattern();

    public static string Quote(string name)
    {
        if (!IdentifierPattern().IsMatch(name)) throw new InvalidDataException("Identificador Firebird inválido.");
        return "\"" + name + "\"";
    }

    /// <summary>
    /// Underscores are removed before a case-insensitive substring match, so "Api_Key" matches
    /// APIKEY, and any name containing "CSC" or "CERT" is flagged too.
    /// </summary>
    public static bool Sensitive(string name)
        => new[] { "SENHA", "PASSWORD", "TOKEN", "SECRET", "CERT", "PFX", "PKCS12", "PRIVATEKEY", "CHAVEPRIVADA", "APIKEY", "KEYAPI", "CHAVEAPI", "CSC" }
            .Any(x => name.Replace("_", "").Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefix checks are ordinal and case-sensitive, so "log_x" is not excluded.
    /// </summary>
    public static bool ExcludedTable(string table)
        => table.StartsWith("LOG_", StringComparison.Ordinal) || table.StartsWith("REPLIC", StringComparison.Ordinal) || table is "USUARIOS" or "USUARIO";

    /// <summary>
    /// Hashing a JSON array keeps the field boundaries, so ("ab","c") and ("a","bc") give different
    /// keys.
    /// </summary>
    public static string ResumeKey(string endpoint, int company, string source, string revision, string sourceCompany)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new object[] { endpoint, company, source, revision, sourceCompany }))));

    /// <summary>
    /// CreateNew on a fresh GUID name never overwrites anything, and the hash is taken from the
    /// finished copy rather than from the live original.
    /// </summary>
    public static async Task<(string Path, string Hash)> Snapshot(string original, string directory, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Guid.NewGuid().ToString() + ".fdb");
        await using (var input = new FileStream(original, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
        await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            await input.CopyToAsync(output, ct);
        await using var copy = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(copy, ct));
        return (path, hash);
    }
}
