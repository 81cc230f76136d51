/*
 * Reads the current Wi-Fi connection of one interface through P/Invoke. A client handle is opened
 * and the interface is queried. The unmanaged buffer is then copied into
 * WLAN_CONNECTION_ATTRIBUTES, after which nested finally blocks free the buffer and close the
 * handle. Check turns any non-zero return code into a Win32Exception.
 */
using System;
using System.Runtime.InteropServices;

namespace cytaVio.Logging.Util {
    /// <summary>
    /// The Wi-Fi connection attributes of a network interface, from the Windows Native Wifi API
    /// (wlanapi.dll). Other systems have no such library, so the call throws there.
    /// </summary>
    public static class WLanApi {
        /// <summary>
        /// Selects which data WlanQueryInterface returns. The buffer is read as
        /// WLAN_CONNECTION_ATTRIBUTES, so the opcode and the struct must match.
        /// </summary>
        private const int WlanIntfOpcodeCurrentConnection = 7;

        /// <summary>
        /// Field order, types and fixed sizes must mirror the native layout that PtrToStructure
        /// copies from. The SSID is a 32-character inline ANSI buffer, and uSSIDLength holds its
        /// used length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DOT11_SSID {
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ucSSID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_ASSOCIATION_ATTRIBUTES {
            public DOT11_SSID dot11Ssid;
            public int dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public int dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        /// <summary>
        /// With Unicode, the profile name is read from a 256-character inline UTF-16 buffer. The
        /// nested SSID keeps its own ANSI setting.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_CONNECTION_ATTRIBUTES {
            public int isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
        }

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved,
            out int dataSize, out IntPtr data, IntPtr opcodeValueType);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        public static WLAN_CONNECTION_ATTRIBUTES GetConnectionAttributes(Guid interfaceGuid) {
            uint negotiatedVersion;
            IntPtr clientHandle;
            // If opening fails, Check throws before the try, so no handle gets closed.
            Check(WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out clientHandle));

            try {
                int dataSize;
                IntPtr data;
                // If the query fails, Check throws and the outer finally still closes the handle.
                Check(WlanQueryInterface(clientHandle, ref interfaceGuid, WlanIntfOpcodeCurrentConnection, IntPtr.Zero,
                    out dataSize, out data, IntPtr.Zero));

                try {
                    // Marshalling copies the string fields and the byte array into managed
                    // objects, so the buffer can be freed straight afterwards.
                    return (WLAN_CONNECTION_ATTRIBUTES) Marshal.PtrToStructure(data, typeof(WLAN_CONNECTION_ATTRIBUTES));
                } finally {
                    WlanFreeMemory(data);
                }
            } finally {
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        private static void Check(int errorCode) {
            if (errorCode != 0) {
                // The exception's message is the system text for the returned code.
                throw new System.ComponentModel.Win32Exception(errorCode);
            }
        }
    }
}
