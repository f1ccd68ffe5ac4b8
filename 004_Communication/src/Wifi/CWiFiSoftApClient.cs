/*
 * Connects this machine's Wi-Fi adapter to a named access point through the wclWiFi client.
 * OpenWifiSoftApClient stores the SSID and password, opens a new client, lists adapters, takes the
 * first adapter's id, scans that adapter's visible networks for the SSID, then builds a temporary
 * WLAN profile from the matched network's authentication and cipher and connects with it,
 * recording the outcome in bSoftClientCon. bConWifi repeats the open, list and scan steps only to
 * report whether any visible network is flagged as connected, then closes the client. Client,
 * adapter list and matched network are shared fields, so listing must precede the id lookup and
 * scanning must precede connecting.
 */
using System;
using System.Collections;
using System.Security;

        
namespace Communication.Wifi
{
    public class CWiFiSoftApClient
    {
            
        //Wi-Fi client socket2
         private wclWiFi.wclWiFiClient Client;


    
         private string strSSID="";
         private string strPWD="";
         private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();


        //完成通道传输过程的客户端连接
         public  bool bSoftClientCon = false;


        /// <summary>
        /// Holds InterfaceItem entries from the latest EnumInterfaces call; cleared before each
        /// listing and on close.
        /// </summary>
        ArrayList arrInterfaceItem = new ArrayList();
        /// <summary>
        /// Last network whose SSID matched strSSID. It is not reset before a scan, so a match from
        /// an earlier scan is still used if a later scan finds none.
        /// </summary>
        NetworkItem item = null;
        internal class InterfaceItem
        {

            public string InterfaceId { get; set; }

            public string Description { get; set; }
        }

        /// <summary>
        /// Keeps the matched network's fields as text; enum values are stored by name, and the
        /// connect step compares those names, such as auWpaPsk or caTkip, as plain strings.
        /// </summary>
        internal class NetworkItem
        {

            public string ProfileName { get; set; }
            public string Ssid { get; set; }
            public string BssType { get; set; }
            public string NumberOfBss { get; set; }
            public string Connectable { get; set; }
            public string NotConnectableReason { get; set; }
            public string PhyTypes { get; set; }
            public string MorePhys { get; set; }
            public string SignalQuality { get; set; }
            public string SecurityEnabled { get; set; }
            public string AuthAlg { get; set; }
            public string CypherAlg { get; set; }
            public string Flags { get; set; }
        }

        internal class BssItem
        {

            public string Ssid { get; set; }
            public string PhyId { get; set; }
            public string Mac { get; set; }
            public string BssType { get; set; }
            public string PhyType { get; set; }
            public string Rssi { get; set; }
            public string LinkQuality { get; set; }
            public string InRegDomain { get; set; }
            public string BeaconPeriod { get; set; }
            public string Timestamp { get; set; }
            public string HostTimestamp { get; set; }
            public string Capability { get; set; }
            public string Freq { get; set; }
            public string Ies { get; set; }
        }

        internal class ProfileItem
        {

            public string Name { get; set; }

            public string Flags { get; set; }

        }



        public CWiFiSoftApClient()
        {
            

        }
       
        public void OpenWifiSoftApClient(string ssid,string pwd)
         {
            _logger.Info("OpenWifiSoftApClient  "+ssid);
             strSSID = ssid;
             strPWD = pwd;
            Client = new wclWiFi.wclWiFiClient();
            Client.Open();
            EnumInterfaces();
            // If no adapter was found the id stays Guid.Empty and is still passed to the scan and
            // connect steps.
            Guid Id = Guid.Empty;
            ClientGetInterfaceId(out Id);

            EnumNetworks_ByInterfaces(Id);
            Connect_WifiSoftAp(Id);
         }

        /// <summary>
        /// Returns true when any network seen by the first adapter has a connected flag. It also
        /// refreshes the matched network for strSSID, which holds the SSID from the last
        /// OpenWifiSoftApClient call.
        /// </summary>
        public bool bConWifi()
        {
            Client = new wclWiFi.wclWiFiClient();
            Client.Open();
            EnumInterfaces();
            Guid Id = Guid.Empty;
            ClientGetInterfaceId(out Id);

            bool bInfo=EnumNetworks_ByInterfaces(Id);
            ClientClose();
            return bInfo;
        }

        void EnumInterfaces()
        {
            wclWiFi.wclWiFiInterfaceData[] Return = null;
            // Clearing first keeps repeated calls from piling up adapters from earlier listings.
            ClientClearInterfaces();
            if (ShowResult(Client.EnumInterfaces(out Return)))
            {
                
                if (Return != null)
                {
                    for(int nCount = 0; nCount < Return.Length; nCount++)
                    {
                        arrInterfaceItem.Add(new InterfaceItem() { InterfaceId = Return[nCount].Id.ToString(), Description = Return[nCount].Description });
                    }
                }
               
            }
        }

        /// <summary>
        /// Only the first listed adapter is used, and the method returns true whether or not one
        /// exists.
        /// </summary>
        bool ClientGetInterfaceId(out Guid Id)
        {
            Id = Guid.Empty;

            if (arrInterfaceItem.Count > 0)
            {
               InterfaceItem item = (InterfaceItem)arrInterfaceItem[0];

                Id = new Guid(item.InterfaceId);

            }
            

            return true;
        }

