/*
 * Checks for an update, then downloads, verifies and unpacks it and launches the updater, running
 * against a local update server that offers this build's own version. `UpdateService.CheckAsync`
 * returns a release record or null, and `PrepareAndLaunchAsync` takes that record. Changing the
 * record's size or hash with `with` makes verification fail. The archive check is tested on its
 * own with `ExtractSafely`, using a hand-built zip file.
 */
using System.IO.Compression;
using WelteTix;

namespace MarketFinder.Tests;

/// <summary>
/// Against the update server stand-in, which offers this build's own version.
/// </summary>
public class UpdateServiceTests
{
    /// <summary>
    /// This is the version the server offers, so a check made with it finds nothing newer.
    /// </summary>
    private static readonly Version Current = typeof(UpdateService).Assembly.GetName().Version!;

    [Fact]
    public async Task A_newer_release_is_downloaded_checked_extracted_and_handed_to_the_updater()
    {
        Assert.Null(await UpdateService.CheckAsync(Current));
        var update = await UpdateService.CheckAsync(new Version(1, 0));
        Assert.NotNull(update);
        // Only three parts are compared, so the offered release's version has no revision part
        // even when the assembly's version does.
        Assert.Equal(new Version(Current.Major, Current.Minor, Current.Build), update!.Version);
        var log = Environment.GetEnvironmentVariable("POWERSHELL_STANDIN_LOG")!;
        // The log is deleted first, so the wait below only sees a file written by this launch.
        File.Delete(log);

        await UpdateService.PrepareAndLaunchAsync(update);

        // The updater runs on its own once launched.
        for (var wait = 0; wait < 50 && !File.Exists(log); wait++) await Task.Delay(100);
        var call = File.ReadAllText(log);
        Assert.Contains("-ExecutionPolicy Bypass -File", call);
        // The script path is the last space-separated token of the recorded command line, and the
        // script is read as UTF-16.
        var script = File.ReadAllText(call.Trim().Split(' ').Last(), System.Text.Encoding.Unicode);
        // The script must wait for the running process, which is this test process, to exit before
        // it copies anything.
        Assert.Contains($"Wait-Process -Id {System.Diagnostics.Process.GetCurrentProcess().Id}", script);
        var source = System.Text.RegularExpressions.Regex.Match(script, @"\$source = '([^']*)'").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(source, "MarketFinder.exe")));
    }

    [Fact]
    public async Task A_release_of_another_size_or_hash_is_refused_and_removed()
    {
        var update = (await UpdateService.CheckAsync(new Version(1, 0)))!;
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam", "MarketFinder", "Updates");
        var before = Directory.Exists(updates) ? Directory.GetDirectories(updates).Length : 0;

        // Only `FileSize` changes here, so the size check rejects the release before the hash is
        // compared.
        var size = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.PrepareAndLaunchAsync(update with { FileSize = update.FileSize + 1 }));
        var hash = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.PrepareAndLaunchAsync(update with { Sha256 = new string('0', 64) }));

        Assert.Equal("update_size_mismatch", size.Message);
        Assert.Equal("update_hash_mismatch", hash.Message);
        // An unchanged folder count shows that each refused download was deleted and not left
        // behind under Updates.
        Assert.Equal(before, Directory.GetDirectories(updates).Length);
    }

    [Fact]
    public void An_archive_entry_that_leaves_the_folder_is_refused()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var archive = Path.Combine(folder, "release.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            zip.CreateEntry("app/MarketFinder.exe");
            // This entry resolves to the sibling folder extracted2, and its full path still begins
            // with the text of the target path "…/extracted". A check that only compared string
            // prefixes would let it through.
            zip.CreateEntry("../extracted2/evil.txt");
        }

        var error = Assert.Throws<InvalidDataException>(() => UpdateService.ExtractSafely(archive, Path.Combine(folder, "extracted")));

        Assert.Equal("update_archive_path_invalid", error.Message);
        // The whole extraction is refused, so the outside folder is never created.
        Assert.False(Directory.Exists(Path.Combine(folder, "extracted2")));
    }
}
