/*
 * Finds the single present USB device whose instance ID starts with a fixed prefix and hashes its
 * upper-cased ID with SHA-256. On --install, it compares that hex digest to the second argument
 * before anything is changed. Configure then works inside one SetupAPI device-information set. It
 * builds a driver list from the system winusb.inf alone, opens the device into that set, and
 * returns early if the device already runs a signed winusb.inf driver that exposes the interface.
 * Otherwise it adds the interface GUID to the device key's DeviceInterfaceGUIDs value and restarts
 * or reinstalls the device, restoring that value when the attempt does not commit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal static class JalroFen
{
    /// <summary>
    /// Values Main returns. A Win32Exception whose native code lies outside 0 to 8 is returned
    /// unchanged, so these small values do not collide with the Windows errors passed through.
    /// </summary>
    const int Ready = 0, Failed = 1, NotFound = 2, NeedsRestart = 3, Multiple = 4, AlreadyReady = 5, Changed = 6, ModelUnavailable = 7, Unverified = 8;
    /// <summary>
    /// Matched case-insensitively as a prefix of each instance ID, so every device whose ID begins
    /// with this enumerator segment counts as a candidate.
    /// </summary>
    const string InstanceIdPrefix = "USB\\VID_2AD0&PID_1005\\";
    const string InterfaceGuid = "{abe07f2b-a951-4941-94a4-52adaa1fa53e}";
    const string WinUsbHardwareId = "USB\\MS_COMP_WINUSB";
    const int DIGCF_PRESENT = 0x00000002, DIGCF_ALLCLASSES = 0x00000004, DIOD_INHERIT_CLASSDRVS = 0x00000002;
    const int SPDRP_SERVICE = 0x00000004, DICS_FLAG_GLOBAL = 0x00000001, DICS_PROPCHANGE = 0x00000003, DIREG_DEV = 0x00000001;
    const int DIF_PROPERTYCHANGE = 0x00000012, SPDIT_CLASSDRIVER = 0x00000001;
    const int DI_NEEDRESTART = 0x80, DI_NEEDREBOOT = 0x100, DI_ENUMSINGLEINF = 0x00010000, DI_FLAGSEX_ALLOWEXCLUDEDDRVS = 0x00000800;
    const string InterfaceValue = "DeviceInterfaceGUIDs";
    /// <summary>
    /// Full path of the system INF. It both restricts driver-list building to that one file and is
    /// compared, case-insensitively, with each candidate's InfFileName.
    /// </summary>
    static readonly string WinUsbInf = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\INF\\winusb.inf";
    static readonly IntPtr InvalidHandle = new IntPtr(-1);

    /// <summary>
    /// Field order and sizes must match the native layout; cbSize is set from Marshal.SizeOf before
    /// every native call that takes this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SP_DEVINSTALL_PARAMS { public int cbSize; public int Flags; public int FlagsEx; public IntPtr hwndParent; public IntPtr InstallMsgHandler; public IntPtr InstallMsgHandlerContext; public IntPtr FileQueue; public UIntPtr ClassInstallReserved; public int Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DriverPath; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SP_DRVINFO_DATA { public int cbSize; public int DriverType; public UIntPtr Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string MfgName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProviderName;
        public System.Runtime.InteropServices.ComTypes.FILETIME DriverDate; public ulong DriverVersion; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SP_DRVINFO_DETAIL_DATA { public int cbSize; public System.Runtime.InteropServices.ComTypes.FILETIME InfDate; public int CompatIDsOffset; public int CompatIDsLength; public UIntPtr Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string SectionName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string InfFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DrvDescription;
        /// <summary>
        /// Only a one-character placeholder; the actual hardware ID, which may be longer, is read
        /// from the unmanaged buffer at this field's offset in FindWinUsb.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)] public string HardwareID; }
    /// <summary>
    /// HeaderSize and InstallFunction form the class-install header, so these fields must stay
    /// first and in this order.
    /// </summary>
    struct SP_PROPCHANGE_PARAMS { public int HeaderSize; public int InstallFunction; public int StateChange; public int Scope; public int HwProfile; }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwndParent);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA device);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA device, System.Text.StringBuilder id, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string id, IntPtr hwndParent, int flags, ref SP_DEVINFO_DATA device);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA device, int property, out int type, byte[] buffer, int size, out int required);
    [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] static extern int CM_Get_Device_Interface_List_SizeW(out int size, ref Guid guid, string deviceId, int flags);
    [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] static extern int CM_Get_Device_Interface_ListW(ref Guid guid, string deviceId, [Out] char[] paths, int size, int flags);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr SetupDiCreateDevRegKeyW(IntPtr set, ref SP_DEVINFO_DATA device, int scope, int profile, int keyType, IntPtr infHandle, string infSection);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref SP_DEVINFO_DATA device, ref SP_DEVINSTALL_PARAMS install);
    /// <summary>
    /// This overload lets IntPtr.Zero address the set's global install parameters rather than those
    /// of one device.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, IntPtr device, ref SP_DEVINSTALL_PARAMS install);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiSetDeviceInstallParamsW(IntPtr set, IntPtr device, ref SP_DEVINSTALL_PARAMS install);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiBuildDriverInfoList(IntPtr set, IntPtr device, int driverType);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiEnumDriverInfoW(IntPtr set, ref SP_DEVINFO_DATA device, int driverType, int index, ref SP_DRVINFO_DATA driver);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDriverInfoDetailW(IntPtr set, ref SP_DEVINFO_DATA device, ref SP_DRVINFO_DATA driver, IntPtr detail, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiSetClassInstallParamsW(IntPtr set, ref SP_DEVINFO_DATA device, ref SP_PROPCHANGE_PARAMS change, int size);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref SP_DEVINFO_DATA device);
    [DllImport("newdev.dll", SetLastError = true)] static extern bool DiInstallDevice(IntPtr hwndParent, IntPtr set, ref SP_DEVINFO_DATA device, ref SP_DRVINFO_DATA driver, int flags, out bool needsReboot);

    /// <summary>
    /// Accepts exactly --check, or --install followed by the expected hash; any other arguments, or
    /// a process whose pointers are not 8 bytes, return Failed before any device is touched.
    /// </summary>
    public static int Main(string[] args)
    {
        bool check = args.Length == 1 && args[0] == "--check";
        if (IntPtr.Size != 8 || (!check && (args.Length != 2 || args[0] != "--install"))) return Failed;
        try
        {
            List<string> connectedCables = ConnectedCables();
            if (connectedCables.Count == 0) return NotFound;
            // Zero matches returns NotFound and two or more return Multiple, so only a lone device
            // ever reaches hashing.
            if (connectedCables.Count != 1) return Multiple; string id = connectedCables[0];
            // Hashes the UTF-8 bytes of the upper-cased ID; BitConverter yields "AB-01-…" and
            // removing dashes gives 64 uppercase hex digits, e.g. "AB01…".
            string actual; using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id.ToUpperInvariant()))).Replace("-", "");
            // Ordinal comparison, so the expected hash must be given in uppercase hex.
            if (!check && actual != args[1]) return Changed;
            // In check mode the digest is printed only when Configure returns Ready, meaning a
            // change is needed and possible; AlreadyReady or any failure prints nothing.
            int result = Configure(id, check); if (check && result == Ready) Console.WriteLine(actual); return result;
        }
        catch (Win32Exception ex) { return ex.NativeErrorCode > Unverified || ex.NativeErrorCode < Ready ? ex.NativeErrorCode : Failed; }
        catch (Exception) { return Failed; }
    }

    /// <summary>
    /// Returns an exit code; check mode stops before the registry or driver is touched, while
    /// install mode edits the interface value, applies the driver or restart, then verifies.
    /// </summary>
    static int Configure(string id, bool check)
    {
        IntPtr set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == InvalidHandle) throw LastError("SetupDiCreateDeviceInfoList");
        try
        {
            // The class driver list is built on the set before the device is opened, and
            // DIOD_INHERIT_CLASSDRVS lets the opened device inherit it, so FindWinUsb sees only
            // entries from winusb.inf.
            BuildWinUsbList(set);
            SP_DEVINFO_DATA device = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
            if (!SetupDiOpenDeviceInfoW(set, id, IntPtr.Zero, DIOD_INHERIT_CLASSDRVS, ref device)) throw LastError("SetupDiOpenDeviceInfo");
            // Requires both the service name and a signed winusb.inf record in WMI; either one
            // failing treats the device as not yet bound.
            bool inboxWinUsb = UsesWinUsb(set, ref device) && SignedInboxDriver(id);
            // Nothing to do: check reports AlreadyReady, install reports Ready without writing
            // anything.
            if (inboxWinUsb && HasInterface(id)) return check ? AlreadyReady : Ready;
            SP_DRVINFO_DATA driver = new SP_DRVINFO_DATA();
            // When the device is already bound but lacks the interface, no driver search happens;
            // driver stays default and is used only in the DiInstallDevice branch, which that case
            // never reaches.
            if (!inboxWinUsb && !FindWinUsb(set, ref device, out driver)) return ModelUnavailable;
            if (check) return Ready;

            string[] original = ReadGuids(set, ref device), updated = AddPritatiaGuid(original);
            // Reference comparison is enough because AddPritatiaGuid returns the same array when
            // the GUID is already listed; a null original always yields a new array, so the value
            // gets written.
            bool changedRegistry = original != updated;
            if (changedRegistry) WriteGuids(set, ref device, updated);
            // The finally below restores the original value, deleting it when it was absent, only
            // if not committed, this run changed the registry, and the value still equals what was
            // written; a value that differs is left alone.
            bool committed = false;
            try
            {
                bool needsReboot;
                if (inboxWinUsb)
                {
                    // Already on WinUSB, so a property-change restart is used to have the device
                    // pick up the new interface value.
                    needsReboot = RestartDevice(set, ref device);
                }
                else
                {
                    if (!DiInstallDevice(IntPtr.Zero, set, ref device, ref driver, 0, out needsReboot))
                        throw LastError("Installing WinUSB");
                }
                // When a restart or reboot is pending, verification is skipped and NeedsRestart is
                // returned; otherwise a failed check ends in Unverified and triggers the rollback.
                if (!needsReboot && !VerifyReady(set, ref device, id)) return Unverified;
                committed = true; return needsReboot ? NeedsRestart : Ready;
            }
            finally { if (!committed && changedRegistry && SameGuids(ReadGuids(set, ref device), updated)) WriteGuids(set, ref device, original); }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// Lists present devices under the USB enumerator across all classes and keeps the IDs that
    /// start with InstanceIdPrefix.
    /// </summary>
    static List<string> ConnectedCables()
    {
        var result = new List<string>();
        IntPtr set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
        if (set == InvalidHandle) throw LastError("SetupDiGetClassDevs");
        try
        {
            SP_DEVINFO_DATA device = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
            // Holds up to 512 characters; a longer instance ID makes SetupDiGetDeviceInstanceIdW
            // fail, which throws.
            var id = new System.Text.StringBuilder(512); int required;
            for (int index = 0; SetupDiEnumDeviceInfo(set, index, ref device); index++)
            {
                if (!SetupDiGetDeviceInstanceIdW(set, ref device, id, id.Capacity, out required)) throw LastError("SetupDiGetDeviceInstanceId");
                if (id.ToString().StartsWith(InstanceIdPrefix, StringComparison.OrdinalIgnoreCase)) result.Add(id.ToString());
            }
            // Enumeration ends when SetupDiEnumDeviceInfo returns false; any last error other than
            // 259 at that point throws instead of returning a partial list.
            if (Marshal.GetLastWin32Error() != 259) throw LastError("SetupDiEnumDeviceInfo");
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    /// <summary>
    /// Returns the device's service name, or an empty string when the property call reports error
    /// 13; that case makes UsesWinUsb false.
    /// </summary>
    static string Service(IntPtr set, ref SP_DEVINFO_DATA device)
    {
        byte[] buffer = new byte[512]; int type, required;
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref device, SPDRP_SERVICE, out type, buffer, buffer.Length, out required))
        {
            if (Marshal.GetLastWin32Error() == 13 /* ERROR_INVALID_DATA: no service governs the device */) return "";
            throw LastError("SetupDiGetDeviceRegistryProperty");
        }
        // required is a byte count that includes the terminating null, which is trimmed off.
        return System.Text.Encoding.Unicode.GetString(buffer, 0, required).TrimEnd('\0');
    }

    /// <summary>
    /// Opens or creates the device's hardware key globally; the SafeRegistryHandle owns the native
    /// handle, so disposing the returned key closes it.
    /// </summary>
    static Microsoft.Win32.RegistryKey DeviceKey(IntPtr set, ref SP_DEVINFO_DATA device)
    {
        IntPtr key = SetupDiCreateDevRegKeyW(set, ref device, DICS_FLAG_GLOBAL, 0, DIREG_DEV, IntPtr.Zero, null);
        if (key == InvalidHandle) throw LastError("Opening the cable's registry key");
        return Microsoft.Win32.RegistryKey.FromHandle(new Microsoft.Win32.SafeHandles.SafeRegistryHandle(key, true));
    }

    static string[] ReadGuids(IntPtr set, ref SP_DEVINFO_DATA device)
    {
        using (var key = DeviceKey(set, ref device))
        {
            // Returns null when the value is absent, which WriteGuids later treats as "delete".
            object value = key.GetValue(InterfaceValue, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A multi-string value arrives as string[]; any other registry type throws rather than
            // being overwritten.
            if (value != null && !(value is string[])) throw new InvalidOperationException("Unexpected device interface value type.");
            return (string[])value;
        }
    }

    /// <summary>
    /// Example: {"{X}"} becomes {"{X}", InterfaceGuid}, and null becomes {InterfaceGuid}; if the
    /// GUID is present in any letter case, the original array is returned unchanged.
    /// </summary>
    static string[] AddPritatiaGuid(string[] original)
    {
        var guids = new List<string>(original ?? new string[0]);
        if (guids.Exists(g => string.Equals(g, InterfaceGuid, StringComparison.OrdinalIgnoreCase)))
            return original;
        guids.Add(InterfaceGuid); return guids.ToArray();
    }

    /// <summary>
    /// Ordinal, element-by-element comparison in order; a missing current value never matches, so
    /// rollback then leaves the value alone.
    /// </summary>
    static bool SameGuids(string[] current, string[] updated)
    {
        if (current == null || current.Length != updated.Length) return false;
        for (int index = 0; index < current.Length; index++) if (current[index] != updated[index]) return false;
        return true;
    }

    static void WriteGuids(IntPtr set, ref SP_DEVINFO_DATA device, string[] guids)
    {
        using (var key = DeviceKey(set, ref device))
        {
            // A null list means the value did not exist before, so rollback removes it; false
            // stops DeleteValue from throwing when it is already gone.
            if (guids == null) key.DeleteValue(InterfaceValue, false);
            else key.SetValue(InterfaceValue, guids, Microsoft.Win32.RegistryValueKind.MultiString);
        }
    }

    static bool UsesWinUsb(IntPtr set, ref SP_DEVINFO_DATA device) { return string.Equals(Service(set, ref device), "WinUSB", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Queries WMI for every driver record using winusb.inf and matches DeviceID
    /// case-insensitively; the first matching row decides, and no match returns false.
    /// </summary>
    static bool SignedInboxDriver(string id)
    {
        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceID, IsSigned FROM Win32_PnPSignedDriver WHERE InfName = 'winusb.inf'"))
        using (var rows = searcher.Get())
            foreach (System.Management.ManagementObject row in rows)
                using (row)
                    if (string.Equals((string)row["DeviceID"], id, StringComparison.OrdinalIgnoreCase)) return object.Equals(row["IsSigned"], true);
        return false;
    }

    static bool HasInterface(string id)
    {
        Guid guid = new Guid(InterfaceGuid); int size;
        // Size is in characters, and the list is a multi-string ending in an extra null, so a size
        // under 2 means no interface paths.
        if (CM_Get_Device_Interface_List_SizeW(out size, ref guid, id, 0) != 0 || size < 2) return false;
        // A non-null first character means at least one registered path for this interface on the
        // device.
        char[] paths = new char[size]; return CM_Get_Device_Interface_ListW(ref guid, id, paths, size, 0) == 0 && paths[0] != '\0';
    }

    /// <summary>
    /// Polls up to 20 times at 250 ms, about five seconds, until the service, interface and
    /// signed-driver checks all pass together.
    /// </summary>
    static bool VerifyReady(IntPtr set, ref SP_DEVINFO_DATA device, string id)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (UsesWinUsb(set, ref device) && HasInterface(id) && SignedInboxDriver(id)) return true;
            System.Threading.Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>
    /// DI_ENUMSINGLEINF with DriverPath limits the search to winusb.inf, and
    /// DI_FLAGSEX_ALLOWEXCLUDEDDRVS lets entries marked as excluded still be listed.
    /// </summary>
    static void BuildWinUsbList(IntPtr set)
    {
        var install = new SP_DEVINSTALL_PARAMS { cbSize = Marshal.SizeOf(typeof(SP_DEVINSTALL_PARAMS)) };
        if (!SetupDiGetDeviceInstallParamsW(set, IntPtr.Zero, ref install)) throw LastError("SetupDiGetDeviceInstallParams");
        install.DriverPath = WinUsbInf; install.Flags |= DI_ENUMSINGLEINF; install.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
        if (!SetupDiSetDeviceInstallParamsW(set, IntPtr.Zero, ref install)) throw LastError("SetupDiSetDeviceInstallParams");
        if (!SetupDiBuildDriverInfoList(set, IntPtr.Zero, SPDIT_CLASSDRIVER)) throw LastError("SetupDiBuildDriverInfoList");
    }

    /// <summary>
    /// Walks the device's class driver list and stops at the first entry from winusb.inf whose
    /// hardware ID equals WinUsbHardwareId, leaving it in driver.
    /// </summary>
    static bool FindWinUsb(IntPtr set, ref SP_DEVINFO_DATA device, out SP_DRVINFO_DATA driver)
    {
        driver = new SP_DRVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DRVINFO_DATA)) };
        int detailSize = Marshal.SizeOf(typeof(SP_DRVINFO_DETAIL_DATA));
        int hardwareIdOffset = (int)Marshal.OffsetOf(typeof(SP_DRVINFO_DETAIL_DATA), "HardwareID");
        int infFileNameOffset = (int)Marshal.OffsetOf(typeof(SP_DRVINFO_DETAIL_DATA), "InfFileName");
        // Fixed 8192-byte buffer for the variable-length detail; a larger detail makes
        // SetupDiGetDriverInfoDetailW fail and throw.
        IntPtr detail = Marshal.AllocHGlobal(8192); int required;
        try
        {
            for (int index = 0; SetupDiEnumDriverInfoW(set, ref device, SPDIT_CLASSDRIVER, index, ref driver); index++)
            {
                // The native call reads cbSize from the buffer's start, so the fixed struct size
                // is written there before each call.
                Marshal.WriteInt32(detail, detailSize);
                if (!SetupDiGetDriverInfoDetailW(set, ref device, ref driver, detail, 8192, out required))
                    throw LastError("SetupDiGetDriverInfoDetail");
                string hardwareId = Marshal.PtrToStringUni(IntPtr.Add(detail, hardwareIdOffset));
                string infFileName = Marshal.PtrToStringUni(IntPtr.Add(detail, infFileNameOffset));
                if (string.Equals(infFileName, WinUsbInf, StringComparison.OrdinalIgnoreCase) && string.Equals(hardwareId, WinUsbHardwareId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Same end-of-list check as in ConnectedCables: only error 259 yields false; any other
            // error throws.
            if (Marshal.GetLastWin32Error() != 259) throw LastError("SetupDiEnumDriverInfo");
            return false;
        }
        finally { Marshal.FreeHGlobal(detail); }
    }

    static bool RestartDevice(IntPtr set, ref SP_DEVINFO_DATA device)
    {
        // HeaderSize is set explicitly, while the full struct size goes to
        // SetupDiSetClassInstallParamsW as the buffer length.
        var change = new SP_PROPCHANGE_PARAMS { HeaderSize = 8, InstallFunction = DIF_PROPERTYCHANGE, StateChange = DICS_PROPCHANGE, Scope = DICS_FLAG_GLOBAL };
        if (!SetupDiSetClassInstallParamsW(set, ref device, ref change, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS))) || !SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref device))
            throw LastError("Restarting the cable");
        // After the property change, the install-parameter flags tell whether the restart needs a
        // system restart or reboot to finish.
        return (InstallParams(set, ref device).Flags & (DI_NEEDRESTART | DI_NEEDREBOOT)) != 0;
    }

    static SP_DEVINSTALL_PARAMS InstallParams(IntPtr set, ref SP_DEVINFO_DATA device)
    {
        var install = new SP_DEVINSTALL_PARAMS { cbSize = Marshal.SizeOf(typeof(SP_DEVINSTALL_PARAMS)) };
        if (!SetupDiGetDeviceInstallParamsW(set, ref device, ref install)) throw LastError("SetupDiGetDeviceInstallParams");
        return install;
    }

    /// <summary>
    /// Reads the last error right after the failing call, before anything else can overwrite it,
    /// and puts that code into the Win32Exception so Main can return it as the exit code.
    /// </summary>
    static Exception LastError(string what) { int code = Marshal.GetLastWin32Error(); return new Win32Exception(code, what + " failed with Windows error " + code); }
}
