/*
 * Runs a script in a hidden Windows PowerShell process and reports success with its output or
 * failure with a message; Q quotes strings for such scripts.
 */
using System.Diagnostics;
using System.Text;

namespace CalviRa.Services;

public static class Ps
{
    /// <summary>
    /// The wrapper writes any terminating error, including those forced by ErrorActionPreference
    /// Stop, to standard error with exit code 1; -EncodedCommand takes the text as UTF-16LE Base64,
    /// so it needs no command-line quoting.
    /// </summary>
    public static async Task<(bool ok, string output)> RunAsync(string script, TimeSpan? timeout = null)
    {
        var prefix = "[Console]::OutputEncoding=[Text.Encoding]::UTF8;$ErrorActionPreference='Stop';" +
            "$ProgressPreference='SilentlyContinue';try{";
        var suffix = "}catch{[Console]::Error.WriteLine($_.Exception.Message);exit 1}";
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(prefix + script + suffix));
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        var info = new ProcessStartInfo(powershell,
            "-NoProfile -NonInteractive -EncodedCommand " + encoded)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        try
        {
            using var process = Process.Start(info)!;
            // Both streams are read before waiting, so a child filling one pipe cannot stall while
            // this side waits for its exit.
            var outTask = process.StandardOutput.ReadToEndAsync();
            var errTask = process.StandardError.ReadToEndAsync();
            // With no timeout the token never fires; on expiry the whole process tree is killed
            // and both reads are drained before failing.
            using var deadline = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan);
            try
            {
                await process.WaitForExitAsync(deadline.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
                await Task.WhenAll(outTask, errTask);
                return (false, "The operation timed out. Refresh and try again.");
            }
            var output = (await outTask).Trim();
            var error = (await errTask).Trim();
            // A nonzero exit returns standard error, or standard output when that is empty; a
            // failed start returns the exception message.
            return process.ExitCode == 0 ? (true, output) : (false, error.Length > 0 ? error : output);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Single quotes, and the typographic ones PowerShell also takes as quotes, are doubled, the
    /// PowerShell escape inside a single-quoted literal; null becomes an empty literal.
    /// </summary>
    public static string Q(string s) => "'" + System.Text.RegularExpressions.Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}
