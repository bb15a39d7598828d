/*
 * Keeps a journal of market positions seen in map-state traffic on the rubens-realm pages shown in
 * a WebView2 control. It also holds the request templates needed to send such state requests
 * directly. Outgoing POST bodies are captured through WebResourceRequested and stored as per-realm
 * templates. Response bodies are fetched through DevTools in two steps: responseReceived records
 * the request id, and loadingFinished fetches the body and parses it. All shared state is guarded
 * by one lock, and any change to markets or realms is written to a JSON state file that is
 * restored on construction. StartAsync must run before any browser traffic is captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace WelteTix
{
    /// <summary>
    /// Holds all market and template state behind one lock and mirrors the markets and known realms
    /// to a JSON file next to the application data.
    /// </summary>
    internal sealed class MarketDataJournal
    {
        private readonly CoreWebView2 webView;
        /// <summary>
        /// Guards every collection and the latest-template fields below, because the WebView2 event
        /// handlers and the public callers may touch them concurrently.
        /// </summary>
        private readonly object sync = new object();
        private readonly string journalRoot;
        /// <summary>
        /// Realm numbers known from saved state, captured traffic, derived templates or found
        /// markets; GetAvailableDirectRealms and the saved "realms" array are built from it.
        /// </summary>
        private readonly HashSet<int> rememberedRealms = new HashSet<int>();
        /// <summary>
        /// Keyed by "K:X:Y", so the same position seen again replaces the entry instead of adding a
        /// duplicate.
        /// </summary>
        private readonly Dictionary<string, MarketPoint> markets = new Dictionary<string, MarketPoint>();
        /// <summary>
        /// Maps a DevTools requestId to its URL between Network.responseReceived and
        /// Network.loadingFinished; the entry is removed when the body is fetched.
        /// </summary>
        private readonly Dictionary<string, string> stateUpdateIds = new Dictionary<string, string>();
        private readonly Dictionary<string, string> latestStateHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One captured request body, URL and header set per realm, which TryBuildDirectStateUpdate
        /// rewrites to query other regions.
        /// </summary>
        private readonly Dictionary<int, RealmStateTemplate> realmStateTemplates = new Dictionary<int, RealmStateTemplate>();
        /// <summary>
        /// Shared by browser-fetched and direct responses through Interlocked.Increment, so both
        /// kinds draw from one rising number sequence.
        /// </summary>
        private int stateUpdateCounter;
        private CoreWebView2DevToolsProtocolEventReceiver? stateUpdateReceiver;
        private CoreWebView2DevToolsProtocolEventReceiver? loadingFinishedReceiver;
        private readonly string statePath;
        private int stateInputCounter;
        private byte[]? latestStateTemplate;
        private string? latestStateUrl;
        private int latestStateRealm;
        /// <summary>
        /// Highest sequence number seen in captured requests; each direct request takes the next
        /// value so it never reuses one the browser has sent.
        /// </summary>
        private long maxObservedSeq;
        private const int MarketTypeCode = 400;
        /// <summary>
        /// Time, realm and region list of the last state command the page itself sent, used by the
        /// freshness and nearness checks.
        /// </summary>
        private DateTime lastBrowserStateAt = DateTime.MinValue;
        private readonly List<int> lastBrowserStateRegions = new List<int>();
        private int lastBrowserStateRealm;

        public MarketDataJournal(CoreWebView2 webView, string journalRoot)
        {
            this.webView = webView ?? throw new ArgumentNullException(nameof(webView));
            this.journalRoot = journalRoot ?? throw new ArgumentNullException(nameof(journalRoot));
            // The state file sits two levels above journalRoot; for example journalRoot
            // C:\app\data\journal gives C:\app\MarketFinder.state.json, and without such ancestors
            // it falls back to the application base directory.
            string basePath = Directory.GetParent(this.journalRoot)?.Parent?.FullName
                              ?? AppDomain.CurrentDomain.BaseDirectory;
            this.statePath = Path.Combine(basePath, "MarketFinder.state.json");
            // Restored here, before StartAsync, so saved markets and realms are available before
            // any traffic arrives.
            this.LoadPersistentState();
        }

        /// <summary>
        /// Registers capture of request bodies and response bodies; Network.enable must be called
        /// before the DevTools event receivers deliver anything.
        /// </summary>
        public async Task StartAsync()
        {
            Directory.CreateDirectory(this.journalRoot);
            Directory.CreateDirectory(Path.Combine(this.journalRoot, "state-updates"));
            Directory.CreateDirectory(Path.Combine(this.journalRoot, "state-inputs"));
            Directory.CreateDirectory(Path.Combine(this.journalRoot, "search-results"));
            // Without this filter WebResourceRequested is not raised for these URLs, so no request
            // templates would be captured.
            this.webView.AddWebResourceRequestedFilter(
                "*totalbattle.com/rubens-realm*",
                CoreWebView2WebResourceContext.All);
            this.webView.WebResourceRequested += this.BrowserStateInputRequested;
            await this.webView.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            // responseReceived only stores the requestId and URL; the body is not ready until
            // loadingFinished, which is handled by StateUpdateReady.
            this.stateUpdateReceiver = this.webView.GetDevToolsProtocolEventReceiver(
                "Network.responseReceived");
            this.stateUpdateReceiver.DevToolsProtocolEventReceived += this.StateUpdateReceived;
            this.loadingFinishedReceiver = this.webView.GetDevToolsProtocolEventReceiver(
                "Network.loadingFinished");
            this.loadingFinishedReceiver.DevToolsProtocolEventReceived += this.StateUpdateReady;
        }

        /// <summary>
        /// Compiled to no call at all outside DEBUG builds, like the two helpers below.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void EnsureLogFile(string name)
        {
            try
            {
                string path = Path.Combine(this.journalRoot, name);
                if (!File.Exists(path))
                    File.WriteAllText(path, string.Empty);
            }
            catch
            {
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void AppendDiagnosticText(string path, string value)
        {
            File.AppendAllText(path, value);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void WriteDiagnosticBytes(string path, byte[] value)
        {
            File.WriteAllBytes(path, value);
        }

        /// <summary>
        /// Returns a snapshot copy, newest SeenAt first, then ordered by realm and position, so
        /// callers can enumerate it without holding the lock.
        /// </summary>
        public List<MarketPoint> GetMarkets()
        {
            lock (this.sync)
                return this.markets.Values
                    .OrderByDescending(m => m.SeenAt)
                    .ThenBy(m => m.K)
                    .ThenBy(m => m.X)
                    .ThenBy(m => m.Y)
                    .ToList();
        }

        /// <summary>
        /// Saves outside the lock; SavePersistentState takes the lock itself only while building
        /// the JSON.
        /// </summary>
        public void ClearMarkets()
        {
            lock (this.sync)
            {
                this.markets.Clear();
            }
            this.SavePersistentState();
        }

        /// <summary>
        /// Forgets every captured template and realm, including those implied by saved markets in
        /// the file, but keeps the market entries; the next save rebuilds "realms" from the
        /// remaining markets.
        /// </summary>
        public void ClearDirectRealms()
        {
            lock (this.sync)
            {
                this.realmStateTemplates.Clear();
                this.rememberedRealms.Clear();
                this.latestStateTemplate = null;
                this.latestStateUrl = null;
                this.latestStateRealm = 0;
                this.latestStateHeaders.Clear();
                this.lastBrowserStateAt = DateTime.MinValue;
                this.lastBrowserStateRealm = 0;
                this.lastBrowserStateRegions.Clear();
            }
            this.SavePersistentState();
        }

        /// <summary>
        /// Adds a manual marker unless that position is already recorded; x and y must lie within
        /// 0..5000 and k must be positive.
        /// </summary>
        public void AddTestMarket(int k, int x, int y)
        {
            if (k <= 0)
                throw new ArgumentOutOfRangeException(nameof(k));
            if (x < 0 || x > 5000)
                throw new ArgumentOutOfRangeException(nameof(x));
            if (y < 0 || y > 5000)
                throw new ArgumentOutOfRangeException(nameof(y));

            lock (this.sync)
            {
                string key = k + ":" + x + ":" + y;
                if (this.markets.ContainsKey(key))
                    return;

                this.markets[key] = new MarketPoint
                {
                    ObjectId = -DateTime.UtcNow.Ticks,
                    K = k,
                    X = x,
                    Y = y,
                    TypeCode = MarketTypeCode,
                    SourceOperation = 0,
                    SourceFile = "TEST",
                    SeenAt = DateTime.UtcNow,
                    IsReference = false
                };
                this.rememberedRealms.Add(k);
            }
            this.SavePersistentState();
        }

        /// <summary>
        /// Reads the main file, or the .bak file when the main one is missing or cannot be parsed
        /// as JSON; every failure leaves the journal empty instead of throwing.
        /// </summary>
        private void LoadPersistentState()
        {
            try
            {
                string currentPath = this.statePath;
                string backupPath = this.statePath + ".bak";
                if (!File.Exists(currentPath))
                {
                    if (!File.Exists(backupPath))
                        return;
                    currentPath = backupPath;
                }

                JObject root;
                try
                {
                    root = JObject.Parse(File.ReadAllText(currentPath, Encoding.UTF8));
                }
                catch
                {
                    // Falls back to the backup only if it exists and was not the file that just
                    // failed to parse.
                    if (!File.Exists(backupPath) ||
                        string.Equals(currentPath, backupPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    root = JObject.Parse(File.ReadAllText(backupPath, Encoding.UTF8));
                }

                lock (this.sync)
                {
                    if (root["realms"] is JArray savedRealms)
                    {
                        // Entries that are null, non-numeric or not positive are skipped, and
                        // repeats collapse through Distinct.
                        foreach (int realm in savedRealms
                                     .Select(v => (int?)v)
                                     .Where(v => v.HasValue && v.Value > 0)
                                     .Select(v => v!.Value)
                                     .Distinct())
                        {
                            this.rememberedRealms.Add(realm);
                        }
                    }

                    if (root["markets"] is JArray savedMarkets)
                    {
                        foreach (JObject item in savedMarkets.OfType<JObject>())
                        {
                            // Rows missing k, x or y get sentinels that the check below rejects,
                            // so only complete positions are restored; the other fields fall back
                            // to defaults.
                            int realm = (int?)item["k"] ?? 0;
                            int x = (int?)item["x"] ?? -1;
                            int y = (int?)item["y"] ?? -1;
                            if (realm <= 0 || x < 0 || y < 0)
                                continue;
                            var point = new MarketPoint
                            {
                                ObjectId = (long?)item["objectId"] ?? 0L,
                                K = realm,
                                X = x,
                                Y = y,
                                TypeCode = (int?)item["typeCode"] ?? MarketTypeCode,
                                SourceOperation = (int?)item["sourceOperation"] ?? 0,
                                SourceFile = (string?)item["sourceFile"] ?? "STATE",
                                SeenAt = (DateTime?)item["seenAt"] ?? DateTime.Now,
                                IsReference = (bool?)item["isReference"] ?? false
                            };
                            this.markets[realm + ":" + x + ":" + y] = point;
                            this.rememberedRealms.Add(realm);
                        }
                    }
                }
            }
            catch
            {
                // Keep the live scanner usable even if old saved data is corrupt.
            }
        }

        /// <summary>
        /// Builds the JSON under the lock, then writes it outside the lock through a temporary
        /// file, so a failed write leaves the previous file or its .bak copy readable.
        /// </summary>
        private void SavePersistentState()
        {
            try
            {
                JObject root;
                lock (this.sync)
                {
                    // The saved realm list joins remembered realms, template realms and market
                    // realms, so a realm known only from a template still survives a restart.
                    var realms = new JArray(
                        this.rememberedRealms
                            .Concat(this.realmStateTemplates.Keys)
                            .Concat(this.markets.Values.Select(m => m.K))
                            .Where(k => k > 0)
                            .Distinct()
                            .OrderBy(k => k));
                    var markets = new JArray();
                    foreach (MarketPoint point in this.markets.Values
                                 .OrderByDescending(m => m.SeenAt)
                                 .ThenBy(m => m.K)
                                 .ThenBy(m => m.X)
                                 .ThenBy(m => m.Y))
                    {
                        markets.Add(new JObject
                        {
                            ["objectId"] = point.ObjectId,
                            ["k"] = point.K,
                            ["x"] = point.X,
                            ["y"] = point.Y,
                            ["typeCode"] = point.TypeCode,
                            ["sourceOperation"] = point.SourceOperation,
                            ["sourceFile"] = point.SourceFile ?? string.Empty,
                            ["seenAt"] = point.SeenAt,
                            ["isReference"] = point.IsReference
                        });
                    }
                    root = new JObject
                    {
                        ["version"] = 1,
                        ["realms"] = realms,
                        ["markets"] = markets
                    };
                }

                string? directory = Path.GetDirectoryName(this.statePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                string temporaryPath = this.statePath + ".tmp";
                string backupPath = this.statePath + ".bak";
                // The complete new content goes to .tmp first; the live file is only replaced
                // after this write succeeded.
                File.WriteAllText(temporaryPath, root.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                if (File.Exists(this.statePath))
                {
                    try
                    {
                        // The previous file is copied to .bak before it is deleted, so a failure
                        // between Delete and Move still leaves one readable copy.
                        File.Copy(this.statePath, backupPath, overwrite: true);
                    }
                    catch
                    {
                    }
                    File.Delete(this.statePath);
                }
                File.Move(temporaryPath, this.statePath);
                try
                {
                    // After the move, .bak is refreshed to the new content, so both files usually
                    // match after a successful save.
                    File.Copy(this.statePath, backupPath, overwrite: true);
                }
                catch
                {
                }
            }
            catch
            {
                // Persistence failures must not stop the live scanner.
            }
        }

        /// <summary>
        /// True once a captured or selected template is longer than its 8-byte length prefix and
        /// has a realm parsed from its URL.
        /// </summary>
        public bool HasDirect312Template
        {
            get
            {
                lock (this.sync)
                    return this.latestStateTemplate != null &&
                           this.latestStateTemplate.Length > 8 &&
                           this.latestStateRealm > 0;
            }
        }

        public int CurrentDirectRealm
        {
            get
            {
                lock (this.sync)
                    return this.latestStateRealm;
            }
        }

        public DateTime LastNative312At
        {
            get
            {
                lock (this.sync)
                    return this.lastBrowserStateAt;
            }
        }

        /// <summary>
        /// Checks that the page's last state command was for this realm, is no older than
        /// notBefore, and asked for a region within regionTolerance grid steps of (x, y) on both
        /// axes.
        /// </summary>
        public bool IsLastBrowserStateNear(int realm, int x, int y, DateTime notBefore, int regionTolerance)
        {
            lock (this.sync)
            {
                if (realm <= 0 ||
                    this.lastBrowserStateRealm != realm ||
                    this.lastBrowserStateAt < notBefore)
                    return false;

                if (this.lastBrowserStateRegions.Count == 0)
                    return false;

                // Regions form a 50 by 50 grid of 20-unit cells, with each axis clamped to 0..49;
                // for example x 415 and y 230 give 20 + 11 * 50 = 570.
                int centerRegion = Math.Max(0, Math.Min(49, x / 20)) +
                                   (Math.Max(0, Math.Min(49, y / 20)) * 50);
                int tolerance = Math.Max(0, regionTolerance);
                foreach (int region in this.lastBrowserStateRegions)
                {
                    // Region 570 splits back into column 570 % 50 = 20 and row 570 / 50 = 11 for
                    // the comparison with the center cell.
                    int regionX = region % 50;
                    int regionY = region / 50;
                    if (Math.Abs(regionX - (centerRegion % 50)) <= tolerance &&
                        Math.Abs(regionY - (centerRegion / 50)) <= tolerance)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasFreshBrowserStateForRealm(int realm, DateTime notBefore)
        {
            lock (this.sync)
                return IsFreshRealmState(
                    this.lastBrowserStateRealm,
                    this.lastBrowserStateAt,
                    realm,
                    notBefore);
        }

        /// <summary>
        /// A requested realm of zero or below is never fresh, and observedAt equal to notBefore
        /// still counts as fresh.
        /// </summary>
        internal static bool IsFreshRealmState(
            int observedRealm,
            DateTime observedAt,
            int requestedRealm,
            DateTime notBefore)
        {
            return requestedRealm > 0 &&
                   observedRealm == requestedRealm &&
                   observedAt >= notBefore;
        }

        public List<int> GetAvailableDirectRealms()
        {
            lock (this.sync)
                return this.rememberedRealms
                    .Concat(this.realmStateTemplates.Keys)
                    .Distinct()
                    .OrderBy(k => k)
                    .ToList();
        }

        /// <summary>
        /// Same validity test as TrySelectDirectStateTemplate uses for a stored template: positive
        /// realm, body longer than 8 bytes and a non-blank URL.
        /// </summary>
        public bool HasDirectStateTemplate(int realm)
        {
            lock (this.sync)
                return realm > 0 &&
                       this.realmStateTemplates.TryGetValue(realm, out var template) &&
                       template.Body != null &&
                       template.Body.Length > 8 &&
                       !string.IsNullOrWhiteSpace(template.Url);
        }

        /// <summary>
        /// Makes the given realm the current direct target. If no usable template is stored for it,
        /// one is derived from the latest captured body and headers by swapping the realm digits in
        /// the URL, and kept for later calls.
        /// </summary>
        public bool TrySelectDirectStateTemplate(int realm)
        {
            lock (this.sync)
            {
                if (realm <= 0)
                    return false;

                RealmStateTemplate? template;
                if (!this.realmStateTemplates.TryGetValue(realm, out template) ||
                    template.Body == null ||
                    template.Body.Length <= 8 ||
                    string.IsNullOrWhiteSpace(template.Url))
                {
                    if (this.latestStateTemplate == null ||
                        this.latestStateTemplate.Length <= 8 ||
                        string.IsNullOrWhiteSpace(this.latestStateUrl))
                    {
                        return false;
                    }

                    // For example ".../rubens-realm12/..." with realm 34 becomes
                    // ".../rubens-realm34/..."; a URL without digits after the marker yields null
                    // and selection fails.
                    string derivedUrl = MarketDataJournal.ReplaceRealmInUrl(this.latestStateUrl, realm);
                    if (string.IsNullOrWhiteSpace(derivedUrl))
                        return false;

                    template = new RealmStateTemplate
                    {
                        Realm = realm,
                        Body = (byte[])this.latestStateTemplate.Clone(),
                        Url = derivedUrl,
                        Headers = new Dictionary<string, string>(
                            this.latestStateHeaders,
                            StringComparer.OrdinalIgnoreCase),
                        SeenAt = DateTime.Now
                    };
                    this.realmStateTemplates[realm] = template;
                    this.rememberedRealms.Add(realm);
                }

                // The latest fields are overwritten from the template, so CurrentDirectRealm and
                // GetDirectStateHeaders() follow the selected realm from now on.
                this.latestStateTemplate = (byte[])template.Body.Clone();
                this.latestStateUrl = template.Url;
                this.latestStateRealm = realm;
                this.latestStateHeaders.Clear();
                if (template.Headers != null)
                {
                    foreach (KeyValuePair<string, string> pair in template.Headers)
                        this.latestStateHeaders[pair.Key] = pair.Value;
                }
                return true;
            }
        }

        public void LogCoordinateInput(int k, int x, int y, string source)
        {
            try
            {
                var row = new JObject
                {
                    ["ts"] = DateTime.Now.ToString("O"),
                    ["K"] = k,
                    ["X"] = x,
                    ["Y"] = y,
                    ["source"] = string.IsNullOrWhiteSpace(source) ? "manual" : source,
                    ["currentRubensRealm"] = this.CurrentDirectRealm,
                    ["maxObservedSeq"] = this.maxObservedSeq
                };
            }
            catch
            {
            }
        }

        public void LogSearchBatch(int realm, IList<int> regionIds, long seq, string url)
        {
            try
            {
                var regions = new JArray();
                var centers = new JArray();
                if (regionIds != null)
                {
                    foreach (int region in regionIds)
                    {
                        regions.Add(region);
                        // Region ids are turned back into the center point of their 20-unit cell;
                        // region 570 gives X 20 * 20 + 10 = 410 and Y 11 * 20 + 10 = 230.
                        int regionX = region % 50;
                        int regionY = region / 50;
                        centers.Add(new JObject
                        {
                            ["regionId"] = region,
                            ["K"] = realm,
                            ["X"] = regionX * 20 + 10,
                            ["Y"] = regionY * 20 + 10
                        });
                    }
                }

                var row = new JObject
                {
                    ["ts"] = DateTime.Now.ToString("O"),
                    ["realm"] = realm,
                    ["seq"] = seq,
                    ["url"] = url ?? string.Empty,
                    ["regionIds"] = regions,
                    ["regionCenters"] = centers
                };
            }
            catch
            {
            }
        }

        public Dictionary<string, string> GetDirectStateHeaders()
        {
            return this.GetDirectStateHeaders(this.CurrentDirectRealm);
        }

        /// <summary>
        /// Prefers the headers stored with that realm's template and otherwise returns the latest
        /// captured headers; either way the caller gets a new case-insensitive copy.
        /// </summary>
        public Dictionary<string, string> GetDirectStateHeaders(int realm)
        {
            lock (this.sync)
            {
                RealmStateTemplate? template;
                if (this.realmStateTemplates.TryGetValue(realm, out template) &&
                    template.Headers != null)
                {
                    return new Dictionary<string, string>(template.Headers, StringComparer.OrdinalIgnoreCase);
                }
                return new Dictionary<string, string>(this.latestStateHeaders, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Parses a response obtained by a direct request, merges its market-type points, and
        /// returns how many there were; any exception results in 0.
        /// </summary>
        public int AcceptDirectStateUpdate(byte[] bytes, string url, long seq, IList<int> regionIds)
        {
            if (bytes == null)
                bytes = new byte[0];

            try
            {
                int fileNumber = System.Threading.Interlocked.Increment(ref this.stateUpdateCounter);
                // The file name is built only for MarketStateExtractor.Extract; nothing is written
                // to that path here.
                string fileName = fileNumber.ToString("D8") + "_DIRECT_seq" + seq + ".dat";
                List<MarketPoint> points = MarketStateExtractor.Extract(bytes, fileName);
                lock (this.sync)
                {
                    foreach (MarketPoint point in points)
                    {
                        if (point.TypeCode != MarketDataJournal.MarketTypeCode)
                            continue;
                        string key = point.K + ":" + point.X + ":" + point.Y;
                        MarketPoint oldPoint;
                        // Keeping the earlier SeenAt keeps a known market at its first-seen time,
                        // so GetMarkets orders by first sighting rather than by the latest
                        // refresh.
                        if (this.markets.TryGetValue(key, out oldPoint))
                            point.SeenAt = oldPoint.SeenAt;
                        this.markets[key] = point;
                        this.rememberedRealms.Add(point.K);
                    }
                }

                // Saves only when a market-type point arrived, so responses without markets cause
                // no file write.
                if (points.Any(point => point.TypeCode == MarketDataJournal.MarketTypeCode))
                    this.SavePersistentState();

                var row = new JObject
                {
                    ["ts"] = DateTime.Now.ToString("O"),
                    ["mode"] = "direct_state_update",
                    ["url"] = url ?? string.Empty,
                    ["seq"] = seq,
                    ["size"] = bytes.Length,
                    ["regions"] = new JArray(regionIds ?? new List<int>()),
                    ["marketsFoundInResponse"] = points.Count
                };
                return points.Count(point => point.TypeCode == MarketDataJournal.MarketTypeCode);
            }
            catch
            {
                return 0;
            }
        }

        public bool TryBuildDirectStateUpdate(List<int> regionIds, out string url, out byte[] body, out long seq, out int realm)
        {
            return this.TryBuildDirectStateUpdate(this.CurrentDirectRealm, regionIds, out url, out body, out seq, out realm);
        }

        /// <summary>
        /// Rewrites the stored template for requestedRealm to ask for the given regions. The body
        /// is an 8-byte prefix followed by MessagePack values; the first is a command header with
        /// the sequence at index 1, and the second holds parallel lists of region ids and zeros.
        /// </summary>
        public bool TryBuildDirectStateUpdate(int requestedRealm, List<int> regionIds, out string url, out byte[] body, out long seq, out int realm)
        {
            url = null;
            body = null;
            seq = 0;
            realm = 0;
            if (regionIds == null || regionIds.Count == 0)
                return false;

            byte[] template;
            RealmStateTemplate templateForRealm;
            lock (this.sync)
            {
                // The template is cloned and the sequence reserved under the lock, so the rewrite
                // below runs without the lock and cannot change the stored bytes.
                if (requestedRealm <= 0 || !this.realmStateTemplates.TryGetValue(requestedRealm, out templateForRealm) ||
                    templateForRealm.Body == null || templateForRealm.Body.Length <= 8 ||
                    string.IsNullOrWhiteSpace(templateForRealm.Url))
                    return false;
                template = (byte[])templateForRealm.Body.Clone();
                url = templateForRealm.Url;
                realm = templateForRealm.Realm;
                // Pre-increment reserves a sequence above any value observed or handed out so far;
                // for example after 41 the request uses 42 and the next one 43.
                seq = ++this.maxObservedSeq;
            }

            try
            {
                // Decoding starts after the 8-byte prefix, which is rebuilt below rather than
                // kept.
                var reader = new LeMessagePackReader(template, 8);
                var packets = new List<object>();
                while (!reader.End)
                    packets.Add(reader.ReadValue());
                if (packets.Count < 2)
                    return false;

                var commandHeader = packets[0] as List<object>;
                var payload = packets[1] as List<object>;
                // Only a template whose first packet starts with StateCommand can be rewritten;
                // any other captured body is refused.
                if (commandHeader == null || commandHeader.Count < 2 || ToLong(commandHeader[0]) != StateInputInspector.StateCommand)
                    return false;
                if (payload == null || payload.Count < 2)
                    return false;

                commandHeader[1] = seq;
                var coordinates = new List<object>();
                var zeros = new List<object>();
                foreach (int region in regionIds)
                {
                    // Ids outside the 50 by 50 grid (0..2499) are dropped, and if none remain the
                    // request is not built.
                    if (region < 0 || region >= 2500)
                        continue;
                    coordinates.Add((long)region);
                    zeros.Add(0L);
                }
                if (coordinates.Count == 0)
                    return false;

                payload[0] = coordinates;
                payload[1] = zeros;

                var packetBodies = new List<byte[]>();
                int stateSize = 0;
                foreach (object packet in packets)
                {
                    var data = LeMessagePackWriter.Serialize(packet);
                    packetBodies.Add(data);
                    stateSize += data.Length;
                }

                // The prefix holds two little-endian uint32 values: the total length and the end
                // of the first two packets. For packets of 5, 12 and 10 bytes, total = 8 + 27 = 35
                // and firstHeader = 8 + 5 + 12 = 25.
                int firstHeader = 8 + packetBodies[0].Length + packetBodies[1].Length;
                int total = 8 + stateSize;
                body = new byte[total];
                WriteUInt32LE(body, 0, (uint)total);
                WriteUInt32LE(body, 4, (uint)firstHeader);
                int offset = 8;
                foreach (byte[] data in packetBodies)
                {
                    Buffer.BlockCopy(data, 0, body, offset, data.Length);
                    offset += data.Length;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Values Convert.ToInt64 cannot handle become 0 instead of throwing.
        /// </summary>
        private static long ToLong(object value)
        {
            try { return Convert.ToInt64(value); } catch { return 0; }
        }

        /// <summary>
        /// Reads the digits right after "rubens-realm"; no digits, or a number too large for int,
        /// makes TryParse fail and yields 0.
        /// </summary>
        private static int ParseRealmFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return 0;

            const string marker = "rubens-realm";
            int start = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return 0;

            start += marker.Length;
            int end = start;
            while (end < url.Length && char.IsDigit(url[end]))
                end++;

            int realm;
            return int.TryParse(url.Substring(start, end - start), out realm) ? realm : 0;
        }

        /// <summary>
        /// Unlike ParseRealmFromUrl, it returns null rather than a value when the marker or its
        /// digits are missing, and replaces only the first occurrence.
        /// </summary>
        internal static string ReplaceRealmInUrl(string url, int realm)
        {
            if (string.IsNullOrWhiteSpace(url) || realm <= 0)
                return null;

            const string marker = "rubens-realm";
            int start = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;

            start += marker.Length;
            int end = start;
            while (end < url.Length && char.IsDigit(url[end]))
                end++;
            if (end == start)
                return null;

            return url.Substring(0, start) + realm + url.Substring(end);
        }

        /// <summary>
        /// Writes the lowest byte first, so 35 becomes the bytes 35, 0, 0, 0.
        /// </summary>
        private static void WriteUInt32LE(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
            buffer[offset + 2] = (byte)((value >> 16) & 0xff);
            buffer[offset + 3] = (byte)((value >> 24) & 0xff);
        }

        /// <summary>
        /// Copies each POST body bound for a rubens-realm URL, records its sequence, and for a
        /// state command stores it as the latest template and as that realm's template. All
        /// failures are swallowed so the page's own request is not disturbed.
        /// </summary>
        private void BrowserStateInputRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (e.Request == null || e.Request.Content == null)
                    return;
                string url = e.Request.Uri ?? string.Empty;
                if (url.IndexOf("totalbattle.com/rubens-realm", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                if (!string.Equals(e.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
                    return;

                var stream = e.Request.Content;
                byte[] body;
                long originalPosition = 0;
                bool canSeek = stream.CanSeek;
                // The stream is rewound for the copy and put back to its old position afterwards,
                // so WebView2 can still send the full body.
                if (canSeek)
                {
                    originalPosition = stream.Position;
                    stream.Position = 0;
                }

                try
                {
                    using (var copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        body = copy.ToArray();
                    }
                }
                finally
                {
                    if (canSeek)
                    {
                        try { stream.Position = originalPosition; } catch { }
                    }
                }

                if (body.Length == 0)
                    return;

                int fileNumber = System.Threading.Interlocked.Increment(ref this.stateInputCounter);
                string fileName = fileNumber.ToString("D8") + "_REQUEST.dat";

                StateInputInfo info = StateInputInspector.Inspect(body);

                lock (this.sync)
                {
                    // The sequence is raised from every captured command, not only state commands,
                    // so direct requests stay above anything the page has sent.
                    if (info.Seq.HasValue && info.Seq.Value > this.maxObservedSeq)
                        this.maxObservedSeq = info.Seq.Value;
                    if (info.Command == StateInputInspector.StateCommand)
                    {
                        this.lastBrowserStateAt = DateTime.Now;
                        // Realm 0 here means the URL carried no realm number; such a capture still
                        // updates the latest template but is not stored per realm.
                        this.lastBrowserStateRealm = ParseRealmFromUrl(url);
                        this.lastBrowserStateRegions.Clear();
                        this.lastBrowserStateRegions.AddRange(info.RegionIds);
                        this.latestStateTemplate = (byte[])body.Clone();
                        this.latestStateUrl = url;
                        this.latestStateRealm = ParseRealmFromUrl(url);
                        this.latestStateHeaders.Clear();
                        // Only these request headers are kept for later replay; missing or failing
                        // headers are skipped one by one.
                        string[] headerNames = new[]
                        {
                            "Accept",
                            "Content-Type",
                            "Origin",
                            "Referer",
                            "User-Agent",
                            "Accept-Language"
                        };
                        foreach (string headerName in headerNames)
                        {
                            try
                            {
                                string headerValue = e.Request.Headers.GetHeader(headerName);
                                if (!string.IsNullOrWhiteSpace(headerValue))
                                    this.latestStateHeaders[headerName] = headerValue;
                            }
                            catch
                            {
                            }
                        }
                        if (this.latestStateRealm > 0)
                        {
                            this.rememberedRealms.Add(this.latestStateRealm);
                            this.realmStateTemplates[this.latestStateRealm] = new RealmStateTemplate
                            {
                                Realm = this.latestStateRealm,
                                Body = (byte[])body.Clone(),
                                Url = url,
                                Headers = new Dictionary<string, string>(this.latestStateHeaders, StringComparer.OrdinalIgnoreCase),
                                SeenAt = DateTime.Now
                            };
                            // Called while the lock is held; this works because Monitor locks are
                            // reentrant for the same thread.
                            this.SavePersistentState();
                        }
                    }
                }

                var coordCells = new JArray();
                foreach (RequestCoord coord in info.Coordinates)
                    coordCells.Add(new JArray(coord.K, coord.X, coord.Y));

                var row = new JObject
                {
                    ["ts"] = DateTime.Now.ToString("O"),
                    ["url"] = url,
                    ["method"] = e.Request.Method,
                    ["file"] = fileName,
                    ["size"] = body.Length,
                    ["command"] = info.Command.HasValue ? (JToken)info.Command.Value : JValue.CreateNull(),
                    ["seq"] = info.Seq.HasValue ? (JToken)info.Seq.Value : JValue.CreateNull(),
                    ["coords"] = coordCells
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only records the request id and URL of rubens-realm responses; the body cannot be read
        /// until loading has finished.
        /// </summary>
        private void StateUpdateReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            try
            {
                JObject payload = JObject.Parse(e.ParameterObjectAsJson);
                var response = payload["response"] as JObject;
                if (response == null)
                    return;

                string url = (string?)response["url"] ?? string.Empty;
                if (url.IndexOf("totalbattle.com/rubens-realm", StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                string requestId = (string?)payload["requestId"] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(requestId))
                    return;

                lock (this.sync)
                    this.stateUpdateIds[requestId] = url;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches and parses the body of a response recorded by StateUpdateReceived. As an async
        /// void handler, it catches every exception itself, since nothing else could observe one.
        /// </summary>
        private async void StateUpdateReady(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            string requestId;
            try
            {
                JObject loading = JObject.Parse(e.ParameterObjectAsJson);
                requestId = (string?)loading["requestId"] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(requestId))
                    return;

                string? url;
                lock (this.sync)
                {
                    // Removing the id under the lock means each response is processed once, and
                    // responses never announced by StateUpdateReceived are ignored.
                    if (!this.stateUpdateIds.TryGetValue(requestId, out url))
                        return;
                    this.stateUpdateIds.Remove(requestId);
                }

                string responseJson = await this.webView.CallDevToolsProtocolMethodAsync(
                    "Network.getResponseBody",
                    "{\"requestId\":\"" + EscapeJson(requestId) + "\"}");
                JObject bodyPayload = JObject.Parse(responseJson);
                string body = (string?)bodyPayload["body"] ?? string.Empty;
                bool isBase64 = (bool?)bodyPayload["base64Encoded"] ?? false;
                byte[] bytes = isBase64
                    ? Convert.FromBase64String(body)
                    : Encoding.GetEncoding(28591).GetBytes(body);

                int fileNumber = System.Threading.Interlocked.Increment(ref this.stateUpdateCounter);
                string safeRequestId = MakeSafeFileName(requestId);
                string fileName = fileNumber.ToString("D8") + "_" + safeRequestId + ".dat";
                // filePath is not written here; only fileName is passed on to the extractor.
                string filePath = Path.Combine(this.journalRoot, "state-updates", fileName);
                List<MarketPoint> points = MarketStateExtractor.Extract(bytes, fileName);

                if (points.Count == 0)
                    return;

                lock (this.sync)
                {
                    foreach (MarketPoint point in points)
                    {
                        if (point.TypeCode != MarketDataJournal.MarketTypeCode)
                            continue;
                        // IsReference is recomputed for every update, so only these three exact
                        // positions are flagged, regardless of any earlier value.
                        point.IsReference =
                            (point.K == 87 && point.X == 766 && point.Y == 192) ||
                            (point.K == 84 && point.X == 885 && point.Y == 367) ||
                            (point.K == 81 && point.X == 787 && point.Y == 267);
                        string key = point.K + ":" + point.X + ":" + point.Y;
                        MarketPoint oldPoint;
                        if (this.markets.TryGetValue(key, out oldPoint))
                            point.SeenAt = oldPoint.SeenAt;
                        this.markets[key] = point;
                        this.rememberedRealms.Add(point.K);
                    }
                }

                if (points.Any(point => point.TypeCode == MarketDataJournal.MarketTypeCode))
                    this.SavePersistentState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; reversing the order would double the
        /// backslashes added for the quotes.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Besides the platform's invalid file-name characters, '.' and ':' also become '_', so for
        /// example "1234.56" becomes "1234_56".
        /// </summary>
        private static string MakeSafeFileName(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char ch in invalid)
                value = value.Replace(ch, '_');
            return value.Replace('.', '_').Replace(':', '_');
        }
    }
}
