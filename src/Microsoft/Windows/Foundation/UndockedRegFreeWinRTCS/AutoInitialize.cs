/*
 * Stores the application's base directory in a process environment variable, then calls native
 * code to make sure the Windows App Runtime is loaded, in that order.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal unsafe class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
