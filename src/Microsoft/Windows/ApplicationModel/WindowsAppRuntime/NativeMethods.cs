using System.Runtime.InteropServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

internal static class NativeMethods
{
    /// <summary>
    /// Loads the self-contained Windows App SDK runtime from the base directory set by the caller.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
