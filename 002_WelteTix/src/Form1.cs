/*
 * Hosts the game page in an embedded WebView2 browser, with a menu bar for reloading, market
 * search, license status and token balance. Startup runs from the Shown event in a fixed order: an
 * update check that may end the app, a license refresh with one retry, an activation dialog if one
 * is still needed, and then browser creation. The initialization-completed handler configures the
 * browser, starts a market data journal and navigates to the game. Static license-gate and
 * language events refresh the menu texts and are detached when the form closes. The market command
 * moves the window to fixed bounds and then opens a modal market form that shares the journal and
 * the browser core.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaTia.Desktop.Localization;

namespace WelteTix;

public class Form1 : Form
{
    /// <summary>
    /// Browser profile folder under local application data. It is created just before the WebView2
    /// environment, so cookies and storage persist across restarts.
    /// </summary>
    private readonly string userDataFolder;
    private readonly UiLocalizer ui;
    private readonly ToolStripMenuItem licenseMenu;
    private readonly ToolStripMenuItem tokenMenu;
    /// <summary>
    /// Rebuilt on every language change, because the license texts use the UI language code mapped
    /// through LicenseDialog.MapLanguage.
    /// </summary>
    private LocalizationService licenseText;

    /// <summary>
    /// Set only after initialization succeeds. It stops a second initialization and gates the
    /// reload and market commands.
    /// </summary>
    private bool isWebViewReady = false;
    /// <summary>
    /// Created in the initialization-completed handler. It stays null if the browser fails to
    /// start, and the market command checks for that.
    /// </summary>
    private MarketDataJournal? marketDataJournal;
    private string? dataJournalFolder;

    private const string GameUrl = "https://totalbattle.com/ru/";

    private System.ComponentModel.IContainer? components = null;
    private MenuStrip menuStrip1 = null!;
    private ToolStripMenuItem обновитьToolStripMenuItem = null!;
    private ToolStripMenuItem биржиToolStripMenuItem = null!;
    private Microsoft.Web.WebView2.WinForms.WebView2 webView21 = null!;

    public Form1()
    {
        InitializeComponent();
        // Some Windows/IME/font combinations can draw the main menu items
        // rotated 90 degrees by the text service. Keep the application UI
        // upright and keep only the game browser view vertical.
        menuStrip1.Dock = DockStyle.Top;
        menuStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
        обновитьToolStripMenuItem.TextDirection = ToolStripTextDirection.Horizontal;
        биржиToolStripMenuItem.TextDirection = ToolStripTextDirection.Horizontal;
        ui = new UiLocalizer();
        licenseText = new LocalizationService(LicenseDialog.MapLanguage(ui.LanguageCode));
        tokenMenu = new ToolStripMenuItem
        {
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.Teal,
            TextDirection = ToolStripTextDirection.Horizontal
        };
        menuStrip1.Items.Add(tokenMenu);
        // This is a static event, so it may be raised off the UI thread (see TokenBalanceChanged).
        // It is removed in OnFormClosed so the static source stops referencing the form.
        MarketFinderLicenseGate.TokenBalanceChanged += TokenBalanceChanged;
        menuStrip1.Items.Add(new ToolStripLabel
        {
            Text = "MarketFinder " + (typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.DarkSlateBlue
        });
        licenseMenu = new ToolStripMenuItem
        {
            Font = new Font("Segoe UI", 9F),
            TextDirection = ToolStripTextDirection.Horizontal
        };
        licenseMenu.Click += LicenseMenu_Click;
        menuStrip1.Items.Add(licenseMenu);
        // Fills every menu text now. Later refreshes come from the LanguageChanged subscription on
        // the next line.
        ApplyLocalization();
        UiLocalizer.LanguageChanged += ApplyLocalization;
        // Any failure is ignored, and the icon loaded in InitializeComponent is kept.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        // Persist the game's cookies/localStorage across restarts.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveLia", "MarketFinder");
        userDataFolder = Path.Combine(root, "BrowserProfile");

        // Overrides the true value that InitializeComponent sets earlier.
        webView21.AllowExternalDrop = false;
        webView21.CoreWebView2InitializationCompleted += WebView21_CoreWebView2InitializationCompleted;
        Shown += Form1_Shown;
    }

    /// <summary>
    /// An accepted update returns before any license or browser work. The browser is created after
    /// the license step whether or not activation succeeded.
    /// </summary>
    private async void Form1_Shown(object? sender, EventArgs e)
    {
        if (await CheckForUpdateAsync())
        {
            return;
        }

        await RefreshLicenseWithRetryAsync();
        if (MarketFinderLicenseGate.RequiresActivation)
        {
            // closeWhenValidated: true lets the dialog close itself once a license validates. Its
            // result is not checked here.
            using var dialog = new LicenseDialog(ui.LanguageCode, closeWhenValidated: true);
            dialog.ShowDialog(this);
            UpdateLicenseMenu();
        }

        await InitializeWebView2Async();
    }

    /// <summary>
    /// Returns true only when an update was accepted and launched and the app is exiting. No
    /// update, a declined prompt, or any exception returns false, so startup continues.
    /// </summary>
    private async Task<bool> CheckForUpdateAsync()
    {
        try
        {
            // An assembly with no version is compared as 0.0.
            var available = await UpdateService.CheckAsync(typeof(Program).Assembly.GetName().Version ?? new Version(0, 0));
            if (available is null)
            {
                return false;
            }

            if (MessageBox.Show(this, ui.T("updateAvailable", available.Version),
                    ui.T("updateAvailableTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return false;
            }

            UseWaitCursor = true;
            Text = ui.T("updateDownloading", available.Version);
            await UpdateService.PrepareAndLaunchAsync(available);
            Close();
            Application.Exit();
            return true;
        }
        catch (Exception ex)
        {
            // Clears the wait cursor set before the download. The window title set there is left
            // unchanged.
            UseWaitCursor = false;
            MessageBox.Show(this, ui.T("updateError", ex.Message), ui.T("updateAvailableTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Makes at most two refreshes, 750 ms apart. It stops early once the gate reports an active
    /// license or a required activation, so only other states get the second attempt. The menu text
    /// is updated after each refresh.
    /// </summary>
    private async Task RefreshLicenseWithRetryAsync()
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            await MarketFinderLicenseGate.RefreshAsync();
            UpdateLicenseMenu();
            if (MarketFinderLicenseGate.IsActive || MarketFinderLicenseGate.RequiresActivation)
            {
                return;
            }

            if (attempt == 0)
            {
                await Task.Delay(750);
            }
        }
    }

    /// <summary>
    /// Called from the constructor and on each LanguageChanged event, and refreshes every localized
    /// menu text.
    /// </summary>
    private void ApplyLocalization()
    {
        try
        {
            обновитьToolStripMenuItem.Text = ui.T("refresh");
            биржиToolStripMenuItem.Text = ui.T("marketsMenu");
            licenseText = new LocalizationService(LicenseDialog.MapLanguage(ui.LanguageCode));
            UpdateLicenseMenu();
            UpdateTokenMenu();
        }
        catch
        {
            // Localization must not prevent the application form from opening.
        }
    }

    private void UpdateLicenseMenu()
    {
        var snapshot = MarketFinderLicenseGate.Snapshot;
        // Without a snapshot the menu shows the activation-required text; otherwise it shows the
        // localized license status.
        licenseMenu.Text = snapshot is null
            ? licenseText["ActivationRequired"]
            : licenseText.LicenseStatus(snapshot.Status);
        licenseMenu.ToolTipText = MarketFinderLicenseGate.ActivationCode;
    }

    private void UpdateTokenMenu()
    {
        // "0.#" keeps at most one decimal digit, so 12.34 shows as 12.3 and 12 shows as 12. A null
        // balance shows a dash.
        var balance = MarketFinderLicenseGate.TokenBalance is { } value
            ? value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
        tokenMenu.Text = ui.T("tokensRemaining", balance);
        tokenMenu.ToolTipText = tokenMenu.Text;
    }

    private void TokenBalanceChanged(decimal? balance)
    {
        if (IsDisposed) return;
        // Posts asynchronously to the UI thread when raised elsewhere. The balance argument is not
        // used, because UpdateTokenMenu reads the gate again.
        if (InvokeRequired) { BeginInvoke(new Action(UpdateTokenMenu)); return; }
        UpdateTokenMenu();
    }

    /// <summary>
    /// The dialog opens only if activation is still required after the refresh. Here it stays open
    /// after validation, because closeWhenValidated is false.
    /// </summary>
    private async void LicenseMenu_Click(object? sender, EventArgs e)
    {
        await RefreshLicenseWithRetryAsync();
        if (!MarketFinderLicenseGate.RequiresActivation)
        {
            return;
        }

        using var dialog = new LicenseDialog(ui.LanguageCode, closeWhenValidated: false);
        dialog.ShowDialog(this);
        UpdateLicenseMenu();
    }

    /// <summary>
    /// Errors from creating the environment or the control are shown and not rethrown.
    /// isWebViewReady then stays false, so the menu commands show the not-ready message.
    /// </summary>
    private async Task InitializeWebView2Async()
    {
        if (isWebViewReady)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(userDataFolder);
            // These Chromium flags turn on GPU and WebGL rendering and stop timers and rendering
            // from being throttled while the window is hidden or covered.
            var options = new CoreWebView2EnvironmentOptions(
                "--enable-gpu --enable-webgl --ignore-gpu-blocklist " +
                "--disable-features=CalculateNativeWinOcclusion " +
                "--disable-background-timer-throttling --disable-renderer-backgrounding");
            // Passing null as the first argument uses the installed WebView2 runtime.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            await webView21.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ui.T("initError", ex.Message));
        }
    }

    /// <summary>
    /// Raised after EnsureCoreWebView2Async. All browser configuration, the journal and the first
    /// navigation depend on this handler's success.
    /// </summary>
    private void WebView21_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            MessageBox.Show(ui.T("initError", e.InitializationException?.Message));
            return;
        }

        isWebViewReady = true;

        var settings = webView21.CoreWebView2.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = true;
        settings.IsScriptEnabled = true;
        settings.IsWebMessageEnabled = true;

        webView21.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
        webView21.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
        // Each session writes to a new journal folder named by its local start time, to the
        // second.
        dataJournalFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorveLia", "MarketFinder", "DataJournal", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        marketDataJournal = new MarketDataJournal(webView21.CoreWebView2, dataJournalFolder);
        // Started without awaiting, so navigation begins at once. Exceptions from StartAsync are
        // not observed here.
        _ = marketDataJournal.StartAsync();
        webView21.CoreWebView2.Navigate(GameUrl);
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        Text = e.IsSuccess
            ? ui.T("gameLoaded")
            : ui.T("loadError", e.WebErrorStatus);
    }

    /// <summary>
    /// Fixed screen rectangle for market actions: a 1231×759 pixel window placed at 156,156.
    /// </summary>
    internal static readonly Rectangle SearchBrowserBounds = new(156, 156, 1231, 759);

    internal async Task PrepareBrowserForMarketActionAsync()
    {
        // Skips resizing while the form is being torn down.
        if (IsDisposed || Disposing) return;
        // Restores the window first. Bounds set on a maximized or minimized window apply only to
        // its restored size.
        WindowState = FormWindowState.Normal;
        SetBounds(
            SearchBrowserBounds.X,
            SearchBrowserBounds.Y,
            SearchBrowserBounds.Width,
            SearchBrowserBounds.Height,
            BoundsSpecified.All);
        // Give the desktop compositor one moment to move the native WebView2 child.
        await Task.Delay(150);
    }

    private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Text = ui.T("browserFailure", e.ProcessFailedKind);
    }

    /// <summary>
    /// Requires both the ready flag and a live core. Otherwise it shows a message and returns
    /// false.
    /// </summary>
    private bool BrowserReadyOrShowMessage()
    {
        if (isWebViewReady && webView21.CoreWebView2 is not null)
            return true;
        MessageBox.Show(ui.T("browserNotReady"));
        return false;
    }

    private void обновитьToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        if (!BrowserReadyOrShowMessage())
            return;
        webView21.CoreWebView2.Reload();
    }

    /// <summary>
    /// The window is repositioned before the modal market form opens. That form shares the session
    /// journal and the browser core.
    /// </summary>
    private async void биржиToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        if (!BrowserReadyOrShowMessage())
            return;
        if (marketDataJournal is null)
        {
            MessageBox.Show(ui.T("searchError"), ui.T("searchErrorTitle"));
            return;
        }
        await PrepareBrowserForMarketActionAsync();
        using var form = new MarketForm(marketDataJournal, webView21.CoreWebView2);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Detaches from both static events so their sources no longer reference a closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        UiLocalizer.LanguageChanged -= ApplyLocalization;
        MarketFinderLicenseGate.TokenBalanceChanged -= TokenBalanceChanged;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. The constructor later overrides AllowExternalDrop and the menu layout
    /// style.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
        menuStrip1 = new MenuStrip();
        обновитьToolStripMenuItem = new ToolStripMenuItem();
        биржиToolStripMenuItem = new ToolStripMenuItem();
        webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
        menuStrip1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
        SuspendLayout();
        //
        // menuStrip1
        //
        menuStrip1.Dock = DockStyle.Top;
        menuStrip1.Items.AddRange(new ToolStripItem[] { обновитьToolStripMenuItem, биржиToolStripMenuItem });
        menuStrip1.Location = new Point(0, 0);
        menuStrip1.Name = "menuStrip1";
        menuStrip1.Size = new Size(1084, 24);
        menuStrip1.TabIndex = 0;
        menuStrip1.Text = "menuStrip1";
        //
        // обновитьToolStripMenuItem
        //
        обновитьToolStripMenuItem.Font = new Font("Segoe UI", 9F);
        обновитьToolStripMenuItem.Name = "обновитьToolStripMenuItem";
        обновитьToolStripMenuItem.Size = new Size(75, 20);
        обновитьToolStripMenuItem.Text = "Обновить";
        обновитьToolStripMenuItem.TextDirection = ToolStripTextDirection.Horizontal;
        обновитьToolStripMenuItem.Click += обновитьToolStripMenuItem_Click;
        //
        // биржиToolStripMenuItem
        //
        биржиToolStripMenuItem.Font = new Font("Segoe UI", 9F);
        биржиToolStripMenuItem.Name = "биржиToolStripMenuItem";
        биржиToolStripMenuItem.Size = new Size(75, 20);
        биржиToolStripMenuItem.Text = "Биржи";
        биржиToolStripMenuItem.TextDirection = ToolStripTextDirection.Horizontal;
        биржиToolStripMenuItem.Click += биржиToolStripMenuItem_Click;
        //
        // webView21
        //
        webView21.AllowExternalDrop = true;
        webView21.CreationProperties = null;
        webView21.DefaultBackgroundColor = Color.White;
        webView21.Dock = DockStyle.Fill;
        webView21.Location = new Point(0, 24);
        webView21.Name = "webView21";
        webView21.Size = new Size(1084, 687);
        webView21.TabIndex = 1;
        webView21.ZoomFactor = 1D;
        //
        // Form1
        //
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1084, 711);
        Controls.Add(webView21);
        Controls.Add(menuStrip1);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "Form1";
        Text = "Market Finder";
        menuStrip1.ResumeLayout(false);
        menuStrip1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)webView21).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
