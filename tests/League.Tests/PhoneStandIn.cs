// Stands in for the phone of the League link (a device): the phone's HTTPS/WSS server on
// 127.0.0.1. It serves one file at /download?taskId=<id>, greets the PC on /websocket with the
// League handshake ({"type":0,"action":0}) and keeps every frame the PC sends.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;
using ZalreFen.League;

namespace League.Tests
{
    internal sealed class PhoneStandIn : IDisposable
    {
        private readonly HttpServer server;

        public int Port { get; }

        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        public PhoneStandIn(string taskId, byte[] file)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = new HttpServer(IPAddress.Loopback, Port, true);
            using (Stream pfx = typeof(PhoneStandIn).Assembly.GetManifestResourceStream("League.Tests.PhoneCert.pfx"))
            using (var bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                server.SslConfiguration.ServerCertificate = new X509Certificate2(bytes.ToArray());
            }
            server.OnGet += (sender, e) =>
            {
                if (e.Request.QueryString["taskId"] != taskId)
                {
                    e.Response.StatusCode = 404;
                    e.Response.Close();
                    return;
                }
                e.Response.ContentType = "application/zip";
                e.Response.ContentLength64 = file.Length;
                e.Response.Close(file, true);
            };
            server.AddWebSocketService("/websocket", () => new Link(Received));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private class Link : WebSocketBehavior
        {
            private readonly BlockingCollection<string> received;

            public Link(BlockingCollection<string> received)
            {
                this.received = received;
            }

            protected override void OnOpen()
            {
                Send("{\"type\":0,\"action\":0,\"uuid\":\"u9\",\"name\":\"Pad\"}");
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                received.Add(e.Data);
            }
        }
    }
}
