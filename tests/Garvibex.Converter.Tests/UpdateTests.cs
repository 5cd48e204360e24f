/*
 * Tests the update path: UpdateClient checking and downloading through a StandIn backend, and the
 * separate updater program run with dotnet against a small installation folder. Packages are zips
 * whose desktop executable is a shell script, so a healthy package writes the health marker and a
 * broken one does not. The updater tests depend on sh, the true command and Unix file modes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Garvibex.Converter.Core.Networking;
using Garvibex.Converter.Core.Updates;

namespace Garvibex.Converter.Tests;

public sealed class UpdateTests : FolderTest
{
    /// <summary>
    /// A package whose Garvibex.Converter.Desktop.exe is a shell script: a healthy one writes the
    /// marker it is given after --health-marker, a broken one exits without it.
    /// </summary>
    private static void Package(string path, bool healthy, string version = "2")
    {
        // ZipFile.Open in Create mode will not overwrite an existing file, so the old package is
        // removed first, which lets a test rebuild it with another version.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var program = zip.CreateEntry("Garvibex.Converter.Desktop.exe");
        // Puts Unix permission bits (regular file, rwxr-xr-x) in the upper 16 bits of the entry's
        // external attributes so that the extracted script can run.
        program.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        // The healthy script writes pronto to the path after --health-marker and creates its
        // folder; the broken one exits 0 without writing, so only the missing marker tells them
        // apart.
        using (var writer = new StreamWriter(program.Open()))
            writer.Write(healthy ? "#!/bin/sh\n[ \"$1\" = --health-marker ] && mkdir -p \"$(dirname \"$2\")\" && echo pronto > \"$2\"\nexit 0\n" : "#!/bin/sh\nexit 0\n");
        using (var writer = new StreamWriter(zip.CreateEntry("versao.txt").Open())) writer.Write(version);
        using (var writer = new StreamWriter(zip.CreateEntry("plugins/novo.txt").Open())) writer.Write("novo");
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the whole file, in the same form as the manifest's Sha256.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task CheckAndDownloadGoThroughTheBackend()
    {
        await using (var empty = await StandIn.Start())
        {
            using var http = ConverterHttpClient.Create(TimeSpan.FromSeconds(30));
            // A backend that offers no update version yields no manifest.
            Assert.Null(await new UpdateClient(http).Check(empty.Endpoint, "1.0.0", None));
        }

        var downloads = Path.Combine(folder, "downloads");
        await using var backend = await StandIn.Start(updateVersion: "1.2.0", package: "pacote.zip");
        Package(Path.Combine(backend.Folder, "pacote.zip"), true);
        using var client = ConverterHttpClient.Create(TimeSpan.FromSeconds(30));
        var updates = new UpdateClient(client);
        // An installed version equal to the one offered yields no manifest.
        Assert.Null(await updates.Check(backend.Endpoint, "1.2.0", None));
        var manifest = await updates.Check(backend.Endpoint, "1.0.0", None);
        Assert.Equal(("1.2.0", Sha256(Path.Combine(backend.Folder, "pacote.zip"))), (manifest!.Version, manifest.Sha256));
        var downloaded = await updates.Download(backend.Endpoint, manifest, downloads, None);
        Assert.Equal(File.ReadAllBytes(Path.Combine(backend.Folder, "pacote.zip")), File.ReadAllBytes(downloaded));

        // The package changes after the manifest was read: its checksum no longer matches.
        Package(Path.Combine(backend.Folder, "pacote.zip"), true, "3");
        // The manifest still carries the old hash, so the rebuilt package fails the checksum.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => updates.Download(backend.Endpoint, manifest, downloads, None));
        Assert.Equal("Checksum da atualização não confere.", refused.Message);
        // Only the first download is left in the folder; the refused one is not kept.
        Assert.Equal([downloaded], Directory.GetFiles(downloads));
    }

    /// <summary>Runs the updater as MainWindow.CheckUpdate starts it, with the test's own local data folder.</summary>
    private (int Code, string Data) Update(string installation, string package, params string[] arguments)
    {
        // A process that has already exited gives a real PID for the updater's first argument.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        // The local data folder exists, as a user's does; GetFolderPath gives nothing for a missing one.
        var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Garvibex.Converter.Updater.dll"));
        // With no arguments given, the usual set is passed: PID, installation folder, package, its
        // SHA-256, and a fresh health marker path under the data folder.
        foreach (var argument in arguments.Length > 0 ? arguments : [exited.Id.ToString(), installation, package, Sha256(package), Path.Combine(data, "GarvibexConverter", "updates", "health-" + Guid.NewGuid())])
            start.ArgumentList.Add(argument);
        // HOME, TMPDIR and XDG_DATA_HOME point into the test folder, so the updater's temporary
        // and local data files stay there.
        start.Environment["HOME"] = folder;
        start.Environment["TMPDIR"] = folder;
        start.Environment["XDG_DATA_HOME"] = data;
        using var updater = Process.Start(start)!;
        // The output is drained before waiting, so a child blocked on a full pipe does not hold up
        // WaitForExit.
        updater.StandardOutput.ReadToEnd();
        updater.StandardError.ReadToEnd();
        Assert.True(updater.WaitForExit(TimeSpan.FromMinutes(2)));
        // Returns the exit code and the updates folder, where failure markers are written.
        return (updater.ExitCode, Path.Combine(data, "GarvibexConverter", "updates"));
    }

    private string Installation()
    {
        // Version 1 is a script that exits at once plus versao.txt, placed under install/app so
        // that update.log can sit in install beside it.
        var installation = Path.Combine(folder, "install", "app");
        Directory.CreateDirectory(installation);
        File.WriteAllText(Path.Combine(installation, "Garvibex.Converter.Desktop.exe"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(installation, "Garvibex.Converter.Desktop.exe"), (UnixFileMode)Convert.ToInt32("755", 8));
        File.WriteAllText(Path.Combine(installation, "versao.txt"), "1");
        return installation;
    }

    [Fact]
    public void UpdaterInstallsAConfirmedVersion()
    {
        var installation = Installation();
        var package = Path.Combine(folder, "bom.zip");
        Package(package, true);
        // Exit code 0, version 2 in place, the new plugins file added, and the log confirming
        // startup.
        Assert.Equal(0, Update(installation, package).Code);
        Assert.Equal("2", File.ReadAllText(Path.Combine(installation, "versao.txt")));
        Assert.True(File.Exists(Path.Combine(installation, "plugins", "novo.txt")));
        Assert.Contains("Atualização aplicada e inicialização confirmada.", File.ReadAllText(Path.Combine(folder, "install", "update.log")));
    }

    [Fact]
    public void UpdaterRestoresTheOldVersionWhenTheNewOneDoesNotConfirm()
    {
        var installation = Installation();
        var package = Path.Combine(folder, "ruim.zip");
        Package(package, false);
        // The broken script never writes the marker: exit code 1, version 1 restored, the new
        // plugin file gone, and a failed-<hash>.txt marker left for that package.
        var (code, data) = Update(installation, package);
        Assert.Equal(1, code);
        Assert.Equal("1", File.ReadAllText(Path.Combine(installation, "versao.txt")));
        Assert.False(File.Exists(Path.Combine(installation, "plugins", "novo.txt")));
        Assert.True(File.Exists(Path.Combine(data, "failed-" + Sha256(package) + ".txt")));
        Assert.Contains("Falha: Nova versão não confirmou inicialização.", File.ReadAllText(Path.Combine(folder, "install", "update.log")));
    }

    [Fact]
    public void UpdaterRefusesWrongArguments()
    {
        // Code 2 for a first argument that is not a number, and for too few arguments.
        Assert.Equal(2, Update("", "", "não-é-pid", "a", "b", "c", "d").Code);
        Assert.Equal(2, Update("", "", "1", "a").Code);
    }
}
