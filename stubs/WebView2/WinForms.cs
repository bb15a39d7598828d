// Stand-in for the WebView2 WinForms control (see Core.cs): a blank page that shows its address.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public sealed class CoreWebView2CreationProperties
{
}

public class WebView2 : Control, ISupportInitialize
{
    public bool AllowExternalDrop { get; set; } = true;
    public CoreWebView2CreationProperties? CreationProperties { get; set; }
    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public double ZoomFactor { get; set; } = 1;

    /// <summary>
    /// Null until EnsureCoreWebView2Async has run.
    /// </summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

    /// <summary>
    /// This stub ignores the environment and raises the completion event synchronously; the real
    /// control creates its browser asynchronously from the given environment.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2();
            CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(true, null));
        }
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(DefaultBackgroundColor);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, new Point(8, 8), Color.Gray);
        base.OnPaint(e);
    }

    public void BeginInit()
    {
    }

    public void EndInit()
    {
    }
}
