#nullable enable

using System.Diagnostics;
using Microsoft.Win32;

namespace Garvibex.Converter.Core.Updates;

/// <summary>
/// Brings Windows' record of the installed program in line with the files at root. Failures go to
/// the warning callback and are never thrown; on other systems nothing is done.
/// </summary>
public static class WindowsInstallation
{
  public static void Synchronize(string root, Action<string> warning)
  {
    if (!OperatingSystem.IsWindows()) return;
    try
    {
      // Only an entry the installer created is updated; a missing one is left missing.
      using var entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarvibexConverter", writable: true);
      if (entry is null) return;
      var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
      var version = FileVersionInfo.GetVersionInfo(Path.Combine(folder, "Garvibex.Converter.Desktop.exe")).FileVersion;
      if (!string.IsNullOrEmpty(version)) entry.SetValue("DisplayVersion", version);
      entry.SetValue("InstallLocation", folder);
    }
    catch (Exception error)
    {
      warning("Não foi possível atualizar o registro da instalação no Windows: " + error.Message);
    }
  }
}
