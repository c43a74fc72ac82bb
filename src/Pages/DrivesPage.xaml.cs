/*
 * Shows every disk and its partitions as cards, and runs disk and partition actions chosen from a
 * side panel. LoadAsync fetches disks into _disks and calls Render. Render builds each card's
 * proportional bar and row list, and records each partition's bar segment and row in _views.
 * ApplySelection then restyles those views and rebuilds the details panel for _sel. Every action
 * gathers input in a dialog and builds a PowerShell script from a DiskSafety prefix plus a cmdlet.
 * Run executes that script and calls LoadAsync again, which rebinds the selection to the reloaded
 * partition objects.
 */
using CalviRa.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalviRa.Pages;

public sealed partial class DrivesPage : Page
{
    /// <summary>
    /// Takes the first character of the system directory's root, uppercased. It falls back to "C:\"
    /// when GetPathRoot returns null, so "C:\Windows\System32" yields 'C'. Any partition with this
    /// letter is treated as the Windows volume.
    /// </summary>
    static readonly char SysLetter = char.ToUpperInvariant((Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\")[0]);
    /// <summary>
    /// Maps each partition shown on the page to its bar segment (outer) and list row (inner). It is
    /// cleared and refilled by every Render, so it only holds objects from the latest load.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<PartInfo, (Border outer, Border inner)> _views = new();
    /// <summary>
    /// This must be the same object instance stored in _views, because ApplySelection matches by
    /// reference. LoadAsync rebinds it after each reload.
    /// </summary>
    PartInfo? _sel;
    /// <summary>
    /// Set for the duration of LoadAsync, so overlapping loads are dropped instead of queued.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Replaced on every successful load and emptied on failure. Guard and Identify look disks up
    /// in this list by number.
    /// </summary>
    System.Collections.Generic.List<DiskInfo> _disks = new();

    public DrivesPage()
    {
        InitializeComponent();
        PageTitle.Text = Loc.T("My Drives");
        Summary.Text = Loc.T("Reading drives…");
        RefreshLabel.Text = Loc.T("Refresh");
        ToolTipService.SetToolTip(RefreshBtn, Loc.T("Rescan drives"));
        AutomationProperties.SetName(RefreshBtn, Loc.T("Refresh"));
        RealBar.Title = Loc.T("Changes are real");
        RealBar.Message = Loc.T("Every action runs on your actual disks after you confirm it. Back up important files first.");
        // Each Loaded event starts a load. If a load is already running, the _loading check turns
        // the call into a no-op.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Ignored while Ui.IsBusy is set. It is async void because it is an event handler.
    /// </summary>
    async void Refresh_Click(object sender, RoutedEventArgs e) { if (!Ui.IsBusy) await LoadAsync(); }

    async System.Threading.Tasks.Task LoadAsync()
    {
        // Returns at once when a load is in flight. Run calls this after every action, so if a
        // load is already running the map is not refreshed a second time.
        if (_loading) return;
        _loading = true;
        Busy.IsActive = true;
        RefreshBtn.IsEnabled = false;
        ErrorBar.IsOpen = false;
        try
        {
            _disks = await DiskService.LoadAsync();
            var all = _disks.SelectMany(d => d.Parts).ToList();
            // Reloaded partitions are new objects, so the old selection is found again by disk
            // number and byte offset. If that partition no longer exists, _sel becomes null and
            // the fallback below applies.
            if (_sel != null) _sel = all.FirstOrDefault(p => p.Disk == _sel.Disk && p.Offset == _sel.Offset);
            // Falls back to the partition whose letter equals SysLetter, then to the first
            // partition on any disk. It stays null only when no disk has partitions.
            _sel ??= all.FirstOrDefault(p => p.Letter.Length > 0 && char.ToUpperInvariant(p.Letter[0]) == SysLetter)
                     ?? all.FirstOrDefault();
            // Sizes are summed as double before formatting into the "N disk(s) · total" line.
            Summary.Text = Loc.F("{0} disk(s) · {1} total", _disks.Count, Ui.Size(_disks.Sum(d => (double)d.Size)));
            Render();
        }
        catch (Exception ex)
        {
            // Clears the model and re-renders, so a stale map is not left on screen. With no
            // disks, Render shows the "No disks found." card and the details placeholder.
            _disks.Clear(); _sel = null; Render();
            ErrorBar.Title = Loc.T("Couldn't read your drives");
            // The exception text comes first, followed by the administrator hint.
            ErrorBar.Message = ex.Message + " " + Loc.T("Make sure the app runs as administrator.");
            ErrorBar.IsOpen = true;
            Summary.Text = "";
        }
        finally
        {
            // Runs on success and failure alike, so the Refresh button and later loads are never
            // left blocked.
            _loading = false;
            Busy.IsActive = false; RefreshBtn.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------- map ---

    /// <summary>fill + tint colour for a partition's bar segment.</summary>
    static (string bg, string tint) PartColors(PartInfo p) => p.IsFree
        ? ("#00000000", "#1F8D99AE")
        : p.FileSystem switch
        {
            "NTFS" => ("#0866FF", "#4D0866FF"),
            "FAT32" or "FAT" => ("#8E5BE8", "#4D8E5BE8"),
            "exFAT" => ("#E8823A", "#4DE8823A"),
            "ReFS" => ("#D9B23A", "#4DD9B23A"),
            _ => ("#5B6B8C", "#4D5B6B8C"),
        };

    /// <summary>
    /// Rebuilds every disk card from _disks. _views is cleared first so entries for the previous
    /// load's partition objects are dropped. ApplySelection then styles the new views and redraws
    /// the details panel.
    /// </summary>
    void Render()
    {
        _views.Clear();
        DisksPanel.Children.Clear();
        foreach (var d in _disks) DisksPanel.Children.Add(BuildDisk(d));
        if (_disks.Count == 0)
            DisksPanel.Children.Add(Ui.Card(Ui.T(Loc.T("No disks found."), "BodyTextBlockStyle", wrap: true)));
        ApplySelection();
    }

    /// <summary>
    /// Changing the selection only restyles the existing views and details. The disk cards are not
    /// rebuilt.
    /// </summary>
    void Select(PartInfo p) { _sel = p; ApplySelection(); }

    void ApplySelection()
    {
        foreach (var (p, v) in _views)
        {
            // Reference equality means only the instance from the current load lights up, which is
            // why LoadAsync rebinds _sel to the reloaded object.
            var on = ReferenceEquals(p, _sel);
            // Only the segment's border thickness changes; BuildSeg already gave it a border
            // brush. Partitions that are not in the bar have a detached placeholder Border here,
            // so this line has no visible effect for them.
            v.outer.BorderThickness = new Thickness(on ? 2 : 0);
            v.inner.Background = on ? Ui.Hex("#2600BFB8") : Ui.Hex("#00000000");
            v.inner.BorderBrush = on ? Ui.R("BrandTealBrush") : Ui.Hex("#00000000");
        }
        // The details panel is rebuilt on every selection change and every render.
        RenderDetails();
    }

    // -------------------------------------------------------------- disks ---

    UIElement BuildDisk(DiskInfo d)
    {
        // The card is a header (icon, name and metadata, health badge) followed by either a
        // layout-error note or the partition bar and row list.
        var col = new StackPanel { Spacing = 14 };

        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon depends only on whether Bus equals "USB".
        head.Children.Add(Ui.Tile(d.Bus == "USB" ? "\uE88E" : "\uEDA2", 40));

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.T($"Disk {d.Number} · {d.Name}", "BodyStrongTextBlockStyle"));
        var meta = new System.Collections.Generic.List<string>();
        // Media is listed only when it is exactly "SSD" or "HDD". Bus is listed only when it is
        // non-empty. Style and size are always listed, and the parts are joined with " · ".
        if (d.Media is "SSD" or "HDD") meta.Add(d.Media);
        if (d.Bus != "") meta.Add(d.Bus);
        meta.Add(d.Style);
        meta.Add(Ui.Size(d.Size));
        if (d.IsSystem || d.IsBoot) meta.Add(Loc.T("Windows disk"));
        if (d.IsOffline) meta.Add("Offline");
        info.Children.Add(Ui.T(string.Join(" · ", meta), "CaptionTextBlockStyle", wrap: true));
        Grid.SetColumn(info, 1);
        head.Children.Add(info);

        var health = HealthBadge(d.Health);
        Grid.SetColumn(health, 2);
        head.Children.Add(health);
        col.Children.Add(head);

        // When a layout error is reported, the card stops after the header and the note. None of
        // this disk's partitions get views, so none of them can be selected from the map.
        if (d.LayoutError != "")
        {
            col.Children.Add(Ui.Note("\uE7BA", d.LayoutError, true));
            return Ui.Card(col);
        }

        // Only partitions flagged ShowInBar share the bar, and total is summed over them alone.
        // Math.Max(1.0, …) prevents a division by zero when the list is empty.
        var parts = d.Parts.Where(p => p.ShowInBar).ToList();
        var bar = new Grid { Height = 54, ColumnSpacing = 3 };
        var labels = new StackPanel { Spacing = 2 };

        var total = Math.Max(1.0, parts.Sum(p => (double)p.Size));
        int bc = 0;
        // Loops over all partitions, so every one gets a row even if it has no bar segment. bc
        // counts only the bar columns.
        foreach (var p in d.Parts)
        {
            // Placeholder segment for partitions left out of the bar, so _views always has an
            // outer Border.
            Border seg = new();
            if (p.ShowInBar)
            {
                var share = p.Size / total;
                // Sets a star width with a floor of 0.03 so tiny partitions stay visible and
                // tappable. For example, with 500 GB and 1 GB parts, total is 501 and the shares
                // are about 0.998 and 0.002. The second is raised to 0.03, so the bar is no longer
                // strictly proportional.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(share, 0.03), GridUnitType.Star) });
                seg = BuildSeg(p, share);
                Grid.SetColumn(seg, bc++);
                bar.Children.Add(seg);
            }

            var row = BuildRow(p);
            labels.Children.Add(row);
            // Assigns through the indexer, so a repeated key overwrites the earlier entry instead
            // of throwing.
            _views[p] = (seg, row);
        }

        // The bar is added only when at least one partition belongs in it.
        if (parts.Count > 0) col.Children.Add(bar);
        col.Children.Add(labels);
        return Ui.Card(col);
    }

    static Border HealthBadge(string health)
    {
        // Matches the exact strings "Healthy" and "Warning" first. Any other value that
        // HealthIsFault accepts gets the fault colour, and everything else gets the neutral
        // colour.
        var color = health switch
        {
            "Healthy" => "#00BFB8",
            "Warning" => "#FFC86B",
            _ when DiskService.HealthIsFault(health) => "#FF8F82",
            _ => "#8D99AE",
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        sp.Children.Add(new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = Ui.Hex(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Shows the health text only for the same recognised categories, so an unrecognised value
        // reads "Unknown" next to the neutral dot.
        sp.Children.Add(new TextBlock
        {
            Text = health is "Healthy" or "Warning" || DiskService.HealthIsFault(health) ? health : "Unknown",
            FontSize = 12,
        });
        var badge = new Border
        {
            Child = sp,
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(12),
            Background = Ui.R("SubtleFillColorSecondaryBrush"),
        };
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    Border BuildSeg(PartInfo p, double share)
    {
        var (bg, tint) = PartColors(p);
        // The used share splits the segment into two star columns, filled and unfilled. For
        // example, 0.4 gives 0.4* and 0.6*.
        var used = p.UsedShare;

        var g = new Grid();
        // Both widths are floored at 0.0001. An empty volume, a full volume, or a share above 1
        // therefore never produces a zero or negative star width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(used, 0.0001), GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - used, 0.0001), GridUnitType.Star) });
        // The fill sits only in the first column. Its right corners are rounded only when the
        // volume is over 98% used, so a nearly full fill matches the segment's rounded edge.
        g.Children.Add(new Border { Background = Ui.Hex(bg), CornerRadius = new CornerRadius(5, used > 0.98 ? 5 : 0, used > 0.98 ? 5 : 0, 5) });

        // The threshold compares the partition's share of this disk's bar total. The text spans
        // both columns so it can overlap the fill.
        if (share > 0.07) // wide enough to carry text
        {
            var txt = new StackPanel { Padding = new Thickness(9, 8, 6, 0) };
            txt.Children.Add(new TextBlock { Text = p.Short, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Hex("#FFFFFFFF"), TextTrimming = TextTrimming.CharacterEllipsis });
            txt.Children.Add(new TextBlock { Text = Ui.Size(p.Size), FontSize = 11, Foreground = Ui.Hex("#D0FFFFFF"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumnSpan(txt, 2);
            g.Children.Add(txt);
        }

        // The tint background shows through as the unused part. The white border brush appears
        // only once ApplySelection gives the segment a non-zero thickness.
        var seg = new Border { Background = Ui.Hex(tint), CornerRadius = new CornerRadius(6), BorderBrush = Ui.Hex("#FFFFFFFF"), Child = g };
        ToolTipService.SetToolTip(seg, p.Name + " · " + Ui.Size(p.Size));
        // Tapping a segment selects the same partition object that its row represents.
        seg.Tapped += (_, _) => Select(p);
        return seg;
    }

    Border BuildRow(PartInfo p)
    {
        var (bg, _) = PartColors(p);

        // Four columns: a 10 px swatch, a stretching name, a 70 px file-system column and a 150 px
        // size column.
        var g = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

        // Free space uses a fixed swatch colour instead of the fill colour PartColors gives it.
        g.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = Ui.Hex(p.IsFree ? "#5B6B8C" : bg), VerticalAlignment = VerticalAlignment.Center });

        var name = new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis };
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        g.Children.Add(name);

        // Shows a dash for free space. Otherwise it shows the file system, falling back to the
        // partition type when the file system is empty.
        var fs = Ui.T(p.IsFree ? "—" : p.FileSystem != "" ? p.FileSystem : p.Type, "CaptionTextBlockStyle", wrap: true);
        fs.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(fs, 2);
        g.Children.Add(fs);

        // Free space reads "size free", or "size logical" inside an extended partition. A lettered
        // partition reads "used / size". Any other partition shows only its size.
        var size = Ui.T(
            p.IsFree ? Ui.Size(p.Size) + (p.InExtended ? " " + Loc.T("logical") : " " + Loc.T("free"))
            : p.Letter != "" ? Ui.Size(p.Used) + " / " + Ui.Size(p.Size) : Ui.Size(p.Size),
            "CaptionTextBlockStyle", wrap: true);
        size.VerticalAlignment = VerticalAlignment.Center;
        size.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(size, 3);
        g.Children.Add(size);

        // The 1 px border has no brush until selected. ApplySelection sets this row's background
        // and border brush.
        var row = new Border { Child = g, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        row.Tapped += (_, _) => Select(p);
        return row;
    }

    // ------------------------------------------------------------ details ---

    void RenderDetails()
    {
        // The checks run in a fixed order: offline disk, read-only disk, RAW disk, free space,
        // then a normal partition. Each earlier case returns, so later actions never appear for
        // it.
        Details.Children.Clear();

        var p = _sel;
        if (p == null)
        {
            Details.Children.Add(Ui.T(Loc.T("Select a partition to see what you can do with it."), "BodyTextBlockStyle", wrap: true));
            return;
        }
        var disk = _disks.FirstOrDefault(x => x.Number == p.Disk);
        // If the selected partition's disk number is not in _disks, the panel is left empty.
        if (disk == null) return;

        var head = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.Children.Add(Ui.Tile(p.IsFree ? "\uE710" : "\uEDA2", 44));
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(Ui.T(p.Name, "SubtitleTextBlockStyle"));
        names.Children.Add(Ui.T(
            !p.IsFree ? $"Disk {disk.Number} · {(p.FileSystem != "" ? p.FileSystem : p.Type)} · {Ui.Size(p.Size)}"
            : $"Disk {disk.Number} · {Ui.Size(p.Size)} " + (p.InExtended ? Loc.T("free inside the extended partition") : Loc.T("unallocated")),
            "CaptionTextBlockStyle", wrap: true));
        Grid.SetColumn(names, 1);
        head.Children.Add(names);
        Details.Children.Add(head);

        // The usage bar appears only for a lettered, non-free partition. The free amount is
        // clamped to 0 when Used is not below Size.
        if (!p.IsFree && p.Letter != "")
        {
            Details.Children.Add(new ProgressBar { Maximum = 100, Value = p.UsedShare * 100, Margin = new Thickness(0, 4, 0, 4) });
            Details.Children.Add(Ui.T(Loc.F("{0} used · {1} free", Ui.Size(p.Used), Ui.Size(p.Size > p.Used ? p.Size - p.Used : 0)), "CaptionTextBlockStyle", wrap: true));
        }

        Details.Children.Add(Ui.Header(Loc.T("Actions")));

        if (disk.IsOffline)
        {
            Details.Children.Add(Ui.Action("\uE8FB", Loc.T("Bring disk online"), async () =>
            {
                // Nothing runs unless the user confirms.
                if (!await Ui.Confirm(XamlRoot, Loc.F("Bring Disk {0} online?", disk.Number),
                    Loc.T("Windows will mount accessible volumes on this disk. Read-only protection is preserved."),
                    Loc.T("Bring online")))
                    return;
                // The appended command reads $disk, so it depends on the DiskSafety.Disk prefix to
                // define it.
                await Run($"Disk {disk.Number}", Loc.T("Bringing disk online"),
                    DiskSafety.Disk(disk, true) +
                    @"Set-Disk -InputObject $disk -IsOffline $false; 'Disk is online.'");
            }));
            // An offline disk offers only this action.
            return;
        }
        if (disk.IsReadOnly)
        {
            Details.Children.Add(Ui.Note("\uE72E", Loc.T("This disk is read-only. Changes are disabled."), true));
            return;
        }

        // A RAW style means no readable partition table, so initialization is the only action
        // offered.
        if (disk.Style == "RAW")
        {
            Details.Children.Add(Ui.Action("\uE710", Loc.T("Initialize disk (GPT)"), () => InitAsync(disk)));
            Details.Children.Add(Ui.Note("\uE946", Loc.T("Windows cannot read a partition table. The disk may contain lost data. Recover important data before initializing."), false));
            return;
        }

        if (p.IsFree)
        {
            // The action label and the note depend on whether the free area lies inside an
            // extended partition. CreateAsync handles both cases.
            Details.Children.Add(Ui.Action("\uE710", p.InExtended ? Loc.T("Create logical partition") : Loc.T("Create partition"), () => CreateAsync(disk, p)));
            if (p.InExtended)
                Details.Children.Add(Ui.Note("\uE946", Loc.T("This free space is inside an extended partition, so the new partition will be a logical drive."), false));
            return;
        }

        bool hasLetter = p.Letter != "";
        // A partition counts as system if it is flagged boot or system, or if its letter matches
        // SysLetter. This flag disables the letter, format and delete actions.
        bool system = p.IsBoot || p.IsSystem || (hasLetter && char.ToUpperInvariant(p.Letter[0]) == SysLetter);

        if (hasLetter)
        {
            Details.Children.Add(Ui.Action("\uE838", Loc.T("Open in File Explorer"), () => { Open(p.Letter); return Task.CompletedTask; }));
            // Resize is shown for every lettered partition but enabled only for NTFS and ReFS. The
            // title carries the reason.
            Details.Children.Add(Ui.Action("\uE740", Loc.T("Resize"), () => ResizeAsync(p),
                enabled: p.FileSystem is "NTFS" or "ReFS",
                title: Loc.T("Only NTFS and ReFS partitions can be resized")));
            Details.Children.Add(Ui.Action("\uE8AC", Loc.T("Change label"), () => LabelAsync(p)));
        }
        // Letter changes are hidden entirely for protected or system partitions, rather than shown
        // disabled.
        if (!p.Protected && !system)
            Details.Children.Add(Ui.Action("\uE8EC", hasLetter ? Loc.T("Change drive letter") : Loc.T("Assign drive letter"), () => LetterAsync(p)));

        if (hasLetter)
        {
            Details.Children.Add(Ui.Header(Loc.T("Maintenance")));
            // The scan result is forced to a string. 'NoErrorsFound' maps to a friendly line, and
            // any other result is echoed with a hint.
            Details.Children.Add(Ui.Action("\uE9D5", Loc.T("Check for errors"), () => Run(Loc.F("Checking {0}:", p.Letter), Loc.T("Scanning the file system"),
                Identify(p) + @"$r=""$(Repair-Volume -DriveLetter $part.DriveLetter -Scan -Confirm:$false)""; if($r -eq 'NoErrorsFound'){'No errors found.'}else{""Windows reported: $r. Use Fix errors in Toolkit.""}")));
            Details.Children.Add(Ui.Action("\uE945", Loc.T("Optimize drive"), async () =>
            {
                if (!await Ui.Confirm(XamlRoot, Loc.F("Optimize {0}?", p.Name), Loc.T("Windows will run TRIM or defragmentation on this volume."), Loc.T("Optimize")))
                    return;
                // allowWindows is true here, so optimization is permitted on the Windows volume.
                // Verbose stream 4 is merged into output and each record is stringified, so
                // progress lines reach the result text.
                await Run(Loc.F("Optimizing {0}:", p.Letter), Loc.T("Running TRIM or defragmentation"),
                    Guard(p, allowWindows: true) + "Optimize-Volume -DriveLetter $part.DriveLetter -Confirm:$false -Verbose 4>&1 | ForEach-Object { \"$_\" }");
            }));
        }

        Details.Children.Add(Ui.Header(Loc.T("Danger zone")));
        // Format also needs a drive letter. Delete does not, so an unlettered data partition can
        // be deleted but not formatted.
        Details.Children.Add(Ui.Action("\uE75C", Loc.T("Format"), () => FormatAsync(p), enabled: hasLetter && !p.Protected && !system, danger: true));
        Details.Children.Add(Ui.Action("\uE74D", Loc.T("Delete partition"), () => DeleteAsync(p), enabled: !p.Protected && !system, danger: true));

        // The note appears only when ProtectionReason returns a non-empty string.
        var reason = p.ProtectionReason(system);
        if (reason != "") Details.Children.Add(Ui.Note("\uE72E", reason, true));
    }

    static void Open(string letter)
    {
        // Accepts only a single ASCII letter. The value goes into a process argument, and anything
        // else throws with a localized message.
        if (letter is not { Length: 1 } || !char.IsAsciiLetter(letter[0]))
            throw new InvalidOperationException(Loc.T("This volume has no usable drive letter."));
        // Starts explorer.exe from the Windows folder with "X:\" as its argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), letter + ":\\") { UseShellExecute = true });
    }

    /// <summary>
    /// Single throws unless exactly one loaded disk has the partition's disk number, so p must come
    /// from the current _disks.
    /// </summary>
    string Guard(PartInfo p, bool allowWindows = false)
        => DiskSafety.Partition(_disks.Single(d => d.Number == p.Disk), p, allowWindows);

    /// <summary>
    /// Same lookup as Guard. The resulting prefix is what defines the $part variable used by the
    /// Check for errors and resize-query scripts.
    /// </summary>
    string Identify(PartInfo p) => DiskSafety.Identify(_disks.Single(d => d.Number == p.Disk), p);

    async System.Threading.Tasks.Task Run(string title, string desc, string script)
    {
        // Runs the script as a single named step through Ui.RunSteps.
        await Ui.RunSteps(XamlRoot, title, new System.Collections.Generic.List<(string, Func<Task<(bool, string)>>)>
        {
            (desc, () => Ps.RunAsync(script)),
        });
        // Reloads after the step whatever its outcome, so the map reflects any change made on
        // disk.
        await LoadAsync();
    }

    // -------------------------------------------------------------- forms ---

    static StackPanel Form(params UIElement[] items)
    {
        // Stacks the dialog controls vertically with a minimum width of 340.
        var panel = new StackPanel { Spacing = 14, MinWidth = 340 };
        foreach (var it in items) panel.Children.Add(it);
        return panel;
    }

    /// <summary>
    /// The only file systems offered for creating or formatting.
    /// </summary>
    static readonly string[] FsList = { "NTFS", "exFAT", "FAT32" };

    static ComboBox FsBox(string? selected)
    {
        // Preselects the given file system only if it is in FsList. Anything else, such as ReFS,
        // starts at NTFS.
        var box = new ComboBox { Header = Loc.T("File system"), ItemsSource = FsList, SelectedItem = FsList.Contains(selected) ? selected : "NTFS" };
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        return box;
    }

    /// <summary>The file system selected in a box built by <see cref="FsBox"/>, defaulting to NTFS.</summary>
    static string FileSystemOf(ComboBox box)
        => box.SelectedItem is string s && s is "NTFS" or "exFAT" or "FAT32" ? s : "NTFS";

    /// <summary>
    /// A null label is treated as empty and trimmed. When LabelError reports a problem, a message
    /// is shown and null is returned, and every caller aborts on null.
    /// </summary>
    async System.Threading.Tasks.Task<string?> AcceptedLabel(string? label, string fileSystem)
    {
        var err = DiskService.LabelError(label, fileSystem);
        if (err == null) return (label ?? "").Trim();
        await Ui.Message(XamlRoot, Loc.T("Invalid label"), err);
        return null;
    }

    async System.Threading.Tasks.Task InitAsync(DiskInfo d)
    {
        // At run time the script re-checks that the disk is not boot or system and is still RAW,
        // and throws otherwise.
        if (!await Ui.Confirm(XamlRoot, Loc.F("Initialize Disk {0}?", d.Number), Loc.T("This writes a new GPT partition table. An unrecognized disk can contain recoverable files; do not initialize it if you need to recover them."), Loc.T("Initialize"))) return;
        await Run($"Disk {d.Number}", Loc.T("Writing GPT partition table"),
            DiskSafety.Disk(d, false) +
            @"if($disk.IsBoot -or $disk.IsSystem -or [string]$disk.PartitionStyle -ne 'RAW'){throw 'Only a non-system RAW disk can be initialized.'};Initialize-Disk -InputObject $disk -PartitionStyle GPT -Confirm:$false; 'Disk initialized as GPT.'");
    }

    async System.Threading.Tasks.Task CreateAsync(DiskInfo d, PartInfo free)
    {
        // Integer division followed by multiplication drops any partial megabyte, so a free area
        // of 10.5 MB offers 10 MB.
        var max = free.Size / DiskService.MB * DiskService.MB; // what the map says, down to whole MB
        if (max < DiskService.MinCreateBytes)
        {
            await Ui.Message(XamlRoot, Loc.T("Not enough space"), Loc.T("This free area is too small for a partition."));
            return;
        }

        var minGb = DiskService.BytesToGb(DiskService.MinCreateBytes);
        var maxGb = DiskService.BytesToGb(max);
        // The size box starts at the largest allowed value, so the default fills the free area.
        var size = new NumberBox { Header = Loc.F("Size in GB (up to {0:0.###})", maxGb), Minimum = minGb, Maximum = maxGb, Value = maxGb, SmallChange = .01, LargeChange = 1.0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var fs = FsBox("NTFS");
        var label = new TextBox { Header = Loc.T("Volume label"), Text = Loc.T("New Volume"), MaxLength = 32 };
        // Used in the dialog title, the run title and the step description.
        var kind = free.InExtended ? Loc.T("logical partition") : Loc.T("partition");

        if (!await Ui.Ask(XamlRoot, Loc.F("Create {0}", kind), Form(size, fs, label), Loc.T("Create"))) return;

        ulong bytes;
        // The GB value is converted back to bytes against the free area's real size. Conversion
        // errors are reported and the operation is abandoned.
        try { bytes = DiskService.CreateBytes(size.Value, free.Size); }
        catch (InvalidOperationException ex) { await Ui.Message(XamlRoot, Loc.T("Invalid size"), ex.Message); return; }

        var fsSelected = FileSystemOf(fs);
        // Checked after the size is known, because only the chosen size decides whether FAT32
        // fits.
        if (!DiskService.FitsFileSystem(fsSelected, bytes))
        {
            await Ui.Message(XamlRoot, Loc.T("Too large for FAT32"), Loc.T("Windows formats FAT32 only up to 32 GB. Pick NTFS or exFAT instead."));
            return;
        }
        var name = await AcceptedLabel(label.Text, fsSelected);
        if (name == null) return;

        // The partition is placed at the free area's exact offset and piped straight into
        // Format-Volume. The label goes through Ps.Q rather than being spliced in raw.
        await Run("Creating " + kind, $"Create {Ui.Size(bytes)} {fsSelected} {kind} on Disk {d.Number}",
            DiskSafety.FreeSpace(d, free, bytes) +
            $@"New-Partition -DiskNumber {d.Number} -Offset {free.Offset} -Size {bytes} -AssignDriveLetter | Format-Volume -FileSystem {fsSelected} -NewFileSystemLabel {Ps.Q(name)} -Force -Confirm:$false | Out-Null; 'Partition created and formatted.'");
    }

    async System.Threading.Tasks.Task ResizeAsync(PartInfo p)
    {
        // Resizing is gated behind Pro.Require, and nothing happens if it declines.
        if (!await Pro.Require(XamlRoot, Loc.T("Resize"))) return;

        // The spinner covers only the size query. The finally block clears it on every exit path.
        Busy.IsActive = true;
        ulong min, max;
        try
        {
            // Asks for the supported size range as compact JSON, with a 30-second timeout.
            var (ok, outp) = await Ps.RunAsync($"{Identify(p)}Get-PartitionSupportedSize -DiskNumber {p.Disk} -PartitionNumber {p.Number} | Select-Object SizeMin,SizeMax | ConvertTo-Json -Compress", TimeSpan.FromSeconds(30));
            if (!ok)
            {
                await Ui.Message(XamlRoot, Loc.F("Can't resize {0}", p.Name), outp);
                return;
            }
            // Every failure path returns, so min and max are always assigned before they are used
            // below.
            try { DiskService.ReadSupportedSize(outp, out min, out max); }
            catch (InvalidOperationException ex)
            {
                await Ui.Message(XamlRoot, Loc.F("Can't resize {0}", p.Name), ex.Message);
                return;
            }
        }
        finally { Busy.IsActive = false; }

        // Stops early when HasResizeRoom says the supported range gives no room to shrink or
        // extend.
        if (!DiskService.HasResizeRoom(min, max))
        {
            await Ui.Message(XamlRoot, Loc.T("No room to resize"), Loc.F("{0} can't shrink further, and there's no free space directly after it to extend into.", p.Name));
            return;
        }

        var minGb = DiskService.BytesToGb(min);
        var maxGb = DiskService.BytesToGb(max);
        var curGb = DiskService.BytesToGb(p.Size);

        // The initial value is the current size clamped into the supported range.
        var size = new NumberBox
        {
            Header = Loc.F("New size in GB ({0:0.###} – {1:0.###})", minGb, maxGb),
            Minimum = minGb,
            Maximum = maxGb,
            Value = Math.Clamp(curGb, minGb, maxGb),
            SmallChange = .01,
            LargeChange = 1.0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        };
        var slider = new Slider
        {
            Minimum = minGb,
            Maximum = maxGb,
            StepFrequency = .01,
            Value = size.Value,
        };
        // The slider and the number box mirror each other, but only when they differ by more than
        // 0.005 GB, which stops the two handlers from re-triggering each other. NaN, which the box
        // reports when cleared, is never copied to the slider.
        slider.ValueChanged += (_, e) => { if (Math.Abs(size.Value - e.NewValue) > 0.005) size.Value = e.NewValue; };
        size.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue) && Math.Abs(slider.Value - e.NewValue) > 0.005) slider.Value = e.NewValue; };

        var hint = Ui.T(Loc.F("Current size {0:0.###} GB. Shrinking leaves free space after the partition. Extending uses free space right after it.", curGb), "CaptionTextBlockStyle", wrap: true);

        if (!await Ui.Ask(XamlRoot, Loc.F("Resize {0}", p.Name), Form(slider, size, hint), Loc.T("Resize"))) return;

        ulong bytes;
        // ResizeBytes converts the GB value within [min, max] and throws InvalidOperationException
        // when that is not possible.
        try { bytes = DiskService.ResizeBytes(size.Value, min, max); }
        catch (InvalidOperationException ex) { await Ui.Message(XamlRoot, Loc.T("Invalid size"), ex.Message); return; }
        // Nothing runs when the new size equals the current size in bytes.
        if (bytes == p.Size) return; // same size as before

        // The script fetches the supported range again and aborts if the size is outside it, which
        // catches a range that changed after the dialog was filled in.
        await Run("Resizing " + p.Name, "Resize to " + Ui.Size(bytes),
            Guard(p, allowWindows: true) +
            $"$range=Get-PartitionSupportedSize -DiskNumber {p.Disk} -PartitionNumber {p.Number};" +
            $"if({bytes} -lt $range.SizeMin -or {bytes} -gt $range.SizeMax){{throw 'Supported size changed. Refresh and try again.'}};" +
            $"Resize-Partition -DiskNumber {p.Disk} -PartitionNumber {p.Number} -Size {bytes} -Confirm:$false; 'Partition resized.'");
    }

    async System.Threading.Tasks.Task LabelAsync(PartInfo p)
    {
        var box = new TextBox { Header = Loc.T("Volume label"), Text = p.Label, MaxLength = 32 };
        if (!await Ui.Ask(XamlRoot, Loc.T("Change label"), Form(box), Loc.T("Save"))) return;

        // Aborts on an invalid label, and also when the trimmed label equals the current one.
        var name = await AcceptedLabel(box.Text, p.FileSystem);
        if (name == null || name == p.Label) return;

        await Run("Renaming " + p.Letter + ":", "Set label to “" + name + "”",
            Guard(p, allowWindows: true) + "$part | Get-Volume | Set-Volume -NewFileSystemLabel " + Ps.Q(name) + "; 'Label changed.'");
    }

    async System.Threading.Tasks.Task LetterAsync(PartInfo p)
    {
        // Collects the uppercase first letter of every drive Windows currently reports.
        var used = DriveInfo.GetDrives().Select(x => char.ToUpperInvariant(x.Name[0])).ToHashSet();
        // Range('D', 23) gives D through Z, so A, B and C are never offered. Letters already in
        // use are dropped.
        var free = Enumerable.Range('D', 23).Select(i => (char)i).Where(ch => !used.Contains(ch)).Select(ch => ch + ":").ToList();
        if (free.Count == 0)
        {
            await Ui.Message(XamlRoot, Loc.T("No letters available"), Loc.T("All drive letters are in use."));
            return;
        }

        var box = new ComboBox { Header = Loc.T("Drive letter"), ItemsSource = free, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var hint = Ui.T(Loc.T("Apps and shortcuts that use the old letter may stop finding their files."), "CaptionTextBlockStyle", wrap: true);

        if (!await Ui.Ask(XamlRoot, p.Letter != "" ? Loc.T("Change drive letter") : Loc.T("Assign drive letter"), Form(box, hint), Loc.T("Save"))) return;

        // Falls back to the first free letter if the box has no string selection.
        var l = (box.SelectedItem as string ?? free[0])[0];
        // Guard runs without allowWindows. DiskSafety.UnusedLetter adds its own prefix for the
        // chosen letter before Set-Partition.
        await Run("Drive letter", $"Set drive letter to {l}:",
            Guard(p) + DiskSafety.UnusedLetter(l) +
            $"Set-Partition -DiskNumber {p.Disk} -PartitionNumber {p.Number} -NewDriveLetter {l} -Confirm:$false; 'Drive letter set to {l}:.'");
    }

    async System.Threading.Tasks.Task FormatAsync(PartInfo p)
    {
        // The file-system box starts at the partition's current file system when it is in FsList.
        var fs = FsBox(p.FileSystem);
        var label = new TextBox { Header = Loc.T("Volume label"), Text = p.Label, MaxLength = 32 };
        var quick = new CheckBox { Content = Loc.T("Quick format"), IsChecked = true };
        var warn = Ui.T(Loc.F("Everything on {0} will be erased.", p.Name), "BodyStrongTextBlockStyle");
        warn.Foreground = Ui.R("DangerBrush");

        if (!await Ui.Ask(XamlRoot, Loc.F("Format {0}", p.Name), Form(warn, fs, label, quick), Loc.T("Format"))) return;

        var fileSystem = FileSystemOf(fs);
        // FAT32 is checked against the whole partition size, because formatting keeps the size.
        if (!DiskService.FitsFileSystem(fileSystem, p.Size))
        {
            await Ui.Message(XamlRoot, Loc.T("Too large for FAT32"), Loc.T("Windows formats FAT32 only up to 32 GB. Pick NTFS or exFAT instead."));
            return;
        }
        var name = await AcceptedLabel(label.Text, fileSystem);
        if (name == null) return;

        // Unchecking Quick format sets full, which becomes -Full:$true in the script.
        var full = quick.IsChecked != true;
        await Run($"Formatting {p.Letter}:", $"Format as {fileSystem}" + (full ? " (full)" : ""),
            Guard(p) +
            $"$part | Get-Volume | Format-Volume -FileSystem {fileSystem} -NewFileSystemLabel {Ps.Q(name)} -Full:${(full ? "true" : "false")} -Force -Confirm:$false | Out-Null; 'Format complete.'");
    }

    async System.Threading.Tasks.Task DeleteAsync(PartInfo p)
    {
        // The partition is removed only after confirmation. Guard runs without allowWindows.
        if (!await Ui.Confirm(XamlRoot, Loc.F("Delete {0}?", p.Name), Loc.T("The partition and all its files are removed. The space becomes unallocated."), Loc.T("Delete"))) return;
        await Run("Deleting " + p.Name, "Removing partition",
            Guard(p) + $"Remove-Partition -DiskNumber {p.Disk} -PartitionNumber {p.Number} -Confirm:$false; 'Partition deleted.'");
    }
}
