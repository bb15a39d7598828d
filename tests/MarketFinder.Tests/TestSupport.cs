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
    /// <summary>
    /// For forms that are built but not shown: their awaits then go on without a message loop.
    /// </summary>
    public static void WithoutMessageLoop() => WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>
    /// Runs the form in its own message loop. tick runs on the UI thread every 100 ms, also inside
    /// modal dialogs, until it returns true or the time is up; then the form closes.
    /// </summary>
    public static void Run(Func<Form> createForm, Func<Form, bool> tick, int timeoutSeconds = 60)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = createForm();
            var started = DateTime.Now;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                try
                {
                    if (!tick(form) && (DateTime.Now - started).TotalSeconds < timeoutSeconds) return;
                }
                catch (Exception e)
                {
                    error = e;
                }
                timer.Stop();
                foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList()) open.Close();
                form.Close();
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error is not null) throw error;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}
