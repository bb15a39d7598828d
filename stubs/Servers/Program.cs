// Stand-ins for the servers MarketFinder calls, on loopback; none of them is the real service.
// - Licence and account server (HTTP): records the activation codes it is sent and never grants a
//   licence: every status is inactive, every session, search authorization, operation report and
//   account onboarding is refused.
// - Update server (HTTPS, certificate given at start): offers one release, a zip built from a
//   folder it is given, with its size and SHA-256.
// - Realm server (HTTP): answers a 312 map-state request posted to a /rubens-realm<K> address with
//   the objects of world.json in the requested regions, in the layout MarketStateExtractor.cs states.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelteTix;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(config.GetValue("HttpPort", 5201));
    kestrel.ListenLocalhost(config.GetValue("HttpsPort", 5202), listen =>
        listen.UseHttps(X509Certificate2.CreateFromPemFile(config["Cert"]!, config["CertKey"])));
});
var app = builder.Build();

// Licence and account server.
var registeredCodes = new HashSet<string>();
app.MapPost("/api/activation/request.php", async (HttpRequest request) =>
{
    var code = (await ReadJsonAsync(request)).GetProperty("activation_code").GetString() ?? "";
    lock (registeredCodes) registeredCodes.Add(code);
    return Results.Json(new { registered = true });
});
app.MapPost("/api/activation/status.php", async (HttpRequest request) =>
{
    var code = (await ReadJsonAsync(request)).GetProperty("activation_code").GetString() ?? "";
    bool registered;
    lock (registeredCodes) registered = registeredCodes.Contains(code);
    return Results.Json(new { active = false, status = registered ? "pending" : "unknown_device" });
});
app.MapPost("/api/v2/session/open.php", () => Refuse("license_inactive"));
app.MapPost("/api/market-finder/search/authorize.php", () => Refuse("license_inactive"));
app.MapPost("/api/v2/operation/update.php", () => Refuse("operation_unknown"));
app.MapPost("/api/v2/account/onboarding.php", async (HttpRequest request) =>
{
    var body = await ReadJsonAsync(request);
    var email = body.GetProperty("email").GetString() ?? "";
    var password = body.GetProperty("password").GetString() ?? "";
    return Refuse(!email.Contains('@') ? "email_invalid" : password.Length < 10 ? "password_too_short" : "trial_unavailable");
});

// Update server.
var version = config["UpdateVersion"] ?? "0.0.0";
var release = new MemoryStream();
using (var zip = new ZipArchive(release, ZipArchiveMode.Create, leaveOpen: true))
{
    var folder = Path.GetFullPath(config["UpdateFolder"] ?? ".");
    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
}
var releaseBytes = release.ToArray();
app.MapGet("/api/releases/latest.php", (HttpRequest request) => Results.Json(new
{
    ok = true,
    version,
    download_url = $"https://{request.Host}/downloads/MarketFinder-{version}.zip",
    file_size = releaseBytes.Length,
    sha256 = Convert.ToHexStringLower(SHA256.HashData(releaseBytes))
}));
app.MapGet("/downloads/{name}", () => Results.Bytes(releaseBytes, "application/zip"));

// Realm server.
var world = JsonSerializer.Deserialize<List<WorldObject>>(File.ReadAllText(config["World"] ?? Path.Combine(AppContext.BaseDirectory, "world.json")))!;
app.MapPost("/{**path}", async (HttpRequest request, string path) =>
{
    var match = Regex.Match(path, @"rubens-realm(\d+)");
    if (!match.Success) return Results.NotFound();
    var realm = int.Parse(match.Groups[1].Value);
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var packets = LeMessagePackReader.ReadPackets(buffer.ToArray());
    if (packets.Count < 2 || packets[0] is not List<object?> header || Convert.ToInt64(header[0]) != 312 || packets[1] is not List<object?> payload || payload[0] is not List<object?> regionList)
        return Results.BadRequest();
    var regions = regionList.Select(Convert.ToInt32).ToHashSet();
    var objects = world
        .Where(item => item.k == realm && regions.Contains(Math.Min(49, item.x / 20) + Math.Min(49, item.y / 20) * 50))
        .Select(item =>
        {
            var fields = Enumerable.Repeat<object?>(0L, 21).ToList();
            fields[0] = item.id;
            fields[1] = (long)item.type;
            fields[2] = (long)item.k;
            fields[4] = (long)item.x;
            fields[5] = (long)item.y;
            return (object?)fields;
        })
        .ToList();
    var headerBytes = LeMessagePackWriter.Serialize(new List<object?> { 312L, Convert.ToInt64(header[1]) });
    var payloadBytes = LeMessagePackWriter.Serialize(objects);
    var response = new byte[8 + headerBytes.Length + payloadBytes.Length];
    BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(0), (uint)response.Length);
    BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(4), (uint)response.Length);
    headerBytes.CopyTo(response, 8);
    payloadBytes.CopyTo(response, 8 + headerBytes.Length);
    return Results.Bytes(response, "application/octet-stream");
});

app.Run();

static async Task<JsonElement> ReadJsonAsync(HttpRequest request) =>
    (await JsonDocument.ParseAsync(request.Body)).RootElement;

static IResult Refuse(string error) => Results.Json(new { ok = false, error }, statusCode: 403);

sealed record WorldObject(long id, int k, int type, int x, int y);
