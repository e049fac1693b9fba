using System;
using System.IO;
using System.Net;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// One stand-in AutoCAD session for all tests: the plug-in loaded (Initialize), a drawing opened, the
    /// licence URLs pointed at the refusing licence stand-in on 127.0.0.1.
    /// </summary>
    public sealed class HostSession
    {
        public HostSession()
        {
            // The session's own settings folders, so test runs never share state files.
            string home = Path.Combine(Path.GetTempPath(), "valmeTia.Tests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            int port = StandIn.RefusingLicenceServer.Start(0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            StandIn.Host.In = new StringReader("");
            StandIn.Host.Out = new StringWriter();
            StandIn.Host.LoadPlugin(typeof(_valmeTia.Initialization).Assembly);
            StandIn.Host.OpenDrawing();
        }

        /// <summary>Shows a form the way its licensed command would (modeless), then types the lines: the tests begin behind the licence gate.</summary>
        public static string Behind(System.Windows.Forms.Form form, params string[] lines)
        {
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
            return Type(lines);
        }

        /// <summary>Types the lines into the host (commands, answers, form actions) and returns what it printed.</summary>
        public static string Type(params string[] lines)
        {
            var output = new StringWriter();
            StandIn.Host.Out = output;
            StandIn.Host.In = new StringReader(string.Join("\n", lines) + "\n");
            string line;
            while ((line = StandIn.Host.In.ReadLine()) != null) StandIn.Host.Execute(line);
            return output.ToString();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostSession> { }
}
