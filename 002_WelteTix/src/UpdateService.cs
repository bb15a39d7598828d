/*
 * Checks an update service for a newer release, downloads and verifies it, unpacks it, and hands
 * installation to a generated PowerShell script that runs after this process exits. CheckAsync
 * queries the latest-release endpoint and turns an accepted reply into an AvailableUpdate.
 * PrepareAndLaunchAsync takes that record and writes the archive into a fresh per-operation
 * folder. It then checks the archive's size and SHA-256, extracts it with ExtractSafely, and
 * starts the script. The shared HttpClient's base address serves both the relative query path and
 * the download-host check.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteTix;

/// <summary>
/// Built only by CheckAsync after all its checks pass; Sha256 is held in lowercase to match the
/// lowercase hex computed after download.
/// </summary>
internal sealed record AvailableUpdate(
    Version Version,
    Uri DownloadUri,
    long FileSize,
    string Sha256);

internal static class UpdateService
{
    private const string Product = "market-finder";
    private const string Platform = "win-x64";
    /// <summary>
    /// Read once when the type initializes, so later changes to the variable have no effect; its
    /// host is the only host CheckAsync accepts for downloads.
    /// </summary>
    private static readonly Uri ServiceUri = new(Environment.GetEnvironmentVariable("MARKETFINDER_UPDATE_URL") ?? "https://updates.fabrikam.example/");
    private static readonly HttpClient Http = new()
    {
        BaseAddress = ServiceUri,
        Timeout = TimeSpan.FromMinutes(5),
    };

    public static async Task<AvailableUpdate?> CheckAsync(Version currentVersion, CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync(
            $"api/releases/latest.php?product={Product}&platform={Platform}",
            cancellationToken).ConfigureAwait(false);
        // A failed status is reported as "no update" (null) rather than thrown.
        if (!response.IsSuccessStatusCode) return null;

        var payload = await response.Content.ReadFromJsonAsync<LatestReleaseResponse>(
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            cancellationToken).ConfigureAwait(false);
        // Any failing condition means no update. Version compares numerically by component, so
        // 1.10.0 beats 1.4.0, while an equal version returns null. A relative download_url
        // resolves against the service URI, and the result must be https on that same host. The
        // hash must be 64 characters, the hex length of SHA-256.
        if (payload?.Ok != true ||
            !Version.TryParse(payload.Version, out var version) ||
            version <= currentVersion ||
            payload.FileSize <= 0 ||
            string.IsNullOrWhiteSpace(payload.DownloadUrl) ||
            !Uri.TryCreate(ServiceUri, payload.DownloadUrl, out var downloadUri) ||
            !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(downloadUri.Host, ServiceUri.Host, StringComparison.OrdinalIgnoreCase) ||
            payload.Sha256?.Length != 64)
        {
            return null;
        }

        return new AvailableUpdate(version, downloadUri, payload.FileSize, payload.Sha256.ToLowerInvariant());
    }

    public static async Task PrepareAndLaunchAsync(AvailableUpdate update, CancellationToken cancellationToken = default)
    {
        var updatesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Fabrikam",
            "MarketFinder",
            "Updates");
        // A new GUID folder per call keeps attempts apart and is the unit that the catch block and
        // the script delete.
        var operationRoot = Path.Combine(updatesRoot, Guid.NewGuid().ToString("N"));
        var archivePath = Path.Combine(operationRoot, "release.zip");
        var extractRoot = Path.Combine(operationRoot, "extracted");
        Directory.CreateDirectory(operationRoot);

        try
        {
            // Headers-read mode streams the body straight to disk instead of buffering it. The
            // block closes the file before it is measured and hashed.
            using (var response = await Http.GetAsync(update.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var output = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            var archiveInfo = new FileInfo(archivePath);
            // Size is compared before hashing so a wrong-length download is rejected without
            // reading it again.
            if (archiveInfo.Length != update.FileSize)
                throw new InvalidDataException("update_size_mismatch");

            string actualHash;
            using (var archiveStream = File.OpenRead(archivePath))
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(archiveStream, cancellationToken)).ToLowerInvariant();
            // Both sides are lowercase hex, so equal hashes give equal ASCII bytes; differing
            // lengths simply compare unequal.
            if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(actualHash), System.Text.Encoding.ASCII.GetBytes(update.Sha256)))
                throw new InvalidDataException("update_hash_mismatch");

            ExtractSafely(archivePath, extractRoot);
            // SingleOrDefault throws if the archive holds more than one copy of the executable;
            // none gives the missing-executable error. Its folder becomes the copy source.
            var sourceExecutable = Directory.GetFiles(extractRoot, "MarketFinder.exe", SearchOption.AllDirectories).SingleOrDefault()
                ?? throw new InvalidDataException("update_executable_missing");
            var sourceDirectory = Path.GetDirectoryName(sourceExecutable) ?? throw new InvalidDataException("update_directory_missing");
            var targetDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var updaterPath = Path.Combine(Path.GetTempPath(), $"Fabrikam-Update-{Guid.NewGuid():N}.ps1");
            // Passing this process ID lets the script wait until the app exits before overwriting
            // its files.
            WriteUpdaterScript(updaterPath, Environment.ProcessId, sourceDirectory, targetDirectory, operationRoot);

            // Bypass lets the generated script run under a restrictive execution policy, with no
            // visible window.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {QuoteArgument(updaterPath)}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Disposing releases only this process's handle; the updater keeps running.
            using var updater = Process.Start(startInfo) ?? throw new InvalidOperationException("update_launcher_failed");
        }
        catch
        {
            // Cleanup errors are swallowed so they cannot replace the original exception, which is
            // rethrown.
            try { Directory.Delete(operationRoot, recursive: true); } catch { /* best effort cleanup */ }
            throw;
        }
    }

    /// <summary>
    /// Each entry is resolved to an absolute path that must begin with the destination plus a
    /// separator. An entry such as ../x lands outside, so it aborts extraction, leaving earlier
    /// entries on disk.
    /// </summary>
    internal static void ExtractSafely(string archivePath, string destination)
    {
        Directory.CreateDirectory(destination);
        var root = Path.GetFullPath(destination);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            var fullName = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!fullName.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("update_archive_path_invalid");

            // An empty Name means the entry path ends in a slash, i.e. a directory.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(fullName);
            }
            else
            {
                // Parents are created because an archive need not contain directory entries;
                // overwrite lets a repeated entry name replace the earlier file.
                Directory.CreateDirectory(Path.GetDirectoryName(fullName)!);
                entry.ExtractToFile(fullName, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Wraps the value in double quotes, backslash-escaping any embedded quote.
    /// </summary>
    private static string QuoteArgument(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static void WriteUpdaterScript(
        string updaterPath,
        int processId,
        string sourceDirectory,
        string targetDirectory,
        string operationRoot)
    {
        // Single-quoted PowerShell strings do not expand variables; an inner quote is doubled, so
        // it's becomes 'it''s'.
        static string PsLiteral(string value) => "'" + value.Replace("'", "''") + "'";
        var executable = Path.Combine(targetDirectory, "MarketFinder.exe");
        // Robocopy copies subfolders too, and exit codes below 8 are success variants. Code 8 or
        // higher exits before relaunch and leaves the operation folder in place. Otherwise the app
        // restarts, then the folder and the script itself are removed. The empty last item ends
        // the file with a line break.
        var script = string.Join("\r\n",
            "$ErrorActionPreference = 'Stop'",
            $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue",
            $"$source = {PsLiteral(sourceDirectory)}",
            $"$target = {PsLiteral(targetDirectory)}",
            $"$executable = {PsLiteral(executable)}",
            $"$operationRoot = {PsLiteral(operationRoot)}",
            "& robocopy.exe $source $target /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null",
            "if ($LASTEXITCODE -ge 8) { exit 1 }",
            "Start-Process -FilePath $executable -WorkingDirectory $target",
            "Remove-Item -LiteralPath $operationRoot -Recurse -Force -ErrorAction SilentlyContinue",
            "Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue",
            string.Empty);
        // UTF-16 with a byte order mark lets PowerShell read non-ASCII paths correctly.
        File.WriteAllText(updaterPath, script, System.Text.Encoding.Unicode);
    }

    /// <summary>
    /// Web defaults match Ok, Version and Sha256 case-insensitively; the snake_case fields need
    /// explicit names.
    /// </summary>
    private sealed class LatestReleaseResponse
    {
        public bool Ok { get; set; }
        public string? Version { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("file_size")]
        public long FileSize { get; set; }
        public string? Sha256 { get; set; }
    }
}
