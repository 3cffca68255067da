using System;
using System.Linq;
using MiraRio;

namespace Example
{
    /// <summary>
    /// Does a COM client's part: with an AppUserModelId (and arguments) it launches that app,
    /// with nothing it lists the installed apps.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            IWindowsApps windowsApps = new WindowsApps();
            if (args.Length > 0)
            {
                Console.WriteLine(windowsApps.LaunchWindowsApp(args[0], String.Join(" ", args.Skip(1))));
                return;
            }
            foreach (WindowsApp app in windowsApps.GetInstalledWindowsApps())
                Console.WriteLine("{0}!{1}\t{2}\t{3}", app.FamilyName, app.Id, app.DisplayName, app.ExecutablePath);
        }
    }
}
