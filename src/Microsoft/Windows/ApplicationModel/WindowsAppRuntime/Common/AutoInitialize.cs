/*
 * When this module loads, before its other code runs, the runtime calls InitializeWindowsAppSDK,
 * which hands Windows App SDK start-up to the loader helper.
 */
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
