/*
 * Replaces an installed application with a downloaded package, then confirms the new version
 * actually starts. It waits for the calling process to exit, verifies the zip against the
 * checksum, extracts it to a fresh temp folder and hands it to UpdateDeployment.Apply with a
 * startup probe. Exit codes are 0 for success, 1 for any failure and 2 for bad arguments.
 */
using System.Text.RegularExpressions;
using Garvibex.Converter.Core.Updates;

class Program
{
    static int Main(string[] args) => Run(args).GetAwaiter().GetResult();

    static async Task<int> Run(string[] args)
    {
        // Expects exactly five arguments: pid, install root, zip, checksum and health-marker path.
        if (args.Length != 5 || !int.TryParse(args[0], out int pid)) return 2;
        string root = Path.GetFullPath(args[1]), zip = Path.GetFullPath(args[2]), checksum = args[3], marker = Path.GetFullPath(args[4]);
        // The backup folder and update.log are placed beside the install root, in its parent
        // folder, not inside it.
        string stage = Path.Combine(Path.GetTempPath(), "garvibex-converter-update-" + Guid.NewGuid()), backup = Path.Combine(Path.GetDirectoryName(root)!, "backup-" + Guid.NewGuid()), log = Path.Combine(Path.GetDirectoryName(root)!, "update.log");
        try {
            // ArgumentException means the pid is not running, so there is nothing to wait for. A
            // 60-second timeout is not caught here and fails the update.
            try { using var parent = System.Diagnostics.Process.GetProcessById(pid); await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60)); } catch (ArgumentException) { }
            await UpdatePackage.Verify(zip, checksum, CancellationToken.None);
            UpdatePackage.Extract(zip, stage);
            await UpdateDeployment.Apply(stage, root, backup, async () =>
            {
                // Clears any stale marker so only the new process can confirm startup.
                if (File.Exists(marker)) File.Delete(marker);
                var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "Garvibex.Converter.Desktop.exe")) { UseShellExecute = false };
                start.ArgumentList.Add("--health-marker"); start.ArgumentList.Add(marker);
                using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Nova versão não iniciou.");
                var timer = System.Diagnostics.Stopwatch.StartNew();
                while (timer.Elapsed < TimeSpan.FromSeconds(45) && !File.Exists(marker) && !process.HasExited) await Task.Delay(250);
                if (File.Exists(marker)) return true;
                // Kills a process that is still running without writing the marker, then reports
                // failure.
                if (!process.HasExited) { process.Kill(); await process.WaitForExitAsync(); }
                return false;
            });
            WindowsInstallation.Synchronize(root, message => System.Diagnostics.Trace.TraceWarning(message));
            await File.AppendAllTextAsync(log, $"{DateTime.UtcNow} Atualização aplicada e inicialização confirmada.\n");
            return 0;
        } catch (Exception ex) {
            // Records a failure file only for a well-formed 64-hex checksum, so the value is safe
            // to use in a file name.
            if (Regex.IsMatch(checksum, "^[a-fA-F0-9]{64}$")) { string failures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvibexConverter", "updates"); Directory.CreateDirectory(failures); await File.WriteAllTextAsync(Path.Combine(failures, "failed-" + checksum.ToUpperInvariant() + ".txt"), DateTime.UtcNow.ToString("O")); }
            await File.AppendAllTextAsync(log, $"{DateTime.UtcNow} Falha: {ex.Message}\n");
            bool stillRunning = false; try { using var oldProcess = System.Diagnostics.Process.GetProcessById(pid); stillRunning = !oldProcess.HasExited; } catch (ArgumentException) { }
            // Relaunches the installed executable only when the old process is no longer running.
            if (!stillRunning && File.Exists(Path.Combine(root, "Garvibex.Converter.Desktop.exe"))) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "Garvibex.Converter.Desktop.exe")) { UseShellExecute = true });
            return 1;
        }
    }
}
