/*
 * Lists packaged apps installed for the current user and starts one through the shell's activation
 * manager, with both operations exposed to COM. GetInstalledWindowsApps asks PackageManager for
 * the user's packages and loads SHLoadIndirectString from shlwapi into a field. It then has
 * ReadAppxManifest parse each package's AppxManifest.xml into WindowsApp records. GetName, called
 * from ReadAppxManifest, uses that field to resolve ms-resource display names through the
 * package's resources.pri, so it can only succeed while the library is loaded. LaunchWindowsApp
 * stands apart: it passes an application user model ID and arguments to the activation manager and
 * reports whether the call succeeded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;

using Windows.Management.Deployment;
using Windows.ApplicationModel;
using System.IO;
using Microsoft.Win32;

namespace MiraRio
{

    [ComVisible(true)]
    [Guid("D10217AF-9B62-4491-9BA5-485EC61F7077")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WindowsApps : IWindowsApps
    {
        /// <summary>
        /// Matches the native SHLoadIndirectString signature (stdcall, Unicode strings); the int it
        /// returns is an HRESULT, where 0 means the output buffer was filled.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = false, ThrowOnUnmappableChar = true, BestFitMapping = false, CharSet = CharSet.Unicode)]
        private delegate int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Holds a usable delegate only between a successful GetProcAddress and the FreeLibrary
        /// call in GetInstalledWindowsApps; GetName tests it for null before calling.
        /// </summary>
        private SHLoadIndirectString _SHLoadIndirectString;
        public WindowsApps()
        {
            _SHLoadIndirectString = null;
        }

        /// <summary>
        /// Returns an empty array rather than null when the user has no packages or
        /// SHLoadIndirectString cannot be bound.
        /// </summary>
        public WindowsApp[] GetInstalledWindowsApps()
        {
            List<WindowsApp> apps = new List<WindowsApp>();
            PackageManager pm = new PackageManager();
            // The current account's SID string limits the query to packages registered for this
            // user.
            String user = WindowsIdentity.GetCurrent().User.Value;
            IEnumerable<Package> packages = pm.FindPackagesForUser(user);
            // shlwapi is loaded by hand so the delegate can be built from a raw function pointer;
            // if either step fails, the field stays null and no manifests are read.
            IntPtr libHandle = LoadLibrary("shlwapi.dll");
            if (libHandle != IntPtr.Zero)
            {
                IntPtr procAddress = GetProcAddress(libHandle, "SHLoadIndirectString");
                if (procAddress != IntPtr.Zero)
                {
                    _SHLoadIndirectString = Marshal.GetDelegateForFunctionPointer(procAddress, typeof(SHLoadIndirectString)) as SHLoadIndirectString;
                }
            }
            if (_SHLoadIndirectString != null)
            {
                foreach (Package package in packages)
                {
                    ReadAppxManifest(package, ref apps);
                }
            }
            // The library is freed only after every manifest is processed, and the field is
            // cleared so no delegate into the unloaded module remains callable.
            if (libHandle != IntPtr.Zero)
            {
                FreeLibrary(libHandle);
                _SHLoadIndirectString = null;
            }
            return apps.ToArray();
        }

        /// <summary>
        /// Adds one record per application element that has a VisualElements child, appending to
        /// the list shared across all packages; an exception anywhere is caught, so the rest of
        /// that package is skipped while records already added stay.
        /// </summary>
        bool ReadAppxManifest(Package package, ref List<WindowsApp> apps)
        {
            if (package == null)
                return false;
            // Registry.GetValue yields null for a missing key and "" for a missing value; the
            // check below rejects both.
            string installPath = (string) Registry.GetValue(@"HKEY_CURRENT_USER\Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\" + package.Id.FullName, "PackageRootFolder", "");
            if (String.IsNullOrEmpty(installPath))
                return false;
            string manifestFile = Path.Combine(installPath, "AppxManifest.xml");
            if (!File.Exists(manifestFile))
                return false;

            XmlDocument manifest = new XmlDocument();
            try
            {
                manifest.Load(manifestFile);
                // Throws if the manifest has no Identity element, and the catch then drops the
                // package; this Name is the identity GetName builds resource URIs from.
                String identity = manifest.GetElementsByTagName("Identity")[0].Attributes["Name"].Value;
                XmlNodeList xmlNodeList = manifest.GetElementsByTagName("Applications");
                if (xmlNodeList.Count > 0)
                {
                    foreach (XmlElement node in xmlNodeList[0].ChildNodes)
                    {
                        String displayName = "";
                        String manifestName = "";
                        WindowsApp app = new WindowsApp();
                        app.FamilyName = package.Id.FamilyName;
                        app.InstalledPath = installPath;
                        // GetElementsByTagName matches the qualified name as written, so the uap,
                        // m2 and unprefixed forms are tried in that order and the first non-empty
                        // result is used.
                        XmlNodeList visualElements = node.GetElementsByTagName("uap:VisualElements");
                        if (visualElements.Count == 0)
                        {
                            visualElements = node.GetElementsByTagName("m2:VisualElements");
                            if (visualElements.Count == 0)
                            {
                                visualElements = node.GetElementsByTagName("VisualElements");
                            }
                        }

                        if (visualElements.Count > 0)
                        {
                            XmlAttribute attribute = visualElements[0].Attributes["DisplayName"];
                            if (attribute != null)
                                manifestName = attribute.Value;
                            // An ms-resource reference is resolved through resources.pri; on
                            // failure GetName returns "", which leaves displayName empty and
                            // triggers the fallbacks below.
                            if (manifestName.Contains("ms-resource"))
                                manifestName = GetName(installPath, manifestName, identity);

                            if (manifestName != null && manifestName.Contains("ms-resource") == false)
                                displayName = manifestName;

                            attribute = node.Attributes["Executable"];
                            string executableFile = "";
                            if (attribute != null)
                            {
                                executableFile = attribute.Value;
                                // The executable path is built from the package's
                                // InstalledLocation, not the registry root folder read above.
                                app.ExecutablePath = Path.Combine(package.InstalledLocation.Path, executableFile);
                            }

                            // Fallback order: resolved manifest name, then the package's
                            // DisplayName, then the raw Executable attribute, then "".
                            if (String.IsNullOrEmpty(displayName))
                            {
                                displayName = package.DisplayName;
                            }
                            if (String.IsNullOrEmpty(displayName))
                            {
                                displayName = executableFile;
                            }
                            app.DisplayName = displayName ?? "";
                            attribute = node.Attributes["Id"];
                            if (attribute != null)
                                app.Id = attribute.Value;
                            apps.Add(app);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return apps.Count > 0;
        }

        /// <summary>
        /// Makes at most two lookups and returns the first resolved string, or "" if both fail or
        /// the resource file or delegate is missing.
        /// </summary>
        string GetName(string installPath, string name, string identity)
        {
            StringBuilder sb = new StringBuilder(1024);
            // Stays -1 when the native call is never made, so neither check below passes and "" is
            // returned.
            int result = -1;
            for (int i = 0; i <= 1; i++)
            {
                string src = "";
                string[] split = name.Split(':');
                string resourceName = split[1].TrimStart('/');
                if (i == 0)
                {
                    src = name.ToLower().Contains(identity.ToLower()) ? name : String.Format("ms-resource://{0}/resources/{1}", identity, resourceName);
                }
                else
                {
                    src = String.Format("ms-resource://{0}/{1}", identity, resourceName);
                }
                string indirectString = String.Format(@"@{{{0}? {1}}}", Path.Combine(installPath, "resources.pri"), src);
                if (_SHLoadIndirectString != null && File.Exists(Path.Combine(installPath, "resources.pri")))
                {
                    // The buffer size passed is the builder's capacity of 1024 characters.
                    result = _SHLoadIndirectString(indirectString, sb, sb.Capacity, IntPtr.Zero);
                }

                if (result == 0)
                    return sb.ToString();
            }
            return "";
        }

        public bool LaunchWindowsApp(string appUserModelId, string arguments)
        {

            IApplicationActivationManager appActiveManager = new ApplicationActivationManager();
            uint pid;
            // PreserveSig returns the HRESULT instead of throwing; the process ID of the started
            // app is discarded.
            IntPtr ret = appActiveManager.ActivateApplication(appUserModelId, arguments, ActivateOptions.None, out pid);
            // Only an HRESULT of exactly 0 counts as success.
            return ret.ToInt64() == 0;

        }
    }

    /// <summary>
    /// Bit flags that may be combined; this code only ever passes None.
    /// </summary>
    public enum ActivateOptions
    {
        None = 0x00000000,
        DesignMode = 0x00000001,
        NoErrorUI = 0x00000002,
        NoSplashScreen = 0x00000004,
    }

    /// <summary>
    /// Method order must match the native interface's vtable, because calls go through slot
    /// position and not through names.
    /// </summary>
    [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IApplicationActivationManager
    {
        [PreserveSig]
        IntPtr ActivateApplication([In] String appUserModelId, [In] String arguments,
            [In] ActivateOptions options, out UInt32 processId);
        [PreserveSig]
        IntPtr ActivateForFile([In] String appUserModelId, [In] IntPtr itemArray,
            [In] String verb, out UInt32 processId);
        [PreserveSig]
        IntPtr ActivateForProtocol([In] String appUserModelId, [In] IntPtr itemArray, out UInt32 processId);
    }

    /// <summary>
    /// Creating this class with new makes the runtime instantiate the COM object identified by the
    /// class GUID; its members are runtime-supplied stubs.
    /// </summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    class ApplicationActivationManager : IApplicationActivationManager
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        extern public IntPtr ActivateApplication([In] String appUserModelId, [In] String arguments,
            [In] ActivateOptions options, out UInt32 processId);
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        extern public IntPtr ActivateForFile([In] String appUserModelId, [In] IntPtr itemArray,
            [In] String verb, out UInt32 processId);
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        extern public IntPtr ActivateForProtocol([In] String appUserModelId, [In] IntPtr itemArray, out UInt32 processId);
    }
}
