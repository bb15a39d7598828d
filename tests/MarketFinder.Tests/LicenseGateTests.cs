/*
 * Tests the static licence gate and the licence dialog, whose state every test in the process
 * shares. Tests call RefreshAsync first when they need a current code and put the token balance
 * back to null when done.
 */
using System.Reflection;
using WelteTix;

namespace MarketFinder.Tests;

/// <summary>
/// Against the licence server stand-in, which registers codes and never grants a licence.
/// </summary>
public class LicenseGateTests
{
    [Fact]
    public async Task Refresh_gives_pending_and_asks_for_activation()
    {
        var snapshot = await MarketFinderLicenseGate.RefreshAsync();

        Assert.Equal("pending", snapshot.Status);
        Assert.True(MarketFinderLicenseGate.RequiresActivation);
        Assert.False(MarketFinderLicenseGate.IsActive);
        // Codes are "MAR" followed by four dash-separated groups of four characters from A–Z and
        // 2–9.
        Assert.Matches("^MAR(-[A-Z2-9]{4}){4}$", MarketFinderLicenseGate.ActivationCode);
    }

    [Fact]
    public async Task Search_is_refused_before_any_scan()
    {
        // Kingdom 0 gives invalid_kingdom while kingdom 12 gets the pending licence status, so the
        // kingdom number is judged before the licence.
        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => MarketFinderLicenseGate.AuthorizeSearchAsync(0));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => MarketFinderLicenseGate.AuthorizeSearchAsync(12));

        Assert.Equal("invalid_kingdom", invalid.Message);
        Assert.Equal("pending", refused.Message);
        Assert.Null(MarketFinderLicenseGate.TokenBalance);
    }

    [Fact]
    public async Task New_code_is_registered_and_still_pending()
    {
        await MarketFinderLicenseGate.RefreshAsync();
        var old = MarketFinderLicenseGate.ActivationCode;

        var snapshot = await MarketFinderLicenseGate.RegenerateAsync();

        Assert.NotEqual(old, snapshot.ActivationCode);
        Assert.Equal("pending", snapshot.Status);
    }

    [Fact]
    public void Token_menu_follows_the_gate_balance()
    {
        // SetTokenBalance is private and is reached by reflection. The third menu item of a new
        // main window updates at once: an em dash for no balance, and one decimal place otherwise,
        // so 12.34 shows as 12.3.
        var setBalance = typeof(MarketFinderLicenseGate).GetMethod("SetTokenBalance", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var form = new Form1();
        var tokens = form.Controls.OfType<MenuStrip>().Single().Items[2];
        Assert.Equal("Tokens left: —", tokens.Text);
        try
        {
            setBalance.Invoke(null, [12.34m]);
            Assert.Equal("Tokens left: 12.3", tokens.Text);
        }
        finally
        {
            // Null restores the no-balance state for the other tests.
            setBalance.Invoke(null, [null]);
        }
    }

    [Theory]
    [InlineData("", "secret-password", "Fill in email and password.")]
    [InlineData("user@example.org", "short", "A new password must contain at least 10 characters.")]
    [InlineData("user.example.org", "long-enough-password", "Invalid email or password.")]
    [InlineData("user@example.org", "long-enough-password", "The trial for this program has already been used. Purchase or renew a license in your account.")]
    public async Task Connect_shows_the_account_service_answer(string email, string password, string message)
    {
        await MarketFinderLicenseGate.RefreshAsync();
        // Although closeWhenValidated is set, none of these answers closes the dialog, and the
        // code box keeps showing the gate's current code.
        using var dialog = new LicenseDialog("en", closeWhenValidated: true);
        Ui.Field<TextBox>(dialog, "emailBox").Text = email;
        Ui.Field<TextBox>(dialog, "passwordBox").Text = password;

        await (Task)typeof(LicenseDialog).GetMethod("ConnectAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, [])!;

        Assert.Equal(message, Ui.Field<Label>(dialog, "statusLabel").Text);
        Assert.Equal(MarketFinderLicenseGate.ActivationCode, Ui.Field<TextBox>(dialog, "codeBox").Text);
        Assert.False(dialog.IsDisposed);
    }
}
