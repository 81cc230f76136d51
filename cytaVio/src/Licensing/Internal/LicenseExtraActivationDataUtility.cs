namespace cytaVio.Licensing.Internal
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Net.NetworkInformation;
	using System.Text;

	using cytaVio.Common.Win32;
	using cytaVio.Logging;
	using Environment = System.Environment;

    /// <summary>
    /// Utility class for computing the extra activation data string to include in TurboActivate-native
    /// license activation requests, so license server can collect metrics about machines where the license key
    /// is being activated.
    /// </summary>
    internal static class LicenseExtraActivationDataUtility
    {
        /// <summary>
        /// The debug logger for this class.
        /// </summary>
        private static readonly DebugLogger Debug = Log.Debug(typeof(LicenseExtraActivationDataUtility));

        /// <summary>
        /// Format version string for v0 extra activation data format.
        /// </summary>
        public const string ExtraActivationDataFormatVersion = "0";
        
        /// <summary>
        /// The character used to separate components of extra activation data string.
        /// </summary>
        public const char ExtraActivationDataComponentSeparator = '|';

        /// <summary>
        /// The character used to separate MAC addresses string in the MAC addresses component of the extra
        /// activation data string.
        /// </summary>
        public const char ExtraActivationDataV0MacAddressSeparator = ',';

        /// <summary>
        /// Maximum length of valid v0 extra activation data strings, in UTF-8 bytes.
        /// </summary>
        public const int ExtraActivationDataV0MaxUtf8Bytes = 255;

        /// <summary>
        /// Maximum length of machine name strings, in UTF-8 bytes.
        /// </summary>
        public const int ExtraActivationDataV0MachineNameMaxUtf8Bytes = 64;

        /// <summary>
        /// Maximum length of cytaVio system serial number strings, in UTF-8 bytes.
        /// </summary>
        public const int ExtraActivationDataV0CytaVioSystemSerialMaxUtf8Bytes = 32;
        
        /// <summary>
        /// Computes an extra activation data string.
        /// The extra activation data string will include:
        /// 1.  extra activation data format version (string),
        /// 2.  activation date/time in UTC (string)
        /// 3.  machine name (string, omitted if it cannot be determined)
        /// 4.  local cytaVio system serial number (empty string if it cannot be determined)
        /// 5.  list of MAC addresses for Wifi/Ethernet network adapters (comma-delimited),
        /// separated by a vertical bar.
        /// </summary>
        /// <param name="cytaVioSystemSerialNumber">
        /// The serial number of the local cytaVio system (or <c>null</c> if it cannot be determined).
        /// If the serial number cannot be determined, this method will continue execution,
        /// and no serial number will be included in the extra activation data string. 
        /// </param>
        /// <returns>Extra activation data string.</returns>
        public static string ComputeExtraActivationDataString(string cytaVioSystemSerialNumber)
        {
            // Components are always separated by '|' even when empty, so the output has exactly
            // five fields; e.g. with no machine name and no serial it reads
            // "0|2024-01-02T03:04:05Z|||" followed by the MAC list.
            StringBuilder extraActivationDataStringBuilder = new StringBuilder();

            // Version
            extraActivationDataStringBuilder.Append(ExtraActivationDataFormatVersion);
            extraActivationDataStringBuilder.Append(ExtraActivationDataComponentSeparator);

            // Activation date/time (UTC).
            DateTime activationDateTimeUtc = DateTime.UtcNow;
            // Quoted literals and the invariant culture keep the separators fixed whatever the
            // current culture; the result is always 20 ASCII bytes, e.g. "2024-01-02T03:04:05Z".
            string activationDateTimeUtcString = activationDateTimeUtc.ToString(
                "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                CultureInfo.InvariantCulture);
            Debug.LogVerbose("Creating license extra activation data string with activation " +
                "date/time = {0}", activationDateTimeUtcString);
            extraActivationDataStringBuilder.Append(activationDateTimeUtcString);
            extraActivationDataStringBuilder.Append(ExtraActivationDataComponentSeparator);

            // Machine name, if available.
            string machineName = null;
            
            // Only InvalidOperationException is caught here; any other exception from reading the
            // machine name propagates out of this method.
            try
            {
                machineName = Environment.MachineName;
            }
            catch (InvalidOperationException ex)
            {
                Debug.LogWarning("Failed to get machine name to include in extra license " +
                    "activation data.  Machine name will not be included in extra license " +
                    "activation data.  Failure details:  {0}", ex);
            }
            
            if (machineName != null)
            {
                Debug.LogVerbose("Got machine name \"{0}\" for use in extra license activation data.",
                    machineName);
                
                // Use no more than 64 UTF-8-encoded bytes for the machine name.
                bool wasTrimmed;
                // Trimming works on whole text elements, so a multi-byte character or combining
                // sequence is never cut in half at the 64-byte limit.
                machineName = TrimStringToUtf8ByteLength(machineName,
                    ExtraActivationDataV0MachineNameMaxUtf8Bytes, out wasTrimmed);
                if (wasTrimmed)
                {
                    Debug.LogWarning("Machine name is too long to include in extra license activation " +
                        "data string (machine name must be <= 64 UTF-8 encoded bytes long).  Machine name " +
                        "will be trimmed before being included in extra license activation data.  Trimmed " +
                        "machine name = \"{0}\"", machineName);
                }
                
                extraActivationDataStringBuilder.Append(machineName);
            }
            
            // The separator is appended even when the machine name is missing, so the serial field
            // stays in the fourth position.
            extraActivationDataStringBuilder.Append(ExtraActivationDataComponentSeparator);

            // cytaVio system serial number, if available.
            if (cytaVioSystemSerialNumber == null)
            {
                Debug.LogWarning("Failed to get cytaVio system serial number to include in extra license " +
                    "activation data.  cytaVio system serial number will not be included in extra license " +
                    "activation data.");
            }
            else
            {
                Debug.LogVerbose("Got cytaVio system serial number \"{0}\" for use in extra license " +
                    "activation data.", cytaVioSystemSerialNumber);
                
                // Use no more than 32 UTF-8-encoded bytes for the cytaVio system serial number.
                bool wasTrimmed;
                cytaVioSystemSerialNumber = TrimStringToUtf8ByteLength(cytaVioSystemSerialNumber,
                    ExtraActivationDataV0CytaVioSystemSerialMaxUtf8Bytes, out wasTrimmed);
                if (wasTrimmed)
                {
                    Debug.LogWarning("cytaVio system serial number is too long to include in extra license " +
                        "activation data string (cytaVio system serial number must be <= 32 UTF-8 encoded " +
                        "bytes long).  cytaVio system serial number will be trimmed before being included in " +
                        "extra license activation data.  Trimmed cytaVio system serial number = \"{0}\"",
                        cytaVioSystemSerialNumber);
                }

                extraActivationDataStringBuilder.Append(cytaVioSystemSerialNumber);
            }
            
            // This separator is always written, so the MAC list field exists even when it is
            // empty.
            extraActivationDataStringBuilder.Append(ExtraActivationDataComponentSeparator);
            
            // Get MAC addresses for Wifi/Ethernet network adapters, and append as many as can fit in the
            // remaining available bytes of the activation data string.
            // Remaining byte count = (max activation data string byte count) - (byte count of the data
            // currently in the activation data string builder).
            int remainingAvailableBytes = ExtraActivationDataV0MaxUtf8Bytes -
                Encoding.UTF8.GetByteCount(extraActivationDataStringBuilder.ToString());
            // The MAC list gets whatever budget is left after the first four fields. With ASCII
            // input the worst case is 1+1+20+1+64+1+32+1 = 121 bytes, which leaves 134 bytes,
            // enough for seven 17-byte addresses with six commas (125 bytes).
            extraActivationDataStringBuilder.Append(
                ComputeNetworkAdapterMacAddressesString(remainingAvailableBytes));
            
            // The total stays within 255 UTF-8 bytes because the MAC list is limited to the
            // remaining byte count.
            return extraActivationDataStringBuilder.ToString();
        }

        /// <summary>
        /// Computes a string containing MAC addresses for network adapters on the local machine.
        /// </summary>
        /// <param name="maxUtf8Bytes">
        /// The number of UTF-8-encoded bytes to use at a maximum (MAC address strings that would cause
        /// the MAC address list string to exceed this length will be omitted from the string).
        /// </param>
        /// <returns>The MAC address string.</returns>
        private static string ComputeNetworkAdapterMacAddressesString(int maxUtf8Bytes)
        {
            // Builds the comma-separated MAC list without exceeding maxUtf8Bytes. An address that
            // does not fit is skipped, not truncated, and later shorter addresses may still be
            // added. If no address fits or none qualify, the result is an empty string.
            StringBuilder sb = new StringBuilder();
            int formattedMacAddressesByteCount = 0;
            int macAddressSeparatorByteCount = Encoding.UTF8.GetByteCount(
                ExtraActivationDataV0MacAddressSeparator.ToString());
            HashSet<string> deDuplicator = new HashSet<string>();
            
            List<NetworkAdapterEnumerator.NetworkAdapterInfo> networkAdapterInfos =
                NetworkAdapterEnumerator.ListNetworkAdapters();
            bool isFirstAdapter = true;
            foreach (NetworkAdapterEnumerator.NetworkAdapterInfo networkAdapterInfo in networkAdapterInfos)
            {
                // Only use MAC addresses for Wifi and Ethernet network adapters.
                switch (networkAdapterInfo.InterfaceType)
                {
                    case Windows.IfType.IF_TYPE_ETHERNET_CSMACD:  // Ethernet.
                    case Windows.IfType.IF_TYPE_FASTETHER:        // Fast Ethernet.
                    case Windows.IfType.IF_TYPE_FASTETHER_FX:     // Fast Ethernet (fiber optic).
                    case Windows.IfType.IF_TYPE_GIGABITETHERNET:  // Gigabit Ethernet.
                    case Windows.IfType.IF_TYPE_ETHERNET_3MBIT:   // Ethernet 3Megabit
                    case Windows.IfType.IF_TYPE_IEEE80211:        // Wifi.
                        break;
                    default:
                        // The lambda defers formatting, so the string is only built when verbose
                        // logging is enabled.
                        Debug.LogVerbose(() => string.Format("Omitting MAC address {0} from extra license " +
                            "activation data because the network adapter for this MAC address is not an Ethernet " +
                            "or Wifi adapter (network adapter name = \"{1}\", network adapter friendly name = \"{2}\", " +
                            "network adapter description = \"{3}\", interface type = {4:G}).",
                            FormatMacAddress(networkAdapterInfo.PhysicalAddress),
                            networkAdapterInfo.Name,
                            networkAdapterInfo.FriendlyName,
                            networkAdapterInfo.Description,
                            networkAdapterInfo.InterfaceType)
                        );
                        continue;
                }
                
                string formattedMacAddress = FormatMacAddress(networkAdapterInfo.PhysicalAddress);
                // Adapters with no physical address format to an empty string and are skipped, so
                // the list never contains an empty entry or a doubled comma.
                if (formattedMacAddress.Length == 0)
                {
                    // This format string has no {0} placeholder, so the empty address argument is
                    // not printed.
                    Debug.LogVerbose("Omitting empty MAC address from extra license activation data " +
                        "(network adapter name = \"{1}\", network adapter friendly name = \"{2}\", " +
                        "network adapter description = \"{3}\", interface type = {4:G}).",
                        formattedMacAddress,
                        networkAdapterInfo.Name,
                        networkAdapterInfo.FriendlyName,
                        networkAdapterInfo.Description,
                        networkAdapterInfo.InterfaceType);
                    continue;
                }
                
                // De-duplicate MAC addresses.
                if (deDuplicator.Contains(formattedMacAddress))
                {
                    Debug.LogVerbose("Omitting duplicate MAC address {0} from extra license activation data " +
                        "(network adapter name = \"{1}\", network adapter friendly name = \"{2}\", " +
                        "network adapter description = \"{3}\", interface type = {4:G}).",
                        formattedMacAddress,
                        networkAdapterInfo.Name,
                        networkAdapterInfo.FriendlyName,
                        networkAdapterInfo.Description,
                        networkAdapterInfo.InterfaceType);
                    continue;
                }
                
                // The separator is only counted for entries after the first one, because the first
                // address has no leading comma.
                int newFormattedMacAddressesByteCount = formattedMacAddressesByteCount +
                    Encoding.UTF8.GetByteCount(formattedMacAddress);
                int newMacAddressesStringByteCount = newFormattedMacAddressesByteCount;
                if (!isFirstAdapter)
                {
                    newMacAddressesStringByteCount += macAddressSeparatorByteCount;
                }
                // A skipped address does not clear isFirstAdapter, so the next address that fits
                // is still written without a leading comma.
                if (newMacAddressesStringByteCount > maxUtf8Bytes)
                {
                    Debug.LogWarning("Too many network adapter MAC addresses to fit in extra license activation " +
                        "data string.  MAC address {0} will not be included (network adapter name = \"{1}\", " +
                        "network adapter friendly name = \"{2}\", network adapter description = \"{3}\", " +
                        "interface type = {4:G}).", formattedMacAddress,
                        networkAdapterInfo.Name,
                        networkAdapterInfo.FriendlyName,
                        networkAdapterInfo.Description,
                        networkAdapterInfo.InterfaceType);
                    continue;
                }
                
                if (isFirstAdapter)
                {
                    isFirstAdapter = false;
                }
                else
                {
                    sb.Append(ExtraActivationDataV0MacAddressSeparator);
                }
                
                Debug.LogVerbose("Adding MAC address {0} to extra license activation data (network adapter name = " +
                    "\"{1}\", network adapter friendly name = \"{2}\", network adapter description = \"{3}\", " +
                    "interface type = {4:G}).", formattedMacAddress,
                    networkAdapterInfo.Name,
                    networkAdapterInfo.FriendlyName,
                    networkAdapterInfo.Description,
                    networkAdapterInfo.InterfaceType);
                sb.Append(formattedMacAddress);
                // The running count only tracks the address bytes. Separators are added back on
                // each check through the !isFirstAdapter branch. This relies on the separator
                // being a single ASCII byte, so bytes from earlier commas are not counted.
                formattedMacAddressesByteCount = newFormattedMacAddressesByteCount;
                // An address is recorded as seen only after it is added, so an address skipped for
                // size is tested again if it appears on another adapter.
                deDuplicator.Add(formattedMacAddress);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats a MAC address as specific format (dash-delimited hex).
        /// </summary>
        /// <param name="address">The MAC address.</param>
        /// <returns>Formatted MAC address.</returns>
        private static string FormatMacAddress(PhysicalAddress address)
        {
            StringBuilder formattedMacAddressStringBuilder = new StringBuilder();

            // Each byte becomes two uppercase hex digits joined by dashes; a 6-byte address gives
            // "00-1A-2B-3C-4D-5E", which is 17 ASCII bytes. An empty address gives "".
            byte[] addressBytes = address.GetAddressBytes();
            for (int byteNum = 0; byteNum < addressBytes.Length; byteNum++)
            {
                if (byteNum > 0)
                {
                    formattedMacAddressStringBuilder.Append('-');
                }

                formattedMacAddressStringBuilder.Append(addressBytes[byteNum].ToString("X2"));
            }
            
            return formattedMacAddressStringBuilder.ToString();
        }

        /// <summary>
        /// Trims a string to no more than a certain number of UTF-8-encoded bytes. 
        /// </summary>
        /// <param name="s">The string.</param>
        /// <param name="maxUtf8ByteLength">
        /// Maximum string length after trimming, in UTF-8-encoded bytes.
        /// </param>
        /// <param name="wasTrimmed">Whether the string was trimmed (output).</param>
        /// <returns>The (possibly trimmed) string.</returns>
        private static string TrimStringToUtf8ByteLength(string s, int maxUtf8ByteLength, out bool wasTrimmed)
        {
            // The fast path returns the original instance unchanged when it already fits.
            if (Encoding.UTF8.GetByteCount(s) <= maxUtf8ByteLength)
            {
                wasTrimmed = false;
                return s;
            }
            
            int byteCount = 0;
            int charsToRetain = 0;
            
            // Enumerate text elements and compute bytes that we are retaining (text elements are fully
            // written, or are fully excluded if they would overflow the max byte count).
            TextElementEnumerator teEnumerator = StringInfo.GetTextElementEnumerator(s);
            teEnumerator.Reset();
            while (teEnumerator.MoveNext())
            {
                // ElementIndex is the start of the current element, so on break charsToRetain
                // excludes the element that overflows. When the loop instead runs to the end, it
                // is left at the start of the last element, so that element is not kept.
                charsToRetain = teEnumerator.ElementIndex;
                string text = teEnumerator.GetTextElement();
                int elementByteCount = Encoding.UTF8.GetByteCount(text);
                int countWithText = byteCount + elementByteCount;
                if (countWithText > maxUtf8ByteLength)
                {
                    // Stop before adding the next text element (or elements) if adding it would exceed
                    // the max byte length.
                    break;
                }
                
                byteCount = countWithText;
            }

            wasTrimmed = true;
            // Cutting at a text element boundary keeps surrogate pairs and combining marks intact.
            return s.Substring(0, charsToRetain);
        }
    }
}