        bool EnumNetworks_ByInterfaces(Guid Id)
        {
            bool bInfo=false;
            wclWiFi.wclWiFiAvailableNetworkFilter Filter = 0;
            Filter |= wclWiFi.wclWiFiAvailableNetworkFilter.anfIncludeAllAdhocProfiles;
            Filter |= wclWiFi.wclWiFiAvailableNetworkFilter.anfIncludeAllManualHiddenProfiles;

            wclWiFi.wclWiFiAvailableNetwork[] Return = null;

            if (ShowResult(Client.EnumAvailableNetworks(Id, Filter, out Return)))
            {
                if (Return != null)
                {
                    string strconnect = "nfConnected";
                     
                  

                    for (int nCount = 0; nCount < Return.Length; nCount++)
                    {
                        // Flags and the target are both lowercased, so this is a case-insensitive
                        // substring test for nfconnected on the flags' text form.
                        string flag = Return[nCount].Flags.ToString();
                        flag = flag.ToLower();
                        strconnect = strconnect.ToLower();
                        if (flag.Contains(strconnect))
                        {
                            // The scan keeps going after a connected hit, but stops at the SSID
                            // match below, so a connected network listed after the matched SSID is
                            // not counted.
                            bInfo = true;
                        }
                        // Exact, case-sensitive comparison with the requested SSID.
                        if (strSSID == Return[nCount].Ssid)
                        {
                            item=new NetworkItem() { ProfileName = Return[nCount].ProfileName, Ssid = Return[nCount].Ssid, BssType = Return[nCount].BssType.ToString(), NumberOfBss = Return[nCount].NumberOfBssids.ToString(),
                            Connectable = Return[nCount].NetworkConnectable.ToString(), NotConnectableReason = Return[nCount].NotConnectableReason.ToString(), PhyTypes = Return[nCount].PhyTypes.ToString(),
                            MorePhys = Return[nCount].MorePhyTypes.ToString(), SignalQuality = Return[nCount].SignalQuality.ToString(), SecurityEnabled = Return[nCount].SecurityEnabled.ToString(),
                            AuthAlg = Return[nCount].DefaultAuthAlgorithm.ToString(), CypherAlg = Return[nCount].DefaultCipherAlgorithm.ToString(), Flags = Return[nCount].Flags.ToString()
                        };
                            
                            break;
                        }
                    }
                }
            }
            return bInfo;
        }

        void Connect_WifiSoftAp(Guid Id)
        {
            ClientConenctUsingTemporaryProfile(Id);
        }

        /// <summary>
        /// Does nothing when no network matched. Authentication names map to profile values, for
        /// example auWpaPsk to WPAPSK and auRsna to WPA2; any name not listed falls through to
        /// WPA2PSK. Ciphers map the same way, with anything not listed becoming AES.
        /// </summary>
        void ClientConenctUsingTemporaryProfile(Guid Id)
        {
            if (item == null) return;
            string pname = "";
            string authAlg;
            if (item.AuthAlg == "auOpen") authAlg = "open";
            else if (item.AuthAlg == "auSharedKey") authAlg = "shared";
            else if (item.AuthAlg == "auWpa") authAlg = "WPA";
            else if (item.AuthAlg == "auWpaPsk") authAlg = "WPAPSK";
            else if (item.AuthAlg == "auRsna") authAlg = "WPA2";
            else authAlg = "WPA2PSK";

            string cyphG = "";
            if (item.CypherAlg == "caNone")
            {
                cyphG = "none";
            }
            else if (item.CypherAlg == "caTkip")
            {
                cyphG = "TKIP";
            }
            else if (item.CypherAlg == "caWep40" || item.CypherAlg == "caWep104"|| item.CypherAlg == "caWep")
            {
                cyphG = "WEP";
            }
            else
            {
                cyphG = "AES";
            }

            // Escaping keeps an SSID or password containing characters such as &, < or quotes from
            // breaking the profile XML.
            string xmlSsid = SecurityElement.Escape(item.Ssid);
            string xmlPwd = SecurityElement.Escape(strPWD);
            // Temporary profile: infrastructure network, manual connection, no auto switch, and
            // the password given as an unprotected passphrase in the shared key.
            string xAthProfileb="<?xml version='1.0' encoding='US-ASCII'?>"+
                "<WLANProfile xmlns='http://www.microsoft.com/networking/WLAN/profile/v1'><name>" + xmlSsid + "</name>" +
                "<SSIDConfig><SSID><name>" + xmlSsid + "</name></SSID></SSIDConfig>" +
                "<connectionType>ESS</connectionType><connectionMode>manual</connectionMode><autoSwitch>false</autoSwitch><MSM><security>" +
                "<authEncryption><authentication>"+authAlg+"</authentication><encryption>"+cyphG+"</encryption><useOneX>false</useOneX></authEncryption><sharedKey>" +
                "<keyType>passPhrase</keyType><protected>false</protected>" +
                "<keyMaterial>" + xmlPwd + "</keyMaterial></sharedKey></security></MSM></WLANProfile>";
            
           // A return of 0 is treated as success, the same rule ShowResult uses; the profile name
           // passed is empty.
           int flg= Client.Connect(Id, wclWiFi.wclWiFiConnectionMode.cmTemporaryProfile, xAthProfileb,
                item.Ssid, ClientGetNetworkBss(), 0, pname);
            if (flg == 0)
            {
                bSoftClientCon = true;
                
            }
            else
            {
                bSoftClientCon = false;
            }
        }

        wclWiFi.wclWiFiBssType ClientGetNetworkBss()
        {
            return wclWiFi.wclWiFiBssType.bssInfrastructure;
       }

        void ClientClose()
        {
            Client.Close();
            ClientClearInterfaces();
        }

        /// <summary>
        /// Treats 0 as success and any other code as failure.
        /// </summary>
        bool ShowResult(int Res)
        {
            if (Res == 0) return true;

            return false;
        }

        void ClientClearInterfaces()
        {
            arrInterfaceItem.Clear();
        }
    }
}
