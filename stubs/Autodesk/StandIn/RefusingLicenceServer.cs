// Stand-in for the licence servers the plug-in calls (the legacy licence page and the LicenseV2 server): it runs on
// 127.0.0.1 and ALWAYS refuses. The host's proxy setting (acadhost.exe.config, defaultProxy) points the plug-in's
// licence URLs at it. Every request, CONNECT included, gets 403 with "ok=0", "allow=0".
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public static class RefusingLicenceServer
    {
        private static TcpListener _listener;
        public static int Requests;

        /// <summary>Starts listening (port 0: a free port) and returns the port.</summary>
        public static int Start(int port)
        {
            if (_listener == null)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                var t = new Thread(Loop) { IsBackground = true, Name = "licence stand-in" };
                t.Start();
            }
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        private static void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        private static void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    var stream = c.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line; int length = 0;
                    reader.ReadLine();
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out length);
                    if (length > 0) reader.ReadBlock(new char[length], 0, length);
                    Interlocked.Increment(ref Requests);
                    var body = Encoding.UTF8.GetBytes("ok=0\nallow=0\nerror=license refused\n");
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
                catch { }
            }
        }
    }
}
