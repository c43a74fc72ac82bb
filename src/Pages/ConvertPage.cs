/*
 * Lists the disk conversions the machine allows right now and runs the chosen one through
 * PowerShell. On load it reads disk and partition data, then builds three sections: lettered
 * FAT/FAT32 volumes that can become NTFS, the Windows disk if it is still MBR, and empty disks
 * that can switch between MBR and GPT. Each offer is a card whose button asks for confirmation,
 * runs the steps, then reloads. Every reload clears and rebuilds the shared _list panel.
 */
using CalviRa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalviRa.Pages;

public sealed class ConvertPage : Page
{
    /// <summary>
    /// Holds all dynamic content; the constructor places it once and LoadAsync only swaps its
    /// children.
    /// </summary>
    private readonly StackPanel _list = new() { Spacing = 12 };
    /// <summary>
    /// Snapshot from the last successful load; a failed load leaves the previous list in place.
    /// </summary>
    private List<DiskInfo> _disks = new();

    public ConvertPage()
    {
        var root = new StackPanel { Spacing = 16, Padding = new Thickness(28, 20, 28, 28) };
        root.Children.Add(Ui.PageHeader("\uE8AB", Loc.T("Disk Converter"), Loc.T("Change a drive's file system or a disk's partition style.")));
        root.Children.Add(Ui.Note("\uE7BA", Loc.T("Back up important files first. A power cut during conversion can make data unreadable."), true));
        root.Children.Add(_list);
        Content = new ScrollViewer { Content = root };
        // Loading waits for Loaded rather than running in the constructor, and every Loaded event
        // rebuilds the list.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first removes stale rows, so only the spinner shows while data loads.
        _list.Children.Clear();
        _list.Children.Add(new ProgressRing { IsActive = true, HorizontalAlignment = HorizontalAlignment.Left });
        // On failure the error text replaces the spinner and the return skips all three sections.
        try { _disks = await DiskService.LoadAsync(); }
        catch (Exception ex) { _list.Children.Clear(); _list.Children.Add(Ui.Note("\uE7BA", ex.Message, true)); return; }
        _list.Children.Clear();

        // Pairs each partition with its disk so the row can pass both to the safety check later.
        // Only real, unprotected, lettered FAT or FAT32 partitions pass; for example, an exFAT
        // stick or a letterless recovery partition is skipped.
        var fat = _disks.SelectMany(d => d.Parts.Select(p => (d, p))).Where(x => !x.p.IsFree && !x.p.Protected && x.p.Letter != "" && x.p.FileSystem is "FAT" or "FAT32").ToList();
        _list.Children.Add(Ui.Header(Loc.T("FAT / FAT32 to NTFS (keeps your files)")));
        if (fat.Count == 0) _list.Children.Add(Ui.T(Loc.T("No supported FAT or FAT32 drives found. exFAT cannot be converted in place."), style: "BodyTextBlockStyle", subtle: true));
        foreach (var (d, p) in fat)
        {
            // Accepts a letter stored as either "E:" or "E" and shows both as "E:".
            var letter = p.Letter.TrimEnd(':');
            _list.Children.Add(Row("\uE8AB", $"{letter}: {p.Label} · {p.FileSystem} · {Ui.Size(p.Size)}", Loc.T("NTFS supports files over 4 GB, permissions and better reliability. This cannot be undone without formatting."), Loc.T("Convert to NTFS"), () => ConvertFatAsync(d, p)));
        }

        _list.Children.Add(Ui.Header(Loc.T("Windows disk MBR to GPT (keeps your files)")));
        // Only the first disk marked system or boot is offered, even if several match.
        var sys = _disks.FirstOrDefault(d => d.IsSystem || d.IsBoot);
        if (sys is null)
            _list.Children.Add(Ui.T(Loc.T("The Windows disk could not be identified."), style: "BodyTextBlockStyle", subtle: true));
        else if (!sys.Style.Equals("MBR", StringComparison.OrdinalIgnoreCase))
            _list.Children.Add(Ui.T(Loc.F("Disk {0} already uses {1}. Nothing to convert.", sys.Number, sys.Style), style: "BodyTextBlockStyle", subtle: true));
        else
            _list.Children.Add(Row("\uE8AB", $"Disk {sys.Number} · {sys.Name} · MBR", Loc.T("Needed for Windows 11 and Secure Boot. After converting, switch the PC's firmware from Legacy/CSM to UEFI or Windows will not start."), Loc.T("Convert to GPT"), () => ConvertSystemAsync(sys), true));

        _list.Children.Add(Ui.Header(Loc.T("Empty disk: switch MBR and GPT")));
        // A disk with no partition entries also passes, because All is true on an empty list. RAW
        // or unknown styles are left out, since only MBR and GPT can be targets.
        var empty = _disks.Where(d => d.LayoutError.Length == 0 && !(d.IsSystem || d.IsBoot || d.IsReadOnly || d.IsOffline)
            && d.Parts.All(p => p.IsFree) && (d.Style.Equals("MBR", StringComparison.OrdinalIgnoreCase) || d.Style.Equals("GPT", StringComparison.OrdinalIgnoreCase))).ToList();
        if (empty.Count == 0) _list.Children.Add(Ui.T(Loc.T("No empty disks found. Only disks with no partitions can be switched this way."), style: "BodyTextBlockStyle", subtle: true));
        foreach (var d in empty)
        {
            // The target is always the other style, so an MBR disk offers GPT and a GPT disk
            // offers MBR.
            var target = d.Style.Equals("MBR", StringComparison.OrdinalIgnoreCase) ? "GPT" : "MBR";
            _list.Children.Add(Row("\uE8AB", $"Disk {d.Number} · {d.Name} · {d.Style} · {Ui.Size(d.Size)}", Loc.T("This disk has no partitions, so changing its style does not remove any files."), Loc.F("Convert to {0}", target), () => ConvertEmptyAsync(d, target)));
        }
    }

