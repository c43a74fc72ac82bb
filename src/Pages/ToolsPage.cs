/*
 * Builds a maintenance page: a drive picker filled once from the ready fixed and removable drives,
 * and a grid of tiles that each run an action. Most tiles send a PowerShell script to Ps.RunAsync
 * through Ui.RunSteps and prefix it with the DiskSafety.Volume guard for the chosen letter. The
 * _letters list holds one drive letter per picker entry, in the same order, so the picker's
 * SelectedIndex selects the letter. Each tile's click handler checks the selection and the busy
 * state, confirms actions that write to a drive, then runs the tile's action inside Ui.Execute.
 * Extending C: uses its own two-phase flow that first reads the partition sizes and then resizes.
 */
using CalviRa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System.Diagnostics;
using System.IO;

namespace CalviRa.Pages;

public sealed class ToolsPage : Page
{
    /// <summary>
    /// Shows one text per usable drive; its SelectedIndex is used as an index into _letters.
    /// </summary>
    private readonly ComboBox _vol;
    /// <summary>
    /// A letter is added only in the same try as its picker text, after the text is fully built, so
    /// both lists stay the same length and order.
    /// </summary>
    private readonly List<char> _letters = [];

    /// <summary>
    /// The #L# marker is replaced with the drive letter. The physical disk is used only when
    /// exactly one disk matches the volume's disk UniqueId. The counters are optional, so only the
    /// model and status lines appear if reading them fails, and empty values print as n/a.
    /// </summary>
    private const string HealthScript = """
        $p=Get-Partition -DriveLetter #L#;$disk=Get-Disk -Number $p.DiskNumber;$matches=@(Get-PhysicalDisk|?{$_.UniqueId -and $_.UniqueId -eq $disk.UniqueId});$d=$null;if($matches.Count -eq 1){$d=$matches[0]}
        if(-not $d){'Health data is not available for this drive.';return}
        $r=$null;try{$r=$d|Get-StorageReliabilityCounter}catch{}
        function v($x,$u){if($null -eq $x -or "$x" -eq ''){'n/a'}else{"$x$u"}}
        "Model: $($d.FriendlyName)";"Status: $($d.HealthStatus)";"Media: $($d.MediaType) · $($d.BusType)"
        if($r){"Temperature: $(v $r.Temperature ' °C')";"Wear: $(v $r.Wear ' %')";"Power-on hours: $(v $r.PowerOnHours '')";"Read errors: $(v $r.ReadErrorsTotal '')";"Write errors: $(v $r.WriteErrorsTotal '')"}
        """;
    /// <summary>
    /// Switches the console output encoding to Unicode while sfc runs, then back to UTF-8. NUL
    /// characters are stripped, and only unique trimmed lines that match the keywords are kept. It
    /// throws with the raw output on a non-zero exit code or when no line matches.
    /// </summary>
    private const string SfcScript = """
        [Console]::OutputEncoding=[Text.Encoding]::Unicode;$o=(& "$env:SystemRoot\System32\sfc.exe" /scannow | Out-String);$exit=$LASTEXITCODE;[Console]::OutputEncoding=[Text.Encoding]::UTF8;if($exit -ne 0){throw ($o.Trim()+' (SFC exit code '+$exit+')')};$o=$o -replace "`0",'';$l=$o -split "`r?`n" | ?{ $_ -match 'Windows Resource Protection|repair|CBS.log|did not find|found corrupt|successfully' } | %{ $_.Trim() } | select -Unique;if(-not $l){throw ('sfc did not finish: '+$o.Trim())};$l -join "`n"
        """;

