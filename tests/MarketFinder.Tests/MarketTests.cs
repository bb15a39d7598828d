using Microsoft.Web.WebView2.Core;
using WelteTix;

namespace MarketFinder.Tests;

/// <summary>
/// The journal and the market services on the WebView2 stand-in, with the test playing the page's
/// part and the realm server stand-in answering the kingdom scan. world.json holds three markets
/// and two other objects in K12.
/// </summary>
public class MarketTests
{
    private static readonly string RealmServer = Environment.GetEnvironmentVariable("REALM_SERVER_URL") ?? "http://localhost:5201/";
    private static readonly byte[] Token = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
    private readonly CoreWebView2 page = new();
    private readonly string root = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
    private readonly MarketDataJournal journal;

    public MarketTests()
    {
        journal = new MarketDataJournal(page, JournalFolder);
        // Waited on synchronously, since a constructor cannot await.
        journal.StartAsync().Wait();
    }

    private string JournalFolder => Path.Combine(root, "DataJournal", "session");

    /// <summary>
    /// Frame layout: the total length, then the end offset of the first two packets, each as a
    /// four-byte unsigned int, then the packets. With packets of 5, 12 and 9 bytes the header holds
    /// 34 and 25. At least two packets are needed, because bytes[1] is read.
    /// </summary>
    internal static byte[] Body(params object?[] packets)
    {
        var bytes = packets.Select(LeMessagePackWriter.Serialize).ToList();
        var body = new byte[8 + bytes.Sum(packet => packet.Length)];
        BitConverter.GetBytes((uint)body.Length).CopyTo(body, 0);
        BitConverter.GetBytes((uint)(8 + bytes[0].Length + bytes[1].Length)).CopyTo(body, 4);
        var offset = 8;
        foreach (var packet in bytes)
        {
            packet.CopyTo(body, offset);
            offset += packet.Length;
        }
        return body;
    }

    /// <summary>
    /// The page asks the realm for the map around x, y.
    /// </summary>
    private void PageAsksForMap(string server, int realm, int x, int y, long seq = 7)
    {
        // The map is cut into 20-unit squares, 50 to a row, so 300,410 gives 15 + 20 × 50 = region
        // 1015.
        var region = x / 20 + y / 20 * 50;
        var request = Body(new List<object?> { 312L, seq }, new List<object?> { new List<object?> { (long)region }, new List<object?> { 0L }, Token }, new List<object?> { "tail", Token });
        page.PageSendRequest($"{server}totalbattle.com/rubens-realm{realm}/state", "POST", request,
            new Dictionary<string, string> { ["User-Agent"] = "GamePage/1.0", ["Content-Type"] = "application/octet-stream" });
    }

    private static List<object?> MapObject(long id, int type, int k, int x, int y)
    {
        // Holds 21 zero fields, with id, type, kingdom, x and y at indexes 0, 1, 2, 4 and 5; type
        // 400 is what the journal counts as a market here.
        var fields = Enumerable.Repeat<object?>(0L, 21).ToList();
        (fields[0], fields[1], fields[2], fields[4], fields[5]) = (id, (long)type, (long)k, (long)x, (long)y);
        return fields;
    }

