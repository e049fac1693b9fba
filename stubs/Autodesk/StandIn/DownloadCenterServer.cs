// Stand-in for the download center's server (DownloadCenterApi.aspx): an HTTP server on 127.0.0.1 that serves the
// real files of one folder. Each file is an item: its id is the path under the folder, its category the first
// sub-folder, its size and date those of the file. action=catalog lists them, action=download sends one; both need
// an activation and a session id. Protected content (secureTicket, downloadSecure) needs the vendor's licence
// server and is refused. The client reaches it through the proxy setting (absolute-URI requests) or directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public sealed class DownloadCenterServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _root;
        public int Requests;

        public DownloadCenterServer(string folder, int port = 0)
        {
            _root = Path.GetFullPath(folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "download center stand-in" }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        private void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    var stream = c.GetStream();
                    string requestLine = ReadLine(stream);
                    string line; int length = 0;
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out length);
                    var body = new byte[length];
                    for (int read = 0; read < length;) { int n = stream.Read(body, read, length - read); if (n <= 0) break; read += n; }
                    Interlocked.Increment(ref Requests);
                    int status; string type; byte[] reply;
                    Answer(requestLine, Form(Encoding.UTF8.GetString(body)), out status, out type, out reply);
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: " + type +
                        "\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(reply, 0, reply.Length);
                }
                catch { }
            }
        }

        private void Answer(string requestLine, Dictionary<string, string> form, out int status, out string type, out byte[] reply)
        {
            type = "text/plain; charset=utf-8";
            string[] parts = (requestLine ?? "").Split(' ');
            string path = parts.Length > 1 ? parts[1] : "/";
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri abs)) path = abs.AbsolutePath;
            if (parts[0] != "POST" || !path.EndsWith("/DownloadCenterApi.aspx", StringComparison.OrdinalIgnoreCase))
            { status = 404; reply = Text("ok=0\nerror=not found"); return; }
            if (Get(form, "activationId").Length == 0 || Get(form, "sessionId").Length == 0)
            { status = 401; reply = Text("Canlı lisans oturumu gerekli."); return; }
            string action = Get(form, "action");
            if (action == "catalog") { status = 200; reply = Text(Catalog()); return; }
            if (action == "download")
            {
                string file = Resolve(Get(form, "itemId"));
                if (file == null) { status = 404; reply = Text("İçerik bulunamadı: " + Get(form, "itemId")); return; }
                status = 200; type = "application/octet-stream"; reply = File.ReadAllBytes(file); return;
            }
            if (action == "secureTicket" || action == "downloadSecure")
            { status = 403; reply = Text("ok=0\nerror=Korumalı içerik lisans sunucusunun onayını gerektirir."); return; }
            status = 400; reply = Text("ok=0\nerror=unknown action");
        }

        private string Catalog()
        {
            var sb = new StringBuilder("ok=1\nedition=StandIn\nisLifetime=0\n");
            var files = Directory.Exists(_root) ? Directory.GetFiles(_root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
            sb.Append("catalogCount=").Append(files.Length).Append('\n');
            foreach (string f in files)
            {
                string id = f.Substring(_root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                string category = id.Contains("/") ? id.Substring(0, id.IndexOf('/')) : "Genel";
                var fi = new FileInfo(f);
                string[] fields = { id, category, Path.GetFileNameWithoutExtension(f), "", "", fi.Name,
                    fi.Length.ToString(CultureInfo.InvariantCulture), fi.LastWriteTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    "", "file", "", "ready", "", fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) };
                sb.Append("item=").Append(string.Join("\t", fields.Select(Uri.EscapeDataString))).Append('\n');
            }
            return sb.ToString();
        }

        private string Resolve(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string full = Path.GetFullPath(Path.Combine(_root, id.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full) ? full : null;
        }

        private static Dictionary<string, string> Form(string body)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) d[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string k) => d.TryGetValue(k, out string v) ? v : "";
        private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        private static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }
    }
}
