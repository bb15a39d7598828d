using System.Buffers;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace WelteTix;

internal sealed class MarketPoint
{
    public long ObjectId { get; set; }
    public int K { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public long Field3 { get; set; }
    public long Field6 { get; set; }
    public long Field7 { get; set; }
    public long Field19 { get; set; }
    public long Field20 { get; set; }
    public int TypeCode { get; set; }
    public int SourceOperation { get; set; }
    public string SourceFile { get; set; }
    public DateTime SeenAt { get; set; }
    public bool IsReference { get; set; }
    /// <summary>
    /// For K=2, X=140, Y=75 this gives "K:2 X:140 Y:75".
    /// </summary>
    public string CopyText => $"K:{K} X:{X} Y:{Y}";
}

/// <summary>
/// Headers is never created here, so it is null until someone assigns it.
/// </summary>
internal sealed class RealmStateTemplate
{
    public int Realm { get; set; }
    public byte[] Body { get; set; }
    public string Url { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public DateTime SeenAt { get; set; }
}

/// <summary>
/// Progress of a scan: steps or regions done, their total, and the markets found so far.
/// </summary>
internal sealed record MarketScanProgress(int Current, int Total, int Found);

/// <summary>
/// Slow scan: drags the game map through the page's own input, so that the page's own realm
/// requests bring the markets into the journal. It goes along a row, one step down at the row's
/// end, and back along the next row.
/// </summary>
internal sealed class MarketScanner(Microsoft.Web.WebView2.Core.CoreWebView2 webView, MarketDataJournal journal)
{
    private CancellationTokenSource? scan;

    public void Stop() => scan?.Cancel();

    public async Task ScanAsync(int columns, int rows, int stepPx, int delayMs, Action<MarketScanProgress> onProgress)
    {
        var cancellation = new CancellationTokenSource();
        scan = cancellation;
        var total = columns * rows;
        for (var step = 0; step < total; step++)
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Dragging the map left shows what lies to its right.
            var direction = step / columns % 2 == 0 ? -1 : 1;
            var endOfRow = step % columns == columns - 1;
            await MarketJumpService.DragAsync(webView, endOfRow ? 0 : direction * stepPx, endOfRow ? -stepPx : 0);
            await Task.Delay(delayMs, cancellation.Token);
            onProgress(new MarketScanProgress(step + 1, total, journal.GetMarkets().Count));
        }
    }
}
