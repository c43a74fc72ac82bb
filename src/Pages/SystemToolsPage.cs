/*
 * Builds a settings-style page with four tool cards: a Windows 11 readiness report, boot-file
 * repair, a BitLocker recovery key listing and USB or memory card write protection. Each action
 * runs a PowerShell script through Ps.RunAsync inside Ui.RunSteps, which shows the step title
 * while the script runs. The Tool helper builds three of the cards and can put an action behind a
 * Pro check. The write-protection card has its own drive picker. It is filled when the page loads
 * and filled again after each change. The picker's item index must line up with the _removable
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CalviRa.Services;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalviRa.Pages;

public sealed class SystemToolsPage : Page
{
    // Windows 11 readiness report: memory, system disk, firmware, Secure Boot, TPM, processor and current Windows.
    private const string Win11Script = """
$r=@()
$os=Get-CimInstance Win32_OperatingSystem;$cs=Get-CimInstance Win32_ComputerSystem;$cpu=Get-CimInstance Win32_Processor|Select-Object -First 1
$ram=[math]::Round($cs.TotalPhysicalMemory/1GB,1);$r+="Memory: $ram GB ($(if($ram -ge 3.8){'OK'}else{'needs 4 GB'}))"
$sys=Get-Partition|?{$_.DriveLetter -eq $env:SystemDrive[0]}|Select-Object -First 1;$disk=Get-Disk -Number $sys.DiskNumber
$r+="Windows disk: $([math]::Round($disk.Size/1GB)) GB, $($disk.PartitionStyle) ($(if($disk.Size -ge 64GB){'size OK'}else{'needs 64 GB'})$(if($disk.PartitionStyle -ne 'GPT'){', convert to GPT with Disk Converter'}))"
$fw=try{if(Confirm-SecureBootUEFI){'UEFI, Secure Boot on'}else{'UEFI, Secure Boot off'}}catch{'Legacy BIOS or Secure Boot not supported'};$r+="Firmware: $fw"
$tpm=try{Get-Tpm}catch{$null};$r+="TPM: $(if($tpm -and $tpm.TpmPresent){'present' + $(if($tpm.TpmReady){', ready'}else{', not ready'})}else{'not found'})"
if($tpm -and $tpm.TpmPresent){$v=(Get-CimInstance -Namespace root/cimv2/security/microsofttpm -ClassName Win32_Tpm -ErrorAction SilentlyContinue).SpecVersion;if($v){$r+="TPM version: $($v.Split(',')[0]) $(if($v.StartsWith('2.0')){'(OK)'}else{'(needs 2.0)'})"}}
$r+="Processor: $($cpu.Name.Trim()), $($cpu.NumberOfCores) cores, $([math]::Round($cpu.MaxClockSpeed/1000,1)) GHz"
$r+="Current Windows: $($os.Caption) $($os.Version)"
$r+=''
$r+='Windows 11 also needs a supported processor (8th-gen Intel / Ryzen 2000 or newer). Check Microsoft''s list for your exact model.'
$r -join "`n"
""";

    // BitLocker recovery passwords are read through the Win32_EncryptableVolume WMI class.
    private const string BitLockerScript = """
$out=@();$vols=@(Get-CimInstance -Namespace root\cimv2\Security\MicrosoftVolumeEncryption -ClassName Win32_EncryptableVolume -EA SilentlyContinue)
if(-not $vols){'No BitLocker information is available on this PC (BitLocker may not be supported in this Windows edition).';return}
foreach($v in $vols){$l=if($v.DriveLetter){$v.DriveLetter}else{$v.DeviceID};$st=(Invoke-CimMethod -InputObject $v -MethodName GetProtectionStatus).ProtectionStatus;$lock=(Invoke-CimMethod -InputObject $v -MethodName GetLockStatus).LockStatus
$ids=(Invoke-CimMethod -InputObject $v -MethodName GetKeyProtectors -Arguments @{KeyProtectorType=[uint32]3}).VolumeKeyProtectorID
if(-not $ids){$out+="$l  —  no recovery key (BitLocker $(if($st -eq 1){'on'}else{'off'}))";continue}
if($lock -eq 1){$out+="$l  —  locked. Unlock it first, or find the key at https://account.microsoft.com/devices/recoverykey";continue}
foreach($id in $ids){$pw=(Invoke-CimMethod -InputObject $v -MethodName GetKeyProtectorNumericalPassword -Arguments @{VolumeKeyProtectorID=$id}).NumericalPassword;$out+="$l  —  Key ID $($id.Trim('{}').Substring(0,8))  —  $pw"}}
if(-not $out){'No BitLocker drives found.'}else{$out+='';$out+='Lost a key for a drive that is not on this PC? Sign in at https://account.microsoft.com/devices/recoverykey with the Microsoft account used on that PC.';$out -join "`n"}
""";

    /// <summary>
    /// The header is set later in the constructor through Loc.T. Item i of this box always
    /// describes _removable[i], because both are rebuilt together in LoadUsbAsync.
    /// </summary>
    private readonly ComboBox _usb = new() { Header = "", MinWidth = 320 };
    /// <summary>
    /// Holds only non-system, non-boot disks on a USB, SD or MMC bus. WriteProtectAsync reads the
    /// selected disk from here by index.
    /// </summary>
    private List<DiskInfo> _removable = new();

    public SystemToolsPage()
    {
        var root = new StackPanel { Spacing = 16, Padding = new Thickness(28, 20, 28, 28), MaxWidth = 960, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Ui.PageHeader("\uE7EF", Loc.T("System Tools"),
            Loc.T("Boot repair, write protection, BitLocker recovery keys and a Windows 11 readiness check.")));

        // --- Windows 11 readiness ---
        root.Children.Add(Tool("\uE7EF", Loc.T("Windows 11 check"), Loc.T("Checks memory, disk, firmware, Secure Boot and TPM. Nothing is changed."),
            Loc.T("Run check"), () => Ui.RunSteps(XamlRoot, Loc.T("Windows 11 check"), new()
            {
                (Loc.T("Reading system information"), () => Ps.RunAsync(Win11Script, TimeSpan.FromMinutes(2))),
            })));

        // --- Boot repair ---
        root.Children.Add(Tool("\uE90F", Loc.T("Boot repair"),
            Loc.T("Rebuilds the Windows start-up files on the EFI partition (bcdboot). Use it when Windows shows boot errors."),
            Loc.T("Repair boot files"), () => BootRepairAsync(XamlRoot), true));

        // --- BitLocker keys ---
        root.Children.Add(Tool("\uE8D7", Loc.T("BitLocker recovery key finder"),
            Loc.T("Shows the 48-digit recovery keys of BitLocker drives on this PC (the drive must be unlocked). Save them somewhere safe."),
            Loc.T("Show recovery keys"), () => Ui.RunSteps(XamlRoot, Loc.T("BitLocker recovery keys"), new()
            {
                (Loc.T("Reading BitLocker protectors"), () => Ps.RunAsync(BitLockerScript, TimeSpan.FromMinutes(1))),
            })));

        // --- Write protection ---
        _usb.Header = Loc.T("USB drive or memory card");
        var wp = new StackPanel { Spacing = 10 };
        wp.Children.Add(Ui.T(Loc.T("Write protection"), "BodyStrongTextBlockStyle"));
        wp.Children.Add(Ui.T(Loc.T("Lock a USB drive or memory card so nothing can change or delete its files on this PC, or unlock it again. The lock is kept by Windows on this computer: on another PC the drive can be written to again. For protection everywhere, use a drive with a physical lock switch."),
            "BodyTextBlockStyle", true));
        wp.Children.Add(_usb);
        var b = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var on = new Button { Content = Loc.T("Turn on") };
        var off = new Button { Content = Loc.T("Turn off") };
        // These buttons bypass Tool, so write protection has no Pro check. Ui.Execute wraps the
        // async work that the click starts.
        on.Click += async (_, _) => await Ui.Execute(XamlRoot, () => WriteProtectAsync(true));
        off.Click += async (_, _) => await Ui.Execute(XamlRoot, () => WriteProtectAsync(false));
        b.Children.Add(on);
        b.Children.Add(off);
        wp.Children.Add(b);
        root.Children.Add(Ui.Card(wp));

        Content = new ScrollViewer { Content = root };
        // Drives are listed on Loaded rather than in the constructor. A drive plugged in later
        // shows up only when the page loads again.
        Loaded += async (_, _) => await LoadUsbAsync();
    }

    /// <summary>
    /// Lays out a card as icon, stretching text and an action button in three grid columns. When
    /// pro is set, the click asks Pro.Require first and does nothing if it returns false.
    /// </summary>
    private UIElement Tool(string glyph, string title, string desc, string action, Func<Task> run, bool pro = false)
    {
        var g = new Grid { ColumnSpacing = 16 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(Ui.Tile(glyph, 40));
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.T(title, "BodyStrongTextBlockStyle"));
        text.Children.Add(Ui.T(desc, "BodyTextBlockStyle", true));
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        // The "(PRO)" suffix is chosen once, when the card is built. The click handler still
        // checks again on every press.
        var btn = new Button { Content = pro && !License.IsPro ? action + "  (PRO)" : action, VerticalAlignment = VerticalAlignment.Center };
        btn.Click += async (_, _) =>
        {
            // Pro.Require runs before Ui.Execute, so a refusal means the tool's script is never
            // started.
            if (pro && !await Pro.Require(XamlRoot, title))
                return;
            await Ui.Execute(XamlRoot, run);
        };
        Grid.SetColumn(btn, 2);
        g.Children.Add(btn);
        return Ui.Card(g);
    }

    /// <summary>Rebuild the boot files, after confirming.</summary>
    public static async Task BootRepairAsync(XamlRoot XamlRoot)
    {
        // Declining the dialog returns before any script runs.
        if (!await Ui.Confirm(XamlRoot, Loc.T("Repair boot files?"),
            Loc.T("Windows boot files on the EFI partition will be rebuilt from this Windows installation. Your files are not touched. Restart afterwards to check."),
            Loc.T("Repair")))
            return;
        // The script stops with "UEFI installations only" unless the PEFirmwareType registry value
        // is 2 and winload.efi exists. It then runs bcdboot against the Windows folder, with
        // stderr merged into the output. A non-zero exit code throws that output as the error. On
        // success the trimmed bcdboot text is the step's result. The timeout is five minutes.
        await Ui.RunSteps(XamlRoot, Loc.T("Boot repair"), new()
        {
            (Loc.T("Rebuilding boot files"), () => Ps.RunAsync(
                """
$w=$env:SystemRoot;if((Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control' -Name PEFirmwareType -ErrorAction Stop).PEFirmwareType -ne 2){throw 'This tool repairs UEFI installations only.'};if(-not(Test-Path "$w\System32\winload.efi")){throw 'This tool repairs UEFI installations only.'};$o=(& "$w\System32\bcdboot.exe" $w 2>&1|Out-String);if($LASTEXITCODE -ne 0){throw $o};$o.Trim()
""", TimeSpan.FromMinutes(5))),
        });
    }

    private async Task LoadUsbAsync()
    {
        try
        {
            var disks = await DiskService.LoadAsync();
            // `is "USB" or "SD" or "MMC"` is a single pattern, so the && checks apply after it. A
            // USB disk flagged as system or boot is therefore left out.
            _removable = disks.Where(d => d.Bus is "USB" or "SD" or "MMC" && !d.IsSystem && !d.IsBoot).ToList();
            // For example, disk 3 named Cruzer that is read-only gives "Disk 3 · Cruzer · <size> ·
            // protected". The size text comes from Ui.Size.
            _usb.ItemsSource = _removable.Select(d => $"Disk {d.Number} · {d.Name} · {Ui.Size(d.Size)}{(d.IsReadOnly ? " · " + Loc.T("protected") : "")}").ToList();
            // Picks the first drive automatically, or clears the selection when none qualify. That
            // empty state makes WriteProtectAsync show its "choose a drive" message.
            _usb.SelectedIndex = _removable.Count > 0 ? 0 : -1;
            // The placeholder shows only when nothing is selected. It stays blank whenever a drive
            // is listed.
            _usb.PlaceholderText = _removable.Count == 0 ? Loc.T("Plug in a USB drive or memory card, then reopen this page.") : "";
        }
        catch (Exception e)
        {
            // A load failure shows its message in the picker. _removable and the items keep
            // whatever they held before, so the two still line up.
            _usb.PlaceholderText = e.Message;
        }
    }

    private async Task WriteProtectAsync(bool enable)
    {
        // This catches both an empty selection (-1) and an index past the end of the list.
        if (_usb.SelectedIndex < 0 || _usb.SelectedIndex >= _removable.Count)
        {
            await Ui.Message(XamlRoot, Loc.T("Write protection"), Loc.T("Choose a USB drive or memory card first."));
            return;
        }
        // The disk number may have been reused since the list was loaded. The script therefore
        // checks the disk again before it changes anything.
        var d = _removable[_usb.SelectedIndex];
        await Ui.RunSteps(XamlRoot, Loc.T("Write protection"), new()
        {
            (enable ? Loc.T("Turning write protection on") : Loc.T("Turning write protection off"), () => Ps.RunAsync(
                $"$d=Get-Disk -Number {d.Number};if($d.UniqueId -ne {Ps.Q(d.UniqueId)}){{throw 'The drive changed. Refresh and try again.'}};" +
                $"if($d.BusType -notin 'USB','SD','MMC'){{throw 'Only USB drives and memory cards can be changed here.'}};" +
                $"Set-Disk -Number {d.Number} -IsReadOnly ${enable.ToString().ToLowerInvariant()};'Write protection is now {(enable ? "on" : "off")}.'")),
        });
        // Reloading refreshes the "protected" tag on each item. It also moves the selection back
        // to the first drive.
        await LoadUsbAsync();
    }
}
