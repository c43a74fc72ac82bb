using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CalviRa.Services;

/// <summary>One row of the language list: a culture the user can run the app in.</summary>
public sealed class CultureChoice
{
    /// <summary>The culture identifier, for example "de-DE" or "en-US".</summary>
    public string Name { get; init; } = "";

    /// <summary>The language written in that language itself, which is how people look for theirs.</summary>
    public string Label { get; init; } = "";
}

/// <summary>
/// Loads ui.json, selects among the offered cultures, and translates every piece of visible text.
/// A language with no table in ui.json is shown in English.
/// </summary>
public static class Loc
{
    /// <summary>Where the chosen language is saved, under the user's local application data.</summary>
    static string? _settings;

    /// <summary>Built once on first use (it enumerates several hundred cultures).</summary>
    static List<CultureChoice>? _countries;

    /// <summary>English string to translated string, per language, as shipped in ui.json.</summary>
    static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The culture in effect, for example "uk-UA" or "pt-BR". English is a culture the same way.</summary>
    public static string CultureName { get; private set; } = "en-US";

    /// <summary>The language group, two or three letters, named in ui.json: "zh-Hant", "nb", "pt-BR".</summary>
    public static string GroupCode { get; private set; } = "en";

    /// <summary>True in Arabic, Hebrew, and every other language that reads right to left.</summary>
    public static bool IsRightToLeft
    {
        get
        {
            // A culture name the runtime does not recognize falls back to checking the group code
            // for Arabic and Hebrew only.
            try { return CultureInfo.GetCultureInfo(CultureName).TextInfo.IsRightToLeft; }
            catch (CultureNotFoundException) { return GroupCode is "ar" or "he"; }
        }
    }

    /// <summary>Every specific culture, named in itself, for the startup picker and the Settings list.</summary>
    public static IReadOnlyList<CultureChoice> Countries() =>
        _countries ??= SpecificCultures()
            .OrderBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    static IEnumerable<CultureChoice> SpecificCultures() =>
        from c in CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        where c.Name.Contains('-')
        select new CultureChoice { Name = c.Name, Label = c.NativeName };

    /// <summary>Picks up the user's language before any window is built.</summary>
    public static void Load(string? jsonPath = null, string? settingsPath = null)
    {
        _settings = settingsPath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "CalviRa Partition Manager", "language.txt");

        jsonPath ??= Path.Combine(AppContext.BaseDirectory, "Strings", "ui.json");
        // Reloading replaces every table. Languages with a blank name or a null table are skipped.
        Tables.Clear();
        if (File.Exists(jsonPath))
        {
            var tables = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(jsonPath));
            if (tables is not null)
                foreach (var (lang, strings) in tables)
                    if (!string.IsNullOrWhiteSpace(lang) && strings is not null)
                        Tables[lang] = strings;
        }

        // The language is applied silently at load, because no window exists yet to listen for the
        // change.
        Apply(Resolve(ReadSaved()), raise: false);
    }

    /// <summary>Switches language for the rest of the run and, unless told not to, remembers it.</summary>
    public static void Use(string cultureName, bool persist = true)
    {
        Apply(cultureName, raise: true);

        // With no settings path, which happens when Load has not run, the change lasts only for
        // the current run.
        if (!persist || _settings is null) return;
        var folder = Path.GetDirectoryName(_settings);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // The value saved is the normalized CultureName, which may be en-US if the requested name
        // was not in the list.
        File.WriteAllText(_settings, CultureName);
    }

    /// <summary>The translation for an English string, or the string itself when there is none.</summary>
    public static string T(string english)
    {
        if (string.Equals(GroupCode, "en", StringComparison.OrdinalIgnoreCase)) return english;
        // An empty translation counts as missing, so an unfilled entry in ui.json falls back to
        // English rather than showing blank text.
        return Tables.TryGetValue(GroupCode, out var t) && t.TryGetValue(english, out var s) && s.Length > 0 ? s : english;
    }

    /// <summary>T(), then string.Format with the current culture locked.</summary>
    public static string F(string english, params object[] args)
    {
        // A translation whose placeholders do not fit the arguments is returned unformatted
        // instead of throwing.
        try { return string.Format(CultureInfo.CurrentCulture, T(english), args); }
        catch (FormatException) { return T(english); }
    }

    /// <summary>
    /// The ui.json group a culture translates under: "pt-BR", "zh-Hant", "nb", otherwise its plain two
    /// letter code. Regional spellings group together exactly as ui.json does, so a request for "nn-NO"
    /// reports as "nb" and the "English only" list cannot count the same language twice.
    /// </summary>
    public static string GroupOf(string cultureName)
    {
        CultureInfo c;
        try { c = CultureInfo.GetCultureInfo(cultureName); }
        catch (CultureNotFoundException) { return "en"; }
        var n = c.Name;
        // Traditional Chinese is recognized either by its script tag or by the regions of Taiwan,
        // Hong Kong and Macau. Every other zh name falls to Simplified.
        if (n.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) || n is "zh-TW" or "zh-HK" or "zh-MO")
            return "zh-Hant";
        if (n.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
        if (n.Equals("pt-PT", StringComparison.OrdinalIgnoreCase)) return "pt-PT";
        var two = c.TwoLetterISOLanguageName;
        // Any Portuguese other than pt-PT is grouped as pt-BR.
        if (two == "pt") return "pt-BR";
        if (two is "no" or "nn" or "nb") return "nb";
        return two;
    }

    /// <summary>Language groups the app is named in but that have no translation bundled (badged English).</summary>
    public static IReadOnlyList<string> EnglishOnlyGroups() =>
        Countries().Select(c => GroupOf(c.Name)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(g => !g.Equals("en", StringComparison.OrdinalIgnoreCase) && !Tables.ContainsKey(g))
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();

    static void Apply(string cultureName, bool raise)
    {
        // A name that is not among the offered cultures becomes en-US, so CultureName always holds
        // a listed culture or en-US.
        CultureName = Countries().FirstOrDefault(c => c.Name.Equals(cultureName, StringComparison.OrdinalIgnoreCase))?.Name
                      ?? "en-US";
        GroupCode = GroupOf(CultureName);
        if (raise) LanguageChanged?.Invoke();
    }

    static string? ReadSaved()
    {
        try { return File.Exists(_settings) ? File.ReadAllText(_settings).Trim() : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Saved choice first, then the Windows UI language, then the first culture of the same language group,
    /// and en-US when nothing matches.
    /// </summary>
    static string Resolve(string? saved)
    {
        var countries = Countries();
        if (!string.IsNullOrWhiteSpace(saved))
        {
            var c = countries.FirstOrDefault(x => x.Name.Equals(saved.Trim(), StringComparison.OrdinalIgnoreCase));
            if (c is not null) return c.Name;
        }
        // If the Windows UI culture is not listed exactly, the first culture of its language
        // group, in label order, is chosen instead.
        var ui = CultureInfo.CurrentUICulture;
        var same = countries.FirstOrDefault(x => x.Name.Equals(ui.Name, StringComparison.OrdinalIgnoreCase));
        if (same is not null) return same.Name;
        var group = GroupOf(ui.Name);
        return countries.FirstOrDefault(x => GroupOf(x.Name).Equals(group, StringComparison.OrdinalIgnoreCase))?.Name
               ?? "en-US";
    }

    /// <summary>Raised after the language changes, so windows can re-read <see cref="T"/> and redraw.</summary>
    public static event Action? LanguageChanged;
}
