/*
 * Forwards feature calls to ProtectedSubassemblyRuntime as a feature id plus a method name, and
 * keeps a best-effort diagnostic log. The static API takes either the fixed retaining-wall id or a
 * caller-supplied id. The bridge class forwards one fixed method name per member. The logger
 * builds its file path under local application data, falling back to the temp folder, and swallows
 * every failure, so logging never breaks a caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace _valmeTia
{
    /// <summary>
    /// Public bridge for wrappers and UI calls.
    /// </summary>
    public static class OneE1ProtectedSubassemblyApi
    {
        /// <summary>
        /// Callers choose only the method name. The feature id is fixed here, and nothing is
        /// returned to the caller.
        /// </summary>
        public static void InvokeGeneralRetainingWall(string methodName)
        {
            ProtectedSubassemblyRuntime.InvokeLegacyFeature(
                "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B",
                methodName);
        }

        /// <summary>
        /// Generic invocation API for any protected PKT feature.
        /// </summary>
        public static void InvokeFeature(string featureId, string methodName)
        {
            ProtectedSubassemblyRuntime.InvokeLegacyFeature(featureId, methodName);
        }
    }

    /// <summary>
    /// Class-based bridge for the general retaining wall feature.
    /// </summary>
    public sealed class ProtectedGeneralRetainingWallBridge
    {
        /// <summary>
        /// The string literal, not the member name, decides what is invoked, so renaming a member
        /// changes nothing at runtime.
        /// </summary>
        public void Draw() => ProtectedSubassemblyRuntime.InvokeGeneralRetainingWall("Draw");
        public void GetLogicalNames() => ProtectedSubassemblyRuntime.InvokeGeneralRetainingWall("GetLogicalNames");
        public void GetInputParameters() => ProtectedSubassemblyRuntime.InvokeGeneralRetainingWall("GetInputParameters");
        public void GetOutputParameters() => ProtectedSubassemblyRuntime.InvokeGeneralRetainingWall("GetOutputParameters");
    }

    internal static class ProtectedSubassemblyDiagnostics
    {
        /// <summary>
        /// The path is recomputed on every read. An empty local application data path falls back to
        /// the temp folder.
        /// </summary>
        internal static string LogPath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Path.GetTempPath();
                return Path.Combine(localAppData, "zennorel.NET", "Logs", "ProtectedSubassembly.log");
            }
        }

        internal static void Log(string stage, string detail)
        {
            // Failures creating the folder or appending are swallowed, so a locked or unwritable
            // log never reaches the feature call.
            try
            {
                string path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each row holds a round-trip UTC timestamp, the stage and the detail. A null
                // stage or detail becomes empty, so the separators stay aligned.
                string row = DateTime.UtcNow.ToString("o") + " | " + (stage ?? string.Empty) + " | " + (detail ?? string.Empty) + Environment.NewLine;
                File.AppendAllText(path, row);
            }
            catch { }
        }

        internal static void Log(string stage, Exception ex)
        {
            Log(stage, FormatExceptionChain(ex));
        }


        internal static string FormatExceptionChain(Exception ex)
        {
            if (ex == null) return string.Empty;

            var sb = new System.Text.StringBuilder();
            Exception current = ex;
            int depth = 0;
            // At most 12 exceptions are written, the outer one plus 11 inner ones. For example, a
            // chain of 15 stops after depth 11 and is marked INNER_TRUNCATED.
            while (current != null && depth < 12)
            {
                if (depth > 0) sb.Append(" | INNER[").Append(depth).Append("]=");
                // HResult is printed as eight upper-case hex digits, so -2147024894 becomes
                // 0x80070002.
                sb.Append(current.GetType().FullName)
                  .Append(" HR=0x").Append(current.HResult.ToString("X8"))
                  .Append(" MSG=").Append(Flat(current.Message));

                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    sb.Append(" STACK=").Append(Flat(current.StackTrace).Replace("  at ", " <- at "));
                }

                // Type-load failures carry their causes in LoaderExceptions, so each non-null
                // entry is appended with its index.
                ReflectionTypeLoadException rtle = current as ReflectionTypeLoadException;
                if (rtle != null && rtle.LoaderExceptions != null)
                {
                    for (int i = 0; i < rtle.LoaderExceptions.Length; i++)
                    {
                        Exception loader = rtle.LoaderExceptions[i];
                        if (loader == null) continue;
                        sb.Append(" | LOADER[").Append(i).Append("]=")
                          .Append(loader.GetType().FullName).Append(": ")
                          .Append(Flat(loader.Message));
                    }
                }

                current = current.InnerException;
                depth++;
            }

            if (current != null) sb.Append(" | INNER_TRUNCATED=1");
            return sb.ToString();
        }

        /// <summary>
        /// CR and LF become spaces, so every log row stays on one line.
        /// </summary>
        private static string Flat(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
