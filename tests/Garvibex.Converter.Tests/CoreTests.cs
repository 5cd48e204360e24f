/*
 * Tests the core helpers that need no database or backend: the remaining-time estimator, backup
 * path checks, the preferences file, Portuguese text for backend errors, and version comparison
 * and extraction of update packages. Any files a test writes go in the temporary folder from
 * FolderTest, so tests share no files.
 */
using System.IO.Compression;
using System.Net;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Preferences;
using Garvibex.Converter.Core.Sources;
using Garvibex.Converter.Core.Transfer;
using Garvibex.Converter.Core.Updates;

namespace Garvibex.Converter.Tests;

public sealed class CoreTests : FolderTest
{
    [Fact]
    public void EstimatorWaitsForSamplesThenProjectsFromTheMeasuredRate()
    {
        var estimator = new ProgressTimeEstimator(TimeSpan.FromSeconds(8), 25);
        // The first sample, at 2 s with 100 done, is the base that the existing comment below
        // measures from.
        Assert.Null(estimator.Estimate(100, 1100, TimeSpan.FromSeconds(2)));
        // At 7 s only 5 s have passed since the first sample, less than the 8 s given to the
        // constructor, so no estimate is expected.
        Assert.Null(estimator.Estimate(200, 1100, TimeSpan.FromSeconds(7)));
        // A count of 110 is only 10 past the first sample, and no estimate is expected for it
        // either.
        Assert.Null(estimator.Estimate(110, 1100, TimeSpan.FromSeconds(20)));
        // 500 items in 10 s since the first sample: 50 per second, 500 left.
        Assert.Equal(TimeSpan.FromSeconds(10), estimator.Estimate(600, 1100, TimeSpan.FromSeconds(12)));
        // After Reset the 30 s sample is the new base: at 40 s, 100 more items in 10 s is 10 per
        // second, and the 400 left take 40 s.
        estimator.Reset();
        Assert.Null(estimator.Estimate(600, 1100, TimeSpan.FromSeconds(30)));
        Assert.Equal(TimeSpan.FromSeconds(40), estimator.Estimate(700, 1100, TimeSpan.FromSeconds(40)));
    }

    [Fact]
    public void BackupPathNormalisesAndRefusesWhatCannotBeOpened()
    {
        var desk = Path.Combine(folder, "base.fdb");
        var sfhera = Path.Combine(folder, "backup.ZIP");
        File.WriteAllText(desk, "");
        File.WriteAllText(sfhera, "");
        // Surrounding spaces are trimmed and the x/.. detour collapses, so the result equals the
        // plain path of the existing file.
        Assert.Equal(desk, BackupPath.Validate("  " + Path.Combine(folder, "x", "..", "base.fdb") + " ", false));
        // With the second argument true an archive is expected, and the upper-case .ZIP extension
        // still passes.
        Assert.Equal(sfhera, BackupPath.Validate(sfhera, true));
        // Blank input and a file that does not exist are both refused.
        Assert.Throws<InvalidOperationException>(() => BackupPath.Validate(" ", false));
        Assert.Throws<InvalidOperationException>(() => BackupPath.Validate(Path.Combine(folder, "missing.fdb"), false));
        // A database file given where an archive is expected is refused, and the message is
        // expected to mention .rar.
        var wrong = Assert.Throws<InvalidOperationException>(() => BackupPath.Validate(desk, true));
        Assert.Contains(".rar", wrong.Message);
    }

    [Fact]
    public void PreferencesLoadBackAndADamagedFileGivesTheDefaults()
    {
        // The config folder does not exist yet, so saving has to create it.
        var path = Path.Combine(folder, "config", "preferences.json");
        var store = new UserPreferencesStore(path);
        store.Save(new UserPreferences { Theme = "Dark", NotificationsEnabled = false });
        // A second store on the same path reads the file back, and the comparison relies on value
        // equality of UserPreferences.
        Assert.Equal(new UserPreferences { Theme = "Dark", NotificationsEnabled = false }, new UserPreferencesStore(path).Load());
        // Truncated JSON makes Load return a default UserPreferences instead of throwing.
        File.WriteAllText(path, "{ \"theme\": ");
        Assert.Equal(new UserPreferences(), store.Load());
    }

    [Fact]
    public void BackendErrorsBecomeShortPortugueseMessages()
    {
        // A 500 reply gives a generic message; only its opening sentence is checked.
        Assert.StartsWith("Não foi possível concluir a solicitação no servidor.", BackendErrorMessage.Parse(HttpStatusCode.InternalServerError, "{\"message\":\"stack trace\"}"));
        // For 400 the English password message comes back in Portuguese, the two identical cnpj
        // entries appear once, traceId adds nothing, and lines are joined with
        // Environment.NewLine.
        Assert.Equal("A senha deve ter pelo menos 6 caracteres." + Environment.NewLine + "CNPJ inválido.",
            BackendErrorMessage.Parse(HttpStatusCode.BadRequest, "{\"message\":\"Password must be at least 6 characters\",\"errors\":{\"cnpj\":[\"CNPJ inválido.\",\"CNPJ inválido.\"],\"traceId\":\"abc\"}}"));
        // A body that is not JSON still gives the fixed message for 403.
        Assert.Equal("Sua conta não tem permissão para esta operação.", BackendErrorMessage.Parse(HttpStatusCode.Forbidden, "<html>"));
    }

    [Fact]
    public void UpdatePackagesAreComparedAndExtractedSafely()
    {
        // Parts compare as numbers: 10 beats 9, which a text comparison would not give.
        Assert.True(UpdatePackage.IsNewer("2.10.0", "2.9.1"));
        // A version with a -beta suffix is not reported as newer, even though 2.1 exceeds 2.0.
        Assert.False(UpdatePackage.IsNewer("2.1-beta", "2.0.0"));
        // Builds a zip in the test folder in which each entry holds its own name as text.
        string Zip(string name, params string[] entries)
        {
            var path = Path.Combine(folder, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var entry in entries) using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
            return path;
        }
        // A package that has the desktop executable is extracted with its nested folders.
        UpdatePackage.Extract(Zip("bom.zip", "Garvibex.Converter.Desktop.exe", "lib/a.dll"), Path.Combine(folder, "bom"));
        Assert.True(File.Exists(Path.Combine(folder, "bom", "lib", "a.dll")));
        // An entry that climbs out with ../ makes Extract throw, and no file lands beside the
        // target folder.
        Assert.Throws<InvalidDataException>(() => UpdatePackage.Extract(Zip("fuga.zip", "Garvibex.Converter.Desktop.exe", "../fora.txt"), Path.Combine(folder, "fuga")));
        Assert.False(File.Exists(Path.Combine(folder, "fora.txt")));
        // A zip without Garvibex.Converter.Desktop.exe is refused.
        Assert.Throws<InvalidDataException>(() => UpdatePackage.Extract(Zip("vazio.zip", "leia.txt"), Path.Combine(folder, "vazio")));
    }
}
