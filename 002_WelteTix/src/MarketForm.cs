/*
 * Hosts a window that finds markets on a game map shown in an embedded WebView2, and lists them
 * from a shared MarketDataJournal in a grid. A direct scan parses a list of realm numbers and
 * handles each realm in turn. For each one it jumps the browser to a random point, checks that the
 * journal now holds that realm's state, gets an authorization from MarketFinderLicenseGate, then
 * runs the direct scanner. Progress callbacks post grid reloads back to the UI thread. A hidden
 * drag scan does the same for a single realm, while grid buttons jump the browser to a row or copy
 * its coordinates. Kingdom, speed and delay settings are saved through UiLocalizer, and the
 * restoringSettings flag stops restores from being saved again.
 */
using System.ComponentModel;

namespace WelteTix;

internal sealed class MarketForm : Form
{
    /// <summary>
    /// Shared store that the scanners and jump service receive in the constructor and that Reload
    /// reads the market list and current direct realm from.
    /// </summary>
    private readonly MarketDataJournal dataJournal;
    private readonly MarketScanner dragScanner;
    private readonly DirectMarketScanner directScanner;
    private readonly MarketJumpService jumpService;
    private readonly DataGridView grid;
    private readonly Label status;
    private readonly Label directRealmLabel;
    private readonly ProgressBar scanProgress;
    private readonly NumericUpDown batchBox;
    private readonly NumericUpDown directWaitBox;
    private readonly NumericUpDown columnsBox;
    private readonly NumericUpDown rowsBox;
    private readonly NumericUpDown stepBox;
    private readonly NumericUpDown dragWaitBox;
    private readonly TextBox kingdomBox;
    private readonly Button startDirect;
    private readonly Button startDrag;
    private readonly Button stopScan;
    private readonly NumericUpDown markerKBox;
    private readonly NumericUpDown markerXBox;
    private readonly NumericUpDown markerYBox;
    private readonly Button saveCoordinateMarker;
    private readonly Button clearMarketsButton;
    private readonly Button clearRealmsButton;
    private readonly UiLocalizer ui;
    private readonly ComboBox languageBox;
    /// <summary>
    /// Panels created hidden; this form keeps the references but never makes them visible itself.
    /// </summary>
    private FlowLayoutPanel? adminDragPanel;
    private FlowLayoutPanel? adminMarkerPanel;
    /// <summary>
    /// Indexes returned by Columns.Add for the two button columns, used to tell button clicks apart
    /// and to relabel those columns.
    /// </summary>
    private int jumpColumnIndex;
    private int linkColumnIndex;
    /// <summary>
    /// True while code writes saved values into controls, so the TextChanged handler and
    /// SaveSearchSettings do not write those values straight back.
    /// </summary>
    private bool restoringSettings;
    /// <summary>
    /// Blocks a second row jump while one is still being awaited.
    /// </summary>
    private bool jumpInProgress;
    /// <summary>
    /// Set first in OnFormClosing so async work that finishes after closing skips UI updates
    /// through CanUpdateUi.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Last kingdom text loaded or saved; Reload puts it back whenever the kingdom box is empty.
    /// </summary>
    private string savedKingdom = string.Empty;

    /// <summary>
    /// Builds every control in code; the three services share the one CoreWebView2 and the journal,
    /// so a jump and a scan drive the same browser page.
    /// </summary>
    public MarketForm(MarketDataJournal dataJournal, Microsoft.Web.WebView2.Core.CoreWebView2 webView)
    {
        this.dataJournal = dataJournal;
        dragScanner = new MarketScanner(webView, dataJournal);
        directScanner = new DirectMarketScanner(webView, dataJournal);
        jumpService = new MarketJumpService(webView, dataJournal);
        ui = new UiLocalizer();

        Text = ui.T("title");
        Width = 1080;
        Height = 760;
        StartPosition = FormStartPosition.CenterParent;
        // A failure to extract the icon is swallowed and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 45,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.LeftToRight
        };

        var refresh = new Button { Text = ui.T("refresh"), AutoSize = true };
        var copy = new Button { Text = ui.T("copy"), AutoSize = true };
        var copyAll = new Button { Text = ui.T("copyAll"), AutoSize = true };
        clearMarketsButton = new Button { Text = ui.T("clearMarkets"), AutoSize = true };
        clearRealmsButton = new Button { Text = ui.T("clearRealms"), AutoSize = true };

