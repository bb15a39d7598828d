/*
 * Checks how the interface language is picked and applied: a saved setting first, then the system
 * UI culture, then English. It also covers the translated licence texts and a markets window that
 * saves its language and kingdom list. UiLocalizer keeps the chosen language in a private static
 * field that every test in the process shares.
 */
using System.Globalization;
using System.Reflection;
using MeltaTia.Desktop.Localization;
using Microsoft.Web.WebView2.Core;
using WelteTix;

namespace MarketFinder.Tests;

public class LanguageTests
{
    /// <summary>
    /// If the field is renamed, GetField gives null and the first SetValue call throws
    /// NullReferenceException, so the tests fail rather than quietly skipping the reset.
    /// </summary>
    private static readonly FieldInfo Language = typeof(UiLocalizer).GetField("currentLanguageCode", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly string Settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MarketFinder.settings.json");

    /// <summary>
    /// As at a new start: the language is chosen again by the first UiLocalizer built.
    /// </summary>
    private static UiLocalizer Restart(string settingsPath)
    {
        Language.SetValue(null, null);
        return new UiLocalizer(settingsPath);
    }

    [Fact]
    public void The_saved_choice_wins_then_the_system_culture_then_English()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var saved = Path.Combine(folder, "saved.json");
        // The saved code is in mixed case, and the Portuguese text expected next shows it is still
        // matched.
        File.WriteAllText(saved, "{\"language\":\"PT-br\"}");
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            Assert.Equal("Atualizar", Restart(saved).T("refresh"));
            // With no settings file (none.json is never written to the new folder), the system
            // culture decides, and Hong Kong Chinese maps to zh-TW.
            CultureInfo.CurrentUICulture = new CultureInfo("zh-HK");
            Assert.Equal("zh-TW", Restart(Path.Combine(folder, "none.json")).LanguageCode);
            // An unknown saved code falls back to English, where T fills the placeholders from its
            // arguments in order (5, 20, 3) and returns the key itself for a missing text.
            File.WriteAllText(saved, "{\"language\":\"xx\"}");
            var english = Restart(saved);
            Assert.Equal("en", english.LanguageCode);
            Assert.Equal("Searching: 5/20, found: 3", english.T("progress", 5, 20, 3));
            Assert.Equal("noSuchText", english.T("noSuchText"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            // Set to "en" rather than cleared, so later tests in the same process start from
            // English.
            Language.SetValue(null, "en");
        }
    }

    [Fact]
    public void Licence_texts_follow_the_language_and_fall_back_to_English()
    {
        // Unknown language xx falls back to English, an unknown status comes back unchanged, and
        // the indexer reads other texts by key.
        Assert.Equal("Ожидается привязка в личном кабинете", new LocalizationService("ru").LicenseStatus("pending"));
        Assert.Equal("License server temporarily unavailable", new LocalizationService("xx").LicenseStatus("temporary_error"));
        Assert.Equal("some_new_status", new LocalizationService("de").LicenseStatus("some_new_status"));
        Assert.Equal("Aktivierung erforderlich", new LocalizationService("de")["ActivationRequired"]);
        // The onboarding text matches the mixed-case "PT-br" but gives English for a bare "pt", so
        // here the region part counts.
        Assert.Equal("Conectar MarketFinder", new MarketFinderOnboardingText("PT-br")["Title"]);
        Assert.Equal("Connect MarketFinder", new MarketFinderOnboardingText("pt")["Title"]);
        using var arabic = new LicenseDialog("ar");
        using var chinese = new LicenseDialog("zh-CN");
        Assert.Equal(RightToLeft.Yes, arabic.RightToLeft);
        Assert.Contains("连接 MarketFinder", chinese.Text);
    }

    [Fact]
    public void Markets_window_lists_copies_and_keeps_its_language_and_search_settings()
    {
        var root = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
        var journal = new MarketDataJournal(new CoreWebView2(), Path.Combine(root, "DataJournal", "session"));
        // The journal holds one market at K5 10,20, and the form adds its own test market at K1
        // 0,0, so the grid should list two rows.
        journal.AddTestMarket(5, 10, 20);
        var rows = new List<string>();
        string? clipboard = null, mainRefresh = null, clear = null;
        var rightToLeft = RightToLeft.No;
        Form1? main = null;

        // Controls are touched only inside Ui.Run's callback with the live form; ??= keeps a
        // single Form1 if the callback runs again, and that main window is read to see it follow
        // the language change.
        Ui.Run(() => new MarketForm(journal, new CoreWebView2()), form =>
        {
            main ??= new Form1();
            var grid = form.Controls.OfType<DataGridView>().Single();
            typeof(MarketForm).GetMethod("AddTestMarket", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
            rows = grid.Rows.Cast<DataGridViewRow>().Select(row => $"{row.Cells[3].Value} {row.Cells[4].Value}").ToList();
            typeof(MarketForm).GetMethod("CopyAll", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
            clipboard = Clipboard.GetText();
            Ui.Field<TextBox>(form, "kingdomBox").Text = "12, 14-15";
            var languages = Ui.Field<ComboBox>(form, "languageBox");
            languages.SelectedItem = languages.Items.Cast<UiLanguage>().Single(language => language.Code == "ar");
            (mainRefresh, clear, rightToLeft) = (main.Controls.OfType<MenuStrip>().Single().Items[0].Text, Ui.Field<Button>(form, "clearMarketsButton").Text, form.RightToLeft);
            // Switching back to English before returning leaves "en" as the saved language, which
            // the settings file check below relies on.
            languages.SelectedItem = languages.Items.Cast<UiLanguage>().Single(language => language.Code == "en");
            return true;
        });

        Assert.Equal(["K:1 X:0 Y:0 Test", "K:5 X:10 Y:20 Test"], rows.OrderBy(row => row));
        Assert.Equal(2, clipboard!.Split('\n').Length);
        Assert.Equal("تحديث", mainRefresh);
        Assert.Equal(RightToLeft.Yes, rightToLeft);
        Assert.Equal("مسح الأسواق", clear);
        var settings = File.ReadAllText(Settings);
        Assert.Contains("\"marketKingdom\": \"12, 14-15\"", settings);
        Assert.Contains("\"language\": \"en\"", settings);
        // A journal on a different session folder still sees both markets, so they are stored
        // outside the session folder.
        Assert.Equal(2, new MarketDataJournal(new CoreWebView2(), Path.Combine(root, "DataJournal", "later")).GetMarkets().Count);
    }
}
