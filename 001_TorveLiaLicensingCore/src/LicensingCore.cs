/*
 * Holds the records a licensing client passes around: a license state snapshot, an activation
 * request body whose JSON names are snake_case, a server session with its expiry and build status,
 * and the identity of the running build. BuildIdentity.Current builds that identity by hashing the
 * running build file on disk. ProtectedSession decides whether a session can still be used.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TorveLia.Licensing.Core;

public sealed record LicenseSnapshot(
    bool Active,
    string Status,
    string ActivationCode,
    DateTimeOffset? ExpiresAt = null,
    string? Error = null,
    bool OfflineGrace = false,
    decimal? TokenBalance = null)
{
}

public sealed record LicenseAuthentication(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("activation_code")] string ActivationCode,
    [property: JsonPropertyName("machine_hash")] string MachineHash,
    [property: JsonPropertyName("client_secret")] string ClientSecret,
    [property: JsonPropertyName("device_name")] string? DeviceName,
    [property: JsonPropertyName("app_version")] string? AppVersion)
{
}

public sealed record ProtectedSession(
    string SessionId,
    string SessionToken,
    DateTimeOffset ExpiresAt,
    string BuildStatus)
{
    /// <summary>
    /// Matching ignores case, so "Active" passes; null or any other status returns false.
    /// </summary>
    public static bool IsAllowedBuildStatus(string? status) =>
        string.Equals(status, "allowed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "active", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "admin_test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The expiry must be strictly later than now plus the margin: with expiry 12:10, now 12:00 and
    /// a ten-minute margin, 12:10 &gt; 12:10 is false, so the session is rejected.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset utcNow, TimeSpan minimumRemaining) =>
        IsAllowedBuildStatus(BuildStatus) && ExpiresAt > utcNow + minimumRemaining;
}

public sealed record BuildIdentity(
    string BuildId,
    string Version,
    string Platform,
    string Architecture,
    string Sha256)
{
    public static BuildIdentity Current(string product, string version)
    {
        var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "unknown";
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        string? containerPath = null;
        var assemblyName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
        if (!string.IsNullOrWhiteSpace(assemblyName))
        {
            // The entry assembly's .dll in the base directory is hashed if it exists; otherwise
            // the process path is used, and if neither exists the method throws.
            var dllPath = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            if (File.Exists(dllPath)) containerPath = dllPath;
        }
        containerPath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(containerPath) || !File.Exists(containerPath))
            throw new InvalidOperationException("Не найден файл текущей сборки для проверки целостности.");
        // The whole file is read into memory before hashing.
        var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(containerPath))).ToLowerInvariant();
        // For product "app", version "1.2" on 64-bit Windows, the id is "app-1.2-windows-x64".
        return new BuildIdentity($"{product}-{version}-{platform}-{architecture}", version, platform, architecture, digest);
    }
}

/// <summary>
/// The code string is also used as the exception message.
/// </summary>
public sealed class LicenseServiceException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}