    public ToolsPage()
    {
        var content = new StackPanel { Spacing = 16, Padding = new Thickness(28, 20, 28, 28) };
        content.Children.Add(Ui.PageHeader("\uE90F", Loc.T("Toolkit"), Loc.T("Checks and maintenance for a drive you choose.")));

        var choices = new List<string>();
        string? failure = null;
        // A drive that throws while being read is skipped, so the other drives can still be
        // listed.
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, or that are not fixed or removable, are left out
                // without an error.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                choices.Add($"{d.Name.TrimEnd('\\')}  {d.VolumeLabel}  ·  {Ui.Size(d.TotalSize)}");
                _letters.Add(char.ToUpperInvariant(d.Name[0]));
            }
            catch (Exception ex) { failure ??= ex.Message; }
        }
        // With no drives, SelectedIndex is -1, and drive tiles then ask the user to pick a drive.
        _vol = new ComboBox { Header = Loc.T("Drive"), ItemsSource = choices, SelectedIndex = choices.Count > 0 ? 0 : -1, MinWidth = 280 };
        content.Children.Add(_vol);
        // Only the first failure message is kept, because of ??=. The wording depends on whether
        // any drive was listed at all.
        if (failure is not null)
            content.Children.Add(Ui.Note("\uE7BA", (choices.Count == 0 ? Loc.T("No drives could be listed.") : Loc.T("A drive could not be listed.")) + " " + failure, true));

        var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 276, ItemHeight = 166 };
        grid.ChildrenTransitions = new TransitionCollection { new EntranceThemeTransition { IsStaggeringEnabled = true } };
        // Tiles with needsDrive false get 'C' as their letter and ignore it.
        grid.Children.Add(Card("\uE740", "extendc", Loc.T("Increase C: drive space"), Loc.T("Step-by-step: give C: more room from free space next to it."), _ => ExtendCAsync(), needsDrive: false));
        grid.Children.Add(Card("\uE90F", "sfc", Loc.T("Repair Windows files (SFC)"), Loc.T("System File Checker finds and replaces damaged Windows files."), _ => Ui.RunSteps(XamlRoot, Loc.T("Repair Windows files"), [(Loc.T("Running sfc /scannow (10–30 minutes)"), () => Ps.RunAsync(SfcScript, TimeSpan.FromHours(1)))]), needsDrive: false));
        // Scans first, then restores. Each step has its own timeout, and a failing step is
        // reported through the thrown DISM message.
        grid.Children.Add(Card("\uE8B7", "dism", Loc.T("Repair Windows image (DISM)"), Loc.T("Fixes the Windows component store that SFC repairs from. Needs internet."), _ => Ui.RunSteps(XamlRoot, Loc.T("Repair Windows image"), [(Loc.T("Checking the Windows image"), () => Ps.RunAsync(Dism("/ScanHealth"), TimeSpan.FromMinutes(30))), (Loc.T("Restoring the Windows image (can take 30+ minutes)"), () => Ps.RunAsync(Dism("/RestoreHealth"), TimeSpan.FromHours(2)))]), needsDrive: false));
        grid.Children.Add(Card("\uE7E8", "boot", Loc.T("Fix boot records"), Loc.T("Rebuild Windows start-up files on the EFI partition. PRO."), async _ => { if (await Pro.Require(XamlRoot, Loc.T("Boot repair"))) await SystemToolsPage.BootRepairAsync(XamlRoot); }, needsDrive: false));
        // Repair-Volume's result is turned into a string and compared with NoErrorsFound. Any
        // other value is reported as it is.
        grid.Children.Add(Card("\uE9D5", "check", Loc.T("Check for errors"), Loc.T("Scan the file system for problems without changing anything."),
            l => RunPs(Loc.F("Checking {0}:", l), Loc.T("Scanning the file system"), $"{DiskSafety.Volume(l)}$r=\"$(Repair-Volume -DriveLetter {l} -Scan -Confirm:$false)\"; if($r -eq 'NoErrorsFound'){{'No errors found.'}}else{{\"Windows reported: $r\"}}")));
        grid.Children.Add(Card("\uE90F", "fix", Loc.T("Fix errors"), Loc.T("Repair file system problems found by a scan."),
            l => RunPs(Loc.F("Fixing {0}:", l), Loc.T("Repairing the file system"), $"{DiskSafety.Volume(l)}$r=\"$(Repair-Volume -DriveLetter {l} -SpotFix -Confirm:$false)\"; if($r -eq 'NoErrorsFound'){{'No errors found.'}}else{{\"Windows reported: $r. A restart may be needed for the Windows drive.\"}}")));
        // Allows 12 hours. The script depends on whether the chosen letter is the drive that holds
        // the system directory.
        grid.Children.Add(Card("\uE9F9", "bad", Loc.T("Scan for bad sectors"), Loc.T("Reads every sector and moves data off bad ones (chkdsk /r). Can take hours."),
            l => RunPs(Loc.F("Bad sector scan {0}:", l), Loc.T("Reading every sector"),
                DiskSafety.Volume(l) +
                (l == char.ToUpperInvariant(Environment.SystemDirectory[0])
                    ? $"$o=(cmd /c \"echo Y| chkdsk {l}: /r\" 2>&1 | Out-String);if($o -match 'next time the system restarts|schedule'){{'The scan is scheduled. Restart the PC: Windows checks every sector of {l}: before it starts (this can take a long time — keep it plugged in).'}}else{{$o.Trim()}}"
                    : $"$o=(cmd /c \"echo Y| chkdsk {l}: /r /x\" 2>&1 | Out-String);$k=$o -split \"`r?`n\" | ?{{ $_ -match 'bad sectors|bad clusters|found no problems|made corrections|KB in bad' }} | %{{ $_.Trim() }};if($LASTEXITCODE -gt 2){{throw $o.Trim()}};if($k){{$k -join \"`n\"}}else{{'Scan finished.'}}"), TimeSpan.FromHours(12))));
        // The verbose stream is redirected to output, so Optimize-Volume's progress lines come
        // back as text.
        grid.Children.Add(Card("\uE945", "opt", Loc.T("Optimize"), Loc.T("TRIM for SSDs, defragment for hard drives."),
            l => RunPs(Loc.F("Optimizing {0}:", l), Loc.T("Optimizing"), $"{DiskSafety.Volume(l)}Optimize-Volume -DriveLetter {l} -Confirm:$false -Verbose 4>&1 | ForEach-Object {{ \"$_\" }}")));
        grid.Children.Add(Card("\uE95E", "health", Loc.T("Disk health"), Loc.T("Status, temperature, wear and error counters."),
            l => RunPs(Loc.F("Health of {0}:", l), Loc.T("Reading health counters"), DiskSafety.Volume(l) + HealthScript.Replace("#L#", l.ToString()))));
        grid.Children.Add(Card("\uEC4A", "speed", Loc.T("Speed test"), Loc.T("Measure read and write speed with a 256 MB test file."),
            l => Ui.RunSteps(XamlRoot, Loc.F("Speed test {0}:", l), [
                (Loc.T("Writing and reading 256 MB"), async () =>
                {
                    // The drive is checked again when the step runs, because it may have been
                    // removed after the picker was filled.
                    var root = l + @":\";
                    if (!Directory.Exists(root)) return (false, Loc.T("That drive is no longer available."));
                    return await DriveBenchmark.RunAsync(root, 256);
                })])));
        grid.Children.Add(Card("\uE912", "mgmt", Loc.T("Disk Management"), Loc.T("Open the built-in Windows disk tool."), _ =>
        {
            // Launches the Disk Management console through mmc, with the full path of the .msc
            // quoted. The Process handle is disposed right away and is not awaited.
            var mmc = Path.Combine(Environment.SystemDirectory, "mmc.exe");
            var msc = Path.Combine(Environment.SystemDirectory, "diskmgmt.msc");
            Process.Start(new ProcessStartInfo(mmc, $"\"{msc}\"") { UseShellExecute = true })?.Dispose();
            return Task.CompletedTask;
        }, needsDrive: false));
        content.Children.Add(grid);

        // Wrapped in a ScrollViewer so the fixed-size tiles stay reachable on small windows.
        Content = new ScrollViewer { Content = content };
    }

    /// <summary>
    /// /English keeps DISM's output in English so the keyword filter can match it. A non-zero exit
    /// code throws with the filtered lines and the code. 'Done.' is returned only when nothing
    /// matched.
    /// </summary>
    private static string Dism(string op) =>
        "$o=(& \"$env:SystemRoot\\System32\\Dism.exe\" /Online /Cleanup-Image " + op + " /English 2>&1 | Out-String);$l=$o -split \"`r?`n\" | ?{ $_ -match 'component store|repairable|operation completed|Error|corruption|source files' } | %{ $_.Trim() } | select -Unique;if($LASTEXITCODE -ne 0){throw (($l -join \"`n\") + \"`nDISM exit code $LASTEXITCODE\")};if($l){$l -join \"`n\"}else{'Done.'}";

    /// <summary>
    /// Two phases. The first reads C:'s size and its largest supported size. If at least 1 GiB can
    /// be gained, it confirms and resizes. Otherwise it explains how to free space after C:.
    /// </summary>
    private async Task ExtendCAsync()
    {
        if (!await Pro.Require(XamlRoot, Loc.T("Increase C: drive space"))) return;
        // Exactly one disk must hold a non-free partition lettered C. If more than one does,
        // SingleOrDefault throws.
        var c = (await DiskService.LoadAsync()).SingleOrDefault(d => d.Parts.Any(p => p.Letter == "C" && !p.IsFree))
            ?? throw new InvalidOperationException("C: could not be identified. Refresh and try again.");
        var cPart = c.Parts.Single(p => p.Letter == "C" && !p.IsFree);
        // The guard script is used by both the read and the resize phases, and it must define
        // $part. The extra check aborts if that partition no longer carries the letter C.
        var guard = DiskSafety.Partition(c, cPart, true) +
            "if([string]$part.DriveLetter -ne 'C'){throw 'The drive letter changed. Refresh and try again.'};";
        (bool ok, string result) = await Ps.RunAsync(guard +
            "$p=$part;$s=Get-PartitionSupportedSize -DriveLetter C;" +
            "$next=Get-Partition -DiskNumber $p.DiskNumber | ?{ $_.Offset -gt $p.Offset } | sort Offset | select -First 1;" +
            "[pscustomobject]@{Size=[int64]$p.Size;Max=[int64]$s.SizeMax;Disk=$p.DiskNumber;Part=$p.PartitionNumber;Next=$(if($next){''+$next.Type+' '+$(if($next.DriveLetter){[string]$next.DriveLetter+':'}else{''})+' '+[math]::Round($next.Size/1GB,1)+' GB'}else{''})} | ConvertTo-Json -Compress",
            TimeSpan.FromSeconds(30));
        if (!ok) { await Ui.Message(XamlRoot, Loc.T("Increase C: drive space"), result); return; }

        using var doc = System.Text.Json.JsonDocument.Parse(result);
        var r = doc.RootElement;
        long size = r.GetProperty("Size").GetInt64(), max = r.GetProperty("Max").GetInt64();
        string next = r.GetProperty("Next").GetString() ?? "";
        // Example: Size 100 GiB and Max 150 GiB give a gain of 50 GiB, so the resize is offered. A
        // gain of 0.5 GiB falls through to the explanation.
        if (max - size >= 1L * 1024 * 1024 * 1024)
        {
            double addGb = (max - size) / 1073741824.0;
            if (!await Ui.Confirm(XamlRoot, Loc.T("Increase C: drive space?"),
                Loc.F("Step 1 of 2 — Found {0:0.#} GB of free space right after C:.\nStep 2 of 2 — C: grows from {1:0.#} GB to {2:0.#} GB. Your files stay in place; keep the PC plugged in.", addGb, size / 1073741824.0, max / 1073741824.0), Loc.T("Increase C:")))
                return;
            await Ui.RunSteps(XamlRoot, Loc.T("Increase C: drive space"),
                [(Loc.T("Extending C:"), () => Ps.RunAsync(guard + BitLockerSafety.RequireProtectionOff("C") +
                    $"$s=Get-PartitionSupportedSize -DriveLetter C;if($s.SizeMax -lt {max}){{throw 'Available space changed. Open this tool again.'}};Resize-Partition -DriveLetter C -Size {max} -Confirm:$false;'C: is now '+[math]::Round((Get-Partition -DriveLetter C).Size/1GB,1)+' GB.'"))]);
            return;
        }

        await Ui.Message(XamlRoot, Loc.T("How to give C: more space"),
            Loc.T("Windows can only grow C: into free (unallocated) space that sits directly after it.") + "\n\n" +
            (next.Length > 0 ? Loc.F("Right now the next partition after C: is {0}.", next.Trim()) + "\n\n" : "") +
            Loc.T("Easiest: open Merge into C: in the menu. It moves the Recovery partition out of the way, can move your files to C: first, and checks every step.") + "\n\n" +
            Loc.T("Or by hand:") + "\n" +
            Loc.T("Step 1 — Back up the files on the partition after C: (for example D:).") + "\n" +
            Loc.T("Step 2 — In My Drives, select that partition and choose Delete. (Shrinking it does not help: Windows frees space at its end, not next to C:.)") + "\n" +
            Loc.T("Step 3 — Come back here and press Increase C: drive space again; C: will grow into the freed space.") + "\n\n" +
            Loc.T("If the next partition is a small Recovery partition, ask our technicians before removing it."));
    }

    /// <summary>
    /// Builds a DriveInfo for the letter again at click time. It returns null when the drive is not
    /// ready, is of another type, or cannot be read.
    /// </summary>
    private static DriveInfo? Ready(char letter)
    {
        try
        {
            var d = new DriveInfo(letter + @":\");
            return d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable ? d : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// With no timeout given, Ps.RunAsync's own default is used.
    /// </summary>
    private Task RunPs(string title, string desc, string script, TimeSpan? timeout = null) =>
        Ui.RunSteps(XamlRoot, title, [(desc, () => timeout is { } t ? Ps.RunAsync(script, t) : Ps.RunAsync(script))]);

    // A dashboard tile: glyph + title + description.
    private Button Card(string glyph, string action, string title, string desc,
        Func<char, Task> run, bool needsDrive = true)
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(Ui.Tile(glyph, 44));
        // The tile is fixed-size; keep a localized title readable and inside it.
        var heading = Ui.T(title, "BodyStrongTextBlockStyle", wrap: false);
        heading.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(heading);
        body.Children.Add(Ui.T(desc, "CaptionTextBlockStyle", true));
        var b = new Button
        {
            Content = body,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        b.Click += async (_, _) =>
        {
            // The index check comes before the busy check, so the pick-a-drive message can appear
            // even while another action is running.
            if (needsDrive && (_vol.SelectedIndex < 0 || _vol.SelectedIndex >= _letters.Count))
            {
                await Ui.Message(XamlRoot, Loc.T("Pick a drive"), Loc.T("Choose a drive from the list first."));
                return;
            }
            // Stops a second run while this tile or any other operation is active. The button is
            // disabled until the finally block enables it again.
            if (!b.IsEnabled || Ui.IsBusy) return;
            b.IsEnabled = false;
            // Any exception from the drive checks or the action is shown as a message, and the
            // button is always enabled again.
            try
            {
                var letter = needsDrive ? _letters[_vol.SelectedIndex] : 'C';
                DriveInfo? drive = null;
                if (needsDrive)
                {
                    // Rechecks the drive from its letter, because the picker is filled only once,
                    // when the page is built.
                    drive = Ready(letter);
                    if (drive is null)
                    {
                        await Ui.Message(XamlRoot, Loc.T("Drive unavailable"), Loc.T("That drive is no longer available. Leave this page and open Toolkit again."));
                        return;
                    }
                }
                await Ui.Execute(XamlRoot, async () =>
                {
                    // Only these actions write to the drive, so they need confirmation. A missing
                    // or blank volume label is shown as unlabeled.
                    if (action is "fix" or "opt" or "speed" or "bad")
                    {
                        var label = drive is not null && !string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.VolumeLabel : Loc.T("unlabeled");
                        if (!await Ui.Confirm(XamlRoot, title + " " + letter + ":?", Loc.F("This writes to {0}: ({1}). Close files on it and keep a backup. Repair may temporarily take the volume offline.", letter, label), Loc.T("Continue"))) return;
                    }
                    await run(letter);
                });
            }
            catch (Exception ex) { await Ui.Message(XamlRoot, Loc.T("Operation failed"), ex.Message); }
            finally { b.IsEnabled = true; }
        };
        return b;
    }
}
