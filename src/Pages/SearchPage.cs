/*
 * Builds a page of filter controls that collect a root folder and search criteria. It then runs
 * either a filtered file search or a duplicate scan on a worker thread and lists the results as
 * rows. RunAsync reads the controls through Root and Options, clears the list, and creates a fresh
 * cancellation source that the Stop button shares. It also toggles the busy state through SetBusy,
 * so only one run is active at a time. Progress text is posted back to the UI thread through the
 * page's dispatcher queue while the work runs.
 */
using CalviRa.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Input = Microsoft.UI.Xaml.Input;

namespace CalviRa.Pages;

/// <summary>
/// Searches drives and folders for files by name, type, size or date, and finds
/// duplicate files.
/// </summary>
public sealed class SearchPage : Page
{
    /// <summary>
    /// Cap passed to FileSearch.Search for plain searches; duplicate results are capped separately
    /// at 100 groups in RunAsync.
    /// </summary>
    private const int MaxRows = 500;

    private readonly ComboBox _where = new() { MinWidth = 220 };
    private readonly TextBox _name = new() { PlaceholderText = Services.Loc.T("Name, for example report or *.pdf"), MinWidth = 260 };
    private readonly ComboBox _kind = new() { MinWidth = 140 };
    private readonly ComboBox _size = new() { MinWidth = 150 };
    private readonly ComboBox _date = new() { MinWidth = 170 };
    private readonly Button _find, _dups, _stop;
    private readonly ProgressRing _ring = new() { Width = 20, Height = 20, IsActive = false };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _rows = new() { Spacing = 2 };
    /// <summary>
    /// Replaced on every run and cancelled by Stop; the Stop handler uses a null check because no
    /// run may have started yet.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only through SetBusy; both the Enter handler and RunAsync check it so a second run
    /// cannot start while one is active.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The three tables are parallel to their combo boxes by index: the constructor adds labels in
    /// this order, and Options reads the value at the selected index.
    /// </summary>
    private static readonly (string Label, FileKind Kind)[] Kinds =
    [
        ("All types", FileKind.Any), ("Videos", FileKind.Video), ("Pictures", FileKind.Picture),
        ("Music", FileKind.Audio), ("Documents", FileKind.Document), ("Archives and disk images", FileKind.Archive),
        ("Programs", FileKind.Program), ("Other", FileKind.Other),
    ];
    /// <summary>
    /// Byte thresholds built with shifts, so 10L &lt;&lt; 20 is 10 × 1,048,576 = 10,485,760; zero
    /// means no minimum.
    /// </summary>
    private static readonly (string Label, long Bytes)[] Sizes =
    [
        ("Any size", 0), ("Over 1 MB", 1L << 20), ("Over 10 MB", 10L << 20), ("Over 100 MB", 100L << 20),
        ("Over 1 GB", 1L << 30), ("Over 5 GB", 5L << 30),
    ];
    /// <summary>
    /// Day counts for ModifiedWithinDays; zero means no date limit.
    /// </summary>
    private static readonly (string Label, int Days)[] Dates =
    [
        ("Any date", 0), ("Last 7 days", 7), ("Last 30 days", 30), ("Last year", 365),
    ];

