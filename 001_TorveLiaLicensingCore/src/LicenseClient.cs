/*
 * Keeps one device identity per product (activation code, client secret and random install id) in
 * an ISecureStorage and sends it in JSON POSTs to a licensing service. CreateAsync loads or
 * creates that identity and saves it before handing out the client. InitializeAsync registers the
 * code and then checks its status. CheckAsync records each active result, so network failures
 * within the following hour still report the licence as usable. OpenProtectedSessionAsync trades
 * the same credentials plus a build description for a session token, and RegenerateAsync replaces
 * the identity and registers it again. All calls share one HttpClient and one mutable state object
 * that every payload reads.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorveLia.Licensing.Core;

public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// After a network failure, CheckAsync and InitializeAsync report the licence as usable only
    /// when the last active check lies within this window.
    /// </summary>
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromHours(1);
    /// <summary>
    /// Web defaults read property names case-insensitively, so Active matches "active". Snake_case
    /// fields in responses need explicit JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ISecureStorage _secureStorage;
    private readonly string _storageKey;
    private readonly string _product;
    private readonly string _prefix;
    private readonly string _appVersion;
    /// <summary>
    /// Empty until LoadOrCreateStateAsync runs; replaced again by RegenerateAsync.
    /// </summary>
    private LicenseState _state = new();

    private LicenseClient(
        string product,
        string prefix,
        string appVersion,
        ISecureStorage secureStorage,
        Uri serviceUri,
        HttpMessageHandler? httpMessageHandler)
    {
        _product = product;
        // Upper-cased so the prefix matches the upper-case alphabet of RandomCode.
        _prefix = prefix.ToUpperInvariant();
        _appVersion = appVersion;
        _secureStorage = secureStorage;
        // One key per product, so several products on one machine keep separate identities.
        _storageKey = $"license:{product}";
        // A supplied handler is disposed together with this client.
        _http = httpMessageHandler is null
            ? new HttpClient()
            : new HttpClient(httpMessageHandler, disposeHandler: true);
        _http.BaseAddress = serviceUri;
        // A timeout surfaces as TaskCanceledException, which CheckAsync and InitializeAsync turn
        // into an offline result.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public static async Task<LicenseClient> CreateAsync(
        string product,
        string prefix,
        string appVersion,
        ISecureStorage? secureStorage = null,
        Uri? serviceUri = null,
        HttpMessageHandler? httpMessageHandler = null,
        CancellationToken cancellationToken = default)
    {
        // The service address falls back to the LICENSING_CORE_SERVICE_URL environment variable
        // and then to a built-in address. Storage falls back to the platform store chosen by
        // SecureStorageFactory.
        var client = new LicenseClient(
            product,
            prefix,
            appVersion,
            secureStorage ?? SecureStorageFactory.Create(),
            serviceUri ?? new Uri(Environment.GetEnvironmentVariable("LICENSING_CORE_SERVICE_URL") ?? "https://license-portal.example/"),
            httpMessageHandler);
        // ActivationCode and every payload read _state, so it has to be loaded and saved before
        // the client is returned. A failure there disposes the client, as no caller holds it yet.
        try
        {
            await client.LoadOrCreateStateAsync(cancellationToken);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        return client;
    }

    public string ActivationCode => FormatCode(_state.ActivationCode);

    /// <summary>
    /// Carries the unformatted 19-character code, URL-escaped.
    /// </summary>
    public string ActivationUrl => $"https://license-portal.example/?page=activate&device={Uri.EscapeDataString(_state.ActivationCode)}";

    /// <summary>
    /// Returns the same fields that the activation requests send, so callers can authenticate
    /// elsewhere with them.
    /// </summary>
    public LicenseAuthentication CreateAuthenticationPayload()
    {
        var payload = BuildActivationPayload();
        return new LicenseAuthentication(
            payload.product,
            payload.activation_code,
            payload.machine_hash,
            payload.client_secret,
            payload.device_name,
            payload.app_version);
    }

    /// <summary>
    /// A rejection from the service becomes an inactive snapshot with the service's code. A network
    /// error, a timeout or a cancellation through the token becomes the offline result.
    /// </summary>
    public async Task<LicenseSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Registration must succeed before the status check runs; if it throws, the check is
            // skipped.
            await RegisterAsync(cancellationToken);
            return await CheckAsync(cancellationToken);
        }
        catch (LicenseServiceException error)
        {
            return new LicenseSnapshot(false, error.Code, ActivationCode, null, StatusText(error.Code), false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            return OfflineResult(error.Message);
        }
    }

    public async Task<LicenseSnapshot> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/activation/status.php", BuildActivationPayload(), Json, cancellationToken);
            var payload = await ReadAsync<StatusResponse>(response, cancellationToken);
            // Only a 2xx response whose body says active counts. That stamps and saves
            // LastSuccessfulCheckUtc, which OfflineResult later reads.
            if (response.IsSuccessStatusCode && payload?.Active == true)
            {
                _state.LastSuccessfulCheckUtc = DateTimeOffset.UtcNow;
                await SaveStateAsync(cancellationToken);
                return new LicenseSnapshot(true, "active", ActivationCode, ParseDate(payload.ExpiresAt), null, false, payload.TokenBalance);
            }

            // Examples: a 200 body without status or error gives "not_active"; a 502 with an HTML
            // page reads as null and gives "temporary_error".
            var status = payload?.Status ?? payload?.Error ?? (response.IsSuccessStatusCode ? "not_active" : "temporary_error");
            return new LicenseSnapshot(false, status, ActivationCode, null, StatusText(status), false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            return OfflineResult(error.Message);
        }
    }

    /// <summary>
    /// Unlike CheckAsync, nothing is caught: network errors propagate, and every rejection throws
    /// LicenseServiceException.
    /// </summary>
    public async Task<ProtectedSession> OpenProtectedSessionAsync(
        BuildIdentity build,
        CancellationToken cancellationToken = default)
    {
        var payload = BuildActivationPayload();
        using var response = await _http.PostAsJsonAsync(
            "api/v2/session/open.php",
            new
            {
                product = payload.product,
                activation_code = payload.activation_code,
                machine_hash = payload.machine_hash,
                client_secret = payload.client_secret,
                build_id = build.BuildId,
                version = build.Version,
                platform = build.Platform,
                architecture = build.Architecture,
                sha256 = build.Sha256,
            },
            Json,
            cancellationToken);
        var result = await ReadAsync<SessionResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode
            || result?.Ok != true
            || string.IsNullOrWhiteSpace(result.SessionId)
            || string.IsNullOrWhiteSpace(result.SessionToken)
            || !ProtectedSession.IsAllowedBuildStatus(result.BuildStatus))
        {
            // The service's error wins. Otherwise a build status that is not allowed becomes the
            // code, or "session_failed" when that status is null. Example: ok true, both tokens
            // present, build_status "build_blocked" and no error throws "build_blocked".
            throw new LicenseServiceException(
                result?.Error
                ?? (!ProtectedSession.IsAllowedBuildStatus(result?.BuildStatus)
                    ? result?.BuildStatus ?? "session_failed"
                    : "session_failed"));
        }

        // Expiry is counted from the local clock at receipt; for example, expires_in 3600 gives
        // one hour from now. A missing build status is reported as "active".
        return new ProtectedSession(
            result.SessionId,
            result.SessionToken,
            DateTimeOffset.UtcNow.AddSeconds(result.ExpiresIn),
            result.BuildStatus ?? "active");
    }

    /// <summary>
    /// The new identity is saved before registering, so it stays stored even when registration then
    /// throws.
    /// </summary>
    public async Task RegenerateAsync(CancellationToken cancellationToken = default)
    {
        _state = CreateState();
        await SaveStateAsync(cancellationToken);
        await RegisterAsync(cancellationToken);
    }

    /// <summary>
    /// Throws LicenseServiceException unless the status is 2xx and the body says registered, using
    /// the body's error or "registration_failed".
    /// </summary>
    private async Task RegisterAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("api/activation/request.php", BuildActivationPayload(), Json, cancellationToken);
        var payload = await ReadAsync<RegisterResponse>(response, cancellationToken);
        if (!response.IsSuccessStatusCode || payload?.Registered != true)
        {
            throw new LicenseServiceException(payload?.Error ?? "registration_failed");
        }
    }

    /// <summary>
    /// A body that is empty or not JSON, e.g. a gateway's error page, reads as null, so the
    /// callers fall back to their own error codes.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// device_name is rebuilt on each call from the machine name and the OS description.
    /// </summary>
    private ActivationPayload BuildActivationPayload()
    {
        return new ActivationPayload
        {
            product = _product,
            activation_code = _state.ActivationCode,
            machine_hash = _state.MachineHash,
            client_secret = _state.ClientSecret,
            device_name = $"{Environment.MachineName} ({System.Runtime.InteropServices.RuntimeInformation.OSDescription})",
            app_version = _appVersion
        };
    }

    /// <summary>
    /// Any stored identity that is unreadable or fails the length checks is replaced by a new one.
    /// The machine hash is always recomputed from InstallId rather than taken from storage, and the
    /// result is saved at once.
    /// </summary>
    private async Task LoadOrCreateStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var encoded = await _secureStorage.GetAsync(_storageKey, cancellationToken);
            var loaded = string.IsNullOrWhiteSpace(encoded)
                ? null
                : JsonSerializer.Deserialize<LicenseState>(encoded, Json);
            // 19 is the 3-character prefix plus the 16 random characters. A 32-byte secret is 43
            // Base64Url characters (44 with one '=' trimmed), which passes the check of more than
            // 39.
            _state = loaded is not null
                && loaded.ActivationCode?.Length == 19
                && loaded.ClientSecret?.Length > 39
                && loaded.InstallId?.Length > 20
                    ? loaded
                    : CreateState();
        }
        catch
        {
            _state = CreateState();
        }

        _state.MachineHash = MachineFingerprint(_state.InstallId, _product);
        await SaveStateAsync(cancellationToken);
    }

    private LicenseState CreateState()
    {
        // Each secret is 32 random bytes from the cryptographic generator.
        return new LicenseState
        {
            ActivationCode = _prefix + RandomCode(16),
            ClientSecret = Base64Url(RandomNumberGenerator.GetBytes(32)),
            InstallId = Base64Url(RandomNumberGenerator.GetBytes(32))
        };
    }

    private Task SaveStateAsync(CancellationToken cancellationToken) =>
        _secureStorage.SetAsync(_storageKey, JsonSerializer.Serialize(_state, Json), cancellationToken);

    private LicenseSnapshot OfflineResult(string error)
    {
        var now = DateTimeOffset.UtcNow;
        // The now >= lastCheck test rejects a stamp in the future. Example: last check at 10:00
        // gives offline_grace at 10:45 and server_unavailable at 11:01.
        var offline = _state.LastSuccessfulCheckUtc is { } lastCheck
            && now >= lastCheck
            && now - lastCheck <= OfflineGracePeriod;
        return new LicenseSnapshot(
            offline,
            offline ? "offline_grace" : "server_unavailable",
            ActivationCode,
            null,
            offline ? "Сервер временно недоступен. Используется последняя успешная проверка." : $"Не удалось проверить лицензию: {error}",
            offline);
    }

    /// <summary>
    /// Lower-case hex SHA-256 of "installId|product", 64 characters. It depends on the random
    /// install id and the product name, not on hardware.
    /// </summary>
    private static string MachineFingerprint(string installId, string product)
    {
        var input = Encoding.UTF8.GetBytes($"{installId}|{product.ToLowerInvariant()}");
        return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
    }

    private static string RandomCode(int length)
    {
        // 31 characters, without I, L, O, 0 and 1. GetInt32 picks each one uniformly.
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var chars = new char[length];
        for (var index = 0; index < chars.Length; index++)
        {
            chars[index] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        return new string(chars);
    }

    private static string FormatCode(string compact)
    {
        // Example: "ABCDEFGHJKMNPQRSTUV" becomes "ABC-DEFG-HJKM-NPQR-STUV", the first three
        // characters and then four groups of four.
        return compact[..3] + "-" + string.Join("-", Enumerable.Range(0, 4).Select(index => compact.Substring(3 + index * 4, 4)));
    }

    /// <summary>
    /// URL-safe Base64 without padding.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Parses with the current culture; a null or unparseable value gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// Maps known status codes to user-facing text; any other code is returned unchanged as its own
    /// text.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "pending" => "Ожидается привязка в личном кабинете.",
        "expired" => "Срок кода истёк. Получите новый код.",
        "unbound" => "Компьютер отвязан от лицензии.",
        "license_inactive" => "Лицензия закончилась или приостановлена.",
        "activation_required" => "Требуется активация программы.",
        "revalidation_required" => "Нужно повторно проверить подлинность сборки.",
        "build_blocked" => "Эта сборка заблокирована.",
        "update_required" => "Требуется обновление программы.",
        "temporary_error" => "Сервер активации временно недоступен.",
        _ => status
    };

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Property names are the wire names, written as they stand.
    /// </summary>
    private sealed class ActivationPayload
    {
        public string product { get; init; } = "";
        public string activation_code { get; init; } = "";
        public string machine_hash { get; init; } = "";
        public string client_secret { get; init; } = "";
        public string device_name { get; init; } = "";
        public string app_version { get; init; } = "";
    }

    /// <summary>
    /// Serialized whole, secret included, into secure storage under _storageKey.
    /// </summary>
    private sealed class LicenseState
    {
        public string ActivationCode { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string InstallId { get; set; } = "";
        public string MachineHash { get; set; } = "";
        public DateTimeOffset? LastSuccessfulCheckUtc { get; set; }
    }

    private sealed class RegisterResponse
    {
        public bool Registered { get; set; }
        public string? Error { get; set; }
    }

    private sealed class StatusResponse
    {
        public bool Active { get; set; }
        public string? Status { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("token_balance")]
        public decimal? TokenBalance { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// If expires_in is missing, ExpiresIn stays 0 and the session expires at once.
    /// </summary>
    private sealed class SessionResponse
    {
        public bool Ok { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("session_id")]
        public string SessionId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("session_token")]
        public string SessionToken { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("build_status")]
        public string? BuildStatus { get; set; }
        public string? Error { get; set; }
    }
}
