/*
 * Builds a PowerShell script that checks the source and Windows volumes are still the chosen ones
 * and that there is room, then copies the source's files into a new folder with robocopy. The
 * source files are left in place.
 */
using System;
using System.Buffers.Binary;

namespace CalviRa.Services;

public static class MergeFileCopy
{
    public static string Script(DiskInfo disk, PartInfo source, PartInfo windows, string destination)
    {
        if (source.Letter.Length != 1 || !char.IsAsciiLetter(source.Letter[0]) ||
            windows.Letter.Length != 1 || !char.IsAsciiLetter(windows.Letter[0]) ||
            source.Offset == windows.Offset)
        {
            throw new InvalidOperationException("Choose separate source and Windows volumes.");
        }

        // The checks after each DiskSafety.Partition fragment read $part, so each fragment must
        // leave the selected partition there.
        return DiskSafety.Partition(disk, source) +
               "if([string]$part.DriveLetter -ne " + Ps.Q(source.Letter) + "){throw 'Source drive letter changed. Scan again.'};" +
               "$sourceVolume=Get-Volume -Partition $part -ErrorAction Stop;" +
               DiskSafety.Partition(disk, windows, allowWindowsVolume: true) +
               "if([string]$part.DriveLetter -ne " + Ps.Q(windows.Letter) + "){throw 'Windows drive letter changed. Scan again.'};" +
               "$targetVolume=Get-Volume -Partition $part -ErrorAction Stop;" +
               "if($sourceVolume.Size -le 0 -or $targetVolume.SizeRemaining -lt ($sourceVolume.Size-$sourceVolume.SizeRemaining+2GB)){throw 'Available space could not be verified or is insufficient.'};" +
               "$destination=" + Ps.Q(destination) + ";if(Test-Path -LiteralPath $destination){throw 'The copy destination already exists. Scan again to use a new folder.'};" +
               "New-Item -ItemType Directory -Path $destination -ErrorAction Stop | Out-Null;" +
               "& \"$env:SystemRoot\\System32\\robocopy.exe\" " + Ps.Q(source.Letter + ":\\.") + " $destination /E /COPY:DAT /XJ /XD 'System Volume Information' '$RECYCLE.BIN' /R:1 /W:1 /NP /NFL /NDL;" +
               "$code=$LASTEXITCODE;if($code -lt 0 -or $code -ge 8){throw ('Some files were not copied (robocopy code '+$code+'). Source files were kept. Review the copy before merging.')};" +
               "'Copy finished. Source files were kept. Verify the copied files before confirming their deletion during merge.'";
    }
}