    public SearchPage()
    {
        // Lists only ready fixed and removable drives. The user folder entry is added last and
        // index 0 is selected, so with no such drive the user folder becomes the default.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady
                 && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)))
            _where.Items.Add(d.Name);
        _where.Items.Add(Services.Loc.T("My user folder"));
        _where.SelectedIndex = 0;
        foreach (var (label, _) in Kinds) _kind.Items.Add(Services.Loc.T(label));
        foreach (var (label, _) in Sizes) _size.Items.Add(Services.Loc.T(label));
        foreach (var (label, _) in Dates) _date.Items.Add(Services.Loc.T(label));
        // The chained assignment selects the first entry in all three boxes, which is the
        // no-filter entry of each table.
        _size.SelectedIndex = _date.SelectedIndex = _kind.SelectedIndex = 0;

        _name.KeyDown += async (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter && !_busy)
                await Ui.Execute(XamlRoot, () => RunAsync(duplicates: false));
        };
        _find = new Button { Content = Services.Loc.T("Search"), Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"], MinWidth = 110 };
        _find.Click += async (_, _) => await Ui.Execute(XamlRoot, () => RunAsync(duplicates: false));
        _dups = new Button { Content = Services.Loc.T("Find duplicates"), MinWidth = 140 };
        _dups.Click += async (_, _) => await Ui.Execute(XamlRoot, () => RunAsync(duplicates: true));
        _stop = new Button { Content = Services.Loc.T("Stop"), IsEnabled = false };
        // Stop only signals the token; the running RunAsync turns the resulting
        // OperationCanceledException into the stopped status.
        _stop.Click += (_, _) => _cts?.Cancel();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Padding = new Microsoft.UI.Xaml.Thickness(28, 20, 28, 28),
                MaxWidth = 1060,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    Ui.PageHeader("\uE721", Services.Loc.T("Find Files"),
                        Services.Loc.T("Search a drive or folder by name, type, size and date, or find duplicate files and big files that take your space. Searching only reads: nothing is deleted or moved.")),
                    Ui.Card(new StackPanel { Spacing = 10, Children =
                    {
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _where, _name } },
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _kind, _size, _date } },
                    } }),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _find, _dups, _stop, _ring, _status } },
                    Ui.Card(_rows),
                },
            },
        };
    }

    /// <summary>
    /// The user folder entry is recognised by comparing against the same translated label the
    /// constructor added, so the two calls must use identical text. Any other item is used as a
    /// drive root as-is, and no selection yields an empty string.
    /// </summary>
    private string Root() => _where.SelectedItem is string s && s == Services.Loc.T("My user folder")
        ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : _where.SelectedItem as string ?? "";

    /// <summary>
    /// Math.Max turns a SelectedIndex of -1 into 0, falling back to the no-filter entry instead of
    /// indexing out of range.
    /// </summary>
    private SearchOptions Options() => new()
    {
        Name = _name.Text,
        Kind = Kinds[Math.Max(0, _kind.SelectedIndex)].Kind,
        MinSize = Sizes[Math.Max(0, _size.SelectedIndex)].Bytes,
        ModifiedWithinDays = Dates[Math.Max(0, _date.SelectedIndex)].Days,
    };

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _find.IsEnabled = _dups.IsEnabled = !busy;
        _stop.IsEnabled = busy;
        _ring.IsActive = busy;
    }

    private async Task RunAsync(bool duplicates)
    {
        // Returning early keeps a second call from replacing _cts and the result list while a run
        // is still active.
        if (_busy) return;
        // Root and Options are read here on the UI thread because the worker lambdas below must
        // not touch controls.
        var root = Root();
        var opt = Options();
        _rows.Children.Clear();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Captured so the worker thread can post status text back to the UI thread with
        // TryEnqueue.
        var queue = DispatcherQueue;
        SetBusy(true);
        _status.Text = Services.Loc.T("Searching…");
        try
        {
            if (!duplicates)
            {
                // The progress callback formats its count with N0 grouping, so 12345 shows as
                // 12,345 in an English culture.
                var hits = await Task.Run(() => FileSearch.Search(root, opt, MaxRows, ct, n =>
                    queue.TryEnqueue(() => _status.Text = string.Format(Services.Loc.T("Checked {0} files…"), n.ToString("N0")))), ct);
                foreach (var h in hits) _rows.Children.Add(Row(h, showFolder: true));
                _status.Text = hits.Count == 0 ? Services.Loc.T("No files match.")
                    : string.Format(Services.Loc.T("{0} files found, biggest first (showing up to {1})."), hits.Count, MaxRows);
                return;
            }
            // Duplicate scans never look below 1 MB: with Any size (0), min becomes 1,048,576,
            // while Over 10 MB keeps 10,485,760.
            long min = Math.Max(opt.MinSize, 1L << 20);
            var groups = await Task.Run(() =>
            {
                // Applies the same filters as a plain search before comparing, and ToList
                // materialises the walk so its count can be reported.
                var files = FileSearch.Walk(root, ct).Where(f => FileSearch.Matches(f, opt)).ToList();
                queue.TryEnqueue(() => _status.Text = string.Format(Services.Loc.T("Comparing {0} files…"), files.Count.ToString("N0")));
                return FileSearch.FindDuplicates(files, min, ct);
            }, ct);
            // Each group shows as a bold heading followed by one row per copy. The status line
            // below totals all groups, not only the 100 shown.
            foreach (var g in groups.Take(100))
            {
                _rows.Children.Add(Ui.T(string.Format(Services.Loc.T("{0} copies of a {1} file, {2} wasted"),
                    g.Files.Count, Ui.Size(g.Size), Ui.Size(g.Wasted)), "BodyStrongTextBlockStyle"));
                foreach (var f in g.Files) _rows.Children.Add(Row(f, showFolder: false));
            }
            _status.Text = groups.Count == 0 ? Services.Loc.T("No duplicate files found (files of 1 MB or more).")
                : string.Format(Services.Loc.T("{0} groups of duplicates, {1} can be freed by keeping one copy of each."),
                    groups.Count, Ui.Size(groups.Sum(g => g.Wasted)));
        }
        catch (OperationCanceledException) { _status.Text = Services.Loc.T("Stopped."); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Four columns: name and location stretch, size is fixed at 90, date at 110, and the button is
    /// sized to fit. Duplicate groups pass showFolder false, so the full path tells apart copies
    /// that share a name.
    /// </summary>
    private UIElement Row(FileHit f, bool showFolder)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(6, 4, 6, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var where = new StackPanel();
        where.Children.Add(Ui.T(f.Name, "BodyStrongTextBlockStyle"));
        where.Children.Add(Ui.T(showFolder ? f.Folder : f.Path, "CaptionTextBlockStyle", muted: true));
        grid.Children.Add(where);
        var size = Ui.T(Ui.Size(f.Size));
        Grid.SetColumn(size, 1);
        grid.Children.Add(size);
        // The d format gives the current culture's short date pattern.
        var date = Ui.T(f.Modified.ToString("d"), muted: true);
        Grid.SetColumn(date, 2);
        grid.Children.Add(date);
        var reveal = new Button { Content = Services.Loc.T("Show in folder") };
        reveal.Click += (_, _) => Reveal(f.Path);
        Grid.SetColumn(reveal, 3);
        grid.Children.Add(reveal);
        return grid;
    }

    /// <summary>
    /// Passing "/select," and the path as separate ArgumentList entries lets the path be quoted on
    /// its own. The returned handle is disposed at once, and any start failure is swallowed so a
    /// click never throws.
    /// </summary>
    private static void Reveal(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                { ArgumentList = { "/select,", path }, UseShellExecute = false })?.Dispose();
        }
        catch { }
    }
}
