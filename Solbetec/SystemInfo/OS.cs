/*
 * Tells which Windows family or other platform the process runs on, mapping
 * Environment.OSVersion's platform ID and version numbers to a PlatformInfo value. Only Windows NT
 * 6.0 needs more than that: there the kernel32 GetVersionEx call, made through P/Invoke with a
 * sized OSVERSIONINFOEX, reports the product type, which separates the workstation edition from
 * the server edition. Any combination the switch does not list, such as NT 5.3, NT 6.1 or later,
 * or a PlatformID outside the handled cases, gives Unknown.
 */
using System;
using System.Runtime.InteropServices;

namespace Solbetec.SystemInfo
{
    public static class OS
    {
        #region "constants"
        private const byte VER_NT_WORKSTATION = 1;
        private const byte VER_NT_DOMAIN_CONTROLLER = 2;
        private const byte VER_NT_SERVER = 3;

        private const short VER_SUITE_SMALLBUSINESS = 1;
        private const short VER_SUITE_ENTERPRISE = 2;
        private const short VER_SUITE_TERMINAL = 16;
        private const short VER_SUITE_DATACENTER = 128;
        private const short VER_SUITE_SINGLEUSERTS = 256;
        private const short VER_SUITE_PERSONAL = 512;
        private const short VER_SUITE_BLADE = 1024;

        #endregion


        /// <summary>
        /// The fields are laid out sequentially to match the native structure. Because neither the
        /// struct nor the import sets a CharSet, the ANSI default applies to both, and szCSDVersion
        /// is marshalled as 128 single-byte characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;

        }

        /// <summary>
        /// Platform-ID Pseudo Constants
        /// </summary>
        public enum PlatformInfo
        {
            Unknown = 0,

            Win95 = 1,
            Win98 = 2,
            Win98SE = 3,
            WinME = 4,

            WinNT351 = 5,
            WinNT40 = 6,

            Win2K = 7,
            WinXP = 8,
            Win2K3 = 9,
            WinVista = 10,
            Win2K8 = 11,

            Unix = 12,
            WinCE = 13,
            Win32S = 14
        }

        [DllImport("kernel32.dll", EntryPoint = "GetVersionEx", SetLastError = true)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        private static OSVERSIONINFOEX GetOSVersionInfoEx()
        {
            OSVERSIONINFOEX osvi = new OSVERSIONINFOEX();
            // GetVersionEx reads this size field to decide which structure layout it is filling,
            // so the field must be set before the call.
            osvi.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            bool ret = GetVersionEx(ref osvi);

            if (!ret)
                throw new Exception("GetVersionEx failed: 0x" + Marshal.GetLastWin32Error().ToString("X"));

            return osvi;
        }

        public static PlatformInfo GetOperatingSystem()
        {
            // for more detailed information request GetVersionEx
            OSVERSIONINFOEX osvi;

            OperatingSystem os = Environment.OSVersion;
            switch (os.Platform)
            {
                case PlatformID.Win32NT:
                    switch (os.Version.Major)
                    {
                        case 3:
                            return PlatformInfo.WinNT351;

                        case 4:
                            return PlatformInfo.WinNT40;

                        case 5:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    return PlatformInfo.Win2K;

                                case 1:
                                    return PlatformInfo.WinXP;

                                case 2:
                                    return PlatformInfo.Win2K3;
                            }
                            // Leaving a nested switch ends at the outer break and returns Unknown,
                            // for example for major version 5 with minor version 3.
                            break;

                        case 6:
                            // Vista
                            if (os.Version.Minor == 0)
                            {
                                // Check if Server or Workstation
                                osvi = GetOSVersionInfoEx();

                                // Any product type other than workstation, whether domain
                                // controller or server, maps to Win2K8.
                                if (osvi.wProductType == VER_NT_WORKSTATION)
                                    return PlatformInfo.WinVista;
                                else
                                    return PlatformInfo.Win2K8;
                            }
                            break;
                    }
                    break;

                case PlatformID.Win32Windows:
                    switch (os.Version.Minor)
                    {
                        case 0:
                            return PlatformInfo.Win95;

                        case 10:
                            // Minor version 10 with a revision equal to the tested value returns
                            // Win98SE; any other revision returns Win98.
                            if (os.Version.Revision == 139818)
                                return PlatformInfo.Win98SE;
                            else
                                return PlatformInfo.Win98;

                        case 90:
                            return PlatformInfo.WinME;
                    }
                    break;

                case PlatformID.Win32S:
                    return PlatformInfo.Win32S;

                case PlatformID.WinCE:
                    return PlatformInfo.WinCE;

                case PlatformID.Unix:
                    return PlatformInfo.Unix;
            }

            return PlatformInfo.Unknown;
        }
    }
}
