namespace CalviRa.Services;

/// <summary>
/// BitLocker checks for the steps that delete, extend or create partitions next to a protected
/// volume. The status is read through Win32_EncryptableVolume, as the BitLocker key finder does, so
/// it also answers on editions without the BitLocker cmdlets.
/// </summary>
public static class BitLockerSafety
{
    /// <summary>
    /// A script fragment that sets $bl for the drive, so that $bl.ProtectionStatus is Off or On. A
    /// volume Windows does not list as encryptable is Off; any other status than 0 (off), such as
    /// the unknown status of a locked volume, reads as On.
    /// </summary>
    public static string Query(string letter)
    {
        if (letter is not { Length: 1 } || !char.IsAsciiLetter(letter[0]))
            throw new InvalidOperationException("Choose a drive letter.");
        var drive = char.ToUpperInvariant(letter[0]) + ":";
        // The query itself stops on error, so a status that cannot be read is never taken as Off.
        return "$ev=@(Get-CimInstance -Namespace root\\cimv2\\Security\\MicrosoftVolumeEncryption " +
               "-ClassName Win32_EncryptableVolume -Filter \"DriveLetter='" + drive + "'\" -ErrorAction Stop);" +
               "$bl=[pscustomobject]@{ProtectionStatus='Off'};" +
               "foreach($v in $ev){if((Invoke-CimMethod -InputObject $v -MethodName GetProtectionStatus -ErrorAction Stop).ProtectionStatus -ne 0)" +
               "{$bl.ProtectionStatus='On'}};";
    }

    /// <summary>
    /// True only for a query that succeeded and printed Off. A failed or unreadable answer counts as
    /// on, so nothing proceeds on a guess.
    /// </summary>
    public static bool IsProtectionOff(bool ok, string output) => ok && (output ?? "").Trim() == "Off";

    /// <summary>Query plus a guard that stops the script, before any change, unless protection is off.</summary>
    public static string RequireProtectionOff(string letter) =>
        Query(letter) +
        "if([string]$bl.ProtectionStatus -ne 'Off'){throw 'BitLocker is on for " + char.ToUpperInvariant(letter[0]) +
        ":. Suspend BitLocker first. Nothing was changed.'};";
}
