using Microsoft.Web.WebView2.Core;

namespace WelteTix;

/// <summary>
/// Kingdom scan: asks the realm for the map state of every region of a kingdom, batch by batch,
/// with the request the page itself sent there (the journal's template) and the page's headers.
/// </summary>
internal sealed class DirectMarketScanner
{
    private const int RegionCount = 2500;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly MarketDataJournal journal;
    private CancellationTokenSource? scan;

    /// <summary>
    /// The browser core is not needed: the journal holds the page's request, address and headers.
    /// </summary>
    public DirectMarketScanner(CoreWebView2 webView, MarketDataJournal journal) => this.journal = journal;

    public void Stop() => scan?.Cancel();

    /// <summary>
    /// Returns the markets found. Stop ends it with OperationCanceledException; a kingdom without
    /// a template, or a request the realm refuses, is an exception with a message.
    /// </summary>
    public async Task<int> ScanRealmAsync(int realm, int batchSize, int delayMs, Action<MarketScanProgress> onProgress)
    {
        var cancellation = new CancellationTokenSource();
        scan = cancellation;
        if (!journal.TrySelectDirectStateTemplate(realm))
            throw new InvalidOperationException($"K{realm}: the page has not asked this kingdom for its map yet.");

        var found = 0;
        for (var first = 0; first < RegionCount; first += batchSize)
        {
            cancellation.Token.ThrowIfCancellationRequested();
            var regions = Enumerable.Range(first, Math.Min(batchSize, RegionCount - first)).ToList();
            if (!journal.TryBuildDirectStateUpdate(realm, regions, out var url, out var body, out var seq, out _))
                throw new InvalidOperationException($"K{realm}: the map request could not be built from the page's request.");
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
            foreach (var header in journal.GetDirectStateHeaders(realm))
            {
                // Content-Type belongs to the content; the others to the request.
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = await Http.SendAsync(request, cancellation.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"K{realm}: the realm answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            found += journal.AcceptDirectStateUpdate(await response.Content.ReadAsByteArrayAsync(), url, seq, regions);
            journal.LogSearchBatch(realm, regions, seq, url);
            onProgress(new MarketScanProgress(first + regions.Count, RegionCount, found));
            await Task.Delay(delayMs, cancellation.Token);
        }
        return found;
    }
}
