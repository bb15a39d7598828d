/*
 * Picks a secret store for the current OS behind ISecureStorage, each store namespaced by a
 * service name. On Windows, values are encrypted with DPAPI for the current user and written as
 * files under local app data, named by a hash of the key. On macOS and Linux, the security and
 * secret-tool command-line tools are run through ProcessRunner, which feeds optional standard
 * input and collects the exit code and both output streams. On those two platforms, lookups return
 * null when the tool fails, stores throw when it fails, and removals ignore the result.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TorveLia.Licensing.Core;

public static class SecureStorageFactory
{
    public static ISecureStorage Create(string service = "TorveLia")
    {
        if (OperatingSystem.IsWindows()) return new WindowsProtectedStorage(service);
        if (OperatingSystem.IsMacOS()) return new MacKeychainStorage(service);
        if (OperatingSystem.IsLinux()) return new LinuxSecretServiceStorage(service);
        // Any OS other than Windows, macOS and Linux fails here rather than getting an unprotected
        // store.
        throw new PlatformNotSupportedException("Безопасное хранилище для этой ОС не поддерживается.");
    }
}

[SupportedOSPlatform("windows")]
internal sealed class WindowsProtectedStorage : ISecureStorage
{
    private readonly string _root;
    private readonly byte[] _entropy;

    public WindowsProtectedStorage(string service)
    {
        _root = CreateRoot(service);
        // Entropy derived from the service name, so data written under one service name does not
        // unprotect under another.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes(service));
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        // A missing file means "not stored". A file that cannot be decrypted throws from Unprotect
        // instead of returning null.
        if (!File.Exists(path)) return null;
        var encrypted = await File.ReadAllBytesAsync(path, cancellationToken);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.CurrentUser));
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), _entropy, DataProtectionScope.CurrentUser);
        var path = PathFor(key);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file in place.
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, encrypted, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        // File.Delete does not throw when the file is absent, so removing a missing key succeeds.
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }

    private string PathFor(string key) => Path.Combine(_root, SafeKey(key) + ".dat");

    private static string CreateRoot(string service)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), service, "SecureStorage");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Any key maps to a 64-hex-character file name, so characters such as the ':' in
    /// "license:product" never reach the file system.
    /// </summary>
    private static string SafeKey(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
}

internal sealed class MacKeychainStorage(string service) : ISecureStorage
{
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // -w prints only the secret; TrimEnd drops the trailing newline. A non-zero exit, such as
        // no matching item, gives null.
        var result = await ProcessRunner.RunAsync("security", ["find-generic-password", "-a", key, "-s", service, "-w"], null, cancellationToken);
        return result.ExitCode == 0 ? result.Output.TrimEnd() : null;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // -U updates an existing item instead of failing. security -i reads the command from
        // standard input, so the secret never shows in the process list.
        var result = await ProcessRunner.RunAsync(
            "security",
            ["-i"],
            $"add-generic-password -U -a {Quote(key)} -s {Quote(service)} -w {Quote(value)}\n",
            cancellationToken);
        if (result.ExitCode != 0) throw new InvalidOperationException("Не удалось сохранить секрет в macOS Keychain.");
    }

    /// <summary>
    /// Double quotes keep a value whole on security's command line; the JSON's own quotes and
    /// backslashes are escaped.
    /// </summary>
    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// The exit code is ignored, so removing an absent item is not an error.
    /// </summary>
    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default) =>
        await ProcessRunner.RunAsync("security", ["delete-generic-password", "-a", key, "-s", service], null, cancellationToken);
}

internal sealed class LinuxSecretServiceStorage(string service) : ISecureStorage
{
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // Lookup by the service and account attributes; a non-zero exit, such as no match, gives
        // null.
        var result = await ProcessRunner.RunAsync("secret-tool", ["lookup", "service", service, "account", key], null, cancellationToken);
        return result.ExitCode == 0 ? result.Output.TrimEnd() : null;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // The secret goes in on standard input, where secret-tool store reads it, so it never
        // appears in the argument list.
        var result = await ProcessRunner.RunAsync(
            "secret-tool",
            ["store", "--label", $"{service} {key}", "service", service, "account", key],
            value,
            cancellationToken);
        if (result.ExitCode != 0) throw new InvalidOperationException("Не удалось сохранить секрет через Secret Service/libsecret.");
    }

    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default) =>
        await ProcessRunner.RunAsync("secret-tool", ["clear", "service", service, "account", key], null, cancellationToken);
}

internal sealed record ProcessResult(int ExitCode, string Output, string Error);

internal static class ProcessRunner
{
    public static async Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        // Standard input is redirected only when there is something to write.
        var startInfo = new System.Diagnostics.ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput is not null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Не удалось запустить {fileName}.");
        if (standardInput is not null)
        {
            await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
            // Closing standard input signals end of input; a tool reading it would otherwise wait
            // for more.
            process.StandardInput.Close();
        }

        // Both streams are read at once, before waiting for exit, so a tool that fills one pipe
        // cannot block while nothing drains it.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        return new ProcessResult(process.ExitCode, await output, await error);
    }
}
