/*
 * Tests LicenseClient against a scripted licence service and an in-memory store. Replies are set
 * per request path and every request is recorded, while stored state is plain text under one key
 * per product. xUnit builds a fresh instance for each test, so each starts with an empty store.
 * Replies register the code and report an active licence until a test overrides them.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorveLia.Licensing.Core;

namespace MarketFinder.Tests;

public class LicensingCoreTests
{
    /// <summary>
    /// The "abc" prefix passed below comes out upper-cased, and the groups use an alphabet without
    /// I, L, O, 0 and 1.
    /// </summary>
    private const string CodePattern = "^ABC(-[ABCDEFGHJKMNPQRSTUVWXYZ23456789]{4}){4}$";
    private readonly FakeLicenseService service = new();
    private readonly MemoryStorage storage = new();

    public LicensingCoreTests()
    {
        service.Replies["api/activation/request.php"] = (HttpStatusCode.OK, """{"registered":true}""");
        service.Replies["api/activation/status.php"] = (HttpStatusCode.OK, """{"active":true,"expires_at":"2027-03-01T00:00:00Z","token_balance":12.5}""");
    }

    /// <summary>
    /// The arguments are product, code prefix, app version, store, service base address and the
    /// fake service that answers the requests.
    /// </summary>
    private Task<LicenseClient> CreateAsync(string product = "alpha") =>
        LicenseClient.CreateAsync(product, "abc", "1.2.0", storage, new Uri("https://licence.test/"), service);

    [Fact]
    public async Task Device_state_is_kept_under_one_key_per_product()
    {
        var first = await CreateAsync();
        var again = await CreateAsync();
        var other = await CreateAsync("beta");

        Assert.Matches(CodePattern, first.ActivationCode);
        // Creating again for the same product reads the stored state and returns the same code;
        // another product gets its own key and code.
        Assert.Equal(first.ActivationCode, again.ActivationCode);
        Assert.NotEqual(first.ActivationCode, other.ActivationCode);
        Assert.Equal(["license:alpha", "license:beta"], storage.Values.Keys.OrderBy(key => key));
    }

    [Fact]
    public async Task Unreadable_state_is_replaced_with_a_new_device()
    {
        // A stored code this short is treated as unreadable, so the client makes new device state,
        // which now holds a client secret.
        storage.Values["license:alpha"] = "{\"activationCode\":\"short\"}";

        var client = await CreateAsync();

        Assert.Matches(CodePattern, client.ActivationCode);
        Assert.Contains("clientSecret", storage.Values["license:alpha"]);
    }

    [Fact]
    public async Task Active_status_carries_expiry_and_token_balance()
    {
        using var client = await CreateAsync();

        var snapshot = await client.InitializeAsync();

        Assert.True(snapshot.Active);
        Assert.Equal("active", snapshot.Status);
        Assert.Equal(new DateTimeOffset(2027, 3, 1, 0, 0, 0, TimeSpan.Zero), snapshot.ExpiresAt);
        Assert.Equal(12.5m, snapshot.TokenBalance);
        // Initialization registers first and then asks for status. The registration body carries
        // the code without dashes and a 64-character machine hash.
        Assert.Equal(["api/activation/request.php", "api/activation/status.php"], service.Requests.Select(request => request.Path));
        var sent = JsonDocument.Parse(service.Requests[0].Body).RootElement;
        Assert.Equal(client.ActivationCode.Replace("-", ""), sent.GetProperty("activation_code").GetString());
        Assert.Equal("1.2.0", sent.GetProperty("app_version").GetString());
        Assert.Equal(64, sent.GetProperty("machine_hash").GetString()!.Length);
    }

    /// <summary>
    /// A failed registration ends with its error even when status would say active. Otherwise the
    /// status or error field names the inactive state, and with neither it is not_active.
    /// </summary>
    [Theory]
    [InlineData("""{"registered":false,"error":"code_conflict"}""", """{"active":true}""", "code_conflict")]
    [InlineData("""{"registered":true}""", """{"active":false,"status":"pending"}""", "pending")]
    [InlineData("""{"registered":true}""", """{"active":false,"error":"unknown_device"}""", "unknown_device")]
    [InlineData("""{"registered":true}""", """{"active":false}""", "not_active")]
    public async Task Inactive_answers_give_the_service_code(string register, string status, string expected)
    {
        service.Replies["api/activation/request.php"] = (HttpStatusCode.OK, register);
        service.Replies["api/activation/status.php"] = (HttpStatusCode.OK, status);
        using var client = await CreateAsync();

        var snapshot = await client.InitializeAsync();

        Assert.False(snapshot.Active);
        Assert.Equal(expected, snapshot.Status);
    }

    [Fact]
    public async Task Error_pages_that_are_not_json_give_inactive_codes()
    {
        using var client = await CreateAsync();
        // Non-JSON or empty 502 pages map to one code per call: temporary_error for the status
        // check, session_failed thrown when opening a session, and registration_failed for
        // registration.
        service.Replies["api/activation/status.php"] = (HttpStatusCode.BadGateway, "<html>502 Bad Gateway</html>");
        service.Replies["api/v2/session/open.php"] = (HttpStatusCode.BadGateway, "");

        Assert.Equal("temporary_error", (await client.CheckAsync()).Status);
        var build = new BuildIdentity("alpha-1.2.0-linux-x64", "1.2.0", "linux", "x64", new string('a', 64));
        Assert.Equal("session_failed", (await Assert.ThrowsAsync<LicenseServiceException>(() => client.OpenProtectedSessionAsync(build))).Code);

        service.Replies["api/activation/request.php"] = (HttpStatusCode.BadGateway, "<html>502 Bad Gateway</html>");
        var snapshot = await client.InitializeAsync();
        Assert.False(snapshot.Active);
        Assert.Equal("registration_failed", snapshot.Status);
    }

    [Fact]
    public async Task Offline_grace_lasts_one_hour_after_the_last_success()
    {
        // The first client is disposed before its stored state is edited, so the second client
        // reads the changed time from the store.
        using (var client = await CreateAsync())
        {
            await client.InitializeAsync();
            service.Offline = true;
            var offline = await client.CheckAsync();
            Assert.True(offline.Active && offline.OfflineGrace);
            Assert.Equal("offline_grace", offline.Status);
        }

        var state = storage.Values["license:alpha"];
        var lastCheck = Regex.Match(state, "\"lastSuccessfulCheckUtc\":\"([^\"]+)\"").Groups[1].Value;
        // Moving the last success back 61 minutes puts it past the one-hour grace; the service is
        // still offline, so the check fails as server_unavailable.
        storage.Values["license:alpha"] = state.Replace(lastCheck, DateTimeOffset.Parse(lastCheck).AddMinutes(-61).ToString("O"));
        using var later = await CreateAsync();

        var expired = await later.CheckAsync();

        Assert.False(expired.Active);
        Assert.Equal("server_unavailable", expired.Status);
    }

    [Fact]
    public async Task Protected_session_sends_the_build_and_refuses_other_build_statuses()
    {
        using var client = await CreateAsync();
        var build = new BuildIdentity("alpha-1.2.0-linux-x64", "1.2.0", "linux", "x64", new string('a', 64));
        // expires_in is 900 seconds, or 15 minutes. With a 10-minute margin, 5 minutes are left
        // and the session is usable; with a 15-minute margin none are left.
        service.Replies["api/v2/session/open.php"] = (HttpStatusCode.OK, """{"ok":true,"session_id":"s1","session_token":"t1","expires_in":900,"build_status":"allowed"}""");

        var session = await client.OpenProtectedSessionAsync(build);

        Assert.Equal("t1", session.SessionToken);
        Assert.True(session.IsUsableAt(DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10)));
        Assert.False(session.IsUsableAt(DateTimeOffset.UtcNow, TimeSpan.FromMinutes(15)));
        var sent = JsonDocument.Parse(service.Requests.Last().Body).RootElement;
        Assert.Equal("alpha-1.2.0-linux-x64", sent.GetProperty("build_id").GetString());
        Assert.Equal(build.Sha256, sent.GetProperty("sha256").GetString());

        // A build status other than allowed becomes the exception code, and a 403 with an error
        // field gives that error instead.
        service.Replies["api/v2/session/open.php"] = (HttpStatusCode.OK, """{"ok":true,"session_id":"s1","session_token":"t1","build_status":"blocked"}""");
        Assert.Equal("blocked", (await Assert.ThrowsAsync<LicenseServiceException>(() => client.OpenProtectedSessionAsync(build))).Code);
        service.Replies["api/v2/session/open.php"] = (HttpStatusCode.Forbidden, """{"ok":false,"error":"build_blocked"}""");
        Assert.Equal("build_blocked", (await Assert.ThrowsAsync<LicenseServiceException>(() => client.OpenProtectedSessionAsync(build))).Code);
    }

    [Fact]
    public async Task New_code_replaces_the_old_one_and_is_registered()
    {
        using var client = await CreateAsync();
        var old = client.ActivationCode;

        await client.RegenerateAsync();

        Assert.NotEqual(old, client.ActivationCode);
        // The new code, without dashes, is both sent in the last request and written to the stored
        // state.
        Assert.Contains(client.ActivationCode.Replace("-", ""), service.Requests.Last().Body);
        Assert.Contains(client.ActivationCode.Replace("-", ""), storage.Values["license:alpha"]);
    }

    [Fact]
    public async Task Pairing_payload_uses_the_wire_names()
    {
        using var client = await CreateAsync();

        var json = JsonSerializer.Serialize(client.CreateAuthenticationPayload());

        // The payload serializes to these snake_case wire names.
        foreach (var name in new[] { "product", "activation_code", "machine_hash", "client_secret", "device_name", "app_version" })
            Assert.Contains($"\"{name}\":", json);
        Assert.Contains("\"product\":\"alpha\"", json);
    }

    [Fact]
    public async Task Linux_secure_storage_keeps_secrets_in_the_secret_service()
    {
        var store = SecureStorageFactory.Create("MarketFinder.Tests");
        // A random key keeps the test apart from other entries in the shared secret store, and the
        // entry is removed again at the end.
        var key = "license:" + Guid.NewGuid().ToString("N");

        await store.SetAsync(key, "{\"secret\":1}");
        Assert.Equal("{\"secret\":1}", await store.GetAsync(key));
        await store.RemoveAsync(key);

        Assert.Null(await store.GetAsync(key));
    }

    [Fact]
    public void Build_identity_names_and_hashes_the_running_build()
    {
        var build = BuildIdentity.Current("app", "1.2.0");

        // The expected id assumes the tests run on Linux; the hash is 64 lower-case hex digits.
        Assert.Equal($"app-1.2.0-linux-{build.Architecture}", build.BuildId);
        Assert.Equal("linux", build.Platform);
        Assert.Matches("^[0-9a-f]{64}$", build.Sha256);
    }
}
