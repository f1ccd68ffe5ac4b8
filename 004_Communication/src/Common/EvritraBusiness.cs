using Communication.Model;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Communication.Common
{
    /// <summary>
    /// Shared helpers of the suite: this PC's names and addresses, settings, paths, files,
    /// checksums and the packages built from files.
    /// </summary>
    public static class EvritraBusiness
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly Random _random = new Random();
        private static string _lastThumbnail;

        /// <summary>
        /// Machine-wide debug switches, section [config].
        /// </summary>
        public const string LocalConfigFile = @"C:\config.ini";
        private const string LocalConfigSection = "config";

        public static EMApplicationMode AppModel { get; set; }

        public static bool CompatOldPhoneP2p { get; set; }

        /// <summary>
        /// Files go over Bluetooth in blocks instead of over Wi-Fi.
        /// </summary>
        public static bool IsBlueToothDemo { get; set; }

        /// <summary>
        /// Beacons of other PCs are listed as peers too.
        /// </summary>
        public static bool IsScanPC { get; set; }

        /// <summary>
        /// This PC advertises its own beacon.
        /// </summary>
        public static bool IsStartBeacon { get; set; } = true;

        /// <summary>
        /// Another program holds the Wi-Fi hotspot.
        /// </summary>
        public static bool OccupyByOther { get; set; }

        public static bool PhoneAsP2POwner { get; set; }

        public static bool TempIsRetry { get; set; }

        public static ulong LocalBlueAddr { get; private set; }

        public static string LocalBlueAddrString
        {
            get { return FormatMac(LocalBlueAddr); }
        }

        /// <summary>
        /// MAC address of the Wi-Fi adapter, "AA:BB:CC:DD:EE:FF".
        /// </summary>
        public static string LocalWifiAddr { get; private set; } = string.Empty;

        public static string LocalWifiMacAddr
        {
            get { return LocalWifiAddr; }
        }

        /// <summary>
        /// MAC addresses of every Wi-Fi adapter, comma separated.
        /// </summary>
        public static string LocalAllWifiMacAddr { get; private set; } = string.Empty;

        public static string LocalWifiIP { get; private set; } = string.Empty;

        /// <summary>
        /// Reads the debug switches and this PC's adapter addresses; may be called again to
        /// refresh them.
        /// </summary>
        public static void Initialize()
        {
            string v;
            if (LocalConfigTryGet("bluedemo", out v)) IsBlueToothDemo = v == "1";
            if (LocalConfigTryGet("scanpc", out v)) IsScanPC = v == "1";
            if (LocalConfigTryGet("startbeacon", out v)) IsStartBeacon = v == "1";
            if (LocalConfigTryGet("compatp2p", out v)) CompatOldPhoneP2p = v == "1";

            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                List<NetworkInterface> wifi = nics.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).ToList();
                NetworkInterface main = wifi.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up) ?? wifi.FirstOrDefault();
                LocalWifiAddr = main == null ? string.Empty : FormatMac(main.GetPhysicalAddress().GetAddressBytes());
                LocalWifiIP = main == null ? string.Empty : GetIPv4(main);
                LocalAllWifiMacAddr = string.Join(",", wifi.Select(n => FormatMac(n.GetPhysicalAddress().GetAddressBytes())));

                // The Bluetooth network adapter carries the radio's address.
                NetworkInterface blue = nics.FirstOrDefault(n => n.Description.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0);
                byte[] ba = blue == null ? new byte[0] : blue.GetPhysicalAddress().GetAddressBytes();
                ulong addr = 0;
                foreach (byte b in ba)
                    addr = (addr << 8) | b;
                LocalBlueAddr = addr;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "read adapters");
            }
        }

        #region settings

        /// <summary>
        /// A key of section [config] in the machine's debug file; true when the key is there.
        /// </summary>
        public static bool LocalConfigTryGet(string key, out string value)
        {
            return IniTryGet(LocalConfigFile, LocalConfigSection, key, out value);
        }

        /// <summary>
        /// A key of the program's own config.ini (beside the program); empty when missing.
        /// </summary>
        public static string GetConfigByKey(string section, string key)
        {
            string value;
            IniTryGet(Path.Combine(GetAppPath(), "config.ini"), section, key, out value);
            return value ?? string.Empty;
        }

        /// <summary>
        /// [section] key of an ini file; true when the key is there.
        /// </summary>
        public static bool IniTryGet(string file, string section, string key, out string value)
        {
            value = string.Empty;
            try
            {
                if (!File.Exists(file))
                    return false;
                string current = null;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = line.Substring(eq + 1).Trim();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "read " + file);
            }
            return false;
        }

        #endregion

        #region this PC

        public static string GetDeviceName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// The PC model as the firmware reports it.
        /// </summary>
        public static string GetMachineType()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    string model = key?.GetValue("SystemProductName") as string;
                    if (!string.IsNullOrEmpty(model))
                        return model;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return "PC";
        }

        /// <summary>
        /// A stable id of this machine.
        /// </summary>
        public static string getLocalId()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string id = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(id))
                        return id;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(GetDeviceName() + LocalWifiAddr)));
        }

        /// <summary>
        /// IPv4 address of this PC on its network (the adapter with a gateway first).
        /// </summary>
        public static string GetLocalIP()
        {
            try
            {
                List<NetworkInterface> up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();
                NetworkInterface best = up.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses.Any() && GetIPv4(n) != string.Empty)
                    ?? up.FirstOrDefault(n => GetIPv4(n) != string.Empty);
                return best == null ? string.Empty : GetIPv4(best);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// SSID of the Wi-Fi network this PC is on; empty when none.
        /// </summary>
        public static string GetSSID()
        {
            string iface;
            return GetSSID(out iface);
        }

        /// <summary>
        /// SSID of the Wi-Fi network this PC is on, and the name of the adapter joined to it.
        /// </summary>
        public static string GetSSID(out string interfaceName)
        {
            interfaceName = string.Empty;
            string output = Run("netsh", "wlan show interfaces");
            string ssid = string.Empty;
            foreach (string raw in output.Split('\n'))
            {
                int colon = raw.IndexOf(':');
                if (colon < 0)
                    continue;
                string name = raw.Substring(0, colon).Trim();
                string value = raw.Substring(colon + 1).Trim();
                if (name == "Name" && interfaceName.Length == 0)
                    interfaceName = value;
                else if (name == "SSID" && ssid.Length == 0)
                    ssid = value;
            }
            return ssid;
        }

        /// <summary>
        /// True when a hosted network or mobile hotspot of another program is running.
        /// </summary>
        public static bool CheckOtherHotSpotIsOpen()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    && (n.Description.IndexOf("Hosted Network Virtual Adapter", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.Description.IndexOf("Wi-Fi Direct Virtual Adapter", StringComparison.OrdinalIgnoreCase) >= 0)
                    && GetIPv4(n) != string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        public static string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        public static string GetAppVersion()
        {
            return GetAppExeVersion().ToString();
        }

        public static Version GetAppExeVersion()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(EvritraBusiness).Assembly;
            return entry.GetName().Version;
        }

        public static bool IsDeepWindowsTheme()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object light = key?.GetValue("AppsUseLightTheme");
                    return light is int && (int)light == 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        public static bool IsDesignMode(DependencyObject element)
        {
            return System.ComponentModel.DesignerProperties.GetIsInDesignMode(element);
        }

        /// <summary>
        /// The picture of a phone brand, from the program's Images/Phone folder.
        /// </summary>
        public static object GetIconPath(string phoneType)
        {
            string name = string.IsNullOrEmpty(phoneType) ? "default" : phoneType.Trim().ToLowerInvariant();
            try
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/Phone/" + name + ".png"));
            }
            catch (Exception)
            {
                // a brand with no icon of its own
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/Phone/default.png"));
            }
        }

        /// <summary>
        /// Opens help (1), the user agreement (2) or the privacy policy (3); the addresses are the
        /// helpurl, agreementurl and privacyurl keys of config.ini.
        /// </summary>
        public static void OpenUrlOnDefaultbrowser(int page)
        {
            string key = page == 1 ? "helpurl" : page == 2 ? "agreementurl" : page == 3 ? "privacyurl" : string.Empty;
            OpenUrlOnDefaultbrowser(key);
        }

        /// <summary>
        /// Opens the address stored under <paramref name="key"/> in config.ini, or the key itself
        /// when it is an address.
        /// </summary>
        public static void OpenUrlOnDefaultbrowser(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
            string url = key.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? key : GetConfigByKey("ZalreFen", key);
            if (string.IsNullOrEmpty(url))
            {
                _logger.Warn("no address for " + key);
                return;
            }
            OpenFile(url);
        }

        #endregion

        #region paths and files

        public static string PathForProgramData()
        {
            return FolderPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalreFen");
        }

        public static string PathForLog()
        {
            return FolderPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen", "log");
        }

        public static string PathForDeviceInfo()
        {
            return FolderPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen", "DeviceInfo");
        }

        private static string FolderPath(params string[] parts)
        {
            return Path.Combine(parts) + Path.DirectorySeparatorChar;
        }

        public static void MakeSurePath(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "create " + path);
            }
        }

        /// <summary>
        /// True when files can be written in <paramref name="dir"/>.
        /// </summary>
        public static bool IsDirectoryAccessed(string dir)
        {
            try
            {
                string probe = Path.Combine(dir, "." + Guid.NewGuid().ToString("N"));
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The folder received files are saved in.
        /// </summary>
        public static string GetLocalStorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZalreFen");
            MakeSurePath(dir);
            return dir;
        }

        public static string GetLocalStorePath(string fileName)
        {
            return GetLocalStorePath(GetLocalStorePath(), fileName);
        }

        /// <summary>
        /// A free file name in <paramref name="dir"/> for <paramref name="fileName"/>: the name
        /// itself, or name(1).ext, name(2).ext, ... when it is taken.
        /// </summary>
        public static string GetLocalStorePath(string dir, string fileName)
        {
            return FreeName(Path.Combine(dir ?? string.Empty, Path.GetFileName(fileName ?? string.Empty)));
        }

        private static string FreeName(string path)
        {
            if (!File.Exists(path))
                return path;
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = Path.Combine(dir, stem + "(" + i + ")" + ext);
                if (!File.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Renames a finished "x.temp" file to "x" (or a free name beside it); returns the new
        /// name, or empty when the rename failed.
        /// </summary>
        public static string FileRecoveryTempFile(string tempFile)
        {
            try
            {
                if (string.IsNullOrEmpty(tempFile) || !tempFile.EndsWith(".temp") || !File.Exists(tempFile))
                    return string.Empty;
                string target = FreeName(tempFile.Substring(0, tempFile.Length - ".temp".Length));
                File.Move(tempFile, target);
                return target;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "recover " + tempFile);
                return string.Empty;
            }
        }

        public static void ModifyFileReadOnly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    FileAttributes attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Opens a file or address with its default program.
        /// </summary>
        public static void OpenFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "open " + path);
            }
        }

        public static long GetFileSize(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return 0;
            }
        }

        /// <summary>
        /// Lowercase hex md5 of the file; empty when it is missing.
        /// </summary>
        public static string GetMd5FromFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return string.Empty;
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(path))
                    return ToHex(md5.ComputeHash(fs));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// One md5 over the contents of all the files, in order.
        /// </summary>
        public static string GetMd5FromFiles(List<PacketFile> files)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] buffer = new byte[81920];
                    foreach (PacketFile f in files)
                    {
                        if (string.IsNullOrEmpty(f.FileFullPath) || !File.Exists(f.FileFullPath))
                            continue;
                        using (FileStream fs = File.OpenRead(f.FileFullPath))
                        {
                            int n;
                            while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
                                md5.TransformBlock(buffer, 0, n, null, 0);
                        }
                    }
                    md5.TransformFinalBlock(new byte[0], 0, 0);
                    return ToHex(md5.Hash);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        #endregion

        #region thumbnails

        public static string WriteTempThumb(byte[] data)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ZalreFen");
            MakeSurePath(dir);
            string file = Path.Combine(dir, "thumb_" + Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllBytes(file, data ?? new byte[0]);
            return file;
        }

        /// <summary>
        /// Writes a base64 picture to a temporary file; returns its name, or empty.
        /// </summary>
        public static string ConvertBaseb4ToThumb(this string base64)
        {
            try
            {
                return string.IsNullOrEmpty(base64) ? string.Empty : WriteTempThumb(Convert.FromBase64String(base64));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "thumbnail");
                return string.Empty;
            }
        }

        /// <summary>
        /// The shell's thumbnail of a file, saved as a temporary picture; empty when the shell has
        /// none. With <paramref name="isDelete"/> the picture made by the previous call is removed.
        /// </summary>
        public static string GetFileThumbnilFile(string file, bool isDelete)
        {
            if (isDelete && !string.IsNullOrEmpty(_lastThumbnail))
            {
                try { File.Delete(_lastThumbnail); } catch (Exception ex) { _logger.Error(ex); }
                _lastThumbnail = null;
            }
            IntPtr hbitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                IShellItemImageFactory factory;
                if (SHCreateItemFromParsingName(file, IntPtr.Zero, ref iid, out factory) != 0 || factory == null)
                    return string.Empty;
                if (factory.GetImage(new SIZE { cx = 96, cy = 96 }, 0, out hbitmap) != 0)
                    return string.Empty;
                string dir = Path.Combine(Path.GetTempPath(), "ZalreFen");
                MakeSurePath(dir);
                string png = Path.Combine(dir, "icon_" + Guid.NewGuid().ToString("N") + ".png");
                using (System.Drawing.Image img = System.Drawing.Image.FromHbitmap(hbitmap))
                    img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                _lastThumbnail = png;
                return png;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "thumbnail of " + file);
                return string.Empty;
            }
            finally
            {
                if (hbitmap != IntPtr.Zero)
                    DeleteObject(hbitmap);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(SIZE size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory item);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #endregion

        #region packages

        public static PackageBase PacketLoadFile(string file, bool withThumbnail)
        {
            return PacketLoadFiles(new[] { file }, withThumbnail);
        }

        /// <summary>
        /// One file gives a PacketFile (with the shell thumbnail as its icon when asked), several
        /// files a PacketMultiFile; folders add the files under them. Null when no file exists.
        /// </summary>
        public static PackageBase PacketLoadFiles(string[] files, bool withThumbnail)
        {
            List<string> all = new List<string>();
            foreach (string f in files ?? new string[0])
            {
                if (File.Exists(f))
                    all.Add(f);
                else if (Directory.Exists(f))
                    all.AddRange(Directory.GetFiles(f, "*", SearchOption.AllDirectories));
            }
            if (all.Count == 0)
            {
                _logger.Warn("no file to send");
                return null;
            }
            if (all.Count == 1)
            {
                PacketFile pf = LoadFile(all[0]);
                if (withThumbnail)
                    pf.ICO = GetFileThumbnilFile(all[0], false);
                return pf;
            }
            PacketMultiFile multi = new PacketMultiFile(all.Count) { PackageId = Guid.NewGuid() };
            foreach (string f in all)
                multi.InnerFiles.Add(LoadFile(f));
            multi.Size = multi.InnerFiles.Sum(f => f.FileSize);
            return multi;
        }

        private static PacketFile LoadFile(string path)
        {
            long size = GetFileSize(path);
            return new PacketFile
            {
                PackageId = Guid.NewGuid(),
                Name = Path.GetFileName(path),
                FileFullPath = path,
                OriginalPath = path,
                FileSize = size,
                Size = size
            };
        }

        /// <summary>
        /// Files of a USB copy: source and target path and size of each; the name is taken from
        /// <paramref name="files"/> or, without it, from the source path. A copy from the phone
        /// names no local files: its file on this PC is the target.
        /// </summary>
        public static PackageBase USBPacketLoadFiles(string[] files, string[] oPath, string[] dPath, long[] fileSize, bool single)
        {
            int count = oPath == null ? 0 : oPath.Length;
            List<PacketFile> list = new List<PacketFile>();
            for (int i = 0; i < count; i++)
            {
                string name = files != null && i < files.Length && !string.IsNullOrEmpty(files[i]) ? Path.GetFileName(files[i]) : Path.GetFileName(oPath[i]);
                long size = fileSize != null && i < fileSize.Length ? fileSize[i] : 0;
                list.Add(new PacketFile
                {
                    PackageId = Guid.NewGuid(),
                    Name = name,
                    FileFullPath = files == null && dPath != null && i < dPath.Length ? dPath[i] : null,
                    OriginalPath = oPath[i],
                    DestinationPath = dPath != null && i < dPath.Length ? dPath[i] : null,
                    FileSize = size,
                    Size = size
                });
            }
            if (list.Count == 0)
                return null;
            if (single || list.Count == 1)
                return list[0];
            PacketMultiFile multi = new PacketMultiFile(list.Count) { PackageId = Guid.NewGuid() };
            multi.InnerFiles.AddRange(list);
            multi.Size = list.Sum(f => f.FileSize);
            return multi;
        }

        #endregion

        #region text and bytes

        public static string GenerateShortUuid()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string GenerateShortUuidNumber()
        {
            lock (_random)
                return _random.Next(10000000, 100000000).ToString();
        }

        /// <summary>
        /// The PC-to-phone file header of the Wi-Fi file channel, read back by ChannelHandler.
        /// </summary>
        public static string GetPhoneSpaceName(string uuid, string fileName, long size, int index, int total)
        {
            Newtonsoft.Json.Linq.JObject job = new Newtonsoft.Json.Linq.JObject();
            job["uuid"] = uuid;
            job["filename"] = fileName;
            job["name"] = GetDeviceName();
            job["filesize"] = size;
            job["index"] = index;
            job["total"] = total;
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string StringCut(string text, int length)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return text.Length <= length ? text : text.Substring(0, length) + "...";
        }

        public static byte[] GetBase64Btye(string base64)
        {
            return string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64);
        }

        public static string GetBase64FromBS(byte[] data)
        {
            return data == null ? string.Empty : Convert.ToBase64String(data);
        }

        /// <summary>
        /// Number of bytes from <paramref name="offset"/> up to the first zero byte or the end;
        /// -1 when the offset lies past the end.
        /// </summary>
        public static int GetZeroByteLength(this byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset > data.Length)
                return -1;
            int i = offset;
            while (i < data.Length && data[i] != 0)
                i++;
            return i - offset;
        }

        #endregion

        private static string GetIPv4(NetworkInterface nic)
        {
            UnicastIPAddressInformation ip = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? string.Empty : ip.Address.ToString();
        }

        private static string FormatMac(byte[] bytes)
        {
            return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

        private static string FormatMac(ulong addr)
        {
            byte[] bytes = new byte[6];
            for (int i = 5; i >= 0; i--)
            {
                bytes[i] = (byte)(addr & 0xff);
                addr >>= 8;
            }
            return FormatMac(bytes);
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Standard output of a program, or empty when it cannot run.
        /// </summary>
        internal static string Run(string file, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("run " + file + " " + arguments + ": " + ex.Message);
                return string.Empty;
            }
        }
    }
}
