/*
 * Advertises the local Bluetooth address together with the current SSID through up to three custom
 * BLE beacons. BuildBeaconData splits the SSID's UTF-8 bytes into 14-byte parts, fills one beacon
 * per part and stores how many parts exist. StartBeacon then either starts the first beacon alone
 * or, for two or three parts, starts a 6-second timer that advertises one part at a time.
 * BuildBeaconData must run before StartBeacon, because the stored part count picks the mode.
 * StopBeacon halts the timer and the beacons.
 */
using Communication.Common;
using NLog;
using System;
using System.Windows.Threading;
using wclBluetooth;

namespace Communication.BlueTooth
{
    public class MultiBeacon
    {
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon2;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon3;
        wclBluetoothRadio Radio;
        byte[] enddata1;
        byte[] enddata2;
        byte[] enddata3;
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Number of SSID parts from the last BuildBeaconData; it is 0 until that method runs.
        /// </summary>
        int btype;
        /// <summary>
        /// Rotation counter that the timer uses to pick the next beacon.
        /// </summary>
        int BTswitch = 0;
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set as CompanyId on every payload.
        /// </summary>
        public static ushort COMPANY_ID = 0x02C5;
        public MultiBeacon()
        {
            Init();
        }

        public void Init()
        {
            wclBluetoothLeCustomBeacon = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon.OnStarted += WclBluetoothLeCustomBeacon_OnStarted;
            wclBluetoothLeCustomBeacon.OnStopped += WclBluetoothLeCustomBeacon_OnStopped;
            wclBluetoothLeCustomBeacon2 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon2.OnStarted += WclBluetoothLeCustomBeacon2_OnStarted;
            wclBluetoothLeCustomBeacon2.OnStopped += WclBluetoothLeCustomBeacon2_OnStopped;
            wclBluetoothLeCustomBeacon3 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon3.OnStarted += WclBluetoothLeCustomBeacon3_OnStarted;
            wclBluetoothLeCustomBeacon3.OnStopped += WclBluetoothLeCustomBeacon3_OnStopped;
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            // Each beacon advertises for one 6-second tick before the next replaces it.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 6);
        }

        public void StartBeacon(wclBluetoothRadio Radio)
        {
            this.Radio = Radio;
            // With one part or none, the first beacon is started directly and stays on. In
            // multi-part mode nothing is started here, so advertising begins with the first tick,
            // 6 seconds later.
            if (btype > 1)
            {
                dispatcherTimer.Start();
                _logger.Info("开始Beacon广播");
            }
            else
            {
                int rs = wclBluetoothLeCustomBeacon.Start(Radio);
                if (rs != wcl.WCL_E_SUCCESS) _logger.Info("BeginListen Error: 0x" + rs.ToString("X8"));
            }
        }
        public int BuildBeaconData()
        {
            byte[] v4Addr = BitConverter.GetBytes(EvritraBusiness.LocalBlueAddr);
            string ssid = string.Empty;
            string realssid = EvritraBusiness.GetSSID(out ssid);
            int bROADTYPE = 0;
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(realssid);
            int restlen = 0;
            // SSIDs longer than 42 bytes are cut to 42, the most that three 14-byte parts hold.
            if (bs.Length > 42)
            {
                _logger.Warn("长度可能过长 " + realssid);
                restlen = 42;
            }
            else
                restlen = bs.Length;

            // Parts are filled from the last one down. Each payload is 0xFF, then the address
            // bytes from offset 1, then byte 7 = part number and byte 8 = part count (overwriting
            // any address bytes there), then the SSID slice from byte 9. E.g. a 30-byte SSID gives
            // part 3 = bytes 28-29, part 2 = bytes 14-27 and part 1 = bytes 0-13, and returns 3.
            if (restlen > 28)
            {
                byte[] BS = new byte[restlen - 28];
                Buffer.BlockCopy(bs, 28, BS, 0, restlen-28);
                enddata3 = new byte[9 + BS.Length];
                Buffer.BlockCopy(v4Addr, 0, enddata3, 1, v4Addr.Length);
                enddata3[0] = 0xFF;
                enddata3[7] = 0x03;
                enddata3[8] = 0x03;
                Buffer.BlockCopy(BS, 0, enddata3, 9, BS.Length);
                wclBluetoothLeCustomBeacon3.Data = enddata3;
                wclBluetoothLeCustomBeacon3.CompanyId = COMPANY_ID;
                // Only the first block reached sets the type, so it ends up as the highest part
                // number.
                if (bROADTYPE == 0)
                    bROADTYPE = 3;
                // This sets restlen to 28, leaving the first 28 bytes for parts 1 and 2.
                restlen = restlen - (restlen - 28);
            }
            if (restlen > 14)
            {
                byte[] BS = new byte[restlen - 14];
                Buffer.BlockCopy(bs, 14, BS, 0, restlen-14);
                enddata2 = new byte[9 + BS.Length];
                Buffer.BlockCopy(v4Addr, 0, enddata2, 1, v4Addr.Length);
                enddata2[0] = 0xFF;
                Buffer.BlockCopy(BS, 0, enddata2, 9, BS.Length);
                enddata2[7] = 0x02;
                // Uses the untruncated length, so any SSID over 28 bytes is marked as three parts.
                if (bs.Length > 28)
                    enddata2[8] = 0x03;
                else
                    enddata2[8] = 0x02;
                wclBluetoothLeCustomBeacon2.Data = enddata2;
                wclBluetoothLeCustomBeacon2.CompanyId = COMPANY_ID;
                if (bROADTYPE == 0)
                    bROADTYPE = 2;
                // Likewise restlen becomes 14, leaving the first 14 bytes for part 1.
                restlen = restlen - (restlen - 14);
            }
            // An empty SSID builds no payload and returns 0.
            if (restlen > 0)
            {
                byte[] BS = new byte[restlen];
                Buffer.BlockCopy(bs, 0, BS, 0, restlen);
                enddata1 = new byte[9 + BS.Length];
                Buffer.BlockCopy(v4Addr, 0, enddata1, 1, v4Addr.Length);
                enddata1[0] = 0xFF;
                Buffer.BlockCopy(BS, 0, enddata1, 9, BS.Length);
                enddata1[7] = 0x01;
                if (bs.Length > 28)
                    enddata1[8] = 0x03;
                else if (bs.Length > 14)
                    enddata1[8] = 0x02;
                else
                    enddata1[8] = 0x01;
                wclBluetoothLeCustomBeacon.Data = enddata1;
                wclBluetoothLeCustomBeacon.CompanyId = COMPANY_ID;
                if (bROADTYPE == 0)
                    bROADTYPE = 1;
            }
            btype = bROADTYPE;
            return bROADTYPE;
        }


        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            int rs = 0;

