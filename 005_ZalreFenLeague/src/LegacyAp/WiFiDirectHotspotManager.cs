using System;
using System.Collections.Generic;
using NLog;
using Windows.Devices.WiFiDirect;

namespace ZalreFen.League.LegacyAp
{
    /// <summary>
    /// Raised when the Wi-Fi Direct hotspot cannot be started or stopped.
    /// </summary>
    public class WlanHostedNetworkException : Exception
    {
        public WlanHostedNetworkException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Hosts this PC as an autonomous Wi-Fi Direct group owner that legacy Wi-Fi clients join
    /// with Ssid and Passphrase, and reports the peers that connect ("&lt;ip&gt; connected.").
    /// </summary>
    public class WiFiDirectHotspotManager
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        private WiFiDirectAdvertisementPublisher publisher;
        private WiFiDirectConnectionListener listener;

        public event EventHandler<string> AdvertisementAborted;
        public event EventHandler<string> AdvertisementStarted;
        public event EventHandler<string> AdvertisementStopped;
        public event EventHandler<string> AsyncException;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        public string Ssid { get; set; }
        public string Passphrase { get; set; }
        public bool SsidProvided { get; set; }
        public bool PassphraseProvided { get; set; }

        public List<WiFiDirectDevice> ConnectedDevices { get; } = new List<WiFiDirectDevice>();

        public void Start()
        {
            try
            {
                publisher = new WiFiDirectAdvertisementPublisher();
                publisher.StatusChanged += OnStatusChanged;
                publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
                publisher.Advertisement.LegacySettings.IsEnabled = true;
                if (SsidProvided)
                    publisher.Advertisement.LegacySettings.Ssid = Ssid;
                if (PassphraseProvided)
                    publisher.Advertisement.LegacySettings.Passphrase.Password = Passphrase;

                listener = new WiFiDirectConnectionListener();
                listener.ConnectionRequested += OnConnectionRequested;
                publisher.Start();
            }
            catch (Exception e)
            {
                throw new WlanHostedNetworkException("Starting the hotspot failed: " + e.Message, e);
            }
        }

        public void Stop()
        {
            try
            {
                if (listener != null)
                    listener.ConnectionRequested -= OnConnectionRequested;
                listener = null;
                publisher?.Stop();
                foreach (WiFiDirectDevice device in ConnectedDevices)
                    device.Dispose();
                ConnectedDevices.Clear();
            }
            catch (Exception e)
            {
                throw new WlanHostedNetworkException("Stopping the hotspot failed: " + e.Message, e);
            }
        }

        private void OnStatusChanged(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
        {
            if (args.Status == WiFiDirectAdvertisementPublisherStatus.Started)
                AdvertisementStarted?.Invoke(this, args.Status.ToString());
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Stopped)
                AdvertisementStopped?.Invoke(this, args.Status.ToString());
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
                AdvertisementAborted?.Invoke(this, args.Error.ToString());
        }

        private async void OnConnectionRequested(WiFiDirectConnectionListener sender, WiFiDirectConnectionRequestedEventArgs args)
        {
            try
            {
                WiFiDirectConnectionRequest request = args.GetConnectionRequest();
                WiFiDirectDevice device = await WiFiDirectDevice.FromIdAsync(request.DeviceInformation.Id);
                device.ConnectionStatusChanged += OnConnectionStatusChanged;
                ConnectedDevices.Add(device);
                string ip = device.GetConnectionEndpointPairs()[0].RemoteHostName.ToString();
                DeviceConnected?.Invoke(this, new DeviceEventArgs(device, ip + " connected."));
            }
            catch (Exception e)
            {
                AsyncException?.Invoke(this, e.Message);
            }
        }

        private void OnConnectionStatusChanged(WiFiDirectDevice sender, object args)
        {
            if (sender.ConnectionStatus != WiFiDirectConnectionStatus.Disconnected)
                return;
            ConnectedDevices.Remove(sender);
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs(sender, sender.DeviceId + " disconnected."));
        }
    }
}
