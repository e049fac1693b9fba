/*
 * Supplies the WebView2 SDK assemblies from resources embedded in this assembly when the runtime
 * cannot find them elsewhere. Register hooks AssemblyResolve once. The handler accepts only the
 * Core and WinForms assemblies with the exact version and public key token, extracts them to a
 * per-user cache after SHA-256 checks, and loads them. PrepareNativeLoader does its work only
 * after that fallback has loaded a managed assembly: it extracts the native loader DLL into the
 * same folder and points CoreWebView2Environment at that folder through reflection. The flags and
 * all extraction share the Gate lock, and the callers catch and log extraction errors rather than
 * propagating them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GdiPoint = System.Drawing.Point;
using Exception = System.Exception;

namespace _valmeTia
{
    internal static class VideoWebView2EmbeddedBootstrap
    {
        /// <summary>
        /// SdkVersion only names the cache folder, while the resolver and native setup compare
        /// against a separately written Version(1, 0, 4129, 50), so changing one means changing the
        /// others.
        /// </summary>
        private const string SdkVersion = "1.0.4129.50";
        private const string ResourcePrefix = "valmeTia.WebView2.";
        private const string Token = "2a8ab48044d2601e";
        private const string Core = "Microsoft.Web.WebView2.Core";
        private const string WinForms = "Microsoft.Web.WebView2.WinForms";
        private const string Loader = "WebView2Loader.dll";
        /// <summary>
        /// The expected SHA-256 digests are uppercase hex and are compared case-insensitively; each
        /// asset is checked against its own digest both before and after it is written to disk.
        /// </summary>
        private const string CoreSha = "958EFDB7F13A6D1F3079756C96956CC96CF713AE46FA085C8B1E7F44316A4F7E";
        private const string WinFormsSha = "A7B8BE525030F19D9E88C6E684BCA053DC7A3B080C31C3D9428F7438E7B6768F";
        private const string LoaderSha = "A9A09232C25805323D4CFB3FC8F545A190A9C8A99C93262EA99D0B88DF99EC90";
        /// <summary>
        /// Gate serializes registration, the flags and cache extraction. Monitor locks are
        /// reentrant, which matters because PrepareNativeLoader holds Gate while calling
        /// EnsureExtractedFile, and that method locks it again.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _registered;
        /// <summary>
        /// This flag is set only after the resolver returns an embedded managed assembly, so the
        /// native loader is redirected only when the SDK came from this fallback.
        /// </summary>
        private static bool _fallbackManagedUsed;
        private static bool _nativePrepared;

        private static string CacheDirectory
        {
            get
            {
                // The folder name combines SdkVersion, "-x64-" and the first 12 characters of
                // LoaderSha, so a different loader digest gets a separate cache folder instead of
                // clashing with stale files.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "valmeTia",
                    "WebView2SDK",
                    SdkVersion + "-x64-" + LoaderSha.Substring(0, 12));
            }
        }

        internal static void Register()
        {
            lock (Gate)
            {
                // This guard prevents a second subscription, which would run the handler twice for
                // each failed load.
                if (_registered)
                    return;
                AppDomain.CurrentDomain.AssemblyResolve += ResolveMissingSdk;
                _registered = true;
            }
        }

        /// <summary>
        /// AssemblyResolve fires only after normal probing fails, so a matching SDK found by normal
        /// probing is used first. Returning null leaves the request to other handlers or to the
        /// load failure.
        /// </summary>
        private static Assembly ResolveMissingSdk(
            object sender,
            ResolveEventArgs args)
        {
            AssemblyName name;
            try
            {
                // A malformed display name makes AssemblyName throw, and such a request is treated
                // as not one of ours.
                name = new AssemblyName(args.Name);
            }
            catch (Exception)
            {
                return null;
            }
            var simpleName = name.Name;
            if (!string.Equals(simpleName, Core, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(simpleName, WinForms, StringComparison.OrdinalIgnoreCase))
                return null;
            // Requests with no version, a different version, or a token other than Token are
            // declined.
            if (name.Version == null || !name.Version.Equals(new Version(1, 0, 4129, 50)) ||
                !string.Equals(ToHex(name.GetPublicKeyToken()), Token,
                    StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                var path = EnsureExtractedFile(simpleName + ".dll");
                var loaded = Assembly.LoadFrom(path);
                // A file whose full identity differs from the requested one is rejected, so the
                // handler never answers a request with a different assembly.
                if (!string.Equals(loaded.FullName, name.FullName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Log("VIDEO WEBVIEW2 EMBED IDENTITY MISMATCH " + simpleName);
                    return null;
                }
                // The flag is written under Gate because PrepareNativeLoader reads it under the
                // same lock.
                lock (Gate) _fallbackManagedUsed = true;
                Log("VIDEO WEBVIEW2 EMBED MANAGED LOADED " + simpleName);
                return loaded;
            }
            catch (Exception ex)
            {
                Log("VIDEO WEBVIEW2 EMBED MANAGED ERROR " + simpleName + " | " +
                    ex.GetType().Name + " | " + ex.Message);
                return null;
            }
        }

        internal static void PrepareNativeLoader()
        {
            lock (Gate)
            {
                // A failed attempt leaves _nativePrepared false, so a later call tries again.
                if (!_fallbackManagedUsed || _nativePrepared)
                    return;
                try
                {
                    // Extracting first ensures the folder exists and holds the verified loader
                    // before its path is handed to the setter.
                    var directory = Path.GetDirectoryName(
                        EnsureExtractedFile(Loader));
                    Assembly core = null;
                    // The first loaded Core with the exact version is used, whichever copy it is.
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var name = assembly.GetName();
                        if (string.Equals(name.Name, Core,
                                StringComparison.OrdinalIgnoreCase) &&
                            name.Version.Equals(new Version(1, 0, 4129, 50)))
                        {
                            core = assembly;
                            break;
                        }
                    }
                    if (core == null)
                        return;
                    var environment = core.GetType(
                        "Microsoft.Web.WebView2.Core.CoreWebView2Environment", false);
                    if (environment == null)
                        return;
                    var setter = environment.GetMethod("SetLoaderDllFolderPath",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(string) }, null);
                    if (setter == null)
                    {
                        Log("VIDEO WEBVIEW2 EMBED NATIVE SETTER MISSING");
                        return;
                    }
                    // Invoke wraps anything the setter throws in TargetInvocationException, and
                    // the first catch unwraps it so the log shows the real error.
                    setter.Invoke(null, new object[] { directory });
                    _nativePrepared = true;
                    Log("VIDEO WEBVIEW2 EMBED NATIVE READY");
                }
                catch (TargetInvocationException ex)
                {
                    var actual = ex.InnerException ?? ex;
                    Log("VIDEO WEBVIEW2 EMBED NATIVE ERROR | " +
                        actual.GetType().Name + " | " + actual.Message);
                }
                catch (Exception ex)
                {
                    Log("VIDEO WEBVIEW2 EMBED NATIVE ERROR | " +
                        ex.GetType().Name + " | " + ex.Message);
                }
            }
        }

        private static string EnsureExtractedFile(string fileName)
        {
            // Only the three known file names map to a digest, and any other name throws before
            // the disk is touched.
            var expectedSha = fileName == "Microsoft.Web.WebView2.Core.dll"
                ? CoreSha
                : fileName == "Microsoft.Web.WebView2.WinForms.dll"
                    ? WinFormsSha
                    : fileName == Loader ? LoaderSha : null;
            if (expectedSha == null)
                throw new InvalidOperationException("Invalid SDK asset");
            lock (Gate)
            {
                var directory = CacheDirectory;
                Directory.CreateDirectory(directory);
                var cached = Path.Combine(directory, fileName);
                // A verified cached copy is reused. A cached file with the wrong contents is not
                // overwritten; it makes extraction fail instead.
                if (HasHash(cached, expectedSha))
                    return cached;
                if (File.Exists(cached))
                    throw new IOException("SDK cache checksum mismatch");

                byte[] bytes;
                using (var resource = typeof(VideoWebView2EmbeddedBootstrap).Assembly
                    .GetManifestResourceStream(ResourcePrefix + fileName))
                {
                    if (resource == null)
                        throw new FileNotFoundException(
                            "SDK embedded resource unavailable: " + fileName);
                    using (var memory = new MemoryStream())
                    {
                        resource.CopyTo(memory);
                        bytes = memory.ToArray();
                    }
                }
                // The resource bytes are verified before anything is written.
                if (!HasHash(bytes, expectedSha))
                    throw new InvalidDataException(
                        "SDK embedded resource checksum mismatch");

                // Writing to a uniquely named temporary file in the same folder and then moving it
                // keeps a partly written file from ever appearing under the cached name.
                var temporary = Path.Combine(directory,
                    "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    if (!HasHash(temporary, expectedSha))
                        throw new IOException(
                            "SDK temporary file checksum mismatch");
                    try
                    {
                        // File.Move throws IOException when the target already exists, for example
                        // when another process created it in the meantime. That case is accepted
                        // only if the existing file has the right digest.
                        File.Move(temporary, cached);
                    }
                    catch (IOException)
                    {
                        if (!HasHash(cached, expectedSha))
                            throw;
                    }
                }
                finally
                {
                    // This removes a leftover temporary file after a failure. Delete errors are
                    // ignored so they cannot replace the exception already in flight.
                    try
                    {
                        if (File.Exists(temporary))
                            File.Delete(temporary);
                    }
                    catch (Exception) { }
                }
                // The final check confirms that the file now under the cached name, whoever wrote
                // it, matches the digest.
                if (!HasHash(cached, expectedSha))
                    throw new IOException(
                        "SDK extracted file checksum mismatch");
                return cached;
            }
        }

        /// <summary>
        /// Any I/O error, such as a locked or unreadable file, counts as a mismatch and returns
        /// false.
        /// </summary>
        private static bool HasHash(string path, string expected)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    return string.Equals(ToHex(sha.ComputeHash(stream)), expected,
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        private static bool HasHash(byte[] bytes, string expected)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return string.Equals(ToHex(sha.ComputeHash(bytes)), expected,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // BitConverter produces dash-separated uppercase pairs; removing the dashes gives hex
            // that matches the digest and token constants.
            return bytes == null ? string.Empty :
                BitConverter.ToString(bytes).Replace("-", "");
        }

        private static void Log(string message)
        {
            try
            {
                // Logging errors are swallowed so diagnostics cannot break assembly resolution or
                // native setup.
                VideoEgitimleriCommands.TryVideoDebugLog(message);
            }
            catch (Exception) { }
        }
    }
}
