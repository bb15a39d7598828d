/*
 * Gates a paid market search behind a license check kept in process-wide static state.
 * RefreshAsync, RegenerateAsync and PreparePairingAsync create one shared LicenseClient on first
 * use under a single-slot semaphore. RefreshAsync stores the latest snapshot and opens a protected
 * session only when the license is active and not in offline grace. EnsureActiveAsync reuses that
 * state for a while before refreshing, and AuthorizeSearchAsync calls it before posting the
 * session token to the authorize endpoint. UpdateOperationAsync then reports progress under the
 * returned operation id, and every balance the server returns goes through SetTokenBalance.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorveLia.Licensing.Core;

namespace WelteTix;

internal static class MarketFinderLicenseGate
{
    const string Product = "market-finder";
    public static string Version { get; } = typeof(MarketFinderLicenseGate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Passed as the margin to the session's usability check in IsActive.
    /// </summary>
    static readonly TimeSpan SessionSafetyMargin = TimeSpan.FromSeconds(30);
    /// <summary>
    /// While the last session opening is younger than this, EnsureActiveAsync skips the server
    /// round trip.
    /// </summary>
    static readonly TimeSpan RevalidationInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Serializes the three methods that create or call the client, so concurrent callers cannot
    /// create two clients or interleave snapshot and session updates.
    /// </summary>
    static readonly SemaphoreSlim Sync = new(1, 1);
    static LicenseClient? client;
    static ProtectedSession? session;
    /// <summary>
    /// Set only when a session opens; the default value makes the elapsed time huge, so the first
    /// EnsureActiveAsync call always refreshes.
    /// </summary>
    static DateTimeOffset lastValidationUtc;
    /// <summary>
    /// Endpoint paths below are relative and resolve against BaseAddress; a configured URL without
    /// a trailing slash loses its last path segment under Uri resolution.
    /// </summary>
    internal static readonly HttpClient Api = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("MARKETFINDER_LICENSING_URL") ?? "https://licensing.example/"),
        Timeout = TimeSpan.FromSeconds(15)
    };

    public static LicenseSnapshot? Snapshot { get; private set; }
    public static decimal? TokenBalance { get; private set; }
    /// <summary>
    /// Before any client exists these return placeholders rather than null.
    /// </summary>
    public static string ActivationCode => client?.ActivationCode ?? "—";
    public static string ActivationUrl => client?.ActivationUrl ?? "https://licensing.example/";
    public static bool IsActive
    {
        get
        {
            var snapshot = Snapshot;
            // An offline-grace snapshot fails here, because RefreshAsync opens no session in that
            // case.
            return snapshot is not null
                && snapshot.Active
                && !snapshot.OfflineGrace
                && (session?.IsUsableAt(DateTimeOffset.UtcNow, SessionSafetyMargin) == true);
        }
    }
    public static bool RequiresActivation
    {
        get
        {
            var snapshot = Snapshot;
            // Only these statuses ask the user to activate; temporary_error and
            // revalidation_required from RefreshAsync's catch blocks are not listed, so transient
            // failures do not prompt activation.
            return snapshot is not null && !snapshot.Active && snapshot.Status is
                "pending" or "expired" or "unbound" or "license_inactive" or "unknown_device"
                or "code_conflict" or "invalid_product" or "invalid_request"
                or "activation_required" or "not_active";
        }
    }
    public static event Action<decimal?>? TokenBalanceChanged;

    public static async Task<LicenseSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await Sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            client ??= await LicenseClient.CreateAsync(Product, "MAR", Version, cancellationToken: cancellationToken).ConfigureAwait(false);
            Snapshot = await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            SetTokenBalance(Snapshot.TokenBalance);
            // Cleared before the check, so an inactive result never keeps an earlier session
            // alive.
            session = null;
            if (Snapshot.Active && !Snapshot.OfflineGrace)
            {
                session = await client.OpenProtectedSessionAsync(BuildIdentity.Current(Product, Version), cancellationToken).ConfigureAwait(false);
                lastValidationUtc = DateTimeOffset.UtcNow;
            }
            return Snapshot;
        }
        catch (LicenseServiceException ex)
        {
            session = null;
            // Each catch swaps in an inactive snapshot so IsActive turns false: service errors
            // keep their code for RequiresActivation, HTTP failures and timeouts become
            // temporary_error, and anything else becomes revalidation_required.
            Snapshot = new LicenseSnapshot(false, ex.Code, ActivationCode, null, ex.Message, false);
            return Snapshot;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            session = null;
            Snapshot = new LicenseSnapshot(false, "temporary_error", ActivationCode, null, ex.Message, false);
            return Snapshot;
        }
        catch (Exception ex)
        {
            session = null;
            Snapshot = new LicenseSnapshot(false, "revalidation_required", ActivationCode, null, ex.Message, false);
            return Snapshot;
        }
        finally
        {
            Sync.Release();
        }
    }

    public static async Task<LicenseSnapshot> RegenerateAsync(CancellationToken cancellationToken = default)
    {
        await Sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            client ??= await LicenseClient.CreateAsync(Product, "MAR", Version, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Unlike RefreshAsync there is no catch, so failures reach the caller with the lock
            // released and Snapshot untouched.
            await client.RegenerateAsync(cancellationToken).ConfigureAwait(false);
            Snapshot = await client.CheckAsync(cancellationToken).ConfigureAwait(false);
            SetTokenBalance(Snapshot.TokenBalance);
            // With no session, IsActive is false, so the next EnsureActiveAsync call refreshes and
            // opens a new one.
            session = null;
            return Snapshot;
        }
        finally
        {
            Sync.Release();
        }
    }

    public static async Task<LicenseAuthentication> PreparePairingAsync(CancellationToken cancellationToken = default)
    {
        await Sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            client ??= await LicenseClient.CreateAsync(Product, "MAR", Version, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The returned snapshot is discarded here; Snapshot and the balance stay as they were.
            await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return client.CreateAuthenticationPayload();
        }
        finally
        {
            Sync.Release();
        }
    }
    public static async Task<bool> EnsureActiveAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Validated 9 minutes ago returns true without a network call; at 10 minutes or more it
        // refreshes.
        if (IsActive && now - lastValidationUtc < RevalidationInterval)
            return true;
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return IsActive;
    }
    public static async Task<SearchAuthorization> AuthorizeSearchAsync(int kingdom, CancellationToken cancellationToken = default)
    {
        if (kingdom <= 0) throw new InvalidOperationException("invalid_kingdom");
        if (!await EnsureActiveAsync(cancellationToken).ConfigureAwait(false) || session is null)
            throw new InvalidOperationException(Snapshot?.Status ?? "activation_required");

        var operationId = Guid.NewGuid().ToString("N");
        using var response = await Api.PostAsJsonAsync("api/market-finder/search/authorize.php", new
        {
            session_token = session.SessionToken,
            operation_id = operationId,
            kingdom = kingdom.ToString()
        }, cancellationToken).ConfigureAwait(false);
        var result = await ReadAsync<SearchAuthorizationResponse>(response, cancellationToken).ConfigureAwait(false);
        // A body that is not valid JSON reads as null, so the message falls back to
        // search_not_authorized; a success code with ok false also throws.
        if (!response.IsSuccessStatusCode || result?.Ok != true || string.IsNullOrWhiteSpace(result.OperationId))
            throw new InvalidOperationException(result?.Error ?? "search_not_authorized");
        SetTokenBalance(result.BalanceAfter);
        // Expiry is at least one second out: ExpiresIn of 0 or less gives now plus 1s, and 300
        // gives now plus five minutes.
        return new SearchAuthorization(
            result.OperationId,
            result.Cost,
            result.BalanceAfter,
            DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, result.ExpiresIn)));
    }

    public static async Task UpdateOperationAsync(
        SearchAuthorization? authorization,
        string status,
        int? marketCount = null,
        CancellationToken cancellationToken = default)
    {
        // Does nothing when there is no authorization or the session was cleared, for example by a
        // failed refresh.
        if (authorization is null || session is null) return;
        if (status is not ("started" or "completed" or "failed_before_start" or "cancelled_after_start"))
            throw new ArgumentOutOfRangeException(nameof(status));
        using var response = await Api.PostAsJsonAsync("api/v2/operation/update.php", new
        {
            session_token = session.SessionToken,
            operation_id = authorization.OperationId,
            tool = Product,
            status,
            market_count = marketCount
        }, cancellationToken).ConfigureAwait(false);
        var result = await ReadAsync<OperationUpdateResponse>(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || result?.Ok != true)
            throw new InvalidOperationException(result?.Error ?? "operation_update_failed");
        // The balance changes only when the server sends one.
        if (result.BalanceAfter.HasValue) SetTokenBalance(result.BalanceAfter.Value);
    }

    internal static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Web defaults match names case-insensitively with camelCase, which binds Ok and Error
            // to ok and error; snake_case names need the JsonPropertyName attributes.
            return await response.Content.ReadFromJsonAsync<T>(new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Only malformed JSON is mapped to null; other read failures propagate.
            return default;
        }
    }

    static void SetTokenBalance(decimal? balance)
    {
        // Equal values, including null to null, raise no event, so handlers see only real changes.
        if (TokenBalance == balance) return;
        TokenBalance = balance;
        TokenBalanceChanged?.Invoke(balance);
    }

    sealed class OperationUpdateResponse
    {
        public bool Ok { get; set; }
        [JsonPropertyName("balance_after")]
        public decimal? BalanceAfter { get; set; }
        public string? Error { get; set; }
    }

    sealed class SearchAuthorizationResponse
    {
        public bool Ok { get; set; }
        [JsonPropertyName("operation_id")]
        public string? OperationId { get; set; }
        public decimal Cost { get; set; }
        [JsonPropertyName("balance_after")]
        public decimal BalanceAfter { get; set; }
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
        public string? Error { get; set; }
    }
}
