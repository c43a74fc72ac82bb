/*
 * Tests for the static Loc and License state and for the speed test's size check, each run against
 * a temporary folder that the class creates and then deletes. The constructor writes a small
 * ui.json with a German group. Each Loc test loads from a path, switches culture with Use and
 * reads the results back through T, F, CultureName and GroupCode. Dispose switches back to en-US
 * without saving, so later tests start in English.
 */
using System.Globalization;
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

/// <summary>Language, licence and the speed test's own checks.</summary>
public sealed class AppStateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and settings
    /// file.
    /// </summary>
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    string Json => Path.Combine(_dir.FullName, "ui.json");
    string Saved => Path.Combine(_dir.FullName, "settings", "language.txt");

    public AppStateTests() =>
        File.WriteAllText(Json, "{\"de\":{\"Hello\":\"Hallo\",\"Empty\":\"\",\"{0} files\":\"{0} Dateien\"},\"\":{\"x\":\"y\"}}");

    public void Dispose()
    {
        // Later tests read English.
        Loc.Use("en-US", persist: false);
        _dir.Delete(recursive: true);
    }

    [Fact]
    public void Choosing_a_language_translates_and_is_remembered()
    {
        Loc.Load(Json, Saved);
        var changed = 0;
        Action count = () => changed++;
        // The handler is removed in the finally block, so a failing Use cannot leave the counter
        // attached to the static event for later tests.
        Loc.LanguageChanged += count;
        try { Loc.Use("de-DE"); }
        finally { Loc.LanguageChanged -= count; }

        Assert.Equal(1, changed);
        Assert.Equal(("de-DE", "de"), (Loc.CultureName, Loc.GroupCode));
        Assert.Equal("Hallo", Loc.T("Hello"));
        // "Empty" has an empty translation in the JSON, and T falls back to the key, just as it
        // does for "Missing", which has no entry.
        Assert.Equal("Empty", Loc.T("Empty"));
        Assert.Equal("Missing", Loc.T("Missing"));
        // F looks up the translated format "{0} Dateien" first and then fills in 3.
        Assert.Equal("3 Dateien", Loc.F("{0} files", 3));
        // Use without persist: false writes the culture name to the settings file.
        Assert.Equal("de-DE", File.ReadAllText(Saved));
        Assert.False(Loc.IsRightToLeft);

        // Switching without saving and then loading again must restore de-DE from the file that
        // the first Use wrote.
        Loc.Use("en-US", persist: false);
        Loc.Load(Json, Saved);
        Assert.Equal("de-DE", Loc.CultureName);
        Assert.Equal("Hallo", Loc.T("Hello"));
    }

    [Fact]
    public void Unknown_saved_language_falls_back_and_groups_follow_the_shipped_ui_json()
    {
        // Nothing else in this test creates the settings folder before the unknown name is written
        // into it.
        Directory.CreateDirectory(Path.GetDirectoryName(Saved)!);
        File.WriteAllText(Saved, "xx-unknown");
        var ui = CultureInfo.CurrentUICulture;
        // fr-CA is the culture that the unknown saved name must fall back to. The old culture is
        // restored in finally because CurrentUICulture is shared by the code that runs after it.
        CultureInfo.CurrentUICulture = new CultureInfo("fr-CA");
        // The app's own ui.json, from beside the program as App loads it.
        try { Loc.Load(settingsPath: Saved); }
        finally { CultureInfo.CurrentUICulture = ui; }
        Assert.Equal("fr-CA", Loc.CultureName);
        Loc.Use("de-AT", persist: false);
        Assert.Equal("Meine Laufwerke", Loc.T("My Drives"));
        // A name that is not a valid culture falls back to en-US.
        Loc.Use("not-a-culture", persist: false);
        Assert.Equal("en-US", Loc.CultureName);
        Loc.Use("ar-SA", persist: false);
        Assert.True(Loc.IsRightToLeft);

        // Traditional Chinese regions map to zh-Hant, Portuguese outside Portugal maps to pt-BR,
        // and Nynorsk maps to nb.
        Assert.Equal(["zh-Hant", "zh-Hant", "zh-Hans", "pt-PT", "pt-BR", "pt-BR", "nb", "nb"],
            new[] { "zh-TW", "zh-Hant-HK", "zh-CN", "pt-PT", "pt-BR", "pt-AO", "nn-NO", "nb-NO" }.Select(Loc.GroupOf));
        var english = Loc.EnglishOnlyGroups();
        Assert.Contains("fr", english);
        Assert.Contains("zh-Hant", english);
        Assert.DoesNotContain("de", english);
        Assert.DoesNotContain("en", english);
        Assert.Contains(Loc.Countries(), c => c.Name == "de-DE" && c.Label.StartsWith("Deutsch"));
    }

    [Fact]
    public void A_copy_stays_free_whatever_key_is_entered()
    {
        // The store's existence is compared at the end, so a refused key must neither create nor
        // delete the licence file.
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalviRa", "Partition Manager", "license.json");
        var existed = File.Exists(store);
        License.Load();
        Assert.Equal((License.Tier.Free, "FREE", false), (License.Current, License.TierName, License.IsPro));
        Assert.Null(License.Info);
        var changed = 0;
        Action count = () => changed++;
        License.Changed += count;
        try
        {
            // Activate turns the codec's refusal into an ArgumentException. A key with the
            // expected prefix gets the signature message, and any other key gets the prefix
            // message.
            Assert.Contains("signature cannot be verified", Assert.Throws<ArgumentException>(() => License.Activate("DALNENIX-AAAAA-BBBBB-CCCCC")).Message);
            Assert.Contains("Keys start with DALNENIX-", Assert.Throws<ArgumentException>(() => License.Activate("ABCDE-12345")).Message);
            Assert.Throws<ArgumentException>(() => License.Activate("  "));
        }
        finally { License.Changed -= count; }
        // Changed never fires, because no activation succeeded.
        Assert.Equal(0, changed);
        Assert.False(License.IsPro);
        Assert.Null(License.MaskedKey);
        Assert.Equal(existed, File.Exists(store));
    }

    [Fact]
    public async Task Speed_test_refuses_a_size_outside_1_to_256_MiB()
    {
        // 0 and 257 are the nearest sizes outside the accepted 1 to 256 MiB.
        foreach (var count in new[] { 0, 257 })
        {
            var (ok, message) = await DriveBenchmark.RunAsync(_dir.FullName, count);
            Assert.False(ok);
            Assert.Equal("Test size must be between 1 and 256 MiB.", message);
        }
        // A refused size must stop before any test file is written to the folder.
        Assert.Empty(_dir.EnumerateFiles("calvira-speedtest-*"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DriveBenchmark.RequiredBytes(0));
    }
}
