using CalviRa.Pages;
using CalviRa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalviRa;

/// <summary>
/// The main window, built in code like the pages: a navigation entry for every page, and Settings
/// for the language. Choosing an entry shows a new instance of its page.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Each page's own title and glyph, as its PageHeader shows them.</summary>
    static readonly (string Glyph, string Title, Func<Page> Create)[] Entries =
    [
        ("\uEDA2", "My Drives", () => new DrivesPage()),
        ("\uE74D", "Clean Up", () => new CleanupPage()),
        ("\uE721", "Find Files", () => new SearchPage()),
        ("\uE8C8", "Clone & Migrate", () => new ClonePage()),
        ("\uE740", "Merge into C:", () => new MergePage()),
        ("\uE8AB", "Disk Converter", () => new ConvertPage()),
        ("\uE81C", "Recover Partitions", () => new RecoverPage()),
        ("\uE90F", "Toolkit", () => new ToolsPage()),
        ("\uE7EF", "System Tools", () => new SystemToolsPage()),
        ("\uE8D7", "License", () => new LicensePage()),
    ];

    const int SettingsEntry = -1;
    const int LicenseEntry = 9;

    readonly NavigationView _nav = new()
    {
        IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
        IsSettingsVisible = true,
    };
    int _current;
    bool _selecting;

    public MainWindow()
    {
        _nav.SelectionChanged += (_, e) =>
        {
            var entry = e.IsSettingsSelected ? SettingsEntry : e.SelectedItem is NavigationViewItem { Tag: int i } ? i : _current;
            if (!_selecting && entry != _current) Show(entry);
        };
        // The Settings entry gets its label only once the view has its template.
        _nav.Loaded += (_, _) => LabelSettings();
        Content = _nav;
        Loc.LanguageChanged += Redraw;
        License.Changed += ShowPlan;
        Closed += (_, _) =>
        {
            Loc.LanguageChanged -= Redraw;
            License.Changed -= ShowPlan;
        };
        Redraw();
    }

    /// <summary>Called by Pro.Require's "Enter key".</summary>
    public void ShowLicense() => Show(LicenseEntry);

    /// <summary>Pages read Loc.T when they are built, so a new language re-labels the entries and
    /// builds the current page again.</summary>
    void Redraw()
    {
        _nav.FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _selecting = true;
        _nav.MenuItems.Clear();
        foreach (var (glyph, title, _) in Entries)
            _nav.MenuItems.Add(new NavigationViewItem { Content = Loc.T(title), Icon = new FontIcon { Glyph = glyph }, Tag = _nav.MenuItems.Count });
        _selecting = false;
        LabelSettings();
        ShowPlan();
        Show(_current);
    }

    void LabelSettings()
    {
        if (_nav.SettingsItem is NavigationViewItem settings) settings.Content = Loc.T("Settings");
    }

    void ShowPlan() => Title = "CalviRa Partition Manager · " + License.TierName;

    void Show(int entry)
    {
        _current = entry;
        _selecting = true;
        _nav.SelectedItem = entry == SettingsEntry ? _nav.SettingsItem : _nav.MenuItems[entry];
        _selecting = false;
        _nav.Content = entry == SettingsEntry ? Settings() : Entries[entry].Create();
    }

    /// <summary>The language list: every culture by its own name, those without a translation
    /// marked as shown in English.</summary>
    UIElement Settings()
    {
        var english = Loc.EnglishOnlyGroups().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var choices = Loc.Countries().Select(c => new LanguageChoice(c.Name,
            english.Contains(Loc.GroupOf(c.Name)) ? Loc.F("{0} — shown in English", c.Label) : c.Label)).ToList();
        var list = new ListView
        {
            ItemsSource = choices,
            SelectionMode = ListViewSelectionMode.Single,
            Height = 460,
            SelectedItem = choices.FirstOrDefault(c => c.Name == Loc.CultureName),
        };
        list.Loaded += (_, _) => { if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem); };
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is LanguageChoice c && c.Name != Loc.CultureName) Loc.Use(c.Name);
        };

        var root = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(28, 20, 28, 28),
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        root.Children.Add(Ui.PageHeader("\uE713", Loc.T("Settings"), Loc.T("Choose the language of the program.")));
        root.Children.Add(Ui.Card(new StackPanel { Spacing = 10, Children = { Ui.Header(Loc.T("Language")), list } }));
        return root;
    }

    sealed record LanguageChoice(string Name, string Text)
    {
        public override string ToString() => Text;
    }
}
