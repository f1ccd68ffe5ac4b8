// Stand-in for the commercial Bluetooth/WLAN library's WLAN client (namespace wclWiFi).
// The machine has no WLAN interface until a caller adds one (wclWiFiAdapters.Add) and gives it
// networks in range; Connect joins one of them.
using System;
using System.Collections.Generic;
using wclCommon;

namespace wclWiFi
{
    public enum wclWiFiBssType
    {
        bssInfrastructure,
        bssIndependent,
        bssAny
    }

    public enum wclWiFiConnectionMode
    {
        cmProfile,
        cmTemporaryProfile
    }

    [Flags]
    public enum wclWiFiAvailableNetworkFilter
    {
        anfIncludeAllAdhocProfiles = 1,
        anfIncludeAllManualHiddenProfiles = 2
    }

    [Flags]
    public enum wclWiFiAvailableNetworkFlags
    {
        nfConnected = 1,
        nfHasProfile = 2
    }

    public enum wclWiFiAuthAlgorithm
    {
        auOpen,
        auSharedKey,
        auWpa,
        auWpaPsk,
        auRsna,
        auRsnaPsk
    }

    public enum wclWiFiCipherAlgorithm
    {
        caNone,
        caWep40,
        caTkip,
        caCcmp,
        caWep104,
        caWep
    }

    public enum wclWiFiPhyType
    {
        ptUnknown,
        ptOfdm,
        ptHrDsss,
        ptErp,
        ptHt,
        ptVht
    }

    public struct wclWiFiInterfaceData
    {
        public Guid Id;
        public string Description;
    }

    public struct wclWiFiAvailableNetwork
    {
        public string ProfileName;
        public string Ssid;
        public wclWiFiBssType BssType;
        public uint NumberOfBssids;
        public bool NetworkConnectable;
        public uint NotConnectableReason;
        public wclWiFiPhyType[] PhyTypes;
        public bool MorePhyTypes;
        public uint SignalQuality;
        public bool SecurityEnabled;
        public wclWiFiAuthAlgorithm DefaultAuthAlgorithm;
        public wclWiFiCipherAlgorithm DefaultCipherAlgorithm;
        public wclWiFiAvailableNetworkFlags Flags;
    }

    /// <summary>The machine's WLAN interfaces; empty unless a caller adds one.</summary>
    public static class wclWiFiAdapters
    {
        private static readonly List<wclWiFiAdapter> FAdapters = new List<wclWiFiAdapter>();

        public static wclWiFiAdapter Add(Guid Id, string Description)
        {
            wclWiFiAdapter adapter = new wclWiFiAdapter(Id, Description);
            lock (FAdapters)
                FAdapters.Add(adapter);
            return adapter;
        }

        internal static List<wclWiFiAdapter> All()
        {
            lock (FAdapters)
                return new List<wclWiFiAdapter>(FAdapters);
        }

        internal static wclWiFiAdapter Find(Guid Id)
        {
            lock (FAdapters)
                return FAdapters.Find(a => a.Id == Id);
        }
    }

    /// <summary>One WLAN interface: the networks in its range and the one it joined.</summary>
    public sealed class wclWiFiAdapter
    {
        internal wclWiFiAdapter(Guid Id, string Description)
        {
            this.Id = Id;
            this.Description = Description;
        }

        public Guid Id { get; }
        public string Description { get; }
        public List<wclWiFiAvailableNetwork> Networks { get; } = new List<wclWiFiAvailableNetwork>();

        internal int Join(string Profile, string Ssid, wclWiFiBssType BssType)
        {
            lock (Networks)
            {
                int index = Networks.FindIndex(n => n.Ssid == Ssid);
                if (index < 0)
                    return wclErrors.WCL_E_WIFI_NETWORK_NOT_FOUND;
                for (int i = 0; i < Networks.Count; i++)
                {
                    wclWiFiAvailableNetwork network = Networks[i];
                    if (i == index)
                        network.Flags |= wclWiFiAvailableNetworkFlags.nfConnected;
                    else
                        network.Flags &= ~wclWiFiAvailableNetworkFlags.nfConnected;
                    Networks[i] = network;
                }
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        internal wclWiFiAvailableNetwork[] Snapshot()
        {
            lock (Networks)
                return Networks.ToArray();
        }
    }

    public class wclWiFiClient
    {
        private bool FOpened;

        public int Open()
        {
            if (FOpened)
                return wclErrors.WCL_E_WIFI_CLIENT_OPENED;
            FOpened = true;
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            if (!FOpened)
                return wclErrors.WCL_E_WIFI_CLIENT_NOT_OPENED;
            FOpened = false;
            return wclErrors.WCL_E_SUCCESS;
        }

        public int EnumInterfaces(out wclWiFiInterfaceData[] Interfaces)
        {
            Interfaces = null;
            if (!FOpened)
                return wclErrors.WCL_E_WIFI_CLIENT_NOT_OPENED;
            Interfaces = wclWiFiAdapters.All().ConvertAll(a => new wclWiFiInterfaceData { Id = a.Id, Description = a.Description }).ToArray();
            return wclErrors.WCL_E_SUCCESS;
        }

        public int EnumAvailableNetworks(Guid Id, wclWiFiAvailableNetworkFilter Filter, out wclWiFiAvailableNetwork[] Networks)
        {
            Networks = null;
            int error = Adapter(Id, out wclWiFiAdapter adapter);
            if (error == wclErrors.WCL_E_SUCCESS)
                Networks = adapter.Snapshot();
            return error;
        }

        public int Connect(Guid Id, wclWiFiConnectionMode Mode, string Profile, string Ssid, wclWiFiBssType BssType, int Flags, string ProfileName)
        {
            int error = Adapter(Id, out wclWiFiAdapter adapter);
            if (error != wclErrors.WCL_E_SUCCESS)
                return error;
            if (Mode == wclWiFiConnectionMode.cmTemporaryProfile && string.IsNullOrEmpty(Profile))
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            return adapter.Join(Profile, Ssid, BssType);
        }

        private int Adapter(Guid Id, out wclWiFiAdapter Adapter)
        {
            Adapter = null;
            if (!FOpened)
                return wclErrors.WCL_E_WIFI_CLIENT_NOT_OPENED;
            Adapter = wclWiFiAdapters.Find(Id);
            return Adapter == null ? wclErrors.WCL_E_WIFI_INTERFACE_NOT_FOUND : wclErrors.WCL_E_SUCCESS;
        }
    }
}