            // All three are stopped first, so only one part advertises at a time.
            wclBluetoothLeCustomBeacon.Stop();
            wclBluetoothLeCustomBeacon2.Stop();
            wclBluetoothLeCustomBeacon3.Stop();
            if (btype == 3)
            {
                // BTswitch runs 0, 1, 2, 3 and then resets; since 3 % 3 is 0, the tick order is
                // beacon 1, 2, 3, 1, 1, 2, 3, 1, ...
                switch (BTswitch % 3)
                {
                    case 1:
                        rs = wclBluetoothLeCustomBeacon2.Start(Radio);
                        break;
                    case 2:
                        rs = wclBluetoothLeCustomBeacon3.Start(Radio);
                        break;
                    default:
                        rs = wclBluetoothLeCustomBeacon.Start(Radio);
                        break;
                }
                BTswitch++;
                if (BTswitch > 3) BTswitch = 0;
            }
            else if (btype == 2)
            {
                // With two parts the order is likewise beacon 1, 2, 1, 1, 2, 1, ...
                switch (BTswitch % 2)
                {
                    case 1:
                        rs = wclBluetoothLeCustomBeacon2.Start(Radio);
                        break;
                    default:
                        rs = wclBluetoothLeCustomBeacon.Start(Radio);
                        break;
                }
                BTswitch++;
                if (BTswitch > 2) BTswitch = 0;
            }
            if (rs != wcl.WCL_E_SUCCESS)
            {
                _logger.Error($"multibeacon .. start failed");
            }
        }

        private void WclBluetoothLeCustomBeacon_OnStarted(object sender, EventArgs e)
        {
        }

        private void WclBluetoothLeCustomBeacon_OnStopped(object sender, EventArgs e)
        {
        }

        private void WclBluetoothLeCustomBeacon2_OnStarted(object sender, EventArgs e)
        {
        }

        private void WclBluetoothLeCustomBeacon2_OnStopped(object sender, EventArgs e)
        {
        }

        private void WclBluetoothLeCustomBeacon3_OnStarted(object sender, EventArgs e)
        {
        }

        private void WclBluetoothLeCustomBeacon3_OnStopped(object sender, EventArgs e)
        {
        }

        internal void StopBeacon()
        {
            _logger.Info("Custom  StopBeacon");
            dispatcherTimer.Stop();
            wclBluetoothLeCustomBeacon2.Stop();
            wclBluetoothLeCustomBeacon3.Stop();
            // Beacons 2 and 3 are stopped unconditionally. The first is stopped only when it
            // reports Advertising, and its result is logged.
            if (wclBluetoothLeCustomBeacon.Advertising)
            {
                _logger.Info("Custom beacon is Advertising. Stopping...");
                int rs = wclBluetoothLeCustomBeacon.Stop();
                if (rs != wcl.WCL_E_SUCCESS) _logger.Info("Error: 0x" + rs.ToString("X8"));
                else _logger.Info("Custom Beacon has been stopped");
            }
        }
    }

}
