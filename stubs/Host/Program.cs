// Stand-in for the AutoCAD program: loads the plug-in (valmeTia.dll, or the path given), calls Initialize, opens a
// drawing, then runs one typed command or form action a line from standard input; prompts take the next lines.
// QUIT or the end of input ends the session (Terminate).
using System;
using System.IO;

namespace AcadHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string plugin = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valmeTia.dll");
            var proxy = System.Net.WebRequest.DefaultWebProxy?.GetProxy(new Uri("http://licensing.example/"));
            // Another host on this machine may hold the port; its licence stand-in refuses just the same.
            if (proxy != null && proxy.IsLoopback)
                try { StandIn.RefusingLicenceServer.Start(proxy.Port); } catch (System.Net.Sockets.SocketException) { }
            StandIn.Host.Print("AutoCAD stand-in host. Loading " + Path.GetFileName(plugin));
            StandIn.Host.LoadPlugin(Path.GetFullPath(plugin));
            StandIn.Host.OpenDrawing();
            StandIn.Host.Run();
            if (proxy != null && proxy.IsLoopback) StandIn.Host.Print("\n[host] licence stand-in refused " + StandIn.RefusingLicenceServer.Requests + " request(s)");
            StandIn.Host.Print("\n");
            return 0;
        }
    }
}
