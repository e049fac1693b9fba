using Autodesk.AutoCAD.ApplicationServices;

namespace _valmeTia.Diagnostics
{
    /// <summary>Writes a pipe–manhole connection trace to the command line when the caller enables it.</summary>
    internal static class ConnectionPairDiagnostics
    {
        internal static void WriteFlow(bool enabled, string source, string targetHandle, string message)
        {
            if (!enabled) return;
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\n[" + source + (string.IsNullOrEmpty(targetHandle) ? "" : " " + targetHandle) + "] " + message);
        }
    }
}
