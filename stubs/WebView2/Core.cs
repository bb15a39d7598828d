// Stand-in for Microsoft.Web.WebView2.Core, for machines where the WebView2 runtime cannot run
// (Linux/Mono). It holds only the members MarketFinder calls. There is no browser: a navigation
// completes on a blank page, DevTools calls are answered and kept in order, and the page side
// (PageSendRequest, PageRespond, DevToolsMethodCalled) is played by a test or an example. With
// REALM_SERVER_URL set, a loaded page also plays the game page's go-to-coordinates part (see
// PlayGamePage).
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WelteTix;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebErrorStatus { Unknown }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

public sealed class CoreWebView2EnvironmentOptions(string additionalBrowserArguments = "")
{
    public string AdditionalBrowserArguments { get; } = additionalBrowserArguments;
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    public string? UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsScriptEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public sealed class CoreWebView2InitializationCompletedEventArgs(bool isSuccess, Exception? initializationException) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public Exception? InitializationException { get; } = initializationException;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind processFailedKind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = processFailedKind;
}

public sealed class CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers)
{
    private readonly Dictionary<string, string> headers = new(headers, StringComparer.OrdinalIgnoreCase);

    // The real control throws for a missing header; the journal catches that.
    public string GetHeader(string name) =>
        headers.TryGetValue(name, out var value) ? value : throw new ArgumentException(name);
}

public sealed class CoreWebView2WebResourceRequest(string uri, string method, Stream? content, CoreWebView2HttpRequestHeaders headers)
{
    public string Uri { get; } = uri;
    public string Method { get; } = method;
    public Stream? Content { get; } = content;
    public CoreWebView2HttpRequestHeaders Headers { get; } = headers;
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameterObjectAsJson) : EventArgs
{
    public string ParameterObjectAsJson { get; } = parameterObjectAsJson;
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;

    internal void Raise(object sender, string json) =>
        DevToolsProtocolEventReceived?.Invoke(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(json));
}

public sealed class CoreWebView2
{
    private readonly List<Regex> filters = [];
    private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = [];
    private readonly Dictionary<string, byte[]> responseBodies = [];
    private readonly List<(string Method, string ParametersAsJson)> devToolsCalls = [];
    private static readonly HttpClient RealmClient = new();
    private readonly string? realmServer = Environment.GetEnvironmentVariable("REALM_SERVER_URL");
    private readonly byte[] sessionToken = Guid.NewGuid().ToByteArray().Take(12).ToArray();
    private readonly List<int> typedNumbers = [];
    private long seq;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>
    /// Page side: raised after each DevTools call is recorded, so the page's part can answer the
    /// program's input.
    /// </summary>
    public event Action<string, string>? DevToolsMethodCalled;

    /// <summary>
    /// Every DevTools call in the order it came.
    /// </summary>
    public IReadOnlyList<(string Method, string ParametersAsJson)> DevToolsCalls
    {
        get { lock (devToolsCalls) return devToolsCalls.ToList(); }
    }

    public void Navigate(string uri)
    {
        Source = uri;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
    }

    public void Reload() => Navigate(Source);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        lock (devToolsCalls) devToolsCalls.Add((methodName, parametersAsJson));
        DevToolsMethodCalled?.Invoke(methodName, parametersAsJson);
        PlayGamePage(methodName, parametersAsJson);
        if (methodName != "Network.getResponseBody") return Task.FromResult("{}");
        var requestId = (string?)JObject.Parse(parametersAsJson)["requestId"] ?? "";
        byte[]? body;
        lock (responseBodies) responseBodies.TryGetValue(requestId, out body);
        return body is null
            ? Task.FromException<string>(new InvalidOperationException("No resource with given identifier found"))
            : Task.FromResult(new JObject { ["body"] = Convert.ToBase64String(body), ["base64Encoded"] = true }.ToString());
    }

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
    {
        lock (receivers)
        {
            if (!receivers.TryGetValue(eventName, out var receiver)) receivers[eventName] = receiver = new();
            return receiver;
        }
    }

    /// <summary>
    /// Page side: the page sends a request; it reaches WebResourceRequested when a filter matches.
    /// </summary>
    public void PageSendRequest(string uri, string method, byte[] body, IDictionary<string, string>? headers = null)
    {
        if (!filters.Any(filter => filter.IsMatch(uri))) return;
        var request = new CoreWebView2WebResourceRequest(uri, method, new MemoryStream(body), new CoreWebView2HttpRequestHeaders(headers ?? new Dictionary<string, string>()));
        WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(request));
    }

    /// <summary>
    /// Page side: a response arrives, announced as the Network domain announces it.
    /// </summary>
    public void PageRespond(string requestId, string uri, byte[] body)
    {
        lock (responseBodies) responseBodies[requestId] = body;
        RaiseDevToolsEvent("Network.responseReceived", new JObject { ["requestId"] = requestId, ["response"] = new JObject { ["url"] = uri } });
        RaiseDevToolsEvent("Network.loadingFinished", new JObject { ["requestId"] = requestId });
    }

    /// <summary>
    /// Page side: the browser process ends.
    /// </summary>
    public void PageCrash() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited));

    /// <summary>
    /// The game page's smallest part, on a loaded page when a realm server is set: three typed
    /// numbers and then a click are the go-to-coordinates input, and the page asks the realm for
    /// the map at the typed kingdom, x and y.
    /// </summary>
    private void PlayGamePage(string methodName, string parametersAsJson)
    {
        if (realmServer is null || Source == "about:blank") return;
        var parameters = JObject.Parse(parametersAsJson);
        if (methodName == "Input.insertText" && int.TryParse((string?)parameters["text"], out var number))
            typedNumbers.Add(number);
        else if (methodName == "Input.dispatchMouseEvent" && (string?)parameters["type"] == "mouseReleased" && typedNumbers.Count >= 3)
        {
            var (k, x, y) = (typedNumbers[typedNumbers.Count - 3], typedNumbers[typedNumbers.Count - 2], typedNumbers[typedNumbers.Count - 1]);
            typedNumbers.Clear();
            _ = AskRealmForMapAsync(k, x, y);
        }
    }

    /// <summary>
    /// One 312 request for the region under x, y: header [312, seq], payload [[region], [0], token],
    /// seen by WebResourceRequested, posted to the realm server, and its answer announced.
    /// </summary>
    private async Task AskRealmForMapAsync(int k, int x, int y)
    {
        var requestSeq = ++seq;
        var region = Math.Min(49, x / 20) + Math.Min(49, y / 20) * 50;
        var uri = $"{realmServer}totalbattle.com/rubens-realm{k}/state";
        var header = LeMessagePackWriter.Serialize(new List<object?> { 312L, requestSeq });
        var payload = LeMessagePackWriter.Serialize(new List<object?> { new List<object?> { (long)region }, new List<object?> { 0L }, sessionToken });
        // Frame: total length, then the length up to the end of the payload, both little-endian.
        var length = BitConverter.GetBytes((uint)(8 + header.Length + payload.Length));
        var body = length.Concat(length).Concat(header).Concat(payload).ToArray();
        PageSendRequest(uri, "POST", body, new Dictionary<string, string> { ["Content-Type"] = "application/octet-stream" });
        using var response = await RealmClient.PostAsync(uri, new ByteArrayContent(body));
        if (response.IsSuccessStatusCode)
            PageRespond("page-" + requestSeq, uri, await response.Content.ReadAsByteArrayAsync());
    }

    private void RaiseDevToolsEvent(string eventName, JObject parameters) =>
        GetDevToolsProtocolEventReceiver(eventName).Raise(this, parameters.ToString());
}