        languageBox = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var language in ui.Languages)
        {
            languageBox.Items.Add(language);
        }
        // Selects the entry whose Code matches the current language, falling back to the first
        // listed language.
        languageBox.SelectedItem = ui.Languages.FirstOrDefault(x => x.Code == ui.LanguageCode) ?? ui.Languages[0];
        // Switching language relabels every control and reloads the grid so status texts in the
        // rows are translated too.
        languageBox.SelectedIndexChanged += (_, _) =>
        {
            if (languageBox.SelectedItem is not UiLanguage language)
            {
                return;
            }
            ui.SetLanguage(language.Code);
            ApplyLocalization(refresh, copy, copyAll);
            Reload();
        };

        status = new Label { AutoSize = true, Padding = new Padding(12, 7, 0, 0) };
        refresh.Click += (_, _) => Reload();
        copy.Click += (_, _) => CopySelected();
        copyAll.Click += (_, _) => CopyAll();
        clearMarketsButton.Click += (_, _) => ClearMarkets();
        clearRealmsButton.Click += (_, _) => ClearRealms();
        top.Controls.Add(refresh);
        top.Controls.Add(copy);
        top.Controls.Add(copyAll);
        top.Controls.Add(clearMarketsButton);
        top.Controls.Add(clearRealmsButton);
        top.Controls.Add(new Label { Name = "LanguageLabel", Text = ui.T("language"), AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        top.Controls.Add(languageBox);
        top.Controls.Add(status);

        var directPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(8, 7, 8, 5),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = Color.FromArgb(235, 245, 255)
        };

        directRealmLabel = new Label
        {
            Text = ui.T("noKingdoms"),
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding(0, 7, 8, 0)
        };
        directPanel.Controls.Add(directRealmLabel);
        directPanel.Controls.Add(new Label { Name = "KingdomLabel", Text = ui.T("kingdom"), AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
        kingdomBox = new TextBox { Width = 190, MaxLength = 1000 };
        kingdomBox.KeyPress += (_, e) =>
        {
            // Only digits, whitespace, control keys (backspace, clipboard shortcuts), comma,
            // semicolon and several dash characters are let through; the text is validated later
            // by KingdomInputParser.Parse.
            var isSeparator = e.KeyChar is ',' or ';' or '-' or '‐' or '‑' or '‒' or '–' or '—' or '−';
            if (!char.IsControl(e.KeyChar)
                && !char.IsDigit(e.KeyChar)
                && !char.IsWhiteSpace(e.KeyChar)
                && !isSeparator)
            {
                e.Handled = true;
            }
        };
        // Saves as the user types, but not while Reload or LoadSearchSettings is writing the saved
        // value in.
        kingdomBox.TextChanged += (_, _) =>
        {
            if (!restoringSettings)
            {
                SaveSearchSettings();
            }
        };
        directPanel.Controls.Add(kingdomBox);
        directPanel.Controls.Add(new Label { Name = "SearchSpeedLabel", Text = ui.T("searchSpeed"), AutoSize = true, Padding = new Padding(6, 7, 0, 0) });
        // Batch size for ScanRealmAsync, 1 to 32, default 16.
        batchBox = new NumericUpDown { Minimum = 1, Maximum = 32, Value = 16, Width = 55 };
        batchBox.ValueChanged += (_, _) => SaveSearchSettings();
        directPanel.Controls.Add(batchBox);
        directPanel.Controls.Add(new Label { Name = "DelayLabel", Text = ui.T("delay"), AutoSize = true, Padding = new Padding(6, 7, 0, 0) });
        // Wait value passed to ScanRealmAsync, 0 to 5000 in steps of 25, default 250.
        directWaitBox = new NumericUpDown { Minimum = 0, Maximum = 5000, Increment = 25, Value = 250, Width = 65 };
        directWaitBox.ValueChanged += (_, _) => SaveSearchSettings();
        directPanel.Controls.Add(directWaitBox);
        startDirect = new Button { Text = ui.T("scan"), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
        startDirect.Click += async (_, _) => await StartDirectScanAsync();
        directPanel.Controls.Add(startDirect);
        // Enter starts a direct scan only when the Scan button is enabled, i.e. no scan is
        // running; SuppressKeyPress keeps the key from reaching the text box.
        kingdomBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || !startDirect.Enabled)
            {
                return;
            }
            e.SuppressKeyPress = true;
            await StartDirectScanAsync();
        };
        stopScan = new Button { Text = ui.T("stop"), AutoSize = true, Enabled = false };
        // Stops both scanners because either scan may be the one running; the running Start method
        // handles the outcome.
        stopScan.Click += (_, _) =>
        {
            directScanner.Stop();
            dragScanner.Stop();
        };
        directPanel.Controls.Add(stopScan);
        scanProgress = new ProgressBar { Width = 260, Height = 22, Minimum = 0, Maximum = 100 };
        directPanel.Controls.Add(scanProgress);

        // Slow drag-scan controls; columns, rows, step and wait are passed to
        // MarketScanner.ScanAsync.
        var dragPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 66,
            Padding = new Padding(8, 5, 8, 5),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        adminDragPanel = dragPanel;
        dragPanel.Visible = false;
        dragPanel.Controls.Add(new Label { Name = "BackupModeLabel", Text = ui.T("backupMode"), AutoSize = true, Padding = new Padding(0, 7, 4, 0) });
        dragPanel.Controls.Add(new Label { Name = "ColumnsLabel", Text = ui.T("columns"), AutoSize = true, Padding = new Padding(3, 7, 0, 0) });
        columnsBox = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 4, Width = 48 }; dragPanel.Controls.Add(columnsBox);
        dragPanel.Controls.Add(new Label { Name = "RowsLabel", Text = ui.T("rows"), AutoSize = true, Padding = new Padding(3, 7, 0, 0) });
        rowsBox = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 4, Width = 48 }; dragPanel.Controls.Add(rowsBox);
        dragPanel.Controls.Add(new Label { Name = "StepLabel", Text = ui.T("step"), AutoSize = true, Padding = new Padding(3, 7, 0, 0) });
        stepBox = new NumericUpDown { Minimum = 100, Maximum = 1200, Increment = 50, Value = 500, Width = 65 }; dragPanel.Controls.Add(stepBox);
        dragPanel.Controls.Add(new Label { Name = "DragDelayLabel", Text = ui.T("delay"), AutoSize = true, Padding = new Padding(3, 7, 0, 0) });
        dragWaitBox = new NumericUpDown { Minimum = 300, Maximum = 10000, Increment = 100, Value = 1200, Width = 70 }; dragPanel.Controls.Add(dragWaitBox);
        startDrag = new Button { Text = ui.T("slowScan"), AutoSize = true };
        startDrag.Click += async (_, _) => await StartDragScanAsync();
        dragPanel.Controls.Add(startDrag);

        // Controls for adding a test market at a typed K, X, Y; K starts at 1 while X and Y may be
        // 0, and all three stop at 5000.
        var markerPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(8, 5, 8, 5),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.FromArgb(250, 248, 232)
        };
        adminMarkerPanel = markerPanel;
        markerPanel.Visible = false;
        markerPanel.Controls.Add(new Label { Name = "TestMarketLabel", Text = ui.T("testMarket"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Padding = new Padding(0, 7, 6, 0) });
        markerPanel.Controls.Add(new Label { Text = "K", AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
        markerKBox = new NumericUpDown { Minimum = 1, Maximum = 5000, Width = 68 }; markerPanel.Controls.Add(markerKBox);
        markerPanel.Controls.Add(new Label { Text = "X", AutoSize = true, Padding = new Padding(4, 7, 0, 0) });
        markerXBox = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 68 }; markerPanel.Controls.Add(markerXBox);
        markerPanel.Controls.Add(new Label { Text = "Y", AutoSize = true, Padding = new Padding(4, 7, 0, 0) });
        markerYBox = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 68 }; markerPanel.Controls.Add(markerYBox);
        saveCoordinateMarker = new Button { Text = ui.T("addTest"), AutoSize = true };
        saveCoordinateMarker.Click += (_, _) => AddTestMarket();
        markerPanel.Controls.Add(saveCoordinateMarker);
        markerPanel.Controls.Add(new Label { Name = "TestOnlyLabel", Text = ui.T("testOnly"), AutoSize = true, Padding = new Padding(8, 7, 0, 0) });

        // Read-only grid with one selected row at a time; columns are declared below and bound by
        // DataPropertyName to MarketRow properties.
        grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoGenerateColumns = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ui.T("colKingdom"), DataPropertyName = "K", FillWeight = 18 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "X", DataPropertyName = "X", FillWeight = 14 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Y", DataPropertyName = "Y", FillWeight = 14 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ui.T("colCoordinates"), DataPropertyName = "CopyText", FillWeight = 32 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ui.T("colStatus"), DataPropertyName = "StatusText", FillWeight = 20 });
        // Add returns the column index; storing it keeps click handling right even if columns are
        // inserted before it.
        jumpColumnIndex = grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = ui.T("colAction"), Text = ui.T("go"), UseColumnTextForButtonValue = true, FillWeight = 18 });
        linkColumnIndex = grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "", Text = ui.T("link"), UseColumnTextForButtonValue = true, FillWeight = 15 });
        // Fires for button cells; header clicks arrive with RowIndex -1 and are ignored.
        grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            if (e.ColumnIndex == jumpColumnIndex)
            {
                await JumpRowAsync(e.RowIndex);
            }
            else if (e.ColumnIndex == linkColumnIndex)
            {
                CopyGameLink(e.RowIndex);
            }
        };
        // Double-clicking any non-button cell of a data row also jumps; button columns are
        // excluded so a double click on a button does not start a second action on top of
        // CellContentClick.
        grid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex != jumpColumnIndex && e.ColumnIndex != linkColumnIndex)
            {
                await JumpRowAsync(e.RowIndex);
            }
        };
        // Docked controls are laid out from the last added first, so top sits uppermost, then the
        // direct, drag and marker panels, and the Fill grid takes what remains.
        Controls.Add(grid);
        Controls.Add(markerPanel);
        Controls.Add(dragPanel);
        Controls.Add(directPanel);
        Controls.Add(top);

        // Relabels again once shown; this is also where right-to-left layout is first applied.
        Shown += (_, _) => ApplyLocalization(refresh, copy, copyAll);
        // Settings are loaded before the first Reload so Reload can copy the saved kingdom into
        // the empty box.
        LoadSearchSettings();
        Reload();
    }

    /// <summary>
    /// Runs the direct scan over every parsed realm in order, sums the markets found and reports
    /// each realm's operation state to the license gate.
    /// </summary>
    private async Task StartDirectScanAsync()
    {
        // Any scan still running is stopped before a new one starts.
        directScanner.Stop();
        dragScanner.Stop();

        IReadOnlyList<int> realms;
        try
        {
            // A FormatException from parsing shows its message and returns before the scanning UI
            // is switched on.
            realms = KingdomInputParser.Parse(kingdomBox.Text);
        }
        catch (FormatException ex)
        {
            MessageBox.Show(this, ex.Message, ui.T("searchErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetScanningUi(true);
        scanProgress.Value = 0;
        // authorization and operationStarted tell the catch blocks whether to report
        // "cancelled_after_start", "failed_before_start" or nothing at all.
        SearchAuthorization? authorization = null;
        var operationStarted = false;
        var foundTotal = 0;
        try
        {
            await PrepareOwnerBrowserAsync();
            for (var realmIndex = 0; realmIndex < realms.Count; realmIndex++)
            {
                var realm = realms[realmIndex];
                var queuePosition = realmIndex + 1;
                // Reset per realm so a failure reports only the realm in progress, not one already
                // completed.
                authorization = null;
                operationStarted = false;
                // The jump lands on a random point in the realm; after it, the journal must report
                // this realm as current and hold its state template, or the realm fails before
                // authorization.
                var randomJournalX = MarketJumpService.CreateRandomMapCoordinate(Random.Shared);
                var randomJournalY = MarketJumpService.CreateRandomMapCoordinate(Random.Shared);
                status.Text = $"[{queuePosition}/{realms.Count}] " + ui.T("jumping",
                    $"K:{realm} X:{randomJournalX} Y:{randomJournalY}");

                await jumpService.JumpAsync(realm, randomJournalX, randomJournalY);
                if (dataJournal.CurrentDirectRealm != realm || !dataJournal.HasDirectStateTemplate(realm))
                {
                    throw new InvalidOperationException(ui.T("prepareKingdom", realm));
                }

                // Authorization is requested per realm and "started" is reported before scanning,
                // so a later failure can be reported as cancelled_after_start.
                authorization = await MarketFinderLicenseGate.AuthorizeSearchAsync(realm);
                await MarketFinderLicenseGate.UpdateOperationAsync(authorization, "started");
                operationStarted = true;

                status.Text = $"[{queuePosition}/{realms.Count}] " + ui.T("searching", realm);
                // The progress callback may run while the form is closing, so it checks the
                // handle, posts through BeginInvoke and checks again on the UI thread.
                var found = await directScanner.ScanRealmAsync(realm, (int)batchBox.Value, (int)directWaitBox.Value, p =>
                {
                    if (IsDisposed || Disposing || !IsHandleCreated)
                    {
                        return;
                    }

                    try
                    {
                        BeginInvoke(() =>
                        {
                            if (IsDisposed || Disposing)
                            {
                                return;
                            }

                            // Percent of the current realm, clamped to 0..100, is mapped into the
                            // whole queue. With realm index 1 of 4 and 30 of 60 samples:
                            // currentPercent 50, total (100 + 50) / 4 = 37. A Total of zero or
                            // less gives 0.
                            var currentPercent = p.Total <= 0
                                ? 0
                                : Math.Max(0, Math.Min(100, (p.Current * 100) / p.Total));
                            var totalPercent = Math.Max(0, Math.Min(100, ((realmIndex * 100) + currentPercent) / realms.Count));
                            scanProgress.Value = totalPercent;
                            Reload(overwriteStatus: false);
                            status.Text = $"[{queuePosition}/{realms.Count}] " + ui.T("progress", p.Current, p.Total, p.Found) + $" ({totalPercent}%)";
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                        // The form handle closed while the embedded browser was still returning samples.
                    }
                });

                // After "completed" with the found count, authorization is cleared so an error in
                // a later step does not report this realm again.
                await MarketFinderLicenseGate.UpdateOperationAsync(authorization, "completed", found);
                authorization = null;
                operationStarted = false;
                foundTotal += found;
                if (CanUpdateUi)
                {
                    Reload(overwriteStatus: false);
                }
            }

            if (CanUpdateUi)
            {
                scanProgress.Value = 100;
                Reload();
                // Joining realms with ", K" yields e.g. "5, K7" for realms 5 and 7, with
                // foundTotal summed over all realms.
                status.Text = ui.T("done", string.Join(", K", realms), foundTotal);
            }
        }
        catch (OperationCanceledException)
        {
            await TryUpdateOperationAsync(authorization, operationStarted ? "cancelled_after_start" : "failed_before_start");
            if (CanUpdateUi)
            {
                Reload();
                status.Text = ui.T("stopped", foundTotal);
            }
        }
        catch (Exception ex)
        {
            // Any other failure is reported to the license gate, then shown in a warning box and
            // in the status label, adding the exception message when it has one.
            await TryUpdateOperationAsync(authorization, operationStarted ? "cancelled_after_start" : "failed_before_start");
            if (CanUpdateUi)
            {
                var message = string.IsNullOrWhiteSpace(ex.Message)
                    ? ui.T("searchError")
                    : ui.T("searchError") + Environment.NewLine + ex.Message;
                MessageBox.Show(this, message, ui.T("searchErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                status.Text = message;
            }
        }
        finally
        {
            // Buttons are re-enabled only if the form can still be updated.
            if (CanUpdateUi)
            {
                SetScanningUi(false);
            }
        }
    }

    /// <summary>
    /// Scans a single realm by dragging the map in a grid of steps; the realm must be a positive
    /// integer typed in the kingdom box.
    /// </summary>
    private async Task StartDragScanAsync()
    {
        directScanner.Stop();
        dragScanner.Stop();
        SetScanningUi(true);
        scanProgress.Value = 0;
        SearchAuthorization? authorization = null;
        var operationStarted = false;
        try
        {
            if (!int.TryParse(kingdomBox.Text.Trim(), out var realm) || realm <= 0)
            {
                // Thrown before authorization exists, so the general catch reports nothing to the
                // license gate and shows the generic search error.
                throw new InvalidOperationException(ui.T("selectKingdom"));
            }
            await PrepareOwnerBrowserAsync();
            authorization = await MarketFinderLicenseGate.AuthorizeSearchAsync(realm);
            await MarketFinderLicenseGate.UpdateOperationAsync(authorization, "started");
            operationStarted = true;
            status.Text = ui.T("searching", realm);
            await dragScanner.ScanAsync((int)columnsBox.Value, (int)rowsBox.Value, (int)stepBox.Value, (int)dragWaitBox.Value, p =>
            {
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    return;
                }

                try
                {
                    BeginInvoke(() =>
                    {
                        if (IsDisposed || Disposing)
                        {
                            return;
                        }

                        var percent = p.Total <= 0
                            ? 0
                            : Math.Max(0, Math.Min(100, (p.Current * 100) / p.Total));
                        scanProgress.Value = percent;
                        Reload(overwriteStatus: false);
                        // Found count here is the whole journal market list, unlike the direct
                        // scan, which uses p.Found.
                        status.Text = ui.T("progress", p.Current, p.Total, FilteredMarkets().Count) + $" ({percent}%)";
                    });
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                    // The form handle closed while the embedded browser was still returning samples.
                }
            });
            // Completion goes through TryUpdateOperationAsync, so a failed update does not turn a
            // finished scan into an error.
            await TryUpdateOperationAsync(authorization, "completed");
            if (CanUpdateUi)
            {
                Reload();
            }
        }
        catch (OperationCanceledException)
        {
            await TryUpdateOperationAsync(authorization, operationStarted ? "cancelled_after_start" : "failed_before_start");
            if (CanUpdateUi)
            {
                Reload();
                status.Text = ui.T("stopped", FilteredMarkets().Count);
            }
        }
        catch (Exception)
        {
            await TryUpdateOperationAsync(authorization, operationStarted ? "cancelled_after_start" : "failed_before_start");
            if (CanUpdateUi)
            {
                MessageBox.Show(this, ui.T("searchError"), ui.T("searchErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            if (CanUpdateUi)
            {
                SetScanningUi(false);
            }
        }
    }

    /// <summary>
    /// True only while the form is open, not disposed and has a window handle; async continuations
    /// check it before touching controls.
    /// </summary>
    private bool CanUpdateUi => !closing && !IsDisposed && !Disposing && IsHandleCreated;

    /// <summary>
    /// When the owner is Form1, it prepares the browser first; otherwise nothing needs to happen.
    /// </summary>
    private Task PrepareOwnerBrowserAsync()
    {
        return Owner is Form1 mainForm
            ? mainForm.PrepareBrowserForMarketActionAsync()
            : Task.CompletedTask;
    }

    /// <summary>
    /// With no authorization there is nothing to report; any exception from the update is
    /// swallowed.
    /// </summary>
    private static async Task TryUpdateOperationAsync(SearchAuthorization? authorization, string status)
    {
        if (authorization is null)
        {
            return;
        }

        try
        {
            await MarketFinderLicenseGate.UpdateOperationAsync(authorization, status);
        }
        catch
        {
            // The search result is already known locally; do not hide it because the operation update failed.
        }
    }

    /// <summary>
    /// Adds a test market at the marker values and copies K into the kingdom box, which saves it
    /// through TextChanged.
    /// </summary>
    private void AddTestMarket()
    {
        var k = (int)markerKBox.Value;
        var x = (int)markerXBox.Value;
        var y = (int)markerYBox.Value;
        dataJournal.AddTestMarket(k, x, y);
        kingdomBox.Text = k.ToString();
        status.Text = ui.T("testAdded", k, x, y);
        Reload(overwriteStatus: false);
    }

    /// <summary>
    /// Asks for confirmation; anything but Yes leaves the journal unchanged.
    /// </summary>
    private void ClearMarkets()
    {
        var answer = MessageBox.Show(
            this,
            ui.T("clearMarketsAsk"),
            ui.T("clearMarkets"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        dataJournal.ClearMarkets();
        Reload(overwriteStatus: false);
        status.Text = ui.T("clearMarketsDone");
    }

    /// <summary>
    /// Same confirmation pattern as ClearMarkets, but clears the direct realm data, which also
    /// resets the realm label on reload.
    /// </summary>
    private void ClearRealms()
    {
        var answer = MessageBox.Show(
            this,
            ui.T("clearRealmsAsk"),
            ui.T("clearRealms"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        dataJournal.ClearDirectRealms();
        Reload(overwriteStatus: false);
        status.Text = ui.T("clearRealmsDone");
    }

    /// <summary>
    /// Start buttons and Stop are always opposite, so only one scan can be started from the UI at a
    /// time.
    /// </summary>
    private void SetScanningUi(bool running)
    {
        startDirect.Enabled = !running;
        startDrag.Enabled = !running;
        stopScan.Enabled = running;
    }

    /// <summary>
    /// Returns the journal's full market list with no further filtering.
    /// </summary>
    private List<MarketPoint> FilteredMarkets()
    {
        return dataJournal.GetMarkets();
    }

    /// <summary>
    /// Refreshes the realm label, restores the saved kingdom, syncs the marker K box and rebinds
    /// the grid; pass false to keep a progress or result message in the status label.
    /// </summary>
    private void Reload(bool overwriteStatus = true)
    {
        var currentRealm = dataJournal.CurrentDirectRealm;
        directRealmLabel.Text = currentRealm > 0 ? LastKingdomText(currentRealm) : ui.T("noKingdoms");
        // Writes the saved kingdom back under restoringSettings so the TextChanged handler does
        // not save it again.
        if (string.IsNullOrWhiteSpace(kingdomBox.Text) && !string.IsNullOrWhiteSpace(savedKingdom))
        {
            restoringSettings = true;
            try
            {
                kingdomBox.Text = savedKingdom;
            }
            finally
            {
                restoringSettings = false;
            }
        }
        if (currentRealm > 0 && markerKBox.Value != currentRealm)
        {
            // Clamped to the box range: a current realm of 6000 would set 5000.
            markerKBox.Value = Math.Max((int)markerKBox.Minimum, Math.Min((int)markerKBox.Maximum, currentRealm));
        }
        var rows = FilteredMarkets()
            .Select(m => new MarketRow
            {
                K = m.K,
                X = m.X,
                Y = m.Y,
                CopyText = m.CopyText,
                TypeText = m.TypeCode.ToString(),
                SourceText = m.SourceOperation == 0 ? "TEST" : "SCAN",
                StatusText = m.SourceOperation == 0
                    ? ui.T("statusTest")
                    : m.IsReference
                        ? ui.T("statusReference")
                        : ui.T("statusMarket")
            })
            .ToList();

        // A new list is bound on every reload; CopyAll relies on DataSource being a
        // List<MarketRow>.
        grid.DataSource = rows;
        if (overwriteStatus)
        {
            status.Text = ui.T("found", rows.Count);
        }
    }

    /// <summary>
    /// Jumps the browser to a grid row; ignored while another jump runs or if the row is out of
    /// range or not a MarketRow.
    /// </summary>
    private async Task JumpRowAsync(int rowIndex)
    {
        if (jumpInProgress || rowIndex < 0 || rowIndex >= grid.Rows.Count)
        {
            return;
        }

        if (grid.Rows[rowIndex].DataBoundItem is not MarketRow row)
        {
            return;
        }

        jumpInProgress = true;
        // The grid is disabled so no other row can be clicked during the jump.
        grid.Enabled = false;
        try
        {
            await PrepareOwnerBrowserAsync();
            status.Text = ui.T("jumping", row.CopyText);
            // The coordinate is logged to the journal with the "market_jump" tag before the jump
            // is awaited.
            dataJournal.LogCoordinateInput(row.K, row.X, row.Y, "market_jump");
            await jumpService.JumpAsync(row.K, row.X, row.Y);
            status.Text = ui.T("jumpDone", row.CopyText);
        }
        catch (Exception)
        {
            if (CanUpdateUi)
            {
                MessageBox.Show(this, ui.T("jumpError", row.CopyText), ui.T("jumpErrorTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                status.Text = ui.T("jumpError", row.CopyText);
            }
        }
        finally
        {
            if (CanUpdateUi)
            {
                grid.Enabled = true;
            }
            // Cleared even when the form is closing, so the flag never stays set.
            jumpInProgress = false;
        }
    }

    private void CopyGameLink(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
        {
            return;
        }

        if (grid.Rows[rowIndex].DataBoundItem is not MarketRow row)
        {
            return;
        }

        // Builds text such as "K:12 X:34 Y:56" from the row values.
        var link = "K:" + row.K + " X:" + row.X + " Y:" + row.Y;
        Clipboard.SetText(link);
        status.Text = ui.T("linkCopied", link);
    }

    /// <summary>
    /// Re-applies all translated texts; Arabic switches the whole form to right-to-left layout.
    /// </summary>
    private void ApplyLocalization(Button refresh, Button copy, Button copyAll)
    {
        Text = ui.T("title");
        var rightToLeft = string.Equals(ui.LanguageCode, "ar", StringComparison.OrdinalIgnoreCase);
        RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = rightToLeft;
        refresh.Text = ui.T("refresh");
        copy.Text = ui.T("copy");
        copyAll.Text = ui.T("copyAll");
        clearMarketsButton.Text = ui.T("clearMarkets");
        clearRealmsButton.Text = ui.T("clearRealms");
        startDirect.Text = ui.T("scan");
        stopScan.Text = ui.T("stop");
        startDrag.Text = ui.T("slowScan");
        saveCoordinateMarker.Text = ui.T("addTest");
        foreach (var control in Controls.Cast<Control>())
        {
            ApplyLocalizationRecursive(control);
        }
        // Columns 0, 3 and 4 are fixed by constructor order; the count check guards those direct
        // indexes.
        if (grid.Columns.Count >= 7)
        {
            grid.Columns[0].HeaderText = ui.T("colKingdom");
            grid.Columns[3].HeaderText = ui.T("colCoordinates");
            grid.Columns[4].HeaderText = ui.T("colStatus");
            grid.Columns[jumpColumnIndex].HeaderText = ui.T("colAction");
            if (grid.Columns[jumpColumnIndex] is DataGridViewButtonColumn jumpButton)
            {
                jumpButton.Text = ui.T("go");
            }
            if (grid.Columns[linkColumnIndex] is DataGridViewButtonColumn linkButton)
            {
                linkButton.Text = ui.T("link");
            }
        }
        Reload(overwriteStatus: false);
    }

    /// <summary>
    /// Matches labels by Name and recurses into child controls; the unnamed K, X and Y labels keep
    /// their fixed text.
    /// </summary>
    private void ApplyLocalizationRecursive(Control control)
    {
        if (control.Name == "LanguageLabel") control.Text = ui.T("language");
        else if (control.Name == "KingdomLabel") control.Text = ui.T("kingdom");
        else if (control.Name == "SearchSpeedLabel") control.Text = ui.T("searchSpeed");
        else if (control.Name == "DelayLabel") control.Text = ui.T("delay");
        else if (control.Name == "BackupModeLabel") control.Text = ui.T("backupMode");
        else if (control.Name == "ColumnsLabel") control.Text = ui.T("columns");
        else if (control.Name == "RowsLabel") control.Text = ui.T("rows");
        else if (control.Name == "StepLabel") control.Text = ui.T("step");
        else if (control.Name == "DragDelayLabel") control.Text = ui.T("delay");
        else if (control.Name == "TestMarketLabel") control.Text = ui.T("testMarket");
        else if (control.Name == "TestOnlyLabel") control.Text = ui.T("testOnly");
        foreach (Control child in control.Controls)
        {
            ApplyLocalizationRecursive(child);
        }
    }

    private void CopySelected()
    {
        // Does nothing when no row is current.
        if (grid.CurrentRow?.DataBoundItem is not MarketRow row)
        {
            return;
        }

        Clipboard.SetText(row.CopyText);
        status.Text = ui.T("copied", row.CopyText);
    }

    private void CopyAll()
    {
        // Empty or unbound grids copy nothing; otherwise every row's CopyText goes out, one per
        // line.
        if (grid.DataSource is not List<MarketRow> rows || rows.Count == 0)
        {
            return;
        }

        Clipboard.SetText(string.Join(Environment.NewLine, rows.Select(r => r.CopyText)));
        status.Text = ui.T("copiedAll", rows.Count);
    }

    /// <summary>
    /// Sets closing before stopping the scanners so pending callbacks and continuations stop
    /// touching controls; settings are saved first.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        closing = true;
        SaveSearchSettings();
        directScanner.Stop();
        dragScanner.Stop();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Formats the last-kingdom text with an empty second value, then keeps only the part before
    /// the first '•' and trims trailing spaces, so "A 12 • " becomes "A 12".
    /// </summary>
    private string LastKingdomText(int realm)
    {
        var text = ui.T("lastKingdom", realm, string.Empty);
        var separator = text.IndexOf('•');
        return (separator >= 0 ? text[..separator] : text).TrimEnd();
    }

    /// <summary>
    /// Loads settings with the flag set so ValueChanged does not save half-restored values; the
    /// number settings are limited to each box's range. The kingdom goes to savedKingdom only, and
    /// Reload copies it into the box.
    /// </summary>
    private void LoadSearchSettings()
    {
        restoringSettings = true;
        try
        {
            savedKingdom = ui.LoadSetting("marketKingdom", string.Empty);
            batchBox.Value = ui.LoadSetting("marketSearchSpeed", (int)batchBox.Value, (int)batchBox.Minimum, (int)batchBox.Maximum);
            directWaitBox.Value = ui.LoadSetting("marketSearchDelay", (int)directWaitBox.Value, (int)directWaitBox.Minimum, (int)directWaitBox.Maximum);
        }
        finally
        {
            restoringSettings = false;
        }
    }

    /// <summary>
    /// Skipped during restores; otherwise stores the trimmed kingdom and both numbers.
    /// </summary>
    private void SaveSearchSettings()
    {
        if (restoringSettings)
        {
            return;
        }

        savedKingdom = kingdomBox.Text.Trim();
        ui.SaveSearchSettings(savedKingdom, (int)batchBox.Value, (int)directWaitBox.Value);
    }

    /// <summary>
    /// Grid row bound by DataPropertyName; built fresh from each MarketPoint on every Reload.
    /// </summary>
    private sealed class MarketRow
    {
        public int K { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string? CopyText { get; set; }
        public string? TypeText { get; set; }
        public string? SourceText { get; set; }
        public string? StatusText { get; set; }
    }
}
