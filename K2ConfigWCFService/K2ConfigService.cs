/*
 * Implements the contract against the local machine. GetDeviceInfo joins two WMI classes by
 * InterfaceIndex into a DeviceInfo XML tree. SetHostTable merges new lines into the hosts file by
 * host name and rewrites it. IP queries and changes go through one shared NetworkAdapterManager
 * instance. SetInterfaceIP only queues the change on the thread pool, and SetDeviceInfo feeds each
 * AdapterInfo element of a document shaped like GetDeviceInfo's output into a rename and a queued
 * IP change. Event log writes happen only when the NetworkConfigSource source is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Net;
using System.Management;

namespace K2ConfigWCFService
{
    /// <summary>
    /// The configuration service
    /// </summary>
    public class K2ConfigService : IK2ConfigService
    {
        /// <summary>
        /// Fixed hosts file path; GetHostTable reads it and SetHostTable rewrites it in place.
        /// </summary>
        private const string hostPath = @"C:\Windows\System32\drivers\etc\hosts";
        /// <summary>
        /// Static, so every instance of this class shares one manager; GetInterfaceIP and
        /// _SetInterfaceIP serialize their calls to it through netDLLLock.
        /// </summary>
        private static NetworkAdapterManager.NetworkAdapterManager netDLL = new NetworkAdapterManager.NetworkAdapterManager();
        private static object netDLLLock = new object();

        public System.Xml.Linq.XElement GetDeviceInfo()
        {
            // The log gets a source only if one is registered; otherwise Source stays empty and
            // WriteEntry silently skips every message.
            var myLog = new System.Diagnostics.EventLog();
            if (System.Diagnostics.EventLog.SourceExists("NetworkConfigSource"))
            {
                myLog.Source = "NetworkConfigSource";
                myLog.Log = "NetworkConfigLog";
            }

            System.Xml.Linq.XElement infoDoc = new System.Xml.Linq.XElement("DeviceInfo");
            string hostName = Dns.GetHostName();  // Retrive the Name of HOST
            infoDoc.Add(new System.Xml.Linq.XAttribute("hostName", hostName));

            try
            {
                // Win32_NetworkAdapterConfiguration holds the IP settings, while
                // Win32_NetworkAdapter holds the connection name and speed; both are fetched once
                // and matched by InterfaceIndex below.
                ManagementClass configMgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection configMgmtCollection = configMgmtClass.GetInstances();
                ManagementClass adapterMgmtClass = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection adapterMgmtCollection = adapterMgmtClass.GetInstances();
                foreach (ManagementObject adapterConfigMgmtObject in configMgmtCollection)
                {
                    // Only configurations with IP enabled are reported.
                    if ((bool)adapterConfigMgmtObject["IPEnabled"])
                    {
                        bool adapterEnabled = false;
                        UInt64 adapterSpeed = 0;
                        string adapterName = String.Empty;
                        string adapterIPAddress = String.Empty;
                        string adapterSubnetMask = String.Empty;
                        string adapterGateway = String.Empty;
                        string adapterMACAddress = String.Empty;

                        uint adapterInterfaceIndex = (uint)adapterConfigMgmtObject["InterfaceIndex"];
                        if (adapterConfigMgmtObject["IPEnabled"] != null) adapterEnabled = (bool)adapterConfigMgmtObject["IPEnabled"];
                        //search for the interface in the network adapter WMObject collection
                        foreach (ManagementObject wmiAdapterInfo in adapterMgmtCollection)
                        {
                            // The first adapter with the same InterfaceIndex supplies name and
                            // speed; if none matches, the name stays empty and the adapter is
                            // dropped by the test further down.
                            if ((UInt32)wmiAdapterInfo["InterfaceIndex"] == adapterInterfaceIndex)
                            {
                                if (wmiAdapterInfo["NetConnectionID"] != null) adapterName = wmiAdapterInfo["NetConnectionID"] as string;

                                if (wmiAdapterInfo["Speed"] != null)
                                    adapterSpeed = (UInt64)wmiAdapterInfo["Speed"];
                                else
                                    adapterSpeed = 0;
                                break;
                            }
                        }
                        // Only the first element of each WMI array is kept, so an adapter with
                        // both an IPv4 and an IPv6 address reports only IPAddress[0]; a missing
                        // value becomes an empty string.
                        if (adapterConfigMgmtObject["IPAddress"] != null) adapterIPAddress = ((string[])adapterConfigMgmtObject["IPAddress"])[0];
                        if (adapterConfigMgmtObject["IPSubnet"] != null) adapterSubnetMask = ((string[])adapterConfigMgmtObject["IPSubnet"])[0];
                        adapterGateway = adapterConfigMgmtObject["DefaultIPGateway"] != null ? ((string[])adapterConfigMgmtObject["DefaultIPGateway"])[0] : string.Empty;
                        if (adapterConfigMgmtObject["MACAddress"] != null) adapterMACAddress = adapterConfigMgmtObject["MACAddress"] as string;

                        // Adapters without a connection name, or whose name contains "loopback" in
                        // any case, are left out of the document.
                        if (!String.IsNullOrEmpty(adapterName) && !adapterName.ToLower().Contains("loopback"))
                        {
                            System.Xml.Linq.XElement adapterInfo = new System.Xml.Linq.XElement("AdapterInfo");

                            adapterInfo.Add(new System.Xml.Linq.XAttribute("interfaceIndex", adapterInterfaceIndex));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("enabled", adapterEnabled));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("name", adapterName));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("speed", adapterSpeed));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("ipAddress", adapterIPAddress));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("subnetMask", adapterSubnetMask));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("gateway", adapterGateway));
                            adapterInfo.Add(new System.Xml.Linq.XAttribute("macAddress", adapterMACAddress));

                            infoDoc.Add(adapterInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is logged and the document built so far is still returned, so the
                // caller gets at least the hostName attribute.
                WriteEntry(myLog, "GetDeviceInfo Exception: " + ex.Message);
            }
            myLog.Dispose();
            return infoDoc;
        }

        public string[] GetHostTable()
        {
            try
            {
                // Returns every line, comments and blanks included; on failure it returns a
                // one-line array holding an error message instead of throwing.
                return System.IO.File.ReadAllLines(hostPath);
            }
            catch
            {
                return new string[] { "An exception occurred when trying to access the host table" };
            }
        }

        public Uri GetInterfaceIP(string searchPattern)
        {
            Uri result;
            // Serializes with _SetInterfaceIP so the shared manager never runs two calls at once.
            lock (netDLLLock)
            {
                result = netDLL.GetInterfaceIP(searchPattern);
            }
            return result;
        }

        public string GetMessage()
        {
            return "Hello! This is " + Environment.MachineName;
        }

        public bool SetHostTable(string[] newHostEntries)
        {
            try
            {
                // Read here, not through GetHostTable, so an unreadable file fails the call instead of
                // being replaced by GetHostTable's error text.
                string[] currentEntries = System.IO.File.ReadAllLines(hostPath);
                // Sized for the case where every new entry is appended after all existing lines;
                // unused slots stay null.
                string[] combinedEntries = new string[currentEntries.Length + newHostEntries.Length];

                // curidx is the last filled slot, starting at -1 so the first increment gives
                // index 0.
                int curidx = -1;
                // Maps each lowercased host name to the index of the line it was first found on.
                Dictionary<string, int> hostLookup = new Dictionary<string, int>();
                foreach (string curentry in currentEntries)
                {
                    curidx++;
                    combinedEntries[curidx] = curentry;
                    //Examine if this is not a comment and populated
                    if ((!curentry.Trim().StartsWith("#")) && (!string.IsNullOrEmpty(curentry.Trim())))
                    {
                        // A null separator splits on whitespace, giving at most 10 parts, and
                        // empty parts are removed.
                        string[] entryParts = curentry.Trim().Split((char[])null, 10, StringSplitOptions.RemoveEmptyEntries);
                        if (entryParts.Length >= 2)
                        {
                            foreach (string entryName in entryParts)
                            {
                                if (!string.IsNullOrEmpty(entryName) && char.IsLetter(entryName[0]))    //skip the ip address
                                {
                                    if (hostLookup.ContainsKey(entryName.ToLower()) == true)
                                    {
                                        combinedEntries[curidx] = string.Empty;  //Encountered an entry that already exists
                                        break;
                                    }
                                    else
                                    {
                                        hostLookup[entryName.ToLower()] = curidx;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                string localHost;
                try
                {
                    // Getting Ip address of local machine...
                    // First get the host name of local machine.
                    localHost = Dns.GetHostName();
                }
                catch (Exception e)
                {
                    // If the host name can't be read, the method returns false before the file is
                    // touched.
                    Console.WriteLine("Exception caught!!!");
                    Console.WriteLine("Source : " + e.Source);
                    Console.WriteLine("Message : " + e.Message);
                    return false;
                }

                foreach (string newentry in newHostEntries)
                {
                    string[] entryParts = newentry.Trim().Split((char[])null, 10, StringSplitOptions.RemoveEmptyEntries);
                    // New entries with fewer than two parts are ignored.
                    if (entryParts.Length >= 2)    //just to validate we have a valid entry part
                    {
                        string entryName = string.Empty;
                        foreach (string entryPart in entryParts)
                        {
                            if (!string.IsNullOrEmpty(entryPart) && char.IsLetter(entryPart[0]))    //skip the ip address
                            {
                                entryName = entryPart.ToLower();
                                break;
                            }
                        }
                        // Lines naming this machine, or its name with "_he0" appended, are
                        // skipped, so the existing line for it is kept as is.
                        if (localHost.ToLower() == entryName || localHost.ToLower() + "_he0" == entryName)  // this is the entry for this machine and we shouldn't modify it
                        {
                            continue;
                        }
                        // If no part starts with a letter, entryName stays empty; that never
                        // matches a key, because every key starts with a letter, so the line is
                        // appended.
                        if (hostLookup.ContainsKey(entryName) == true)
                        {
                            combinedEntries[hostLookup[entryName]] = newentry;
                        }
                        else
                        {
                            // Appended lines are not added to hostLookup, so two new entries with
                            // the same unknown name are both appended.
                            curidx++;
                            combinedEntries[curidx] = newentry;
                        }
                    }
                }
                // Opens the file for overwriting, not appending, so the whole merged table
                // replaces its contents.
                using (StreamWriter sw = new StreamWriter(hostPath))
                {
                    // Print out the string entries with no blank lines.
                    string last = string.Empty;
                    foreach (string curentry in combinedEntries)
                    {
                        // A blank line is written only after a non-empty one, so each run of empty
                        // or null slots becomes at most one blank line. This covers blanked
                        // duplicates and the unused tail. For example, ["a", "", "", "b", null]
                        // writes "a", a blank, "b", and a blank.
                        if (string.IsNullOrEmpty(curentry))
                        {
                            if (!string.IsNullOrEmpty(last))
                            {
                                sw.WriteLine(@"");
                            }
                        }
                        else
                        {
                            sw.WriteLine(curentry);
                        }
                        last = curentry;
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                // Any other failure, such as a null newHostEntries or a denied read or write, is
                // printed to the console, and the method returns false.
                Console.WriteLine(e.Message);
            }
            return false;
        }

        public UInt32 SetInterfaceIP(UInt32 interfaceIndex, string newIPAddress, string newSubnetMask, string newGateway, bool isDHCP)
        {
            // The change runs later on a thread-pool thread, and its result code is discarded.
            System.Threading.ThreadPool.QueueUserWorkItem(o => {
                _SetInterfaceIP(interfaceIndex, newIPAddress, newSubnetMask, newGateway, isDHCP); 
            });
            // A 0 here means only that the change was queued, not that it succeeded.
            return 0;
        }

        private UInt32 _SetInterfaceIP(UInt32 interfaceIndex, string newIPAddress, string newSubnetMask, string newGateway, bool isDHCP)
        {
            UInt32 returnErrCode = UInt32.MaxValue;  // arbitrary return value, just something other than what the Set function returns (0 upon success)
            // An exception from the manager is swallowed and leaves UInt32.MaxValue as the result.
            try
            {
                lock (netDLLLock)
                {
                    returnErrCode = netDLL.SetInterfaceIP(interfaceIndex, newIPAddress, newSubnetMask, newGateway, isDHCP);
                }
            }
            catch
            {

            }
            return returnErrCode;

        }

        public UInt32 SetDeviceInfo(System.Xml.Linq.XElement infoDoc)
        {
            // Stays 0 unless the loop throws.
            UInt32 result = 0;
            var myLog = new System.Diagnostics.EventLog();
            if (System.Diagnostics.EventLog.SourceExists("NetworkConfigSource"))
            {
                myLog.Source = "NetworkConfigSource";
                myLog.Log = "NetworkConfigLog";
            }
            try
            {
                WriteEntry(myLog, "Starting SetDeviceInfo");
                // Nodes() yields every child node, and the foreach casts each one to XElement. A
                // text or comment child therefore throws and ends the loop with UInt32.MaxValue.
                foreach (System.Xml.Linq.XElement element in infoDoc.Nodes())
                {
                    // A missing attribute makes Attribute return null, and a non-numeric index
                    // makes Convert throw; both land in the catch below. The enabled, speed and
                    // macAddress attributes from GetDeviceInfo's format are not read.
                    UInt32 interfaceIndex = Convert.ToUInt32(element.Attribute("interfaceIndex").Value);
                    string adapterName = element.Attribute("name").Value;
                    WriteEntry(myLog, "SetInterfaceName " + interfaceIndex.ToString() + " " + adapterName);
                    // The rename runs synchronously on the request thread, before the address
                    // change is queued.
                    netDLL.SetInterfaceName(interfaceIndex, adapterName);
                    string ipAddress = element.Attribute("ipAddress").Value;
                    string subnetMask = element.Attribute("subnetMask").Value;
                    string gateway = element.Attribute("gateway").Value;
                    // Always false, so every adapter in the document gets the static address given
                    // in its attributes.
                    bool isDHCP = false;
                    WriteEntry(myLog, "SetInterfaceIP " + ipAddress + " " + subnetMask + " " + gateway + " " + isDHCP.ToString());
                    // Each change is only queued, so the changes can finish after this method
                    // returns. Changes queued for earlier elements still run even if a later
                    // element throws.
                    SetInterfaceIP(interfaceIndex, ipAddress, subnetMask, gateway, isDHCP);
                }
            }
            catch (Exception e)
            {
                WriteEntry(myLog, "SetDeviceInfo exception: " + e.Message);
                result = UInt32.MaxValue;
            }
            // Logged whether or not the loop threw.
            WriteEntry(myLog, "Finished with SetDeviceInfo");
            myLog.Dispose();
            return result;
        }

        /// <summary>
        /// Writes to the event log only when its source was set, so a missing source stops no work
        /// </summary>
        private static void WriteEntry(System.Diagnostics.EventLog log, string message)
        {
            if (!String.IsNullOrEmpty(log.Source))
                log.WriteEntry(message);
        }

    }
}
