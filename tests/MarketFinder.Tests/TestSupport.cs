using System.Net;
using System.Text;
using TorveLia.Licensing.Core;

// The gate, the language and the WinForms state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketFinder.Tests;

/// <summary>
/// The licence service's side for LicenseClient: a JSON reply per path, or no network at all.
/// </summary>
internal sealed class FakeLicenseService : HttpMessageHandler
{
    public Dictionary<string, (HttpStatusCode Status, string Json)> Replies { get; } = [];
    public List<(string Path, string Body)> Requests { get; } = [];
    public bool Offline { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Offline) throw new HttpRequestException("offline");
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        Requests.Add((path, await request.Content!.ReadAsStringAsync()));
        var (status, json) = Replies[path];
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

internal sealed class MemoryStorage : ISecureStorage
{
    public Dictionary<string, string> Values { get; } = [];

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(Values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        Values.Remove(key);
        return Task.CompletedTask;
    }
}

internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = [];

    /// <summary>
    /// Mono posts every WinForms await to the thread that built the first synchronization context,
    /// so one thread, started before any test, runs all windows; forms built elsewhere install none.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The first use of the type builds Mono's posting control, on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            WindowsFormsSynchronizationContext.AutoInstall = false;
            ready.Set();
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>
    /// Shows the form on the window thread. tick runs there every 100 ms, also inside modal
    /// dialogs, until it returns true or the time is up; then the dialogs close, and the form once
    /// none is left. A modal dialog must be opened outside tick (BeginInvoke), since a timer does
    /// not tick again while its handler runs.
    /// </summary>
    public static void Run(Func<Form> createForm, Func<Form, bool> tick, int timeoutSeconds = 60)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var form = createForm();
                var started = DateTime.Now;
                var finished = false;
                using var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (_, _) =>
                {
                    if (!finished)
                    {
                        // The form closes at a later tick, once a dialog closed now has left its loop.
                        try
                        {
                            finished = tick(form) || (DateTime.Now - started).TotalSeconds > timeoutSeconds;
                        }
                        catch (Exception e)
                        {
                            error = e;
                            finished = true;
                        }
                        return;
                    }
                    var dialogs = Application.OpenForms.Cast<Form>().Where(open => open != form).ToList();
                    dialogs.ForEach(dialog => dialog.Close());
                    if (dialogs.Count > 0) return;
                    timer.Stop();
                    form.Close();
                };
                timer.Start();
                form.ShowDialog();
            }
            catch (Exception e)
            {
                error ??= e;
            }
            done.Set();
        });
        done.Wait();
        if (error is not null) throw error;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}
