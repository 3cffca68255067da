/*
 * Implements the app record as a COM-creatable class; ClassInterfaceType.None exposes only
 * IWindowsApp, and each property stays null until the enumerator assigns it.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraRio
{
    [ComVisible(true)]
    [Guid("F35F8E89-FB2A-4F98-91C9-4377A853F0F9")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsApp : IWindowsApp
    {
        public WindowsApp()
        {

        }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string FamilyName { get; set; }
        public string InstalledPath { get; set; }
        public string ExecutablePath { get; set; }
    }
}
