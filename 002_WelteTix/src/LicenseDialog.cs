/*
 * Runs a dialog that signs a user in to an account to get a license, shows the current activation
 * code and license status, and can ask for a new code or open the activation page. Each button
 * handler goes through the busy flag and SetBusy, so only one call to MarketFinderLicenseGate or
 * the onboarding service runs at a time, and the inputs are disabled while it runs. OnShown starts
 * a first refresh. The status label and code box are rewritten from MarketFinderLicenseGate after
 * each call. With closeWhenValidated set, a successful connect, or a refresh that finds the
 * license active, closes the dialog with DialogResult.OK.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using TorveLia.Licensing.Core;
using MeltaTia.Desktop.Localization;
using System.Windows.Forms;

namespace WelteTix;

internal sealed class LicenseDialog : Form
{
    private readonly LocalizationService text;
    /// <summary>
    /// Text source for the sign-in part, kept apart from the general texts in the text field.
    /// </summary>
    private readonly MarketFinderOnboardingText onboarding;
    private readonly TextBox emailBox;
    private readonly TextBox passwordBox;
    private readonly TextBox codeBox;
    private readonly Label statusLabel;
    private readonly Button connectButton;
    private readonly Button checkButton;
    private readonly Button activateButton;
    private readonly Button newCodeButton;
    /// <summary>
    /// When true, the dialog closes itself with OK as soon as the license is active.
    /// </summary>
    private readonly bool closeWhenValidated;
    /// <summary>
    /// Set and cleared only through SetBusy; each async handler returns at once while it is true.
    /// </summary>
    private bool busy;

    public LicenseDialog(string languageCode, bool closeWhenValidated = false)
    {
        this.closeWhenValidated = closeWhenValidated;
        // MapLanguage turns zh-CN and zh-TW into zh-Hans and zh-Hant before either text service is
        // built.
        text = new LocalizationService(MapLanguage(languageCode));
        onboarding = new MarketFinderOnboardingText(MapLanguage(languageCode));
        Text = $"MarketFinder {MarketFinderLicenseGate.Version} — {onboarding["Title"]}";
        ClientSize = new Size(680, 455);
        MinimumSize = new Size(610, 490);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        RightToLeft = text.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = text.IsRightToLeft;
        // If the executable's icon cannot be read, the failure is ignored and the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 18),
            ColumnCount = 1,
            RowCount = 9
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The status row has a fixed height of 45 px, so a long message is cut with an ellipsis
        // and does not push the rows below.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 7 holds the activation-code group box and takes the remaining height; rows 6 and 8
        // get no control.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var title = new Label
        {
            Text = onboarding["Title"],
            AutoSize = true,
            Font = new Font(Font.FontFamily, 16, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        };
        var description = new Label
        {
            Text = onboarding["Description"],
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 0, 0, 14)
        };
        emailBox = new TextBox { Dock = DockStyle.Fill };
        passwordBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        connectButton = new Button { Text = onboarding["Connect"], Dock = DockStyle.Fill, Height = 38, Margin = new Padding(0, 12, 0, 6) };
        statusLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.FromArgb(0, 120, 150), TextAlign = ContentAlignment.MiddleLeft };

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(description, 0, 1);
        layout.Controls.Add(CreateField(onboarding["Email"], emailBox), 0, 2);
        layout.Controls.Add(CreateField(onboarding["Password"], passwordBox), 0, 3);
        layout.Controls.Add(connectButton, 0, 4);
        layout.Controls.Add(statusLabel, 0, 5);

        var advanced = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 2,
            Padding = new Padding(10)
        };
        // The code box gets 38 percent of the width and each button 31, which adds up to 100.
        advanced.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        advanced.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
        advanced.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
        advanced.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        advanced.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Read-only, because its text is set only from license snapshots.
        codeBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = new Font("Consolas", 11, FontStyle.Bold),
            Margin = new Padding(0, 2, 8, 8)
        };
        checkButton = new Button { Text = text["Check"], Dock = DockStyle.Fill, Margin = new Padding(0, 2, 8, 8) };
        newCodeButton = new Button { Text = onboarding["NewCode"], Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 8) };
        activateButton = new Button { Text = onboarding["OpenAccount"], Dock = DockStyle.Fill, Height = 32 };
        advanced.Controls.Add(codeBox, 0, 0);
        advanced.Controls.Add(checkButton, 1, 0);
        advanced.Controls.Add(newCodeButton, 2, 0);
        advanced.Controls.Add(activateButton, 0, 1);
        advanced.SetColumnSpan(activateButton, 3);

        var advancedBox = new GroupBox
        {
            Text = onboarding["CodeAlternative"],
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(8),
            Margin = new Padding(0, 8, 0, 0)
        };
        advancedBox.Controls.Add(advanced);
        layout.Controls.Add(advancedBox, 0, 7);

        Controls.Add(layout);
        // Pressing Enter runs the account sign-in.
        AcceptButton = connectButton;

        // Each handler catches its own exceptions, so these async lambdas do not let failures
        // escape to the message loop.
        connectButton.Click += async (_, _) => await ConnectAsync();
        checkButton.Click += async (_, _) => await RefreshAsync();
        activateButton.Click += (_, _) => OpenActivationPage();
        newCodeButton.Click += async (_, _) => await RegenerateAsync();

        // Shows whatever state the license gate already holds before the first refresh in OnShown.
        UpdateState();
    }

    /// <summary>
    /// Puts a bold caption label above the input in a two-row panel.
    /// </summary>
    private static Control CreateField(string caption, Control input)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 0, 8) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) }, 0, 0);
        panel.Controls.Add(input, 0, 1);
        return panel;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Runs after the window is visible. With closeWhenValidated set and an active license,
        // this can already close the dialog.
        await RefreshAsync();
        // Focus goes to the email box only while no license is active.
        if (!MarketFinderLicenseGate.IsActive) emailBox.Focus();
    }

    private async Task ConnectAsync()
    {
        if (busy) return;
        var email = emailBox.Text.Trim();
        var password = passwordBox.Text;
        // The email is trimmed but the password is not, so a password of only spaces still counts
        // as filled in.
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError(onboarding["Required"]);
            return;
        }
        SetBusy(true);
        statusLabel.ForeColor = Color.FromArgb(0, 120, 150);
        statusLabel.Text = onboarding["Working"];
        try
        {
            var onboardingService = new MarketFinderAccountOnboardingService();
            await onboardingService.CompleteAsync(email, password);
            // The license is re-read after sign-in, and the code box shows the new code even if
            // activation then fails.
            var snapshot = await MarketFinderLicenseGate.RefreshAsync();
            codeBox.Text = snapshot.ActivationCode;
            if (!MarketFinderLicenseGate.IsActive)
                throw new InvalidOperationException(snapshot.Status);
            passwordBox.Clear();
            statusLabel.ForeColor = Color.ForestGreen;
            statusLabel.Text = onboarding["Connected"];
            // IsDisposed is checked because the form may have been closed while the awaits ran.
            if (closeWhenValidated && !IsDisposed)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (Exception ex)
        {
            ShowOnboardingError(ex.Message);
        }
        finally { SetBusy(false); }
    }

    private async Task RefreshAsync()
    {
        if (busy) return;
        SetBusy(true);
        statusLabel.Text = text["CheckingLicense"];
        try
        {
            await MarketFinderLicenseGate.RefreshAsync();
            UpdateState();
        }
        catch
        {
            ShowError(text["CheckError"]);
        }
        finally
        {
            SetBusy(false);
        }
        // Runs after SetBusy(false). It reads IsActive whether or not the refresh threw, so a
        // license that was already active still closes the dialog.
        if (closeWhenValidated && MarketFinderLicenseGate.IsActive && !IsDisposed)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private async Task RegenerateAsync()
    {
        if (busy) return;
        // Asks for confirmation before going busy; choosing No changes nothing.
        var answer = MessageBox.Show(this, onboarding["NewCode"] + "?", "MarketFinder", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        SetBusy(true);
        try
        {
            var snapshot = await MarketFinderLicenseGate.RegenerateAsync();
            codeBox.Text = snapshot.ActivationCode;
            statusLabel.ForeColor = Color.FromArgb(0, 120, 150);
            statusLabel.Text = text["NewCodeRegistered"];
        }
        catch { ShowError(text["CheckError"]); }
        finally { SetBusy(false); }
    }

    private void OpenActivationPage()
    {
        // UseShellExecute hands the URL to the system's default handler. If that fails, the URL is
        // copied to the clipboard instead.
        try { Process.Start(new ProcessStartInfo(MarketFinderLicenseGate.ActivationUrl) { UseShellExecute = true }); }
        catch { Clipboard.SetText(MarketFinderLicenseGate.ActivationUrl); }
    }

    private void ShowOnboardingError(string error)
    {
        // Matches the whole message exactly. For example, "device_limit_reached" shows the
        // DeviceBusy text, while any other message, including localized exception text, shows
        // Failed.
        var message = error switch
        {
            "credentials_invalid" or "email_invalid" => onboarding["CredentialsInvalid"],
            "password_too_short" => onboarding["PasswordShort"],
            "trial_already_used_by_account" or "trial_already_used_by_device" or "trial_unavailable" => onboarding["TrialUsed"],
            "device_already_bound" or "device_limit_reached" => onboarding["DeviceBusy"],
            _ => onboarding["Failed"]
        };
        ShowError(message);
    }

    private void ShowError(string message)
    {
        statusLabel.ForeColor = Color.Firebrick;
        statusLabel.Text = message;
    }

    private void UpdateState()
    {
        // Reads the code straight from the gate, so a code shown earlier by connect or regenerate
        // is replaced.
        codeBox.Text = MarketFinderLicenseGate.ActivationCode;
        var snapshot = MarketFinderLicenseGate.Snapshot;
        statusLabel.ForeColor = MarketFinderLicenseGate.IsActive ? Color.ForestGreen : Color.FromArgb(0, 120, 150);
        // A null snapshot means nothing has been loaded yet and shows ActivationRequired;
        // otherwise the status is turned into localized text.
        statusLabel.Text = snapshot is null ? text["ActivationRequired"] : text.LicenseStatus(snapshot.Status);
    }

    private void SetBusy(bool value)
    {
        busy = value;
        emailBox.Enabled = !value;
        passwordBox.Enabled = !value;
        connectButton.Enabled = !value;
        checkButton.Enabled = !value;
        activateButton.Enabled = !value;
        newCodeButton.Enabled = !value;
        // Disables every input and button but not the code box, and shows the wait cursor while
        // busy.
        UseWaitCursor = value;
    }

    /// <summary>
    /// Compared without regard to case, so "ZH-cn" gives "zh-Hans". Any other code, null included,
    /// is returned unchanged.
    /// </summary>
    public static string MapLanguage(string code)
        => string.Equals(code, "zh-CN", StringComparison.OrdinalIgnoreCase) ? "zh-Hans" :
           string.Equals(code, "zh-TW", StringComparison.OrdinalIgnoreCase) ? "zh-Hant" : code;
}
