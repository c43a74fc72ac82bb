/*
 * A six-step wizard that merges one or more partitions on the Windows disk into the Windows
 * partition. ScanAsync loads the disks and the BitLocker state. SelectStep collects picks into
 * _picked, and PlanStep turns them into a MergePlan through MergePlanner. SafetyStepAsync gates
 * execution behind a tick box and a typed confirmation, and ExecuteAsync runs the plan's
 * operations one by one through MergeRunner. Every step calls Go first, which clears the body. The
 * steps share _disk, _picked and _plan, so ScanAsync must set _disk before SelectStep runs, and
 * PlanStep must set _plan before the safety and execute steps.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalviRa.Services;

namespace CalviRa.Pages;

/// <summary>
/// Step-by-step merge of an adjacent partition into C:. Every destructive action is behind an
/// explicit confirmation that names the exact partitions, with a dry-run option.
/// </summary>
public sealed class MergePage : Page
{
    /// <summary>
    /// Labels for the step bar; the index of each label is the number passed to Go.
    /// </summary>
    static readonly string[] Steps = { "Scan", "Select", "Plan", "Data safety", "Merge", "Done" };
    readonly StackPanel _stepBar = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// Windows drive letter, taken as the first character of the system directory and upper-cased;
    /// for example "C:\Windows\system32" gives "C".
    /// </summary>
    readonly string _win = Environment.SystemDirectory.Substring(0, 1).ToUpperInvariant();

    /// <summary>
    /// Disk that holds the Windows partition, set by each scan; null when no such disk was found.
    /// </summary>
    DiskInfo? _disk;
    bool _bitLocker;
    /// <summary>
    /// Partitions the user ticked; kept across rescans and cleared only after a successful merge.
    /// </summary>
    readonly List<PartInfo> _picked = new();
    MergePlan? _plan;
    /// <summary>
    /// Size of the Windows partition at scan time, shown as the "was" size on the Done step.
    /// </summary>
    ulong _beforeSize;
    int _step;

    public MergePage()
    {
        var root = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(28, 20, 28, 28),
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        root.Children.Add(Ui.PageHeader("\uE740", Loc.T("Merge into C:"),
            Loc.T("Add an empty or unwanted partition (for example D:) to C: to get more space. Step by step, with a check before every change.")));
        root.Children.Add(_stepBar);
        root.Children.Add(_body);

        Content = new ScrollViewer { Content = root };
        // A scan starts whenever the page raises Loaded, so the page opens on the Scan step.
        Loaded += async (_, _) => await ScanAsync();
    }

    async Task ScanAsync()
    {
        Go(0);
        // The spinner and reading text stay in the body if loading fails, because the error note
        // is appended below them.
        _body.Children.Add(new ProgressRing { IsActive = true, HorizontalAlignment = HorizontalAlignment.Left });
        _body.Children.Add(Ui.T(Loc.T("Reading the disk that holds Windows…"), "BodyTextBlockStyle", true));
        try
        {
            var disks = await DiskService.LoadAsync();
            // Picks the first disk that has a non-free partition carrying the Windows letter,
            // compared case-insensitively.
            _disk = disks.FirstOrDefault(d => d.Parts.Any(p => !p.IsFree && p.Letter.Equals(_win, StringComparison.OrdinalIgnoreCase)));
            // Appends a read of $bl.ProtectionStatus to the script that BitLockerSafety.Query
            // builds for the Windows letter, with a 30-second limit.
            var bl = await Ps.RunAsync(BitLockerSafety.Query(_win) + "$bl.ProtectionStatus", TimeSpan.FromSeconds(30));
            // Protection counts as on unless IsProtectionOff reports it off; this is set before
            // the failure check below.
            _bitLocker = !BitLockerSafety.IsProtectionOff(bl.ok, bl.output);
            // If BitLocker could not be checked, do not let the Merge step be unlocked on a guess — refuse to proceed.
            if (!bl.ok)
                throw new InvalidOperationException("BitLocker status could not be verified. " + bl.output);
        }
        catch (Exception ex)
        {
            Show(Ui.Note("\uE7BA", ex.Message, true));
            return;
        }

        _body.Children.Clear();
        if (_disk is null)
        {
            Show(Ui.Note("\uE7BA", Loc.F("The disk that holds {0}: was not found.", _win), true));
            return;
        }
        // First cannot miss here, because _disk was chosen for containing a non-free partition
        // with this letter.
        _beforeSize = _disk.Parts.First(p => p.Letter.Equals(_win, StringComparison.OrdinalIgnoreCase)).Size;
        // Earlier picks are matched on offset and GUID rather than on the old objects, so after a
        // rescan they point at the freshly loaded partitions. Picks whose partition no longer
        // exists are dropped.
        var keep = _picked.Select(p => (p.Offset, p.Guid)).ToList();
        _picked.Clear();
        _picked.AddRange(_disk.Parts.Where(p => !p.IsFree && keep.Contains((p.Offset, p.Guid))));

        Show(Ui.T(Loc.F("Disk {0} · {1} · {2} · {3}", _disk.Number, _disk.Name, Ui.Size(_disk.Size), _disk.Style),
            "BodyStrongTextBlockStyle"));
        Show(Map(_disk.Parts));
        Show(Legend(_disk.Parts));
        if (_bitLocker)
            Show(Ui.Note("\uE72E", Loc.T("BitLocker is on for C:. Suspend BitLocker first (Control Panel → BitLocker Drive Encryption → Suspend protection), then press Scan again."), true));
        // Next stays disabled while BitLocker is on, so the wizard cannot go past Scan until a
        // rescan sees protection off.
        Show(Buttons(("Scan again", async () => await ScanAsync(), true), ("Next", () => { SelectStep(); return Task.CompletedTask; }, !_bitLocker)));
    }

    void SelectStep()
    {
        Go(1);
        // _disk is non-null here because Next is only offered after a successful scan that found
        // the disk.
        var candidates = MergePlanner.Candidates(_disk!, _win);
        if (candidates.Count == 0)
        {
            Show(Ui.Note("\uE946", Loc.T("There is no data partition after C: on this disk. EFI, MSR, OEM, recovery and other-disk partitions are never merged."), false));
            Show(Buttons(("Back", async () => await ScanAsync(), true)));
            return;
        }
        Show(Ui.T(Loc.T("Choose the partition(s) to add to C:. Everything on them will be deleted after your final confirmation."), "BodyTextBlockStyle"));
        var list = new StackPanel { Spacing = 6 };
        foreach (var p in candidates)
        {
            var box = new CheckBox
            {
                Content = p.Name + "  ·  " + Ui.Size(p.Size) + (p.Letter.Length > 0 ? "  ·  " + Loc.F("{0} used", Ui.Size(p.Used)) : "  ·  " + Loc.T("no drive letter")),
                IsChecked = _picked.Contains(p)
            };
            // The Contains guard keeps _picked free of duplicates if Checked fires for a box that
            // is already listed.
            box.Checked += (_, _) => { if (!_picked.Contains(p)) _picked.Add(p); };
            box.Unchecked += (_, _) => _picked.Remove(p);
            list.Children.Add(box);
        }
        Show(Ui.Card(list));
        // Next is enabled even with nothing ticked; MergePlanner.Plan receives the empty selection
        // and decides what to report.
        Show(Buttons(("Back", async () => await ScanAsync(), true),
            ("Next", () => { PlanStep(); return Task.CompletedTask; }, true)));
    }

    void PlanStep()
    {
        Go(2);
        // The plan also receives the BitLocker flag, and PlanStep shows every blocker and note
        // that Plan returns.
        _plan = MergePlanner.Plan(_disk!, _win, _picked, _bitLocker);
        foreach (var b in _plan.Blockers)
            Show(Ui.Note("\uE7BA", b, true));
        foreach (var n in _plan.Notes)
            Show(Ui.Note("\uE946", n, false));

        Show(Ui.Header(Loc.T("Before")));
        Show(Map(_disk!.Parts));
        // The after-map, size change and ordered operation list appear only for a valid plan; the
        // Next button below is enabled on the same condition.
        if (_plan.Ok)
        {
            var after = MergePlanner.After(_plan);
            Show(Ui.Header(Loc.T("After")));
            Show(Map(after));
            Show(Ui.T(Loc.F("C: grows from {0} to {1} (+{2}).", Ui.Size(_plan.OldSize), Ui.Size(_plan.NewSize), Ui.Size(_plan.Gain)),
                "SubtitleTextBlockStyle"));
            var steps = new StackPanel { Spacing = 4 };
            steps.Children.Add(Ui.T(Loc.T("What will happen, in order:"), "BodyStrongTextBlockStyle"));
            for (int i = 0; i < _plan.Ops.Count; i++)
                steps.Children.Add(Ui.T($"{i + 1}. {_plan.Ops[i].Text}", "BodyTextBlockStyle", true));
            Show(Ui.Card(steps));
        }
        Show(Buttons(("Back", () => { SelectStep(); return Task.CompletedTask; }, true),
            ("Next", async () => await SafetyStepAsync(), _plan.Ok)));
    }

    async Task SafetyStepAsync()
    {
        Go(3);
        var plan = _plan!;
        // Data is assumed whenever any size was measured or any partition could not be measured at
        // all.
        bool hasData = plan.DataBytes > 0 || plan.UnmeasuredData;
        var ack = new CheckBox
        {
            Content = Loc.F("I understand all data on {0} will be permanently deleted.",
                string.Join(", ", plan.Remove.Select(p => p.Name)))
        };
        // Confirmation text is the drive letters of the removed partitions, separated by spaces,
        // for example "D E". When none of them has a letter, the fixed word MERGE is used instead.
        // The same rule is rebuilt at click time below.
        var letters = plan.Remove.Where(p => p.Letter.Length > 0).Select(p => p.Letter.ToUpperInvariant()).ToList();
        // The expected text is, for example, "D E" for partitions D and E, and "MERGE" when none
        // of them has a letter.
        var typed = new TextBox { Header = Loc.F("Type {0} to confirm", letters.Count > 0 ? string.Join(" ", letters) : "MERGE"), MaxWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // Dry-run: shows the exact helper scripts and logs every operation without changing anything.
        var dry = new CheckBox { Content = Loc.T("Dry run — show and log the exact operations without changing anything") };

        if (hasData)
        {
            Show(Ui.Note("\uE7BA", Loc.F("{0} of files are on the partition(s) that will be deleted. Move them to C: first, or tick the box to delete them.", Ui.Size(plan.DataBytes)) +
                (plan.UnmeasuredData ? " " + Loc.T("A partition without a drive letter cannot be checked — assume it has data.") : ""), true));
            foreach (var p in plan.Remove.Where(p => p.Letter.Length > 0))
            {
                // Lists the top-level items on the drive root except the two system folders, sums
                // file lengths recursively for folders, and prints the 12 largest in MB with one
                // decimal. The call has a three-minute limit.
                var (ok, output) = await Ps.RunAsync(
                    $"Get-ChildItem '{p.Letter}:\\' -Force -EA SilentlyContinue | ?{{ $_.Name -notin 'System Volume Information','$RECYCLE.BIN' }} | " +
                    "%{ $s=if($_.PSIsContainer){(Get-ChildItem $_.FullName -Recurse -File -Force -EA SilentlyContinue | Measure-Object Length -Sum).Sum}else{$_.Length}; " +
                    "[pscustomobject]@{N=$_.Name;S=[int64]$s} } | sort S -Descending | select -First 12 | %{ '{0,10:N1} MB  {1}' -f ($_.S/1MB),$_.N }",
                    TimeSpan.FromMinutes(3));
                // A failed listing and an empty one both show as "(empty)".
                var listing = ok && output.Trim().Length > 0 ? output.Trim() : Loc.T("(empty)");
                Show(Ui.Card(Ui.T(Loc.F("Largest items on {0}:", p.Letter + ":") + "\n" + listing, "BodyTextBlockStyle", true)));
                // One copy button is added for each lettered partition; partitions without a
                // letter get no listing and no button.
                Show(Buttons(("Copy files from " + p.Letter + ": to Windows drive", async () => await MoveFilesAsync(p), true)));
            }
        }
        else
        {
            Show(Ui.Note("\uE73E", Loc.T("The partition(s) to delete are empty."), false));
        }

        Show(Ui.Card(new StackPanel { Spacing = 10, Children = { ack, typed, dry } }));
        // The restore point is optional; Merge now does not check whether one was made.
        Show(Buttons(("Create a restore point (recommended)", () => RestorePointAsync(), true)));
        Show(Buttons(("Back", () => { PlanStep(); return Task.CompletedTask; }, true),
            ("Merge now", async () =>
            {
                // The Pro.Require gate runs before both confirmations; if it returns false,
                // nothing else is checked.
                if (!await Pro.Require(XamlRoot, Loc.T("Merge into C:"))) return;
                if (ack.IsChecked != true)
                {
                    await Ui.Message(XamlRoot, Loc.T("Confirmation"), Loc.T("Tick the box confirming that all data on the selected partitions will be deleted."));
                    return;
                }
                var expected = letters.Count > 0 ? string.Join(" ", letters) : "MERGE";
                // The comparison trims the input and ignores case, so "d e" is accepted when "D E"
                // is expected.
                if (!string.Equals(typed.Text.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                {
                    await Ui.Message(XamlRoot, Loc.T("Confirmation"), Loc.F("Type {0} in the box to confirm.", expected));
                    return;
                }
                // With the box ticked, the same operations go through the runner in dry-run mode.
                await ExecuteAsync(dry.IsChecked == true);
            }, true)));
    }

    async Task MoveFilesAsync(PartInfo p)
    {
        // The N-format GUID (32 hex digits, no hyphens) gives every copy its own folder, so
        // repeated copies never write into an earlier one.
        var dest = $@"{_win}:\Files from {p.Letter}-{Guid.NewGuid():N}";
        if (!await Ui.Confirm(XamlRoot, Loc.T("Copy files to Windows drive?"),
                $"Files from {p.Letter}: will be copied to {dest}. The originals will remain. Verify the copy before merging.",
                Loc.T("Copy files"))) return;
        await Ui.Execute(XamlRoot, () => Ui.RunSteps(XamlRoot, Loc.T("Copy files to Windows drive"),
        [
            (Loc.T("Copying files"), () => Ps.RunAsync(MergeFileCopy.Script(_disk!, p, _plan!.Windows, dest)))
        ]));
        // Rescanning returns the wizard to Scan so the new free space on the Windows drive is read
        // again; the picks survive through the offset-and-GUID match.
        await ScanAsync();
    }

    async Task RestorePointAsync()
    {
        // Enable-ComputerRestore errors are ignored, but Checkpoint-Computer uses -EA Stop so that
        // a failed checkpoint surfaces. The final string is the step's output, and the step has a
        // ten-minute limit.
        await Ui.RunSteps(XamlRoot, Loc.T("Restore point"),
        [
            (Loc.T("Creating a System Restore point"), () => Ps.RunAsync(
                "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\" -EA SilentlyContinue;" +
                "Checkpoint-Computer -Description 'CalviRa before merging into C:' -RestorePointType MODIFY_SETTINGS -EA Stop;" +
                "'Restore point created.'", TimeSpan.FromMinutes(10)))
        ]);
    }

    async Task ExecuteAsync(bool dryRun)
    {
        var plan = _plan!;
        Go(4);
        var runner = new MergeRunner(plan, null);
        // The log opens with the old and new sizes in bytes and the layout signature of the plan,
        // marked when it is a dry run.
        runner.Log((dryRun ? "DRY RUN " : "") + $"Merge plan: C: {plan.OldSize} -> {plan.NewSize} bytes; layout {plan.Signature}");
        // The bar counts operations; each finished operation adds one, whether it succeeded or
        // not.
        var bar = new ProgressBar { Maximum = plan.Ops.Count, Value = 0 };
        var log = new StackPanel { Spacing = 4 };
        Show(bar);
        Show(Ui.Card(log));
        // Starts as failed and is cleared only when the loop runs past the last operation, so any
        // early return leaves it set.
        var failed = true;
        await Ui.Execute(XamlRoot, async () =>
        {
            foreach (var op in plan.Ops)
            {
                var line = Ui.T("… " + op.Text, "BodyTextBlockStyle");
                log.Children.Add(line);
                var (ok, output) = await runner.RunAsync(op, dryRun);
                line.Text = (ok ? "✓ " : "✗ ") + op.Text + (output.Length > 0 ? " — " + output.Trim() : "");
                bar.Value += 1;
                // Stops at the first operation that reports failure; the later operations are not
                // run.
                if (!ok)
                {
                    Show(Ui.Note("\uE7BA", Loc.T("The merge stopped at this step. ") + runner.RecoveryAdvice(), true));
                    return;
                }
            }
            failed = false;
        });
        // Checked before the failure flag, so a dry run always ends here with the log link and a
        // way back to the safety step.
        if (dryRun)
        {
            Show(Ui.Note("\uE946", Loc.F("Dry run finished — nothing was changed. The exact scripts are in {0}", runner.LogPath), false));
            Show(Buttons(("Back to safety", async () => await SafetyStepAsync(), true),
                         ("Open log", () => OpenLog(runner), true)));
            return;
        }
        if (failed)
        {
            Show(Ui.Note("\uE7BA", runner.RecoveryAdvice(), true));
            Show(Buttons(("Open log", () => OpenLog(runner), true),
                         ("Scan again", async () => await ScanAsync(), true)));
            return;
        }

        Go(5);
        var disksAfter = await DiskService.LoadAsync();
        // Searches every disk for the Windows letter; if it is not found, the planned new size is
        // shown instead.
        var cAfter = disksAfter.SelectMany(d => d.Parts).FirstOrDefault(p => p.Letter.Equals(_win, StringComparison.OrdinalIgnoreCase));
        Show(Ui.T(Loc.F("Done. C: is now {0} (was {1}).", Ui.Size(cAfter?.Size ?? plan.NewSize), Ui.Size(_beforeSize)),
            "SubtitleTextBlockStyle"));
        Show(Ui.Header(Loc.T("Before")));
        // The before map uses the disk snapshot stored in the plan, not the reloaded disks.
        Show(Map(plan.Disk.Parts));
        var diskAfter = disksAfter.FirstOrDefault(d => d.Number == plan.Disk.Number);
        if (diskAfter is not null)
        {
            Show(Ui.Header(Loc.T("Now")));
            Show(Map(diskAfter.Parts));
        }
        Show(Ui.Note("\uE946", Loc.F("The full log is saved at {0}", runner.LogPath), false));
        Show(Buttons(("Open log", () => OpenLog(runner), true)));
        // Clearing the picks stops the next scan from restoring partitions that no longer exist.
        _picked.Clear();
    }

    static Task OpenLog(MergeRunner r)
    {
        // The log path is quoted so that paths with spaces reach Notepad as one argument; any
        // start failure is swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + r.LogPath + "\"") { UseShellExecute = true }); } catch {}
        return Task.CompletedTask;
    }

    // ---- Layout ----------------------------------------------------------

    void Go(int step)
    {
        // Each step change clears the body and rebuilds the bar: the current step is blue and
        // semibold, earlier steps are green, and later ones are grey.
        _step = step;
        _body.Children.Clear();
        _stepBar.Children.Clear();
        for (int i = 0; i < Steps.Length; i++)
        {
            bool current = i == step;
            _stepBar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 5, 12, 5),
                Background = current ? Ui.Hex("#0866FF") : i < step ? Ui.Hex("#1F6F5C") : Ui.Hex("#2A2D37"),
                Child = new TextBlock
                {
                    Text = $"{i + 1}. {Loc.T(Steps[i])}",
                    Foreground = Ui.Hex("#FFFFFF"),
                    FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal
                }
            });
        }
    }

    void Show(UIElement e) => _body.Children.Add(e);

    /// <summary>
    /// Each tuple gives the untranslated label, the async action and the starting enabled state;
    /// the label is translated only for display.
    /// </summary>
    StackPanel Buttons(params (string Label, Func<Task> Run, bool Enabled)[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var (label, run, enabled) in buttons)
        {
            var button = new Button { Content = Loc.T(label), IsEnabled = enabled, MinHeight = 40, Padding = new Thickness(18, 8, 18, 8) };
            // The accent style is matched on the untranslated label, so it still applies in any
            // language.
            if (label == "Next" || label == "Merge now") button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            button.Click += async (_, _) =>
            {
                // Clicks are ignored while Ui.IsBusy or while the button is disabled. The button
                // stays disabled during the action, so a double click cannot start it twice.
                if (Ui.IsBusy || !button.IsEnabled) return;
                button.IsEnabled = false;
                try { await run(); }
                catch (Exception ex) { await Ui.Message(XamlRoot, Loc.T("Operation failed"), ex.Message); }
                finally { button.IsEnabled = enabled; }
            };
            panel.Children.Add(button);
        }
        return panel;
    }

    static string Color(PartInfo p)
    {
        // Free space gets its own colour before the type is examined.
        if (p.IsFree) return "#3A3F4B";
        return p.Type switch
        {
            "System" => "#8E5CF6",
            "Reserved" => "#6B7280",
            "Recovery" => "#F59E0B",
            _ => p.Letter.Equals("C", StringComparison.OrdinalIgnoreCase) ? "#0866FF" : "#14B8A6"
        };
    }

    /// <summary>
    /// Proportional bar of a disk's partitions in offset order.
    /// </summary>
    static Grid Map(IEnumerable<PartInfo> parts)
    {
        // Only sized partitions flagged for the bar are drawn, sorted by disk offset so the bar
        // follows the physical layout.
        var sized = parts.Where(p => p.Size > 0 && p.ShowInBar).OrderBy(p => p.Offset).ToList();
        // A floor of 1 avoids dividing by zero when no partition qualifies.
        double total = Math.Max(1, sized.Sum(p => (double)p.Size));
        var grid = new Grid { Height = 64, ColumnSpacing = 3 };
        foreach (var p in sized)
        {
            // Star width is the share of the total with a floor of 0.04, plus MinWidth 42. For 100
            // GB and 1 GB, the shares 0.990 and 0.0099 become 0.990 and 0.04, so the small cell
            // stays readable.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.04, p.Size / total), GridUnitType.Star), MinWidth = 42 });
            var cell = new Border
            {
                Background = Ui.Hex(Color(p)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 4, 6, 4),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = p.Short, Foreground = Ui.Hex("#FFFFFF"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = Ui.Size(p.Size), Foreground = Ui.Hex("#E5E7EB"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                }
            };
            // Used space appears in the tooltip only for lettered, non-free partitions.
            ToolTipService.SetToolTip(cell, p.Name + " · " + Ui.Size(p.Size) +
                (p.Letter.Length > 0 && !p.IsFree ? " · " + Loc.F("{0} used", Ui.Size(p.Used)) : ""));
            // Each cell goes into the column added just before it.
            Grid.SetColumn(cell, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Key for the partitions shown in the bar, in offset order.
    /// </summary>
    static TextBlock Legend(IEnumerable<PartInfo> parts) => Ui.T(string.Join("   ",
        parts.Where(p => !p.IsFree && p.ShowInBar).OrderBy(p => p.Offset).Select(p =>
            $"{p.Short}: {p.Name} · {Ui.Size(p.Size)}" + (p.Letter.Length > 0 ? " · " + Loc.F("{0} used", Ui.Size(p.Used)) : ""))),
        "CaptionTextBlockStyle", true);
}
