/*
 * Gathers a snapshot of the machine into a string-keyed dictionary for logging: per-drive sizes,
 * process and OS facts, network availability, a per-interface network report, and every property
 * of selected WMI classes. QuerySystem runs the collectors in a fixed order, and each one adds
 * entries to the same dictionary. Dictionary.Add throws on a repeated key, so WMI properties carry
 * a numeric suffix. That suffix comes from a static counter that QuerySystem resets to zero and
 * that each WMI object increments. QueryNetworkStatus can also be called on its own; it holds a
 * lock while it walks the interfaces and wraps each field read in Try.This.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Management;
using cytaVio.Logging.Util;

namespace cytaVio.Logging
{
  /// <summary>
  /// Shares its name with System.Environment, which is why the code below writes that type, and
  /// System.Net.NetworkInformation, out in full.
  /// </summary>
  public class Environment
  {
    /// <summary>
    /// Result of QueryNetworkStatus: one entry per interface, in the order GetAllNetworkInterfaces
    /// returned them.
    /// </summary>
    public class NetworkStatus
    {
      public List<NetworkInterfaceStatus> Interfaces;

      /// <summary>
      /// Starts with an empty list, so code can add to Interfaces without a null check, as the
      /// AddRange at the end of QueryNetworkStatus does.
      /// </summary>
      public NetworkStatus()
      {
        Interfaces = new List<NetworkInterfaceStatus>();
      }
    }

    /// <summary>
    /// The string fields hold whatever text could be read. The counters are nullable so a missing
    /// statistic is stored as null rather than as a number. The Wi-Fi fields are set only for
    /// interfaces that pass the WLAN check in QueryNetworkStatus.
    /// </summary>
    public class NetworkInterfaceStatus
    {
      public String Name;
      public String Id;
      public String Type;
      public String PhysicalAddress;
      public String LinkStatus;
      public String WifiSignalStrength;
      public String WifiSSID;
      public String AddressesIP4;
      public Int64? BytesSentIP4;
      public Int64? BytesReceivedIP4;
      public Int64? IncomingPacketsWithErrorsIP4;
      public Int64? IncomingPacketsDiscardedIP4;
      public Int64? OutgoingPacketsWithErrorsIP4;
      public Int64? OutgoingPacketsDiscardedIP4;
    }

    /// <summary>
    /// Suffix appended to WMI property names to keep dictionary keys unique. It is zeroed at the
    /// start of each QuerySystem and incremented once per WMI object, so the first object read gets
    /// 1.
    /// </summary>
    private static Int32 _uniqueId;
    private static Object _queryNetworkStatusMutex = new Object();

    /**
     * Not meant to be thread-safe, for the time being, at least not between different queries! :D
     */
    public static Object QuerySystem()
    {
      // Restarting the numbering means keys are unique only within one returned dictionary.
      _uniqueId = 0;
      var values = new Dictionary<String, Object>();

      // Every collector uses Add, so a key produced twice would throw and abort the whole query.
      GetDiskInfo(ref values);
      GetMiscInfo(ref values);
      GetNetworkConnection(ref values);
      GetIPInfo(ref values);
      GetHardwareInfo(ref values);
      GetGraphicsInfo(ref values);

      return values;
    }

    public static NetworkStatus QueryNetworkStatus()
    {
      lock (_queryNetworkStatusMutex)
      {
        // A null result here is handled by the check below, which returns an empty report instead
        // of throwing.
        var networkInterfaces = Try.This(() => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces());

        if (networkInterfaces == null)
        {
          return new NetworkStatus() { Interfaces = new List<NetworkInterfaceStatus>() };
        }

        var interfaces = new List<NetworkInterfaceStatus>();

        foreach (var nic in networkInterfaces) 
        {
          // The interface Id is parsed as a Guid because the WLAN query below takes a Guid.
          var nicIdAsGuid = Try.This(() => new Guid(nic.Id));
          var ipProps = Try.This(() => nic.GetIPProperties());
          var nicStatus = new NetworkInterfaceStatus()
          {
            Id = Try.This(() => nic.Id, "?"),
            Name = Try.This(() => nic.Name, "?"),
            Type = Try.This(() => nic.NetworkInterfaceType.ToString()),
            PhysicalAddress = Try.This(() => String.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2")).ToArray()), "?"),
            AddressesIP4 = Try.This(() => ipProps.UnicastAddresses.Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork).Select(ua => ua.Address.ToString() + Try.This(() => " (" + ua.IPv4Mask.ToString() + ")", " (?.?.?.?)")).Aggregate((a, s) => a + ";" + s)),
            LinkStatus = Try.This(() => nic.OperationalStatus.ToString())
          };

          // Each counter below is read in its own Try.This, so one unreadable counter does not
          // stop the others from being filled.
          var statistics = Try.This(() => nic.GetIPv4Statistics());

          nicStatus.IncomingPacketsDiscardedIP4 = Try.This(() => statistics.IncomingPacketsDiscarded);
          nicStatus.IncomingPacketsWithErrorsIP4 = Try.This(() => statistics.IncomingPacketsWithErrors);
          nicStatus.OutgoingPacketsDiscardedIP4 = Try.This(() => statistics.OutgoingPacketsDiscarded);
          nicStatus.OutgoingPacketsWithErrorsIP4 = Try.This(() => statistics.OutgoingPacketsWithErrors);
          nicStatus.BytesReceivedIP4 = Try.This(() => statistics.BytesReceived);
          nicStatus.BytesSentIP4 = Try.This(() => statistics.BytesSent);

          var connectionAttributes = Try.This(() => WLanApi.GetConnectionAttributes(nicIdAsGuid));

          // A result equal to a default-constructed WLAN_CONNECTION_ATTRIBUTES is treated as no
          // wireless connection, and WifiSignalStrength and WifiSSID then stay null for that
          // interface.
          if (!Object.Equals(connectionAttributes, new WLanApi.WLAN_CONNECTION_ATTRIBUTES()))
          {
            nicStatus.WifiSignalStrength = Try.This(() => connectionAttributes.wlanAssociationAttributes.wlanSignalQuality.ToString());
            nicStatus.WifiSSID = Try.This(() => connectionAttributes.wlanAssociationAttributes.dot11Ssid.ucSSID);
          }

          interfaces.Add(nicStatus);
        }

        var systemNetworkStatus = new NetworkStatus();
        systemNetworkStatus.Interfaces.AddRange(interfaces);

        return systemNetworkStatus;
      }
    }

    private static void GetNetworkConnection(ref Dictionary<String, Object> dictionary)
    {
      // Stored as the string "yes" or "no" rather than as a Boolean.
      dictionary.Add("Network connected", NetworkInterface.GetIsNetworkAvailable() ? "yes" : "no");
    }

    private static void GetIPInfo(ref Dictionary<String, Object> dictionary)
    {
      // The value stored is the NetworkStatus object itself, not text.
      dictionary.Add("Network status", QueryNetworkStatus());
    }

    /// <summary>
    /// OSVersion and Version are stored as objects; the other values are stored as strings.
    /// </summary>
    private static void GetMiscInfo(ref Dictionary<String, Object> dictionary)
    {
      dictionary.Add("Command line", System.Environment.CommandLine);
      dictionary.Add("OS info", System.Environment.OSVersion);
      dictionary.Add("Processor count", System.Environment.ProcessorCount.ToString());
      dictionary.Add("Domain name", System.Environment.UserDomainName);
      dictionary.Add("CLR version", System.Environment.Version);
    }

    private static void GetDiskInfo(ref Dictionary<String, Object> dictionary)
    {
      // Probes the letters a to z and reads only drives that report IsReady. Both sizes are byte
      // counts written as decimal strings, under keys such as "Disk size c".
      for (int i = 0; i < 26; ++i)
      {
        var letter = Convert.ToChar('a' + i).ToString();
        var drive = new DriveInfo(letter);

        if (drive != null && drive.IsReady)
        {
          dictionary.Add("Disk size " + letter, drive.TotalSize.ToString());
          dictionary.Add("Disk space available " + letter, drive.AvailableFreeSpace.ToString());
        }
      }
    }

    private static void GetHardwareInfo(ref Dictionary<String, Object> dictionary)
    {
      // These classes share the counter with the graphics classes that follow. For example, with
      // one OS object and one processor, the OS properties end in " 1" and the processor
      // properties in " 2".
      GetParamsFromKey(ref dictionary, "Win32_OperatingSystem");
      GetParamsFromKey(ref dictionary, "Win32_Processor");
      GetParamsFromKey(ref dictionary, "Win32_PhysicalMemory");
    }

    private static void GetGraphicsInfo(ref Dictionary<String, Object> dictionary)
    {
      GetParamsFromKey(ref dictionary, "CIM_VideoControllerResolution");
      GetParamsFromKey(ref dictionary, "Win32_DesktopMonitor");
      GetParamsFromKey(ref dictionary, "Win32_VideoController");
    }

    /// <summary>
    /// Runs a WQL select of every property of the named WMI class. Each result object takes the
    /// next counter value and adds one entry per property, keyed "&lt;property&gt; &lt;n&gt;" and
    /// holding the raw property value, which may be null.
    /// </summary>
    private static void GetParamsFromKey(ref Dictionary<String, Object> dictionary, String key)
    {
      using (var searcher = new ManagementObjectSearcher("select * from " + key))
      using (var results = searcher.Get())
      using (var enumerator = results.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          // Each object is disposed once its property values have been copied into the dictionary.
          var obj = (ManagementObject)enumerator.Current;
          NudgeId();

          foreach (var prop in obj.Properties)
          {
            dictionary.Add(prop.Name + " " + _uniqueId, prop.Value);
          }
          obj.Dispose();
        }
      }
    }

    private static void NudgeId()
    {
      _uniqueId++;
    }
  }
}
