using Microsoft.Web.WebView2.Core;

namespace WelteTix;

/// <summary>
/// Moves the game map to a kingdom and coordinate through the game's go-to-coordinates control.
/// Positions are page pixels in the window that Form1.PrepareBrowserForMarketActionAsync sets
/// (Form1.SearchBrowserBounds, 1231 x 759); every position the services click is kept here.
/// </summary>
internal sealed class MarketJumpService(CoreWebView2 webView, MarketDataJournal journal)
{
    internal static readonly Point MapCenter = new(607, 360);
    private static readonly Point CoordinatesButton = new(1050, 668);
    private static readonly Point KingdomField = new(520, 330);
    private static readonly Point XField = new(610, 330);
    private static readonly Point YField = new(700, 330);
    private static readonly Point GoButton = new(610, 400);
    private static readonly TimeSpan JumpTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The map is 50 x 50 regions of 20 x 20, as the journal counts them.
    /// </summary>
    private const int MapSize = 1000;

    /// <summary>
    /// How many regions the page's first state request after the jump may lie from the target.
    /// </summary>
    private const int RegionTolerance = 2;

    public static int CreateRandomMapCoordinate(Random random) => random.Next(20, MapSize - 20);

    /// <summary>
    /// Completes once the page has asked the realm for the state near the target after the jump
    /// began; throws TimeoutException when it does not within JumpTimeout.
    /// </summary>
    public async Task JumpAsync(int k, int x, int y)
    {
        var started = DateTime.Now;
        await ClickAsync(webView, CoordinatesButton);
        await TypeAsync(KingdomField, k);
        await TypeAsync(XField, x);
        await TypeAsync(YField, y);
        await ClickAsync(webView, GoButton);
        while (!journal.IsLastBrowserStateNear(k, x, y, started, RegionTolerance))
        {
            if (DateTime.Now - started > JumpTimeout)
                throw new TimeoutException($"The map did not reach K:{k} X:{x} Y:{y}.");
            await Task.Delay(100);
        }
    }

    internal static async Task ClickAsync(CoreWebView2 webView, Point point)
    {
        await MouseAsync(webView, "mousePressed", point, 1);
        await MouseAsync(webView, "mouseReleased", point, 0);
    }

    /// <summary>
    /// Presses at the map's centre and moves by dx, dy in a few steps before releasing, as a hand
    /// would.
    /// </summary>
    internal static async Task DragAsync(CoreWebView2 webView, int dx, int dy)
    {
        const int moves = 5;
        await MouseAsync(webView, "mousePressed", MapCenter, 1);
        for (var move = 1; move <= moves; move++)
            await MouseAsync(webView, "mouseMoved", new Point(MapCenter.X + dx * move / moves, MapCenter.Y + dy * move / moves), 1);
        await MouseAsync(webView, "mouseReleased", new Point(MapCenter.X + dx, MapCenter.Y + dy), 0);
    }

    /// <summary>
    /// Replaces the field's text: click, Ctrl+A, then the number.
    /// </summary>
    private async Task TypeAsync(Point field, int value)
    {
        await ClickAsync(webView, field);
        await webView.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"modifiers\":2,\"key\":\"a\",\"code\":\"KeyA\",\"windowsVirtualKeyCode\":65}");
        await webView.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"modifiers\":2,\"key\":\"a\",\"code\":\"KeyA\",\"windowsVirtualKeyCode\":65}");
        await webView.CallDevToolsProtocolMethodAsync("Input.insertText", $"{{\"text\":\"{value}\"}}");
    }

    private static Task<string> MouseAsync(CoreWebView2 webView, string type, Point point, int buttons) =>
        webView.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            $"{{\"type\":\"{type}\",\"x\":{point.X},\"y\":{point.Y},\"button\":\"left\",\"buttons\":{buttons},\"clickCount\":1}}");
}
