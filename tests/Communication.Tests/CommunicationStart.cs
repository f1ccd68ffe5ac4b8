using Communication.BlueTooth;
using Communication.Common;
using Communication.Message;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using wclBluetooth;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// The jobs that go through CommunicationLayer share its singletons, and Initilize wires its
    /// handlers again on every call: one start serves them all, and they run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class CommunicationCollection : ICollectionFixture<CommunicationStart>
    {
        public const string Name = "Communication";
    }

    /// <summary>
    /// Communication started once, as the phone window starts it: CommunicationLayer.Initilize(1)
    /// (screen copy) on a thread that runs a dispatcher (the program's UI thread), on a machine
    /// whose stand-in radio hears only what the tests hand it and whose Wi-Fi network is Ssid (a
    /// netsh stand-in on PATH answers for it).
    /// </summary>
    public sealed class CommunicationStart : IDisposable
    {
        public const string Ssid = "Home Net";
        public const ulong PcBlueAddr = 0x0C54A5112233;

        private readonly string _bin = Path.Combine(Path.GetTempPath(), "comm_" + Guid.NewGuid().ToString("N"));
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly Thread _ui;
        private readonly DispatcherFrame _frame = new DispatcherFrame();
        private Dispatcher _dispatcher;

        public CommunicationStart() : this(EMApplicationMode.ScreenCopy)
        {
        }

        internal CommunicationStart(EMApplicationMode mode)
        {
            Directory.CreateDirectory(_bin);
            string netsh = Path.Combine(_bin, "netsh");
            File.WriteAllText(netsh, "#!/bin/sh\nif [ \"$1 $2 $3\" = \"wlan show interfaces\" ]; then\n  echo \"    Name                   : Wi-Fi\"\n  echo \"    SSID                   : " + Ssid + "\"\nfi\n");
            Process.Start("chmod", "+x \"" + netsh + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + _path);

            ManualResetEventSlim ready = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(_frame);
            });
            _ui.IsBackground = true;
            _ui.Start();
            ready.Wait();

            On(() =>
            {
                CommunicationLayer.Instance.Initilize((int)mode);
                // This machine has no Bluetooth network adapter to read the PC's address from.
                typeof(EvritraBusiness).GetProperty(nameof(EvritraBusiness.LocalBlueAddr)).SetValue(null, PcBlueAddr);
                // The tests run the age-out themselves: the queue's timer would take a peer off
                // the shown list through the WPF application, which fails on this dispatcher.
                BlueToothQueue.GetInstance().TrimIdleStop();
            });
            // The watcher starts a second after the radio opens, the server and beacon a second
            // later; the file server binds in the background.
            WaitFor(() => On(() => wclBluetoothLeAdvertiser.OnAir.Count) > 0);
            WaitFor(() => WifiWraper.GetInstance().FileServerPort > 0);
            FileServerPort = WifiWraper.GetInstance().FileServerPort;
            State = CommunicationLayer.Instance.DeviceState;
        }

        /// <summary>The file server's port right after the start (a disconnect stops it later).</summary>
        public int FileServerPort { get; }

        public EmDeviceState State { get; }

        public static ObservableCollection<ShareEndUser> Peers
        {
            get { return CommunicationLayer.Instance.GetDeviceList(); }
        }

        /// <summary>
        /// Runs on the dispatcher thread and returns the result; an exception is rethrown here
        /// (one escaping to this dispatcher would stop it).
        /// </summary>
        public T On<T>(Func<T> func)
        {
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { result = func(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            }));
            if (!done.Wait(15000))
                throw new TimeoutException("dispatcher busy");
            if (error != null)
                throw new Exception("on the dispatcher thread", error);
            return result;
        }

        public void On(Action action)
        {
            On(() => { action(); return 0; });
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > 20000)
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A phone in range opens an RFCOMM link to this PC's server; returns the link and the
        /// peer the PC made of it.
        /// </summary>
        public Tuple<wclRfCommLink, ShareEndUser> PhoneConnects(long address, string name)
        {
            wclRemoteDevice phone = wclRemoteDevices.Add(address, name);
            wclRfCommLink link = On(() => phone.ConnectTo(wclUUIDs.SerialPortServiceClass_UUID));
            Assert.NotNull(link);
            return Tuple.Create(link, Peers.Single(u => u.BleAddr == (ulong)address));
        }

        public void Send(wclRfCommLink link, object message)
        {
            On(() => link.Write(MessageEncoder.SerializeText(JObject.FromObject(message).ToString(Formatting.None))));
        }

        /// <summary>The JSON texts the PC has written to the link since the last call.</summary>
        public static List<JObject> Received(wclRfCommLink link)
        {
            List<JObject> texts = new List<JObject>();
            MessageDecoder decoder = MessageDecoder.GetInstance(link);
            if (decoder.DecodeData(link.Read()))
                for (MessageData m = decoder.PopData(); m != null; m = decoder.PopData())
                    if (m.Type == EmNettyMsgType.Text)
                        texts.Add(JObject.Parse(m.GetText()));
            return texts;
        }

        public void Dispose()
        {
            try
            {
                On(() => CommunicationLayer.Instance.Close());
                wclRemoteDevices.Clear();
            }
            finally
            {
                On(() => _frame.Continue = false);
                _ui.Join(5000);
                Environment.SetEnvironmentVariable("PATH", _path);
                Directory.Delete(_bin, true);
            }
        }
    }
}
