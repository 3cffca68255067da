/*
 * Declares the COM contract for listing installed packaged apps and starting one by its
 * application user model ID.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraRio
{
    [Guid("5B9026B8-7342-4DB6-9EEB-F7197FDEB386")]
    public interface IWindowsApps
    {
        [DispId(1)]
        WindowsApp[] GetInstalledWindowsApps();

        [DispId(2)]
        bool LaunchWindowsApp(string appUserModelId, string arguments);
    }
}