    /// <summary>
    /// Builds a three-column card with an icon, a title and description that stretch, and an action
    /// button.
    /// </summary>
    private UIElement Row(string glyph, string title, string desc, string action, Func<Task> run, bool pro = false)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Tile(glyph, 40));
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.T(title, style: "BodyStrongTextBlockStyle"));
        text.Children.Add(Ui.T(desc, style: "BodyTextBlockStyle", subtle: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The "(PRO)" tag only labels the button; the real gate is checked when it is clicked.
        var btn = new Button { Content = (pro && !Services.License.IsPro) ? action + "  (PRO)" : action, VerticalAlignment = VerticalAlignment.Center };
        btn.Click += async (_, _) =>
        {
            // If the license check declines, nothing runs and the list is not reloaded.
            if (pro && !await Pro.Require(XamlRoot, Loc.T("Disk Converter"))) return;
            await Ui.Execute(XamlRoot, run);
            // The list reloads after every run, whatever the result, so the rows match the disks'
            // new state.
            await LoadAsync();
        };
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);
        return Ui.Card(grid);
    }

    // FAT/FAT32 to NTFS with convert.exe. The partition is re-validated first, and the conversion runs only if the
    // drive letter is unchanged and the volume is still FAT.
    private async Task ConvertFatAsync(DiskInfo disk, PartInfo part)
    {
        // Letter and file system are taken from the snapshot shown to the user, for the dialog
        // text and the later recheck.
        var letter = part.Letter; var fs = part.FileSystem;
        if (!await Ui.Confirm(XamlRoot, Loc.F("Convert {0}: to NTFS?", letter), Loc.F("{0}: will be converted from {1} to NTFS. Files are kept, but close any programs using this drive first. This cannot be undone without formatting.", letter, fs), Loc.T("Convert"))) return;
        // Only the first character is used, so the script compares and converts a bare letter such
        // as E.
        var l = letter[0];
        await Ui.RunSteps(XamlRoot, Loc.F("Converting {0}:", letter), new List<(string, Func<Task<(bool ok, string o)>>)>
        {
            (Loc.T("Converting the file system"), () =>
            {
                const string tool = "\"$env:SystemRoot\\System32\\convert.exe\"";
                // $part comes from the safety prefix. The script refuses to run if the letter or
                // file system changed since loading. The volume label is piped in because
                // convert.exe asks for it, /X forces a dismount, and a nonzero exit code throws
                // the tool's captured output as the error.
                return Ps.RunAsync(DiskSafety.Partition(disk, part, false)
                    + $"if([string]$part.DriveLetter -ne '{l}'){{throw 'Drive letter changed. Refresh and try again.'}};$v=Get-Volume -Partition $part -ErrorAction Stop;if($v.FileSystem -notin 'FAT','FAT32'){{throw 'This drive is no longer FAT. Refresh and try again.'}};"
                    + $"$out=($v.FileSystemLabel | & {tool} {l}: /FS:NTFS /X 2>&1 | Out-String);if($LASTEXITCODE -ne 0){{throw $out}};'Converted to NTFS.'", null);
            })});
    }

    // MBR to GPT for the system disk via mbr2gpt (validate, then convert). /allowFullOS is required while Windows runs.
    private async Task ConvertSystemAsync(DiskInfo selected)
    {
        // Only the disk number is handed to mbr2gpt; the full DiskInfo goes to the safety prefix.
        var disk = selected.Number;
        if (!await Ui.Confirm(XamlRoot, Loc.T("Convert the Windows disk to GPT?"), Loc.T("Windows checks the disk first and stops if it cannot convert safely. When it finishes, restart, open your PC's firmware settings (BIOS/UEFI) and switch boot mode to UEFI. If you skip that step, Windows will not start."), Loc.T("Check and convert"))) return;
        const string tool = "\"$env:SystemRoot\\System32\\mbr2gpt.exe\"";
        // Validation is its own step, limited to ten minutes, ahead of conversion, and both steps
        // repeat the disk safety prefix.
        await Ui.RunSteps(XamlRoot, Loc.T("Converting the Windows disk"), new List<(string, Func<Task<(bool, string)>>)>
        {
            (Loc.T("Checking the disk can be converted"), () => Ps.RunAsync(DiskSafety.Disk(selected, false) + $"$o=(& {tool} /validate /disk:{disk} /allowFullOS 2>&1|Out-String);if($LASTEXITCODE -ne 0){{throw $o}};'Disk can be converted.'", TimeSpan.FromMinutes(10))),
            (Loc.T("Converting to GPT"), () => Ps.RunAsync(DiskSafety.Disk(selected, false) + $"$o=(& {tool} /convert /disk:{disk} /allowFullOS 2>&1|Out-String);if($LASTEXITCODE -ne 0){{throw $o}};'Converted. Restart and switch the firmware to UEFI.'", null))
        });
    }

    private async Task ConvertEmptyAsync(DiskInfo d, string target)
    {
        if (!await Ui.Confirm(XamlRoot, Loc.F("Convert Disk {0} to {1}?", d.Number, target), Loc.T("The disk has no partitions. Its partition style will be changed."), Loc.T("Convert"))) return;
        // The live disk is checked again before Set-Disk. A missing or nonzero partition count, or
        // a disk now marked boot or system, throws, so a disk that gained partitions after loading
        // is never changed.
        await Ui.RunSteps(XamlRoot, Loc.F("Converting Disk {0}", d.Number), new List<(string, Func<Task<(bool, string)>>)>
        {
            (Loc.T("Changing partition style"), () => Ps.RunAsync(DiskSafety.Disk(d, false) + $"if($null -eq $disk.NumberOfPartitions -or $disk.NumberOfPartitions -ne 0 -or $disk.IsBoot -or $disk.IsSystem){{throw 'The disk is not verified empty. Refresh and try again.'}};Set-Disk -Number {d.Number} -PartitionStyle {target};'Partition style is now {target}.'", null))
        });
    }
}
