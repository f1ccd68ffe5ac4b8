/*
 * Advertises Bluetooth LE manufacturer-data beacons under a fixed company identifier, either from
 * one custom beacon or by rotating through up to three. The constructor's Init creates the three
 * beacons and a six-second DispatcherTimer. StartBeacon saves the radio and either starts the
 * first beacon or, when btype is above 1, starts the timer. Each timer tick stops every beacon and
 * starts one, chosen by a counter modulo btype. BuildBeaconData and RestartBeacon set the payload
 * of the first beacon only.
 */
using System;
using wclBluetooth;
using wclCommon;
using System.Windows.Threading;

namespace ZalreFen.League
{
  public class FlagBeacon
    {
        public FlagBeacon()
        {
            Init();
        }

        
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon2;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon3;

        /// <summary>
        /// Company identifier written into the payload by BuildBeaconData and RestartBeacon; being
        /// static, it is shared by all instances.
        /// </summary>
        public static ushort COMPANY_ID = 0x038F;

        wclBluetoothLeAltBeacon _wclBluetoothLeAltBeacon;
        wclBluetoothRadio Radio;
        byte[] enddata1;
        byte[] enddata2;
        byte[] enddata3;

        private DispatcherTimer dispatcherTimer;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public void Init()
        {
            wclBluetoothLeCustomBeacon = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon.OnStarted += wclBluetoothLeCustomBeacon_OnStarted;
            wclBluetoothLeCustomBeacon.OnStopped += wclBluetoothLeCustomBeacon_OnStopped;

            wclBluetoothLeCustomBeacon2 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon2.OnStarted += wclBluetoothLeCustomBeacon2_OnStarted;
            wclBluetoothLeCustomBeacon2.OnStopped += wclBluetoothLeCustomBeacon2_OnStopped;

            wclBluetoothLeCustomBeacon3 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon3.OnStarted += wclBluetoothLeCustomBeacon3_OnStarted;
            wclBluetoothLeCustomBeacon3.OnStopped += wclBluetoothLeCustomBeacon3_OnStopped;


            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // Six-second period: each payload stays on air for one interval before the next tick
            // switches beacons.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 6);

            
        }
        int BTswitch = 0;

        public void StartBeacon(wclBluetoothRadio Radio)
        {
            this.Radio = Radio;
            // BuildBeaconData sets btype to 1, which takes the else branch; a btype of 2 or 3
            // hands over to the timer, whose first tick comes only after six seconds.
            if (btype > 1)
            {
                dispatcherTimer.Start();
                _logger.Info("开始Beacon广播");

            }
            else
            {
                int error = wclBluetoothLeCustomBeacon.Start(Radio);
                if (error != wclErrors.WCL_E_SUCCESS)
                {
                    // Errors are logged as eight hex digits and are not returned.
                    _logger.Info("BeginListen Error: 0x" + error.ToString("X8"));
                }
            }
            
           

          
        }

      /// <summary>
      /// Stops the first beacon, sets its Data and CompanyId, and restarts it on the radio saved by
      /// StartBeacon, returning the start result.
      /// </summary>
      public int RestartBeacon(byte[] newBeacon)
        {
            wclBluetoothLeCustomBeacon.Stop();
            wclBluetoothLeCustomBeacon.Data = newBeacon;
            wclBluetoothLeCustomBeacon.CompanyId = COMPANY_ID;
            int error = wclBluetoothLeCustomBeacon.Start(Radio);
            return error;
        }

        private int btype;
        /// <summary>
        /// Loads the bytes into the first beacon without starting it and sets btype to 1, so
        /// StartBeacon then uses the single-beacon branch.
        /// </summary>
        public int BuildBeaconData(byte[] nornamebeacon)
        {
           
                wclBluetoothLeCustomBeacon.Data = nornamebeacon;
                wclBluetoothLeCustomBeacon.CompanyId = COMPANY_ID;
            btype=1;
            return btype;
            
        }

       

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {

            int error = 0;
            // All three are stopped so that only the beacon chosen below is left started by this
            // tick.
            wclBluetoothLeCustomBeacon.Stop();
            wclBluetoothLeCustomBeacon2.Stop();
            wclBluetoothLeCustomBeacon3.Stop();

            if (btype == 3)
            {
                // Example: BTswitch 1 gives 1 % 3 = 1 and starts the second beacon, 2 starts the
                // third, and 0 starts the first.
                switch (BTswitch % 3)
                {
                    case 1:
                        error = wclBluetoothLeCustomBeacon2.Start(Radio);
                        break;
                    case 2:
                        error = wclBluetoothLeCustomBeacon3.Start(Radio);
                        break;
                    default:
                        error = wclBluetoothLeCustomBeacon.Start(Radio);
                        break;
                }
                BTswitch++;
                // Resetting the counter once it passes 3 keeps it small.
                if (BTswitch > 3) BTswitch = 0;
            }
            else if (btype == 2)
            {
                switch (BTswitch % 2)
                {
                    case 1:
                        error = wclBluetoothLeCustomBeacon2.Start(Radio);
                        break;
                    default:
                        error = wclBluetoothLeCustomBeacon.Start(Radio);
                        break;
                }
                BTswitch++;
                if (BTswitch > 2) BTswitch = 0;
            }
            else
                return;

            // Other btype values leave all beacons stopped; a failed start is only logged.
            if (error != wclErrors.WCL_E_SUCCESS)
            {
                _logger.Error("multibeacon .. start failed");
            }
        }
        

        private void wclBluetoothLeCustomBeacon_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon_OnStopped(object sender, EventArgs e)
        {
        }


        private void wclBluetoothLeCustomBeacon2_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon2_OnStopped(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon3_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon3_OnStopped(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stops only the first beacon, and only when it reports that it is advertising; the other
        /// two beacons and the timer are not touched.
        /// </summary>
        internal void StopBeacon()
        {
            _logger.Info("Custom  StopBeacon");
            if (wclBluetoothLeCustomBeacon.Advertising)
            {
                _logger.Info("Custom beacon is Advertising. Stopping...");
                int error = wclBluetoothLeCustomBeacon.Stop();
                if (error != wclErrors.WCL_E_SUCCESS)
                  _logger.Info("Error: 0x" + error.ToString("X8"));
                else
                   _logger.Info("Custom Beacon has been stopped");
            }
        }
    }
}
