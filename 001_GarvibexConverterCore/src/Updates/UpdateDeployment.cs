/*
 * Records which staged files are new to the installation, backs it up and copies the stage over
 * it. Rollback must delete those new files explicitly because Copy only overwrites and never
 * removes anything.
 */
#nullable enable

namespace Garvibex.Converter.Core.Updates;

/// <summary>Aplica uma área de preparação e restaura o backup se a inicialização não for confirmada.</summary>
public static class UpdateDeployment
{
  public static async Task Apply(string stage, string installation, string backup,
    Func<Task<bool>> confirmHealth)
  {
    var existing = Directory.EnumerateFiles(installation, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(installation, file)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // Names compare ignoring case, so Foo.dll staged over foo.dll counts as existing and is
    // restored from backup, not deleted.
    var introduced = Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(stage, file)).Where(file => !existing.Contains(file)).ToList();
    Copy(installation, backup);
    try
    {
      Copy(stage, installation);
      if (!await confirmHealth())
        throw new IOException("Nova versão não confirmou inicialização.");
    }
    catch
    {
      foreach (var file in introduced)
      {
        // Deletion only touches paths that resolve under the installation root; anything else
        // throws and stops the rollback.
        string root = Path.GetFullPath(installation) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, file));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho de rollback inválido.");
        if (File.Exists(full)) File.Delete(full);
      }
      Copy(backup, installation);
      throw;
    }
 }

  private static void Copy(string source, string destination)
  {
    Directory.CreateDirectory(destination);
    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
      string target = Path.Combine(destination, Path.GetRelativePath(source, file));
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      File.Copy(file, target, overwrite: true);
    }
 }
}
