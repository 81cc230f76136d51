/*
 * Lists the machine's network adapters by calling GetAdaptersAddresses into an unmanaged buffer.
 * When the buffer is too small, it frees it and retries at the size the API reports. It then walks
 * the API's linked list of IpAdapterAddresses records through each record's Next pointer and
 * copies the needed fields into immutable NetworkAdapterInfo objects. The raw buffer is owned by
 * ListNetworkAdapters and released in its finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace cytaVio.Common.Win32 {
    internal static class NetworkAdapterEnumerator {
        #region Methods
        public static List<NetworkAdapterInfo> ListNetworkAdapters()
        {
            List<NetworkAdapterInfo> result = null;
            IntPtr adaptersBufferRaw = IntPtr.Zero;
        
            try {
                // This is only the first guess. On ERROR_BUFFER_OVERFLOW the API writes the
                // required size back through the ref argument, and the next iteration allocates
                // exactly that.
                uint adaptersBufferSize = 15000;
                Windows.Error errorId = Windows.Error.ERROR_SUCCESS;
                int tryCount = 0;

                // Try calling GetAdaptersAddresses() multiple times
                // until we've got a big enough buffer.
                do {
                    // Limit the overall workload of this function in case of an error.
                    if (adaptersBufferSize > int.MaxValue) {
                        // AllocHGlobal takes an int, so a larger reported size cannot be cast
                        // safely and is rejected before allocating.
                        throw new Exception(
                            "Necessary GetAdaptersAddresses() buffer size is " +
                            "too large to allocate with AllocHGlobal()"
                        );
                    }

                    // Allocate the buffer.
                    adaptersBufferRaw = Marshal.AllocHGlobal((int)adaptersBufferSize);

                    // List information about all IPv4, IPv6, and physical/MAC addresses.
                    errorId = (Windows.Error)Windows.GetAdaptersAddresses(
                        0u,     // AF_UNSPEC
                        0x100u, // GAA_FLAG_INCLUDE_ALL_INTERFACES
                        IntPtr.Zero,
                        adaptersBufferRaw,
                        ref adaptersBufferSize
                    );

                    // Free the buffer in case we call GetAdapters() again.
                    if (errorId == Windows.Error.ERROR_BUFFER_OVERFLOW) {
                        // The pointer is reset to zero after freeing, so the finally block does
                        // not free it again if the next allocation throws or the loop exits by
                        // exception.
                        Marshal.FreeHGlobal(adaptersBufferRaw);
                        adaptersBufferRaw = IntPtr.Zero;

                        tryCount += 1;
                    }
                } while (errorId == Windows.Error.ERROR_BUFFER_OVERFLOW
                      && tryCount < 5);

                // Limit the overall workload of this loop in case of an error.
                if (tryCount >= 5) {
                    // This is reached only when five calls in a row overflowed. If the fifth call
                    // succeeds after four overflows, tryCount is 4 and processing continues.
                    throw new Exception(
                        string.Format(
                            "Failed to allocate enough buffer space for call " +
                            "to GetAdaptersAddresses() after {0} tries",
                            tryCount
                        )
                    );
                }

                // ERROR_NO_DATA means no adapters match, not a failure, so an empty list is
                // returned; the finally block still frees the buffer.
                if (errorId == Windows.Error.ERROR_NO_DATA) {
                    // Return empty list.
                    return new List<NetworkAdapterInfo>();
                }

                if (errorId != Windows.Error.ERROR_SUCCESS) {
                    throw new Exception(
                        string.Format(
                            "Call to GetAdaptersAddresses() failed with error " +
                            "code {0} (0x{0:X8})", errorId
                        )
                    );
                }

                // Iterate through the linked list of AdapterInfo structures
                // and return portions we care about in a list of NetworkAdapterInfo structures.
                result = new List<NetworkAdapterInfo>();

                // The first record sits at the start of the buffer, and each record's Next pointer
                // leads to the following one. A zero pointer ends the list.
                IntPtr currentAdaptersCursor = adaptersBufferRaw;
                while (currentAdaptersCursor != IntPtr.Zero) {
                    // Each record is marshalled into a managed struct, and its NetworkAdapterInfo
                    // is built before the loop moves on. The finally block frees the buffer only
                    // after the walk ends.
                    var currentAdapterData = (Windows.IpAdapterAddresses)
                        Marshal.PtrToStructure(
                            currentAdaptersCursor,
                            typeof(Windows.IpAdapterAddresses)
                        );

                    var physicalAddress = PhysicalAddress.None;
                    // A zero length leaves PhysicalAddress.None, so adapters without a hardware
                    // address still appear in the list.
                    if (currentAdapterData.PhysicalAddressLength > 0) {
                        physicalAddress
                            = CreatePhysicalAddressFromByteArrayAndLength(
                                currentAdapterData.PhysicalAddress,
                                currentAdapterData.PhysicalAddressLength
                            );
                    }

                    var networkAdapterInfo = new NetworkAdapterInfo(
                        currentAdapterData.AdapterName,
                        currentAdapterData.FriendlyName,
                        currentAdapterData.Description,
                        currentAdapterData.DnsSuffix,
                        physicalAddress,
                        currentAdapterData.IfType,
                        GetOperationalStatusFromIfOperStatus(currentAdapterData.OperStatus)
                    );
                    result.Add(networkAdapterInfo);

                    // Advancing through Next, rather than by a fixed stride, follows the list
                    // exactly as the API linked it.
                    currentAdaptersCursor = currentAdapterData.Next;
                }
            } finally {
                if (adaptersBufferRaw != IntPtr.Zero) {
                    Marshal.FreeHGlobal(adaptersBufferRaw);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies only the first physicalAddressLength bytes of the marshalled array. For example,
        /// a length of 6 yields a 6-byte PhysicalAddress even if the source array is larger.
        /// Array.Copy throws if the length exceeds the source array.
        /// </summary>
        private static PhysicalAddress CreatePhysicalAddressFromByteArrayAndLength(
            byte[] physicalAddressByteArray,
            uint physicalAddressLength
        ) {
            // Create a new byte array sized to hold all our bytes.
            var destinationByteArray = new byte[physicalAddressLength];

            // Copy the byte array.
            Array.Copy(
                physicalAddressByteArray,
                destinationByteArray,
                physicalAddressLength
            );

            return new PhysicalAddress(destinationByteArray);
        }

        /// <summary>
        /// Maps the native status one-to-one onto the framework's OperationalStatus. Any value not
        /// listed falls back to Unknown instead of throwing.
        /// </summary>
        private static OperationalStatus GetOperationalStatusFromIfOperStatus(Windows.IfOperStatus ifOperStatus) {
            switch (ifOperStatus) {
                case Windows.IfOperStatus.IfOperStatusUp:
                    return OperationalStatus.Up;
                case Windows.IfOperStatus.IfOperStatusDown:
                    return OperationalStatus.Down;
                case Windows.IfOperStatus.IfOperStatusTesting:
                    return OperationalStatus.Testing;
                case Windows.IfOperStatus.IfOperStatusUnknown:
                    return OperationalStatus.Unknown;
                case Windows.IfOperStatus.IfOperStatusDormant:
                    return OperationalStatus.Dormant;
                case Windows.IfOperStatus.IfOperStatusNotPresent:
                    return OperationalStatus.NotPresent;
                case Windows.IfOperStatus.IfOperStatusLowerLayerDown:
                    return OperationalStatus.LowerLayerDown;
                default:
                    return OperationalStatus.Unknown;
            }
        }
        #endregion

        #region Types
        /// <summary>
        /// Immutable to callers because every property has a private setter, set only by the
        /// constructor.
        /// </summary>
        public class NetworkAdapterInfo {
            #region Properties
            public string Name { get; private set; }
            public string FriendlyName { get; private set; }
            public string Description { get; private set; }

            public string DnsSuffix { get; private set; }

            public PhysicalAddress PhysicalAddress { get; private set; }

            /// <summary>
            /// Kept as the raw native interface type; only the operational status is converted to a
            /// framework enum.
            /// </summary>
            public Windows.IfType InterfaceType { get; private set; }
            public OperationalStatus OperationalStatus { get; private set; }
            #endregion

            #region Constructor
            public NetworkAdapterInfo(
                string name,
                string friendlyName,
                string description,

                string dnsSuffix,
                PhysicalAddress physicalAddress,

                Windows.IfType interfaceType,
                OperationalStatus operationalStatus
            ) {
                Name = name;
                FriendlyName = friendlyName;
                Description = description;

                DnsSuffix = dnsSuffix;
                PhysicalAddress = physicalAddress;

                InterfaceType = interfaceType;
                OperationalStatus = operationalStatus;
            }
            #endregion
        }
        #endregion
    }
}
