/*
 * Lets the user pick a lettered volume and a block of free space, asks VolumeMigration for a plan,
 * and runs that plan's script once the user confirms. Data flows one way: LoadAsync reads the
 * disks, FillSources builds the source list, FillDestinations filters free space against the
 * chosen source, and UpdatePlan turns both choices into a plan. Each selection change reruns only
 * the later stages. The _filling flag suppresses the SelectionChanged events that fire while a
 * list is being rebuilt. After the script runs, the page reloads the disks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CalviRa.Services;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalviRa.Pages;

/// <summary>
/// Copy the files of a volume onto a new partition created in free space on any disk.
///
/// The work runs in one confirmed script. After it finishes the page reloads, so the new
/// volume appears in the source list and can be copied again. The result is not made bootable.
/// </summary>
public sealed class ClonePage : Page
{
    private readonly ComboBox _source;
    private readonly ComboBox _dest;
    private readonly ComboBox _fs;
    private readonly TextBox _label;
    private readonly TextBlock _summary;
    private readonly TextBlock _status;
    private readonly Button _copy;

    /// <summary>
    /// Last disk list read, shared by both list builders and NoDestinationReason; it is replaced
    /// whole on every load and emptied on failure.
    /// </summary>
    private List<DiskInfo> _disks = new();
    /// <summary>
    /// Holds a plan only while it matches the current choices. It is cleared on every change, so
    /// Copy cannot run a script built for an earlier selection.
    /// </summary>
    private MigrationPlan? _plan;
    /// <summary>
    /// True while ItemsSource or SelectedIndex is being set, because those assignments raise
    /// SelectionChanged and would otherwise rebuild destinations or the plan halfway through a
    /// fill.
    /// </summary>
    private bool _filling;

    public ClonePage()
    {
        _source = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _dest = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _fs = new ComboBox { ItemsSource = new[] { "NTFS", "exFAT", "FAT32" }, SelectedIndex = 0 };
        _label = new TextBox();
        _source.Header = Loc.T("Source volume");
        _dest.Header = Loc.T("Destination free space");
        _fs.Header = Loc.T("New file system");
        _label.Header = Loc.T("New volume label");
        _label.Text = Loc.T("Migrated");
        _summary = Ui.T(Loc.T("Choose a source and a destination."), "BodyTextBlockStyle", true);
        _status = Ui.T(Loc.T("Reading disks…"), "CaptionTextBlockStyle", true);

        _copy = new Button { Content = Loc.T("Copy files"), IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        _copy.Click += async (_, _) => await CopyAsync();

        var form = new StackPanel { Spacing = 12 };
        form.Children.Add(_source);
        form.Children.Add(_dest);
        form.Children.Add(_fs);
        form.Children.Add(_label);
        form.Children.Add(_summary);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_copy);
        var refresh = new Button { Content = Loc.T("Refresh"), HorizontalAlignment = HorizontalAlignment.Left };
        // A reload is skipped while Ui.IsBusy is set, so the disk list is not swapped during a
        // running operation.
        refresh.Click += async (_, _) => { if (!Ui.IsBusy) await LoadAsync(); };
        actions.Children.Add(refresh);
        form.Children.Add(actions);

        var stack = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(28, 20, 28, 28),
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        stack.Children.Add(Ui.PageHeader("\uE8C8", Loc.T("Clone & Migrate"), Loc.T("Copy files from a volume onto a new partition. This does not make a bootable disk.")));
        stack.Children.Add(_status);
        stack.Children.Add(Ui.Card(form));
        stack.Children.Add(Ui.Note("\uE946", Loc.T("The source is not formatted or deleted. The new partition is created and formatted only after you confirm. Locked files can be skipped."), false));

        // Destinations depend on the source, so a new source rebuilds them. During FillSources
        // this is skipped, because that method rebuilds them itself afterwards.
        _source.SelectionChanged += (_, _) => { if (!_filling) FillDestinations(); };
        _dest.SelectionChanged += (_, _) => UpdatePlan();
        _fs.SelectionChanged += (_, _) => UpdatePlan();
        _label.TextChanged += (_, _) => UpdatePlan();
        Loaded += async (_, _) => await LoadAsync();

        Content = new ScrollViewer { Content = stack };
    }

    private async Task LoadAsync()
    {
        _status.Text = Loc.T("Reading disks…");
        _copy.IsEnabled = false;
        try
        {
            _disks = await DiskService.LoadAsync();
            FillSources();
            // Disks with a layout error are named in the status text. Both list builders also
            // leave them out.
            var bad = _disks.Where(d => d.LayoutError.Length > 0).Select(d => $"Disk {d.Number}: {d.LayoutError}").ToList();
            _status.Text = (_disks.Count == 0 ? Loc.T("No disks were returned.") : Loc.T("Nothing is copied until you confirm."))
                         + (bad.Count == 0 ? "" : " " + string.Join(" ", bad));
        }
        catch (Exception ex) { _disks = new List<DiskInfo>(); FillSources(); _status.Text = ex.Message; }
    }

    private void FillSources()
    {
        _filling = true;
        var choices = new List<VolChoice>();
        foreach (var d in _disks)
        {
            if (d.IsOffline || d.IsReadOnly || d.LayoutError.Length > 0) continue;
            foreach (var p in d.Parts)
            {
                // Only a volume with a one-character drive letter that is not free space, hidden,
                // a shadow copy or read-only can be a source.
                if (p.IsFree || p.Letter.Length != 1 || p.IsHidden || p.IsShadowCopy || p.IsReadOnly) continue;
                choices.Add(new VolChoice { Disk = d, Part = p });
            }
        }
        _source.ItemsSource = choices;
        // Selects the first entry, or -1 to clear the selection when the list is empty.
        _source.SelectedIndex = choices.Count > 0 ? 0 : -1;
        _filling = false;
        FillDestinations();
    }

    private void FillDestinations()
    {
        _filling = true;
        var src = _source.SelectedItem as VolChoice;
        var choices = new List<FreeChoice>();
        foreach (var d in _disks)
        {
            // Only online, writable disks with a GPT or MBR layout can receive a new partition.
            if (d.IsOffline || d.IsReadOnly || (d.Style != "GPT" && d.Style != "MBR") || d.LayoutError.Length > 0) continue;
            foreach (var p in d.Parts)
            {
                if (!p.IsFree || p.Size < DiskService.MinCreateBytes) continue;
                // Free space inside an extended partition is offered only on MBR disks.
                if (p.InExtended && d.Style != "MBR") continue;
                // A free region on the source's own disk is dropped if its byte range overlaps the
                // source partition.
                if (src != null && d.Number == src.Disk.Number && Overlaps(src.Part, p)) continue;
                // The region must hold the source's used bytes. For example, a source with 40 GB
                // used rules out a 32 GB free region.
                if (src != null && src.Part.Used > p.Size) continue;
                choices.Add(new FreeChoice { Disk = d, Part = p });
            }
        }
        _dest.ItemsSource = choices;
        _dest.SelectedIndex = choices.Count > 0 ? 0 : -1;
        _filling = false;
        // Called directly because the _dest change event ran while _filling was still true and so
        // did nothing.
        UpdatePlan();
    }

    private void UpdatePlan()
    {
        if (_filling) return;
        // Cleared before any check, so an early return or a failed Plan call leaves Copy disabled.
        _plan = null;
        _copy.IsEnabled = false;
        var src = _source.SelectedItem as VolChoice;
        var dst = _dest.SelectedItem as FreeChoice;
        if (src == null || dst == null)
        {
            // Says which list is empty. An empty destination list gets a per-disk explanation.
            _summary.Text = _source.Items.Count == 0 ? Loc.T("No volume with a drive letter is available to copy.")
                          : _dest.Items.Count == 0 ? NoDestinationReason()
                          : Loc.T("Choose a source and a destination.");
            return;
        }
        try
        {
            // Plan may throw; its message then becomes the summary. If no file system is selected,
            // NTFS is used.
            _plan = VolumeMigration.Plan(src.Disk, src.Part, dst.Disk, dst.Part, _fs.SelectedItem as string ?? "NTFS", _label.Text);
            _summary.Text = _plan.Summary;
            _copy.IsEnabled = true;
        }
        catch (Exception ex) { _summary.Text = ex.Message; }
    }

    private async Task CopyAsync()
    {
        if (!await Pro.Require(XamlRoot, Loc.T("Clone & Migrate"))) return;
        // Takes a local copy of the plan, so selection changes during the awaits below cannot
        // change which script runs.
        var plan = _plan;
        if (plan == null || Ui.IsBusy) return;
        await Ui.Execute(XamlRoot, async () =>
        {
            if (!await Ui.Confirm(XamlRoot, Loc.T("Copy files?"), plan.Summary, Loc.T("Copy files"))) return;
            await Ui.RunSteps(XamlRoot, Loc.T("Copy files"), new List<(string, Func<Task<(bool ok, string text)>>)>
            {
                (Loc.T("Creating the destination and copying files"), () => Ps.RunAsync(plan.Script)),
            });
            // Reloads only after the steps ran; a declined confirmation returns before this line,
            // so nothing is reloaded.
            await LoadAsync();
        });
    }

    private string NoDestinationReason()
    {
        var src = _source.SelectedItem as VolChoice;
        // With no source, the required size is 0, and any free space counts as enough.
        ulong need = src != null ? src.Part.Used : 0;
        var lines = new List<string>
        {
            Loc.F("The destination must be unallocated (empty) space of at least {0} — the data used on the source. USB drives and any size of disk work.", Ui.Size(need)),
        };
        // The source's own disk is left out of this list.
        foreach (var d in _disks.Where(d => src == null || d.Number != src.Disk.Number))
        {
            // Finds the largest free region this disk could use. DefaultIfEmpty gives 0 instead of
            // letting Max throw when there are no such regions.
            ulong biggest = d.Parts.Where(p => p.IsFree && (!p.InExtended || d.Style == "MBR")).Select(p => p.Size).DefaultIfEmpty(0UL).Max();
            // The first matching condition decides the reason, in this order: offline, read-only,
            // layout error, uninitialized, no space, too little space.
            string why = d.IsOffline ? Loc.T("offline")
                       : d.IsReadOnly ? Loc.T("read-only")
                       : d.LayoutError.Length > 0 ? d.LayoutError
                       : d.Style != "GPT" && d.Style != "MBR" ? Loc.T("not initialized — initialize it in My Drives")
                       : biggest == 0 ? Loc.T("no unallocated space — back up its files, delete its partition in My Drives, then Refresh")
                       : biggest < need ? Loc.F("only {0} unallocated, {1} needed", Ui.Size(biggest), Ui.Size(need))
                       : Loc.T("usable");
            lines.Add($"• Disk {d.Number} {d.Name} ({Ui.Size(d.Size)}, {d.Bus}): {why}");
        }
        // A single line means only the header was added, so no other disk was listed.
        if (lines.Count == 1) lines.Add(Loc.T("No other disk is connected. Plug in the USB or second drive and press Refresh."));
        return string.Join("\n", lines);
    }

    private static bool Overlaps(PartInfo a, PartInfo b)
    {
        // Half-open range test. Take a at 100 with size 50 and b at 150: b.Offset 150 is not less
        // than a's end of 150, so there is no overlap. An overflowing end counts as overlap, so
        // the region is excluded.
        try { return a.Offset < checked(b.Offset + b.Size) && b.Offset < checked(a.Offset + a.Size); }
        catch (OverflowException) { return true; }
    }

    /// <summary>
    /// Pairs a source volume with its disk. ToString supplies the text the ComboBox shows.
    /// </summary>
    private sealed class VolChoice
    {
        public DiskInfo Disk = null!;
        public PartInfo Part = null!;
        public override string ToString() => Loc.F("{0}:  {1}  ·  Disk {2}  ·  {3} used of {4}", Part.Letter, Part.Label.Length > 0 ? Part.Label : Loc.T("Local Disk"), Disk.Number, Ui.Size(Part.Used), Ui.Size(Part.Size));
    }

    /// <summary>
    /// Pairs a free region with its disk. ToString shows its size, whether it is logical free
    /// space, and its byte offset.
    /// </summary>
    private sealed class FreeChoice
    {
        public DiskInfo Disk = null!;
        public PartInfo Part = null!;
        public override string ToString() => Loc.F("Disk {0}  ·  {1} {2}  ·  offset {3}", Disk.Number, Ui.Size(Part.Size), Part.InExtended ? Loc.T("logical free") : Loc.T("unallocated"), Part.Offset);
    }
}
