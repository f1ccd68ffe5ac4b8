using System;
using System.Linq;
using System.Text;
using wclBluetooth;
using ZalreFen.League;
using Xunit;

namespace League.Tests
{
    public class LeagueBleTests
    {
        private class Found : IScanDeviceCallback
        {
            public long Address, Id;
            public string Name, Type;

            public bool ScanedDeviceName(long Address, long bluetoothAddr, string Name, string Type)
            {
                this.Address = Address;
                Id = bluetoothAddr;
                this.Name = Name;
                this.Type = Type;
                return true;
            }

            public void DeleteDevice(long Address)
            {
            }
        }

        [Fact]
        public void BroadcastAdvertisesFindableNameUnderLeagueCompany()
        {
            BlueToothDevice.GetInstance().OpenBlueTooth();

            BlueUserManger.Instance.BroadCastStart();

            var beacon = wclBluetoothLeAdvertiser.OnAir.OfType<wclBluetoothLeCustomBeacon>().Single(b => b.CompanyId == FlagBeacon.COMPANY_ID);
            byte[] data = beacon.Data;
            Assert.Equal(data.Length, data[0]);
            Assert.Equal(BlueUserManger.Instance.SelfShortId, BitConverter.ToUInt16(data, 6));
            Assert.Equal(EmWorkStateBeacon.CANBEFOUND | EmWorkStateBeacon.ISFULLNAME, (EmWorkStateBeacon)data[8]);
            string name = Encoding.UTF8.GetString(data, 14, data[13] >> 4);
            Assert.NotEmpty(name);
            Assert.StartsWith(name, Environment.MachineName);
            BlueToothDevice.GetInstance().BroadCastStop();
        }

        [Fact]
        public void ScanReportsLeagueBroadcastOfAnotherDevice()
        {
            var found = new Found();
            var device = BlueToothDevice.GetInstance();
            device.RegisterIScanDeviceCallBack(found);
            device.OpenBlueTooth();
            device.ScanStart();
            var other = new BleInfo { Name = "Tab", ShortId = 0x4321 };
            other.app0Data0 = EmWorkStateBeacon.CANBEFOUND | EmWorkStateBeacon.ISPHONE;

            wclBluetoothLeBeaconWatcher.Receive(0x0A0B0C0D0E0F, -40, 0x1234, other.ToBtyes());
            Assert.Null(found.Name);
            wclBluetoothLeBeaconWatcher.Receive(0x0A0B0C0D0E0F, -40, FlagBeacon.COMPANY_ID, other.ToBtyes());

            device.ScanStop();
            device.RegisterIScanDeviceCallBack(BlueUserManger.Instance);
            Assert.Equal(0x0A0B0C0D0E0F, found.Address);
            Assert.Equal(0x4321, found.Id);
            Assert.Equal("Tab", found.Name);
            Assert.Equal("PAD", found.Type);
        }
    }
}
