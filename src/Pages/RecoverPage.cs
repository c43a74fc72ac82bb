/*
 * Lists the disks, reads the partition records of the selected disk, searches its sectors for lost
 * partitions, and restores one chosen record by running a generated script after the user
 * confirms. LoadAsync fills the disk box and ends in ClearScan. ScanAsync or SearchLostAsync then
 * fill the result list through Show and AddRecords, and set _scanned to the disk that was read.
 * Clicking a listed record sets _chosen and may enable Restore. RestoreAsync acts only on _chosen
 * and _scanned, never on the current selection, and any user change of disk clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalviRa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalviRa.Pages;

/// <summary>
/// Reads partition records. Scanning writes nothing; a record is only restored
/// after the user confirms, and the restore says plainly what it does and what
/// it does not do.
/// </summary>
public sealed class RecoverPage : Page
{
    /// <summary>
    /// Wraps a DiskInfo so the combo box shows its ToString text; a disk 1 with an empty name shows
    /// as "Disk 1 · Disk · style · size".
    /// </summary>
    private sealed class DiskChoice
    {
        public DiskInfo Disk;
        public override string ToString() =>
            $"Disk {Disk.Number} · {(Disk.Name.Length > 0 ? Disk.Name : "Disk")} · {Disk.Style} · {Ui.Size(Disk.Size)}";
    }

    private readonly ComboBox       _disk    = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel     _results = new() { Spacing = 8 };
    private readonly TextBlock      _status  = Ui.T(Loc.T("No scan has been run."), "BodyTextBlockStyle", true);
    private readonly Button _scan    = new() { Content = Loc.T("Scan partition records") };
    private readonly Button _restore = new() { Content = Loc.T("Restore selected record"), IsEnabled = false };
    private readonly Button _quick   = new() { Content = Loc.T("Search for lost partitions") };
    private readonly Button _full    = new() { Content = Loc.T("Full search (every sector)") };
    private readonly Button _stop    = new() { Content = Loc.T("Stop"), IsEnabled = false };

    /// <summary>
    /// Replaced by a new source at the start of every lost-partition search, and null before the
    /// first one, which is why the Stop handler uses ?.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>Where a stopped full search continues, for the disk it covered.</summary>
    private ulong     _resumeFrom;
    /// <summary>
    /// Matched against the selected disk by Number, not by reference, so a refreshed disk list with
    /// new DiskInfo objects still finds its resume point.
    /// </summary>
    private DiskInfo? _resumeDisk;

    private List<DiskInfo> _disks = new();
    /// <summary>The disk the listed records were read from, which must be the one a restore writes to.</summary>
    private DiskInfo? _scanned;
    private PartitionRecord? _chosen;
    /// <summary>
    /// True only while LoadAsync sets ItemsSource and SelectedIndex, so those changes do not each
    /// call ClearScan; LoadAsync calls it once itself afterwards.
    /// </summary>
    private bool _filling;

    public RecoverPage()
    {
        Button refresh = new() { Content = Loc.T("Refresh") };
        _disk.Header = Loc.T("Disk");

        _quick.Click += async (_, _) => await SearchLostAsync(deep: false);
        _full.Click  += async (_, _) => await SearchLostAsync(deep: true);
        _stop.Click  += (_, _) => _cts?.Cancel();

        _scan.Click    += async (_, _) => await ScanAsync();
        _restore.Click += async (_, _) => await RestoreAsync();
        // Refresh is ignored while an action runs, because reloading ends in ClearScan and would
        // drop the records and disk that action is using.
        refresh.Click  += async (_, _) => { if (!Ui.IsBusy) await LoadAsync(); };
        _disk.SelectionChanged += (_, _) => { if (!_filling) ClearScan(); };

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_scan);
        buttons.Children.Add(_restore);
        buttons.Children.Add(refresh);
        buttons.Children.Add(_quick);
        buttons.Children.Add(_full);
        buttons.Children.Add(_stop);

        StackPanel body = new()
        {
            Spacing = 16,
            Padding = new(28, 20, 28, 28),
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        body.Children.Add(Ui.PageHeader("\uE81C", Loc.T("Recover Partitions"),
            Loc.T("Read partition tables and list the records. Nothing is written until you confirm a restore.")));
        body.Children.Add(_disk);
        body.Children.Add(buttons);
        body.Children.Add(_status);
        body.Children.Add(_results);

        Content = new ScrollViewer { Content = body };
        // Loaded can fire again each time the page is shown, so the disk list is read again each
        // time.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _status.Text = Loc.T("Reading the disk list…");
        try
        {
            _disks = await DiskService.LoadAsync();
            _filling = true;
            _disk.ItemsSource = _disks.Select(d => new DiskChoice { Disk = d }).ToList();
            // Selects the first disk, or nothing (-1) when the list is empty, in which case
            // ClearScan shows the plain message.
            _disk.SelectedIndex = _disks.Count > 0 ? 0 : -1;
            _filling = false;
            ClearScan();
        }
        catch (Exception ex)
        {
            // On failure the list and the combo box are emptied so no disk stays selectable, and
            // the error text replaces the status.
            _disks = new();
            _disk.ItemsSource = null;
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Forget an earlier scan once the chosen disk changes, so a restore can only ever
    /// touch the disk whose records are on screen.
    /// </summary>
    private void ClearScan()
    {
        _scanned  = null;
        _chosen   = null;
        _restore.IsEnabled = false;
        _results.Children.Clear();

        // Only the status text depends on the disk: an offline disk or a non-empty LayoutError
        // adds its reason to the message.
        DiskInfo? d = (_disk.SelectedItem as DiskChoice)?.Disk;
        if (d == null)
            _status.Text = Loc.T("No scan has been run.");
        else if (d.IsOffline)
            _status.Text = Loc.T("No scan has been run. This disk is offline, so its records cannot be read.");
        else if (d.LayoutError.Length > 0)
            _status.Text = Loc.T("No scan has been run.") + " " + d.LayoutError;
        else
            _status.Text = Loc.T("No scan has been run.");
    }

    private async Task ScanAsync()
    {
        if (Ui.IsBusy)
        {
            _status.Text = Loc.T("Another action is still running. No new scan was started.");
            return;
        }
        DiskInfo? disk = (_disk.SelectedItem as DiskChoice)?.Disk;
        if (disk == null)
        {
            _status.Text = Loc.T("Choose a disk. No scan has been run.");
            return;
        }

        // The label is set before the busy wrapper runs; inside it becomes "Scan again" or "Scan
        // failed".
        _scan.Content = Loc.T("Scanning…");
        await Ui.Execute(XamlRoot, async () =>
        {
            _status.Text = Loc.T("Reading partition records…");
            _results.Children.Clear();
            _restore.IsEnabled = false;
            _chosen = null;
            // _scanned is cleared before reading and set only after Scan returns, so a scan that
            // throws leaves Restore unavailable.
            _scanned = null;
            try
            {
                // The scan reads the disk; keep it off the UI thread.
                List<PartitionRecord> records =
                    await System.Threading.Tasks.Task.Run(() => PartitionRecords.Scan(disk));
                _scanned = disk;
                Show(records);
                _scan.Content = Loc.T("Scan again");
            }
            catch (Exception ex)
            {
                _results.Children.Clear();
                _status.Text = ex.Message;
                _scan.Content = Loc.T("Scan failed");
            }
        });
    }

    /// <summary>
    /// Search a disk's sectors one by one for records left when partitions are deleted.
    /// The quick search covers the start; the full search covers the whole disk and is
    /// the one that can take minutes or more. Neither writes anything.
    /// </summary>
    private async Task SearchLostAsync(bool deep)
    {
        if (Ui.IsBusy)
        {
            _status.Text = Loc.T("Another action is still running. No new scan was started.");
            return;
        }
        DiskInfo? disk = (_disk.SelectedItem as DiskChoice)?.Disk;
        if (disk == null)
        {
            _status.Text = Loc.T("Choose a disk. No scan has been run.");
            return;
        }

        // A stopped full search continues where it stopped, instead of at the start.
        ulong from = (deep && _resumeDisk?.Number == disk.Number) ? _resumeFrom : 0;

        _cts = new System.Threading.CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _stop.IsEnabled = true;
        // These buttons are turned back on only after Execute returns; the catch inside the lambda
        // keeps a failed search from skipping that step.
        _full.IsEnabled = _quick.IsEnabled = _scan.IsEnabled = false;

        await Ui.Execute(XamlRoot, async () =>
        {
            _results.Children.Clear();
            _restore.IsEnabled = false;
            _chosen  = null;
            _scanned = null;
            // Progress<double> is built on the UI thread, so its callback runs there and may set
            // the status; p is a fraction, so 0.375 shows as 37%.
            Progress<double> progress = new(p =>
                _status.Text = Loc.F("{0} search… {1}% of the disk", deep ? Loc.T("Full") : Loc.T("Quick"), (int)(p * 100)));
            try
            {
                // The ordinary table scan runs first only for its notes (records of size 0); its
                // sized records are not listed here.
                List<PartitionRecord> known =
                    await System.Threading.Tasks.Task.Run(() => PartitionRecords.Scan(disk));
                LostSearchResult result = await System.Threading.Tasks.Task.Run(
                    () => LostPartitionFinder.Search(disk, deep, from, progress, token));
                // Set before results are listed so a found record can be restored from the disk
                // that was searched.
                _scanned = disk;

                List<PartitionRecord> found = result.Found;
                if (result.Completed)
                {
                    // A completed full search clears the resume point, so the next full search
                    // starts again at 0. A quick search leaves it as it was.
                    if (deep) { _resumeDisk = null; _resumeFrom = 0; }
                    _status.Text = found.Count == 0
                        ? Loc.T(deep
                            ? "Full search finished. No lost partition found. The disk was not changed."
                            : "Quick search finished. No lost partition found. Try the full search. The disk was not changed.")
                        : Loc.F("Search finished. {0} lost partition(s) found. The disk was not changed.", found.Count);
                }
                else
                {
                    // A stopped quick search leaves the resume point as it was. Only a full search
                    // keeps result.Reached for continuing.
                    if (deep) { _resumeDisk = disk; _resumeFrom = result.Reached; }
                    _status.Text = $"{Loc.T("Search stopped. Press Full search to continue where it stopped.")} "
                                 + Loc.F("{0} found so far.", found.Count);
                }

                // Table notes come before the found records, in the same form Show uses.
                foreach (PartitionRecord n in known.Where(r => r.Size == 0))
                    _results.Children.Add(Ui.Note("\uE7BA", n.Source + ": " + n.Note, true));
                AddRecords(found);
            }
            catch (Exception ex)
            {
                _results.Children.Clear();
                _status.Text = ex.Message;
            }
        });

        _stop.IsEnabled = false;
        _full.IsEnabled = _quick.IsEnabled = _scan.IsEnabled = true;
    }

    private void Show(IReadOnlyList<PartitionRecord> records)
    {
        // Records of size 0 carry only a note about a table, so they are left out of the count and
        // shown as notes.
        int found = records.Count(r => r.Size != 0);
        _status.Text = found == 0
            ? Loc.T("Scan finished. No partition records were read from a recognizable table. The disk was not changed.")
            : Loc.F("Scan finished. {0} partition record(s) read. The disk was not changed.", found);

        foreach (PartitionRecord n in records.Where(r => r.Size == 0))
            _results.Children.Add(Ui.Note("\uE7BA", n.Source + ": " + n.Note, true));

        AddRecords(records.Where(r => r.Size != 0).ToList());
    }

    private void AddRecords(IReadOnlyList<PartitionRecord> records)
    {
        foreach (PartitionRecord r in records)
        {
            // One button per sized record, with source, type, offset, size and note on three
            // lines.
            Button b = new()
            {
                Content = new TextBlock
                {
                    Text = $"{r.Source}\n{r.TypeName} · offset {r.Offset} · size {Ui.Size(r.Size)}\n{r.Note}",
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            b.Click += (_, _) =>
            {
                _chosen = r;
                // Restore needs a restorable record and a known scanned disk; a record that cannot
                // be restored shows its note as the reason.
                _restore.IsEnabled = r.Restorable && _scanned != null;
                _status.Text = r.Restorable
                    ? Loc.T("This record can be restored after you confirm. Nothing has been written.")
                    : r.Note;
            };
            _results.Children.Add(b);
        }
    }

    private async Task RestoreAsync()
    {
        // Restoring partition entries is a protected tool; the list above is already free.
        if (!await Pro.Require(XamlRoot, Loc.T("Recover Partitions")))
            return;

        PartitionRecord? chosen   = _chosen;
        // The disk the records were read from, not whatever is selected now.
        DiskInfo?        disk     = _scanned;
        // The state is read again here because the button may have been enabled before a later
        // search cleared it or another action started.
        if (chosen == null || disk == null || !chosen.Restorable || Ui.IsBusy)
            return;

        string script;
        // The script is built before any dialog, so a record that cannot be turned into a script
        // shows its error and nothing is asked or written.
        try { script = PartitionRecords.Script(disk, chosen); }
        catch (Exception ex)
        {
            await Ui.Message(XamlRoot, Loc.T("Can't restore"), ex.Message);
            return;
        }

        await Ui.Execute(XamlRoot, async () =>
        {
            string message = Loc.F("{0} at offset {1}, size {2}.", chosen.TypeName, chosen.Offset, Ui.Size(chosen.Size))
                           + "\n\n" + chosen.Note + "\n\n"
                           + Loc.T("This writes that partition entry only. It does not format the volume, and it does not guarantee that files can be read.");
            // Declining returns from the lambda with nothing written.
            if (!await Ui.Confirm(XamlRoot, Loc.T("Restore this partition record?"), message, Loc.T("Restore")))
                return;

            // A single step runs the script; Ps.RunAsync supplies the (bool, string) result the
            // step list expects.
            await Ui.RunSteps(XamlRoot, Loc.T("Restore partition record"),
                              new List<(string, Func<Task<(bool, string)>>)>
                              {
                                  (Loc.T("Writing the partition entry"), () => Ps.RunAsync(script)),
                              });
        });
    }
}
