/*
 * Declares the COM contract for one installed app record: five read-write string properties, each
 * with a fixed dispatch ID for late-bound callers.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraRio
{
    [Guid("8DC71E08-1AB6-4CB5-9D79-9F5ACC3A7530")]
    public interface IWindowsApp
    {
        [DispId(1)]
        string Id { get; set; }

        [DispId(2)]
        string DisplayName { get; set; }

        [DispId(3)]
        string FamilyName { get; set; }

        [DispId(4)]
        string InstalledPath { get; set; }

        [DispId(5)]
        string ExecutablePath { get; set; }
    }
}