    [Fact]
    public void The_page_s_map_request_becomes_the_kingdom_s_template_and_is_rebuilt_for_other_regions()
    {
        PageAsksForMap("https://", 12, 300, 410);

        Assert.True(journal.HasDirectStateTemplate(12));
        Assert.Equal(12, journal.CurrentDirectRealm);
        Assert.Equal("GamePage/1.0", journal.GetDirectStateHeaders(12)["User-Agent"]);
        // 310,400 lies in the same region 1015 as the request at 300,410, so a last argument of 0
        // matches. 900,900 is region 2295, too far even with 2.
        Assert.True(journal.IsLastBrowserStateNear(12, 310, 400, DateTime.Now.AddMinutes(-1), 0));
        Assert.False(journal.IsLastBrowserStateNear(12, 900, 900, DateTime.Now.AddMinutes(-1), 2));

        // Region 2500 is past the last region (0 to 2499) and is dropped. The sequence goes from
        // the captured 7 to 8, and the body gets a fresh length header and keeps the original tail
        // packet.
        Assert.True(journal.TryBuildDirectStateUpdate(12, [100, 101, 2500], out var url, out var body, out var seq, out var realm));

        var info = StateInputInspector.Inspect(body);
        Assert.Equal("https://totalbattle.com/rubens-realm12/state", url);
        Assert.Equal((12, 8L, 8L), (realm, seq, info.Seq!.Value));
        Assert.Equal([100, 101], info.RegionIds);
        Assert.Equal(BitConverter.GetBytes((uint)body.Length), body.Take(4));
        var tail = LeMessagePackWriter.Serialize(new List<object?> { "tail", Token });
        Assert.Equal(tail, body.Skip(body.Length - tail.Length));
    }

    [Fact]
    public async Task Realm_responses_keep_their_markets_across_starts()
    {
        var response = Body(new List<object?> { 312L, 9L }, new List<object?> { MapObject(1, 400, 5, 10, 20), MapObject(2, 120, 5, 11, 21), MapObject(3, 400, 5, 700, 800) });

        // Only objects of type 400 count, so two of the three objects are markets.
        Assert.Equal(2, journal.AcceptDirectStateUpdate(response, "https://totalbattle.com/rubens-realm5", 9, [0]));
        page.PageRespond("r1", "https://totalbattle.com/rubens-realm6/state", Body(new List<object?> { 312L, 1L }, new List<object?> { MapObject(4, 400, 6, 1, 2) }));
        // The page's own response is handled asynchronously, so the test polls up to 50 times,
        // every 20 ms (about one second), for the third market.
        for (var wait = 0; wait < 50 && journal.GetMarkets().Count < 3; wait++) await Task.Delay(20);

        Assert.Equal(["K:5 X:10 Y:20", "K:5 X:700 Y:800", "K:6 X:1 Y:2"], journal.GetMarkets().Select(market => market.CopyText).OrderBy(text => text));
        // A new journal on the same folder reloads all three markets, with operation 312 from the
        // header and kingdoms 5 and 6.
        var restarted = new MarketDataJournal(new CoreWebView2(), JournalFolder);
        Assert.Equal(3, restarted.GetMarkets().Count);
        Assert.All(restarted.GetMarkets(), market => Assert.Equal(312, market.SourceOperation));
        Assert.Equal([5, 6], restarted.GetAvailableDirectRealms());
    }

    [Fact]
    public void A_damaged_state_file_falls_back_to_its_backup()
    {
        journal.AddTestMarket(3, 40, 50);
        // The state file sits in the root, two folders above the session folder, and is damaged
        // after the market was saved.
        File.WriteAllText(Path.Combine(root, "MarketFinder.state.json"), "{ damaged");

        var restarted = new MarketDataJournal(new CoreWebView2(), JournalFolder);

        Assert.Equal("K:3 X:40 Y:50", Assert.Single(restarted.GetMarkets()).CopyText);
    }

    [Fact]
    public async Task Kingdom_scan_covers_every_region_and_finds_the_realm_s_markets()
    {
        PageAsksForMap(RealmServer, 12, 500, 500);
        var scanner = new DirectMarketScanner(page, journal);
        MarketScanProgress? last = null;

        // All 2500 regions are reported done and three markets are found.
        var found = await scanner.ScanRealmAsync(12, 32, 0, progress => last = progress);

        Assert.Equal(3, found);
        Assert.Equal(new MarketScanProgress(2500, 2500, 3), last);
        Assert.Equal(["K:12 X:105 Y:233", "K:12 X:612 Y:48", "K:12 X:977 Y:981"], journal.GetMarkets().Select(market => market.CopyText).OrderBy(text => text));
    }

