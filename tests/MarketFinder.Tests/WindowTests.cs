/*
 * Runs the main window through `Ui.Run`, which calls a check every 100 ms until it returns true,
 * and reads the window's private controls by reflection. The tests follow start-up from the
 * licence dialog to the loaded game. They cover a reload, a browser crash and opening the market
 * window, which moves the main window. The last test builds `Form1` without showing it and clicks
 * its menu items to get the not-ready messages.
 */
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using WelteTix;

namespace MarketFinder.Tests;

/// <summary>
/// The windows in their own message loop, against the stand-ins: the licence is pending, the
/// update server offers this build's version, the browser is the WebView2 stand-in.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// This title marks the point where the game page has loaded. Both browser tests wait for it.
    /// </summary>
    private const string Loaded = "Market Finder — game loaded";

    /// <summary>
    /// `Single` throws unless the window holds exactly one `MenuStrip`.
    /// </summary>
    private static MenuStrip Menu(Form form) => form.Controls.OfType<MenuStrip>().Single();

    [Fact]
    public void Start_checks_the_licence_asks_for_activation_then_opens_the_game()
    {
        string? dialogCode = null;
        string[] items = [];

        Ui.Run(() => new Form1(), form =>
        {
            if (Application.OpenForms.OfType<LicenseDialog>().FirstOrDefault() is { } dialog)
            {
                // The code is read before the dialog closes, because closing disposes its text
                // box.
                dialogCode = Ui.Field<TextBox>(dialog, "codeBox").Text;
                dialog.Close();
            }
            // The items are captured on every tick, so the last capture is the menu as it stood
            // when the title reached Loaded.
            items = Menu(form).Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
            return form.Text == Loaded;
        });

        Assert.Equal(MarketFinderLicenseGate.ActivationCode, dialogCode);
        Assert.Equal(["Refresh", "Markets", "Tokens left: —", "MarketFinder 1.4.0", "Waiting for linking in your account"], items);
    }

    [Fact]
    public void Browser_reloads_reports_failures_and_opens_the_markets_over_the_moved_window()
    {
        var step = 0;
        var titles = new List<string>();
        Rectangle? bounds = null;
        string? source = null;

        Ui.Run(() => new Form1(), form =>
        {
            Application.OpenForms.OfType<LicenseDialog>().FirstOrDefault()?.Close();
            // Waiting for Loaded only applies before step 0. After that the test changes the title
            // itself.
            if (form.Text != Loaded && step == 0) return false;
            // The market window opens on a later tick than the click. The main window's bounds are
            // read then, after it has moved.
            if (Application.OpenForms.OfType<MarketForm>().FirstOrDefault() is { } markets)
            {
                bounds = form.Bounds;
                markets.Close();
                return true;
            }
            switch (step++)
            {
                case 0:
                    source = Ui.Field<WebView2>(form, "webView21").CoreWebView2.Source;
                    // The title is cleared so the next capture shows that Refresh set Loaded again
                    // during the click.
                    form.Text = "";
                    Menu(form).Items[0].PerformClick();
                    titles.Add(form.Text);
                    // After `PageCrash` the title reports the browser failure at once, as the next
                    // capture shows.
                    Ui.Field<WebView2>(form, "webView21").CoreWebView2.PageCrash();
                    titles.Add(form.Text);
                    // This click returns within the tick, so the market window does not block it.
                    // The window is found on a later tick.
                    Menu(form).Items[1].PerformClick();
                    break;
            }
            return false;
        });

        Assert.Equal("https://totalbattle.com/ru/", source);
        Assert.Equal([Loaded, "Market Finder — browser failure: BrowserProcessExited"], titles);
        Assert.Equal(Form1.SearchBrowserBounds, bounds);
    }

    [Fact]
    public void Before_the_browser_is_ready_the_menu_says_so()
    {
        var messages = new List<string>();
        Form1? main = null;

        // The host is a plain form. `Form1` is built on the window thread but never shown, so its
        // browser never becomes ready.
        Ui.Run(() => new Form(), host =>
        {
            main ??= new Form1();
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "MessageBoxForm") is { } box)
            {
                messages.Add(Ui.Field<string>(box, "msgbox_text"));
                box.Close();
            }
            else if (messages.Count < 2)
            {
                // Refresh, then Markets.
                host.BeginInvoke(new Action(Menu(main).Items[messages.Count].PerformClick));
            }
            // The first posted click is Refresh (index 0) and the second is Markets (index 1). The
            // test ends once both message boxes have been read.
            return messages.Count == 2;
        }, timeoutSeconds: 20);

        Assert.Equal(["Browser is not ready yet.", "Browser is not ready yet."], messages);
    }
}
