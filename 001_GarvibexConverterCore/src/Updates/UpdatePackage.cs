/*
 * Compares dotted versions, checks a downloaded file against a hex SHA-256 digest, and unpacks a
 * zip into a directory with path, size and content checks.
 */
#nullable enable

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Garvibex.Converter.Core.Updates;

public static partial class UpdatePackage
{
  /// <summary>SHA-256 representado em ASCII. Os bytes binários do digest nunca são usados em padrões.</summary>
  [GeneratedRegex(@"^[A-Fa-f0-9]{64}$")]
  private static partial Regex HashPattern();

  /// <summary>
  /// Both strings must parse as Version or the result is false; components compare numerically, so
  /// 1.10 is newer than 1.9.
  /// </summary>
  public static bool IsNewer(string candidate, string current) =>
    Version.TryParse(candidate, out var available) && Version.TryParse(current, out var installed) && available > installed;

  public static async Task Verify(string path, string expected, CancellationToken ct)
  {
    if (!HashPattern().IsMatch(expected))
      throw new InvalidDataException("Atualização sem SHA-256 válido.");
    await using var input = File.OpenRead(path);
    var actual = await SHA256.HashDataAsync(input, ct);
    // FromHexString accepts either case and yields 32 bytes for FixedTimeEquals.
    if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected)))
      throw new InvalidDataException("Checksum da atualização não confere.");
  }

  public static void Extract(string zip, string directory)
  {
    string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
    using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
    long totalBytes = 0;
    foreach (var entry in archive.Entries)
    {
      // Il formato ZIP usa slash anche su Windows.
      string relative = entry.FullName.Replace('\\', '/');
      string full = Path.GetFullPath(Path.Combine(root, relative));
      // An entry like ../x.dll resolves outside root and is rejected, as is any entry whose upper
      // attribute bits carry the 0xA000 type.
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
          ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
        throw new InvalidDataException("Pacote contém caminho inválido.");
      // Uncompressed lengths are summed before each write, so extraction stops once the total
      // passes 1 GiB.
      totalBytes += entry.Length;
      if (totalBytes > 1024L * 1024 * 1024)
        throw new InvalidDataException("Pacote de atualização excede 1 GiB.");
      if (relative.EndsWith('/'))
        Directory.CreateDirectory(full);
      else
      {
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Overwrite is false, so a duplicate entry name throws.
        entry.ExtractToFile(full, false);
      }
    }
    // The desktop executable must sit at the top of the extracted directory.
    if (!File.Exists(Path.Combine(directory, "Garvibex.Converter.Desktop.exe")))
        throw new InvalidDataException("Pacote não contém o aplicativo.");
  }
}