    [Fact]
    public async Task Kingdom_scan_stops_on_request_and_needs_the_kingdom_s_template()
    {
        var scanner = new DirectMarketScanner(page, journal);
        // Without a captured template for kingdom 12 the scan refuses to start; once the page has
        // asked, calling Stop from the progress callback cancels the scan.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scanner.ScanRealmAsync(12, 16, 0, _ => { }));
        PageAsksForMap(RealmServer, 12, 500, 500);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scanner.ScanRealmAsync(12, 16, 50, _ => scanner.Stop()));
    }

    [Fact]
    public async Task Kingdom_scan_reports_a_refused_request()
    {
        // Nothing listens on the discard port.
        PageAsksForMap("http://localhost:9/", 12, 500, 500);

        await Assert.ThrowsAsync<HttpRequestException>(() => new DirectMarketScanner(page, journal).ScanRealmAsync(12, 16, 0, _ => { }));
    }

    [Fact]
    public async Task Jump_completes_when_the_page_asks_for_the_map_at_the_target()
    {
        // A loaded stand-in page answers the go-to-coordinates input through the realm stand-in.
        page.Navigate("https://totalbattle.com/");

        // Completes once the page's request shows the target, which leaves kingdom 34 current and
        // gives it a template.
        await new MarketJumpService(page, journal).JumpAsync(34, 455, 760);

        Assert.Equal(34, journal.CurrentDirectRealm);
        Assert.True(journal.HasDirectStateTemplate(34));
    }

    [Fact]
    public async Task Jump_fails_when_the_page_stays_silent()
    {
        PageAsksForMap("https://", 34, 100, 100);

        // Without Navigate the page sends nothing, so the jump times out. Random coordinates stay
        // within 0 to 999 over 100 draws.
        await Assert.ThrowsAsync<TimeoutException>(() => new MarketJumpService(page, journal).JumpAsync(34, 900, 900));
        Assert.All(Enumerable.Range(0, 100), _ => Assert.InRange(MarketJumpService.CreateRandomMapCoordinate(new Random()), 0, 999));
    }

    [Fact]
    public async Task Slow_scan_drags_the_map_over_every_step()
    {
        var reports = new List<MarketScanProgress>();

        await new MarketScanner(page, journal).ScanAsync(2, 3, 100, 0, reports.Add);

        Assert.Equal(6, page.DevToolsCalls.Count(call => call.ParametersAsJson.Contains("mousePressed")));
        Assert.Equal(new MarketScanProgress(6, 6, 0), reports.Last());
    }

    /// <summary>
    /// Commas, semicolons and spaces separate entries, an en dash works as a range sign, and
    /// repeats are dropped while first order is kept.
    /// </summary>
    [Theory]
    [InlineData("1, 5-7; 12", "1 5 6 7 12")]
    [InlineData("10 – 12 3 3", "10 11 12 3")]
    public void Kingdom_lists_take_ranges_dashes_and_repeats(string input, string expected) =>
        Assert.Equal(expected, string.Join(" ", KingdomInputParser.Parse(input)));

    /// <summary>
    /// Each refusal is a FormatException with a Russian message. The cases are an empty list, a bad
    /// number, an extra dash, a reversed range, more than 100 in one range, and more than 100 in
    /// all (100 plus one).
    /// </summary>
    [Theory]
    [InlineData(" ;, ", "Укажите хотя бы одно королевство.")]
    [InlineData("5-", "Некорректный номер королевства: 5-")]
    [InlineData("1000000", "Некорректный номер королевства: 1000000")]
    [InlineData("1-2-3", "Некорректный фрагмент: 1-2-3")]
    [InlineData("9-3", "Диапазон 9-3 указан в обратном порядке.")]
    [InlineData("1-101", "Диапазон 1-101 содержит больше 100 королевств.")]
    [InlineData("1-100 200", "За один запуск можно проверить не более 100 королевств.")]
    public void Kingdom_lists_are_refused_with_a_message(string input, string message) =>
        Assert.Equal(message, Assert.Throws<FormatException>(() => KingdomInputParser.Parse(input)).Message);
}
