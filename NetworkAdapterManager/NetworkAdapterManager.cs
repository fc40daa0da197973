using System;
using System.Text;
using System.Management;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace NetworkAdapterManager
{
  public class NetworkAdapterManager
  {
    private static System.Management.ManagementClass objMcAdapter = new ManagementClass("Win32_NetworkAdapter");
    private static System.Management.ManagementClass objMcAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
    
    /// <summary>
    /// Gets string containing output from Network Adapter ManagementObject
    /// </summary>
    /// <returns></returns>
    public string GetAdapterInfo()
    {
      StringBuilder ReturnString = new StringBuilder();

      ManagementObjectCollection objects = objMcAdapter.GetInstances();
      foreach (ManagementObject oReturn in objects)
      {
        foreach (PropertyData oProperty in oReturn.Properties)
        {
          if (oReturn[oProperty.Name] != null)
          {
            // Array values are written as the property name followed by one element per line.
            if (oReturn[oProperty.Name].GetType().IsArray)
            {
              Console.WriteLine("{0}:", oProperty.Name);        
              ReturnString.AppendLine(oProperty.Name);

              Array sArray = oReturn[oProperty.Name] as Array;
              if (sArray != null)
              {
                foreach (object o in sArray)
                {
                  ReturnString.AppendLine(o.ToString());                  
                  Console.WriteLine("\t{0}", o);
                }
              }
            }
            else
            {
              // A scalar value is written as the property name followed by the value on its own line.
              ReturnString.AppendLine(oProperty.Name);              
              ReturnString.AppendLine(oReturn[oProperty.Name].ToString());
            }

            Console.WriteLine("{0}: {1}", oProperty.Name, oReturn[oProperty.Name].ToString());
            
          }
        }

        // Two blank lines separate one adapter's block from the next.
        ReturnString.AppendLine();
        ReturnString.AppendLine();
        Console.WriteLine("");
        Console.WriteLine("");
      }

      return ReturnString.ToString();
    }

    /// <summary>
    /// Gets an IP of a connected interface
    /// </summary>
    /// <param name="searchPattern">Regex search pattern matching the interface name</param>
    /// <returns></returns>
    public Uri GetInterfaceIP(string searchPattern)
    {
      // Loopback is the fallback when no active adapter matches or the matching configuration has
      // no address.
      string returnIP = "http://127.0.0.1";
      ManagementObjectCollection objects = objMcAdapterConfig.GetInstances();
      // When no adapter matches, uint.MaxValue comes back and the loop below finds nothing,
      // leaving the loopback fallback in place.
      uint interfaceIndex = GetActiveAdapterInterfaceIndex(searchPattern);
      foreach (ManagementObject oReturn in objects)
      {
        if((oReturn["InterfaceIndex"] != null) &&
          ((uint)oReturn["InterfaceIndex"] == interfaceIndex))
        {
          if (oReturn["IPAddress"] != null)
            returnIP = "http://" + (((string[])oReturn["IPAddress"])[0]);
        }
      }

      return new Uri(returnIP);
    }

    /// <summary>
    /// Sets IP address for interface adapted
    /// </summary>
    /// <param name="interfaceIndex"></param>
    /// <param name="newIPAddress"></param>
    /// <param name="newSubnetMask"></param>
    /// <param name="newGateway"></param>
    /// <param name="isDHCP"></param>
    /// <returns></returns>
    public uint SetInterfaceIP(uint interfaceIndex, string newIPAddress, string newSubnetMask, string newGateway, bool isDHCP)
    {
      // uint.MaxValue is returned when the adapter is not found, when nothing needed changing, or
      // when an exception was caught. Otherwise the WMI return code of the last call made is
      // returned, so a SetGateways result overwrites the EnableStatic one.
      uint result = uint.MaxValue;

      // Log to the event log
      EventLog log = new EventLog();
      // The source and log are set only when the source is already registered. This method never
      // creates it, and without it nothing is logged.
      if (EventLog.SourceExists("NetworkConfigSource"))
      {
        log.Source = "NetworkConfigSource";
        log.Log = "NetworkConfigLog";
      }

      try
      {
        ManagementBaseObject setIP = null;
        ManagementObject targetAdapter = FindAdapterConfig(interfaceIndex);
        if (targetAdapter != null)
        {
          bool changeIP = true;
          // check if already has the provided IP address
          if((targetAdapter["IPAddress"] != null) &&
              (((string[])targetAdapter["IPAddress"])[0] == newIPAddress) &&
            (targetAdapter["IPSubnet"] != null) &&
              (((string[])targetAdapter["IPSubnet"])[0] == newSubnetMask))
          {
            // we are setting the same IP
            changeIP = false;
          }

          // The address and mask are applied only when the first configured address or the first
          // configured mask differs. Any further addresses are not compared.
          if(changeIP)
          {
            WriteEntry(log, "EnableStatic: " + newIPAddress + " : " + newSubnetMask);
            ManagementBaseObject setIPParams = targetAdapter.GetMethodParameters("EnableStatic");
            setIPParams["IPAddress"] = new string[] { newIPAddress };
            setIPParams["SubnetMask"] = new string[] { newSubnetMask };
            setIP = targetAdapter.InvokeMethod("EnableStatic", setIPParams, null);
            result = (uint)setIP["returnValue"];
          }

          // The gateway is checked separately from the address, so a gateway can change even when
          // the address and mask are left as they are.
          bool changeGateway = true;
          if(targetAdapter["DefaultIPGateway"] != null)
          {
            if (((string[])targetAdapter["DefaultIPGateway"])[0] == newGateway)
              changeGateway = false;
          }

          if(changeGateway)
          {
            ManagementBaseObject setGateway = targetAdapter.GetMethodParameters("SetGateways");
            // An empty gateway is replaced by the new address itself, so SetGateways is always
            // given exactly one gateway.
            if (String.IsNullOrEmpty(newGateway))
            {
              WriteEntry(log, "SetGateways (blank): " + newIPAddress);
              setGateway["DefaultIPGateway"] = new string[] { newIPAddress }; 
            }
            else
            {
              WriteEntry(log, "SetGateways: " + newGateway);
              setGateway["DefaultIPGateway"] = new string[] { newGateway }; 
            }
            
            // This single cost metric pairs with the single gateway in DefaultIPGateway.
            setGateway["GatewayCostMetric"] = new ushort[] { 1 };

            ManagementBaseObject setGatewayResult = targetAdapter.InvokeMethod("SetGateways", setGateway, null);
            result = (uint)setGatewayResult["returnValue"];
          }
        }
      }
      catch(Exception e)
      {
        WriteEntry(log, "SetInterfaceIP exception: " + e.Message);
      }

      log.Dispose();
      return result;
    }

    /// <summary>
    /// Set the name of a network connection
    /// </summary>
    /// <param name="interfaceIndex">The index of the interface for which we set the name</param>
    /// <param name="newName">The new name</param>
    /// <returns></returns>
    public uint SetInterfaceName(uint interfaceIndex, string newName)
    {
      // Log to the event log
      EventLog log = new EventLog();
      if (EventLog.SourceExists("NetworkConfigSource"))
      {
        log.Source = "NetworkConfigSource";
        log.Log = "NetworkConfigLog";
      }

      // Resolve name conflicts
      ManagementObject conflict = FindAdapterByName(newName);
      // Each pass renames only when another adapter already holds the name, compared without case.
      // A matching trailing number is bumped, so "eth1" becomes "eth2". Otherwise " #1" is
      // appended, and the next clash turns that into " #2".
      while (conflict != null)
      {
        // A clash with the target adapter itself means it already has this name, so nothing is
        // renamed and 0 is returned.
        if ((uint)conflict["InterfaceIndex"] == interfaceIndex)
        {
          // this is the same interface
          log.Dispose();
          return 0;
        }

        // look for a number at the end of an interface name (e.g. eth1)
        string endNumber = Regex.Match(newName, @"\d+$").Value;
        if (String.IsNullOrEmpty(endNumber))
        {
          // add a " #1" suffix to the name
          newName += " #1";
        }
        else
        {
          // let's increment the last number
          string newEndNumber = (UInt32.Parse(endNumber) + 1).ToString();
          // Only the trailing digits are replaced, so "Local Area Connection 9" becomes "Local
          // Area Connection 10".
          newName = newName.Substring(0, newName.Length - endNumber.Length) + newEndNumber;
        }

        WriteEntry(log, "SetInterfaceName: Name conflict. Trying " + newName);
        conflict = FindAdapterByName(newName);
      }

      ManagementObject targetAdapter = FindAdapter(interfaceIndex);

      // The name is written back with Put only when it differs from the current connection name.
      // This comparison, unlike the clash check, is case-sensitive.
      if ((targetAdapter != null) && 
          ((targetAdapter["NetConnectionID"] as string) != newName))
      {
        targetAdapter["NetConnectionID"] = newName;
        targetAdapter.Put();
      }

      log.Dispose();
      return 0;
    }

    /// <summary>
    /// Writes to the event log only when its source was set, so a missing source stops no work
    /// </summary>
    /// <param name="log"></param>
    /// <param name="message"></param>
    private static void WriteEntry(EventLog log, string message)
    {
      if (!String.IsNullOrEmpty(log.Source))
        log.WriteEntry(message);
    }

    /// <summary>
    /// Gets interface index of an active Network Adapter
    /// </summary>
    /// <param name="searchPattern">Regex search pattern matching the interface name</param>
    /// <returns></returns>
    private uint GetActiveAdapterInterfaceIndex(string searchPattern)
    {
      ManagementObjectCollection objects = objMcAdapter.GetInstances();
      foreach (ManagementObject oReturn in objects)
      {
        // The first adapter that is enabled, matches the pattern without case and passes the
        // IPEnabled check below is the one chosen.
        if ((oReturn["NetConnectionID"] != null) &&
          (System.Text.RegularExpressions.Regex.IsMatch(oReturn["NetConnectionID"].ToString(), searchPattern,
          System.Text.RegularExpressions.RegexOptions.IgnoreCase) == true) &&
          (oReturn["NetEnabled"] != null) &&
          ((bool)oReturn["NetEnabled"] == true))
        {
          UInt32 interfaceIndex = (UInt32)oReturn["InterfaceIndex"];

          // make sure it's an active connection
          SelectQuery query = new SelectQuery("Win32_NetworkAdapterConfiguration",
            "InterfaceIndex = " + interfaceIndex);
          ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

          // An adapter with no configuration rows still counts as connected, because the flag
          // starts true and only an IPEnabled of false clears it.
          bool isConnected = true;
          foreach (ManagementObject mObject in searcher.Get())
          {
            if ((bool)mObject["IPEnabled"] == false)
            {
              isConnected = false;
            }
          }

          if (isConnected)
            return interfaceIndex;
        }
      }

      // uint.MaxValue marks that no adapter matched.
      return uint.MaxValue;
    }

    /// <summary>
    /// Find an adapter config object by searching for its interface index
    /// </summary>
    /// <param name="interfaceIndex"></param>
    /// <returns></returns>
    private ManagementObject FindAdapterConfig(uint interfaceIndex)
    {
      ManagementObject targetAdapter = null;
      ManagementObjectCollection objects = objMcAdapterConfig.GetInstances();
      foreach (ManagementObject oReturn in objects)
      {
        // The first configuration with this interface index wins.
        if ((uint)oReturn["InterfaceIndex"] == interfaceIndex)
        {
          targetAdapter = oReturn;
          break;
        }
      }
      return targetAdapter;
    }

    /// <summary>
    /// Find adapter by index
    /// </summary>
    /// <param name="interfaceIndex">Index of adapter interface</param>
    /// <returns></returns>
    private ManagementObject FindAdapter(uint interfaceIndex)
    {
      ManagementObject targetAdapter = null;
      ManagementObjectCollection objects = objMcAdapter.GetInstances();
      foreach (ManagementObject oReturn in objects)
      {
        if ((uint)oReturn["InterfaceIndex"] == interfaceIndex)
        {
          targetAdapter = oReturn;
          break;
        }
      }
      return targetAdapter;
    }

    /// <summary>
    /// Find adapter
    /// </summary>
    /// <param name="name">Name of adapter connection</param>
    /// <returns></returns>
    private ManagementObject FindAdapterByName(string name)
    {
      ManagementObject targetAdapter = null;
      ManagementObjectCollection objects = objMcAdapter.GetInstances();
      foreach (ManagementObject oReturn in objects)
      {
        // Names are compared case-insensitively, so a clash is found regardless of letter case.
        if((oReturn["NetConnectionID"] != null) &&
          ((string)oReturn["NetConnectionID"]).ToLower() == name.ToLower())
        {
          targetAdapter = oReturn;
          break;
        }
      }
      return targetAdapter;
    }

  }

}
