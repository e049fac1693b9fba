// Map 3D's commands that the plug-in drives (-MAPIMPORT, ADERSHEET): plain stand-ins. Map's import engine and
// rubber-sheeting are not rebuilt; each command takes its answers in the order Map asks for them and reports
// what it was given.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace StandIn
{
    public static class MapCommands
    {
        /// <summary>-MAPIMPORT: format, file, then options up to Import, then up to Proceed.</summary>
        [CommandMethod("MAPIMPORT")]
        public static void MapImport()
        {
            string format = Host.ReadInput("Enter format:");
            string file = Host.ReadInput("Enter file name:");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new FileNotFoundException("MAPIMPORT: file not found", file);
            var options = new List<string>();
            string a;
            while ((a = Host.ReadInput("Select option [Layer/Coordinate/Proceed/Import]:")) != null && a.Trim().TrimStart('_').ToUpperInvariant() != "IMPORT") options.Add(a.Trim());
            while ((a = Host.ReadInput("[Proceed]:")) != null && a.Trim().TrimStart('_').ToUpperInvariant() != "PROCEED") options.Add(a.Trim());
            Host.Print("\n[Map] MAPIMPORT " + format + " " + Path.GetFileName(file) + " (" + string.Join(" ", options) + ")");
        }

        /// <summary>ADERSHEET: source/target point pairs up to an empty answer.</summary>
        [CommandMethod("ADERSHEET")]
        public static void Adersheet()
        {
            int n = 0;
            string a;
            while (!string.IsNullOrWhiteSpace(a = Host.ReadInput("Specify source point:")))
            {
                string b = Host.ReadInput("Specify destination point:");
                if (string.IsNullOrWhiteSpace(b)) break;
                n++;
            }
            Host.Print("\n[Map] ADERSHEET: " + n + " point pairs");
        }
    }
}
