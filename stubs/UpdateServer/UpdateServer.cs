// Stand-in for the upgrader's update server (ZalreFen.Upgrade.exe, 006_LanneLin): answers the
// version check request, serves LanneLin.json and the package file, all computed from the
// version and package file it is given. Listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class UpdateServer : IDisposable
    {
        public const string CheckPath = "/api/v1/micro/cfg/upgrade";
        const string FilesPath = "/lannelin/";

        readonly HttpListener listener = new HttpListener();
        readonly Version version;
        readonly string package;
        readonly string param;
        readonly string notes;

        public int Port { get; }

        /// <summary>The address the upgrader's WebGateCatchUrl setting points at.</summary>
        public string CheckUrl => $"http://127.0.0.1:{Port}{CheckPath}";

        /// <summary>Non-zero: the check answer carries this err_code (its data stays filled in).</summary>
        public int ErrorCode { get; set; }

        public UpdateServer(string version, string package, string param, string notes, int port = 0)
        {
            this.version = new Version(version);
            this.package = Path.GetFullPath(package);
            this.param = param;
            this.notes = notes;
            Port = port != 0 ? port : FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string name = Path.GetFileName(package);
            if (request.HttpMethod == "POST" && path == CheckPath)
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Reply(context, CheckAnswer(body).ToString(), "application/json");
            }
            else if (path == FilesPath + "LanneLin.json")
            {
                byte[] bytes = File.ReadAllBytes(package);
                var info = new JObject
                {
                    { "name", name },
                    { "version", version.ToString() },
                    { "uri", $"http://127.0.0.1:{Port}{FilesPath}{Uri.EscapeDataString(name)}" },
                    { "size", bytes.LongLength },
                    { "md5", Md5Hex(bytes) },
                    { "compulsoryupgrading", false },
                    { "updateinfo", notes },
                    { "param", param }
                };
                Reply(context, info.ToString(), "application/json");
            }
            else if (path == FilesPath + name)
            {
                byte[] bytes = File.ReadAllBytes(package);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = bytes.LongLength;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        /// <summary>{"version":"x.y.z","channel":"..."} → err_code, and data.new when the served version is newer.</summary>
        JObject CheckAnswer(string body)
        {
            Version local;
            try
            {
                local = new Version(JObject.Parse(body)["version"].Value<string>());
            }
            catch (Exception)
            {
                return new JObject { { "err_code", 1 }, { "err_msg", "bad request" } };
            }
            return new JObject
            {
                { "err_code", ErrorCode },
                { "err_msg", ErrorCode == 0 ? "ok" : "refused" },
                { "data", new JObject
                    {
                        { "new", version > local },
                        { "url", $"http://127.0.0.1:{Port}{FilesPath}" },
                        { "version", version.ToString() }
                    }
                }
            };
        }

        static string Md5Hex(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        static void Reply(HttpListenerContext context, string text, string type)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>UpdateServer.exe port version package [param] [notes]</summary>
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe port version package [param] [notes]");
                return 2;
            }
            var server = new UpdateServer(args[1], args[2], args.Length > 3 ? args[3] : "",
                args.Length > 4 ? args[4].Replace("\\n", "\n") : "", int.Parse(args[0]));
            Console.WriteLine($"WebGateCatchUrl = {server.CheckUrl}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
