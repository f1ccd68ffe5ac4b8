using System;
using System.Linq;
using System.Text;
using Communication.Model;
using NLog;
using wclBluetooth;

namespace ZalreFen.League
{
    /// <summary>
    /// GATT client toward a phone's League service: once connected it reads the phone's link
    /// details, hands them to the registered IGattInvoke and, when that accepts them, writes this
    /// PC's request back.
    /// </summary>
    internal class GattExplorer
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public static GattExplorer Instance { get; } = new GattExplorer();

        private IGattInvoke invoke;
        private wclGattClient client;

        public void ResiterCallBack(IGattInvoke gattInvoke)
        {
            invoke = gattInvoke;
        }

        public void GattClientConnect(ShareEndUser device)
        {
            DisposeGattService();
            BlueToothDevice.GetInstance().OpenBlueTooth();
            wclBluetoothRadio radio = BlueToothDevice.GetInstance().GetRadio();
            if (radio == null)
            {
                _logger.Warn("GATT connect: no Bluetooth radio");
                return;
            }
            client = new wclGattClient();
            client.Address = (long)device.BleAddr;
            client.OnConnect += Client_OnConnect;
            int res = client.Connect(radio);
            if (res != 0)
                _logger.Info($"GATT connect to {device.BleAddr:X12} failed: 0x{res:X8}");
        }

        public void DisposeGattService()
        {
            if (client == null)
                return;
            client.OnConnect -= Client_OnConnect;
            client.Disconnect();
            client = null;
        }

        private void Client_OnConnect(object sender, int error)
        {
            wclGattClient gattClient = (wclGattClient)sender;
            _logger.Info($"GATT connected {gattClient.Address:X12} error 0x{error:X8}");
            if (error != 0 || invoke == null)
                return;
            try
            {
                wclGattCharacteristic read, write;
                if (!FindCharacteristics(gattClient, out read, out write))
                {
                    _logger.Warn("League GATT service not found");
                    return;
                }
                byte[] value;
                int res = gattClient.ReadCharacteristicValue(read, wclGattOperationFlag.goReadFromDevice, out value, wclGattProtectionLevel.plPlain);
                if (res != 0 || value == null)
                {
                    _logger.Info("GATT read failed: 0x" + res.ToString("X8"));
                    return;
                }
                if (!invoke.ClientReadValue(Encoding.UTF8.GetString(value)))
                    return;
                byte[] request = Encoding.UTF8.GetBytes(invoke.ClientWriteValue());
                res = gattClient.WriteCharacteristicValue(write, request, wclGattProtectionLevel.plPlain);
                if (res != 0)
                    _logger.Info("GATT write failed: 0x" + res.ToString("X8"));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private static bool FindCharacteristics(wclGattClient gattClient, out wclGattCharacteristic read, out wclGattCharacteristic write)
        {
            read = default(wclGattCharacteristic);
            write = default(wclGattCharacteristic);
            wclGattService[] services;
            if (gattClient.ReadServices(wclGattOperationFlag.goReadFromDevice, out services) != 0 || services == null)
                return false;
            foreach (wclGattService service in services.Where(s => !s.Uuid.IsShortUuid && s.Uuid.LongUuid == BlueToothDevice.SERVICE_UUID))
            {
                wclGattCharacteristic[] characteristics;
                if (gattClient.ReadCharacteristics(service, wclGattOperationFlag.goReadFromDevice, out characteristics) != 0 || characteristics == null)
                    continue;
                bool hasRead = false, hasWrite = false;
                foreach (wclGattCharacteristic ch in characteristics.Where(c => !c.Uuid.IsShortUuid))
                {
                    if (ch.Uuid.LongUuid == BlueToothDevice.READ_UUID) { read = ch; hasRead = true; }
                    if (ch.Uuid.LongUuid == BlueToothDevice.WRITE_UUID) { write = ch; hasWrite = true; }
                }
                if (hasRead && hasWrite)
                    return true;
            }
            return false;
        }
    }
}
