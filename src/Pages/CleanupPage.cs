/*
 * Builds a page that lists five cleanup categories: four folder patterns and the Recycle Bin. Each
 * category carries a Measure delegate and a Clean delegate. Scan runs every Measure on a worker
 * thread, stores the sizes on the items and enables only the checkboxes whose size is above zero.
 * Clean adds up the selected sizes, asks for confirmation, runs each Clean delegate, reports the
 * bytes freed and then scans again. The _busy flag and SetBusy keep the two actions from
 * overlapping, and UpdateTotal recomputes the selected total and the Clean button state whenever a
 * box or the busy state changes.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.InteropServices;

namespace CalviRa.Pages;

/// <summary>"Windows cleanup": measures known junk locations and removes them.</summary>
public sealed class CleanupPage : Page
{
    /// <summary>
    /// One list row: Measure returns the bytes found and Clean returns the bytes freed. Size holds
    /// the last scan result and is 0 before any scan and after a failed measure.
    /// </summary>
    private sealed class Item
    {
        public string Name = "", Desc = "", Glyph = "";
        public Func<long> Measure = () => 0;
        public Func<long> Clean = () => 0;
        public long Size;
        /// <summary>
        /// Starts unchecked and disabled; SetBusy enables it only once a scan has set Size above
        /// zero.
        /// </summary>
        public CheckBox Box = new() { IsChecked = false, MinWidth = 0, IsEnabled = false };
        public TextBlock SizeText = new() { Text = "—", VerticalAlignment = VerticalAlignment.Center };
    }

    private readonly List<Item> _items;
    private readonly Button _scan, _clean;
    private readonly ProgressRing _ring = new() { Width = 20, Height = 20, IsActive = false };
    private readonly TextBlock _total = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _cInfo = new();
    private readonly ProgressBar _cBar = new() { Maximum = 100 };
    private readonly InfoBar _done = new() { Severity = InfoBarSeverity.Success, IsOpen = false };
    /// <summary>
    /// Set through SetBusy; ScanAsync and CleanAsync return at once while it is true, so a second
    /// click cannot start overlapping work.
    /// </summary>
    private bool _busy;

    public CleanupPage()
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // Folder items get delegates bound to their own directory, pattern and recursion flag. The
        // thumbnail cache is matched only directly in its folder, and the other folders are
        // searched recursively. The Recycle Bin item wraps both shell calls in Sta.
        _items =
        [
            Folder(Services.Loc.T("Your temporary files"), Services.Loc.T("Leftovers apps write to your temp folder"),
                "\uE8B7", Path.GetTempPath(), "*", true),
            Folder(Services.Loc.T("Windows temporary files"), Services.Loc.T("The system temp folder"),
                "\uE7F8", Path.Combine(win, "Temp"), "*", true),
            Folder(Services.Loc.T("Thumbnail cache"), Services.Loc.T("Picture previews. Windows rebuilds them when needed"),
                "\uE91B", Path.Combine(localApp, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db", false),
            Folder(Services.Loc.T("Error reports"), Services.Loc.T("Old crash reports"),
                "\uE7BA", Path.Combine(common, "Microsoft", "Windows", "WER"), "*", true),
            new Item { Name = Services.Loc.T("Recycle Bin"), Desc = Services.Loc.T("Files you deleted, on all drives"), Glyph = "\uE74D",
                       Measure = () => Sta(RecycleSize), Clean = () => Sta(EmptyRecycle) },
        ];

        var root = new StackPanel { Spacing = 16, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left,
                                    Padding = new Thickness(28, 20, 28, 28),
                                    ChildrenTransitions = [new EntranceThemeTransition { IsStaggeringEnabled = true }] };
        root.Children.Add(Ui.PageHeader("\uE74D", Services.Loc.T("Clean Up"),
            Services.Loc.T("Free space on your Windows drive by removing files Windows and apps no longer need. Only temporary files older than seven days are eligible. Select categories after scanning; nothing is deleted until you confirm.")));

        // Windows drive gauge
        var dg = new Grid { ColumnSpacing = 14 };
        dg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dg.ColumnDefinitions.Add(new ColumnDefinition());
        dg.Children.Add(Ui.Tile("\uEDA2", 44));
        var dCol = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        dCol.Children.Add(Ui.T(Services.Loc.T("Windows drive"), "BodyStrongTextBlockStyle"));
        dCol.Children.Add(_cBar);
        _cInfo.Foreground = Ui.R("TextFillColorSecondaryBrush"); _cInfo.FontSize = 12;
        dCol.Children.Add(_cInfo);
        Grid.SetColumn(dCol, 1); dg.Children.Add(dCol);
        root.Children.Add(Ui.Card(dg));

        // Category list
        var list = new StackPanel { Spacing = 4 };
        foreach (Item it in _items)
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(4, 6, 4, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Any tick change refreshes the selected total and whether Clean is enabled.
            it.Box.Checked += (_, _) => UpdateTotal();
            it.Box.Unchecked += (_, _) => UpdateTotal();
            row.Children.Add(it.Box);
            var tile = Ui.Tile(it.Glyph, 36); Grid.SetColumn(tile, 1); row.Children.Add(tile);
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(Ui.T(it.Name, "BodyStrongTextBlockStyle"));
            col.Children.Add(Ui.T(it.Desc, "CaptionTextBlockStyle", true));
            Grid.SetColumn(col, 2); row.Children.Add(col);
            Grid.SetColumn(it.SizeText, 3); row.Children.Add(it.SizeText);
            list.Children.Add(row);
        }
        root.Children.Add(Ui.Card(list));

        // Buttons
        _scan = new Button { Content = Services.Loc.T("Scan"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], MinWidth = 110 };
        _scan.Click += async (_, _) => await Ui.Execute(XamlRoot, ScanAsync);
        _clean = new Button { Content = Services.Loc.T("Clean selected"), IsEnabled = false, MinWidth = 130 };
        _clean.Click += async (_, _) => await Ui.Execute(XamlRoot, CleanAsync);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(_scan); actions.Children.Add(_clean); actions.Children.Add(_ring); actions.Children.Add(_total);
        root.Children.Add(actions);
        root.Children.Add(_done);

        Content = new ScrollViewer { Content = root };
        // The drive gauge is filled here and again after each clean.
        UpdateDrive();
    }

    /// <summary>
    /// Measure sums file lengths as they are enumerated. Reading Length throws for a file that has
    /// vanished in the meantime, and such a file counts as 0 instead of failing the whole category.
    /// </summary>
    private static Item Folder(string name, string desc, string glyph, string dir, string pattern, bool recurse) => new()
    {
        Name = name, Desc = desc, Glyph = glyph,
        Measure = () => Files(dir, pattern, recurse).Sum(f => { try { return f.Length; } catch { return 0L; } }),
        Clean = () => CleanDir(dir, pattern, recurse),
    };

    private static IEnumerable<FileInfo> Files(string dir, string pattern, bool recurse) =>
        Services.SafeCleanup.Files(dir, pattern, recurse);

    private static long CleanDir(string dir, string pattern, bool recurse) =>
        Services.SafeCleanup.Clean(dir, pattern, recurse);

    [StructLayout(LayoutKind.Sequential)]
    private struct RBInfo { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref RBInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint flags);
    // no confirmation dialog, no progress UI, no sound

    private static long RecycleSize()
    {
        // cbSize must hold the struct's size before the call, and a null root queries all drives.
        // A nonzero HRESULT is reported as 0 bytes, not as an error.
        var info = new RBInfo { cbSize = Marshal.SizeOf<RBInfo>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
    }

    private static long EmptyRecycle()
    {
        // Measures the bin before and after emptying and returns the difference clamped at 0, so
        // the result is what actually left the bin. For example, 900 MB before and 100 MB after
        // gives 800 MB. An empty bin skips the shell call.
        long before = RecycleSize();
        if (before == 0) return 0;
        return SHEmptyRecycleBin(nint.Zero, null, 0x0000_0001 | 0x0000_0002 | 0x0000_0004) == 0
            ? Math.Max(0, before - RecycleSize()) : 0;
    }

    /// <summary>Runs a shell API (Recycle Bin) on an STA thread so it behaves like Explorer.</summary>
    private static long Sta(Func<long> f)
    {
        // The thread is joined, so the caller blocks until f finishes. Any exception from f is
        // swallowed and the result stays 0, so a failed Recycle Bin call shows as nothing found
        // rather than as a scan failure.
        long r = 0;
        var t = new Thread(() => { try { r = f(); } catch { } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        return r;
    }

    private void UpdateDrive()
    {
        try
        {
            // Falls back to C:\ when no root can be derived; any failure from DriveInfo puts the
            // exception message in the info line instead.
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            var d = new DriveInfo(root);
            long used = d.TotalSize - d.TotalFreeSpace;
            // Percentage of space used. For example, 500 GB total with 200 GB free gives 300 GB
            // used and a value of 60. A zero total gives 0 instead of dividing by zero.
            _cBar.Value = d.TotalSize > 0 ? used * 100.0 / d.TotalSize : 0;
            _cInfo.Text = $"{root.TrimEnd('\\')}  ·  {Ui.Size(used)} used of {Ui.Size(d.TotalSize)}  ·  {Ui.Size(d.TotalFreeSpace)} free";
        }
        catch (Exception ex) { _cInfo.Text = ex.Message; }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _ring.IsActive = busy;
        _scan.IsEnabled = !busy;
        // A box is usable only when the page is idle and its category had something to remove.
        foreach (Item it in _items) it.Box.IsEnabled = !busy && it.Size > 0;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // Counts only boxes that are both ticked and enabled. While the page is busy all boxes are
        // disabled, so the sum is 0 and Clean stays off.
        long sum = _items.Where(i => i.Box.IsChecked == true && i.Box.IsEnabled).Sum(i => i.Size);
        // Only show "N selected" once the folder sizes are known. Otherwise it would
        // read "0 B selected" while the scan is still running, as if nothing was found.
        _total.Text = _items.Any(i => i.Size > 0) ? Services.Loc.F("{0} selected", Ui.Size(sum)) : "";
        _clean.IsEnabled = !_busy && sum > 0;
    }

    private async Task ScanAsync()
    {
        if (_busy) return;
        _done.IsOpen = false;
        // It can take a while; say plainly what is happening so the page does not look stuck.
        foreach (Item it in _items) it.SizeText.Text = "…";
        SetBusy(true);
        // Measures run in list order on a thread pool thread, and ToList forces them to run there,
        // so res[i] lines up with _items[i]. Each exception becomes a message instead of stopping
        // the remaining measures.
        var res = await Task.Run(() => _items.Select(i =>
        {
            try { return (i.Measure(), (string?)null); }
            catch (Exception ex) { return (0L, (string?)ex.Message); }
        }).ToList());
        for (int i = 0; i < _items.Count; i++)
        {
            // A failed measure leaves Size at 0, which keeps its box disabled.
            _items[i].Size = res[i].Item2 == null ? res[i].Item1 : 0;
            // A number, "Clean" (nothing there) or a reason. Never a dash that looks like a crash.
            _items[i].SizeText.Text = res[i].Item2 != null ? Services.Loc.T("Could not scan") : (res[i].Item1 > 0 ? Ui.Size(res[i].Item1) : Services.Loc.T("Clean"));
            if (res[i].Item2 != null) ToolTipService.SetToolTip(_items[i].SizeText, res[i].Item2);
        }
        // Surface the real reason instead of silently reporting a zero result.
        var failures = res.Where(r => r.Item2 != null).Select(r => r.Item2!).Distinct().ToList();
        if (failures.Count > 0)
        {
            _done.Severity = InfoBarSeverity.Warning;
            _done.Title = Services.Loc.T("Some locations could not be scanned");
            _done.Message = string.Join(" ", failures);
            _done.IsOpen = true;
        }
        _scan.Content = Services.Loc.T("Scan again");
        SetBusy(false);
    }

    private async Task CleanAsync()
    {
        if (_busy) return;
        // Re-checks Size because a ticked box may belong to a category whose latest scan found
        // nothing.
        var sel = _items.Where(i => i.Box.IsChecked == true && i.Size > 0).ToList();
        if (sel.Count == 0) return;
        long sum = sel.Sum(i => i.Size);
        if (!await Ui.Confirm(XamlRoot, Services.Loc.F("Clean {0}?", Ui.Size(sum)),
            string.Join(", ", sel.Select(i => i.Name)) + " " + Services.Loc.T("will be removed permanently. Files that are in use are skipped."), Services.Loc.T("Clean"))) return;
        SetBusy(true);
        // Categories are cleaned one after another; a Clean that throws adds 0, and the rest still
        // run.
        long freed = await Task.Run(() => sel.Sum(i => { try { return i.Clean(); } catch { return 0L; } }));
        SetBusy(false);
        UpdateDrive();
        _done.Severity = InfoBarSeverity.Success;
        _done.Title = Services.Loc.F("{0} freed", Ui.Size(freed));
        // Freed bytes below the scanned total mean something was left behind. For example, 300 MB
        // selected and 250 MB freed shows the skipped-files message.
        _done.Message = freed < sum
            ? Services.Loc.T("Some files were in use, protected, or could not be removed and were skipped.")
            : Services.Loc.T("Your drive is tidy.");
        _done.IsOpen = true;
        // Scans again so the sizes and boxes reflect what remains. ScanAsync closes the bar at its
        // start, so it is reopened afterwards. If the rescan hit failures, its warning title and
        // message replace the success text.
        await ScanAsync();
        _done.IsOpen = true;
    }
}
