/*
 * Prepares and runs license-gated subassembly features from an installed, encrypted package.
 * TryPrepareFeatureNow checks the entitlement and loads the installed content. It decrypts that
 * content to a temporary source PKT, then tries the CoreWF route first. That route copies the PKT
 * into the feature root and writes a DPAPI-protected guard holding the PKT's SHA-256 and the
 * installation fingerprint. If that route declines, it falls back to the legacy route, which
 * extracts the package DLLs, copies this assembly as the bridge and writes a five-line record. At
 * run time, ValidateCoreWfGuardBindingOrThrow recomputes and compares the guard, and
 * InvokeLegacyFeature reads the record's wrapper path and type and reaches them by reflection
 * after the gate. The health and diagnostic methods only check which of these files exist, and the
 * record's line order is shared between its writer and every reader.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using _valmeTia.LicenseV2;

namespace _valmeTia
{
    /// <summary>
    /// The runtime of the protected subassemblies. Every feature lives in its own folder
    /// (ProtectedFeatureRuntimeCore.GetStableRuntimeRoot): either a CoreWF runtime PKT bound to this device by a
    /// DPAPI guard file (Civil 2024 and later, XAML packages), or the legacy DLL of the package reached through
    /// this plug-in's bridge class (Civil 2020-2023). Nothing runs without the feature's entitlement.
    /// </summary>
    internal static class ProtectedSubassemblyRuntime
    {
        /// <summary>
        /// TryPrepareNow, InvokeGeneralRetainingWall and the diagnostics use this id as their
        /// feature, and it is the only id PrepareLegacyBridgeFromSourcePkt accepts.
        /// </summary>
        internal const string GeneralWallFeatureId = "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B";
        /// <summary>
        /// This record lives in the feature's stable runtime root and has five lines in a fixed
        /// order: bridge DLL path, bridge type, original wrapper type, SAC version, wrapper DLL
        /// path. The readers use indexes 0, 2 and 4, so the order must not change.
        /// </summary>
        private const string BridgeRecordName = "legacy-bridge.txt";

        /// <summary>
        /// Filled only when TryPrepareCoreWfFromSourcePkt succeeds. Its values are returned to the
        /// caller, not stored; only the PKT and guard files persist.
        /// </summary>
        internal sealed class CoreWfRuntimeInfo
        {
            public string InstallationFingerprint { get; set; }
            public string RuntimePktPath { get; set; }
            public string SacVersion { get; set; }
            public string ClassName { get; set; }
        }

        /// <summary>
        /// Each property becomes one line of the bridge record, and the extracted wrapper DLL path
        /// is added as the fifth line.
        /// </summary>
        internal sealed class LegacyBridgeInfo
        {
            public string BridgeAssemblyPath { get; set; }
            public string BridgeTypeName { get; set; }
            public string OriginalWrapperTypeName { get; set; }
            public string SacVersion { get; set; }
        }

        /// <summary>The feature id as a file-name key: letters and digits kept, every other character '_'.</summary>
        internal static string GetFeatureFileKey(string featureId)
        {
            // Null, empty or blank ids are rejected before any path is built. After trimming, each
            // non-letter, non-digit becomes '_', so "ab-c d" gives "ab_c_d". Two ids that differ
            // only in punctuation map to the same key and therefore to the same files.
            if (string.IsNullOrWhiteSpace(featureId)) throw new ArgumentException("featureId bos olamaz.", "featureId");
            return new string(featureId.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        internal static string GetRuntimePktPath(string featureId)
        {
            // The guard path is built by appending to this path, so the guard always sits beside
            // the PKT in the same folder.
            return Path.Combine(ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(featureId), GetFeatureFileKey(featureId) + ".pkt");
        }

        private static string GetLegacyBridgePath(string featureId)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // If no local application data folder is reported, the temp folder is used, so the
            // bridge path is always non-empty but may change between machines or users.
            if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
            // This path is separate from the stable runtime root; IsPreferredLegacyBridgePath
            // compares against exactly this location.
            return Path.Combine(local, "zennorel.NET", "ProtectedTools", "LegacyBridges", GetFeatureFileKey(featureId), "valmeTia.dll");
        }

        private static string GetGuardPath(string featureId)
        {
            // For example, "X.pkt" gets the guard file "X.pkt.guard.dpapi" next to it.
            return GetRuntimePktPath(featureId) + ".guard.dpapi";
        }

        internal static bool TryGetRuntimeEntitlement(string featureId, out SecureEntitlementProof proof, out string reason)
        {
            return ProtectedFeatureRuntimeCore.TryGetEntitlement(featureId, out proof, out reason);
        }

        internal static bool TryPrepareNow(out string message)
        {
            return TryPrepareFeatureNow(GeneralWallFeatureId, out message);
        }

        /// <summary>Prepares the feature's runtime from its installed content (entitlement first).</summary>
        internal static bool TryPrepareFeatureNow(string featureId, out string message)
        {
            // Every exception below, including the legacy route's NotSupportedException, is turned
            // into false with a message and a log entry, so callers never see a throw.
            try
            {
                SecureEntitlementProof proof;
                string reason;
                // The entitlement is checked before any content is read, and the same proof is
                // then used to decrypt the package.
                if (!TryGetRuntimeEntitlement(featureId, out proof, out reason))
                {
                    message = "Lisans doğrulanamadı: " + reason;
                    return false;
                }
                InstalledProtectedContent content;
                if (!ProtectedContentStore.TryLoad(featureId, out content, out reason))
                {
                    message = "Korumalı içerik kurulu değil: " + reason + " Önce 1E1_DOWNLOADS üzerinden kurun.";
                    return false;
                }
                // The decrypted source PKT is temporary; the finally below removes it whichever
                // route is taken or if one throws.
                string sourcePkt = ProtectedPktPackage.DecryptInstalledToRuntimePkt(content.PayloadPath, content.Ticket, content.OriginalFileName, featureId, proof);
                try
                {
                    CoreWfRuntimeInfo info;
                    // CoreWF is tried first. If it returns false (no XAML, no DotNetClass, or no
                    // entitlement), its reason is dropped and the legacy route is tried instead.
                    if (TryPrepareCoreWfFromSourcePkt(sourcePkt, featureId, out info, out reason))
                    {
                        message = "CoreWF runtime hazır: " + info.RuntimePktPath;
                        return true;
                    }
                    // The legacy route throws for any feature other than GeneralWallFeatureId, and
                    // the outer catch turns that into a failure message.
                    LegacyBridgeInfo legacy = PrepareLegacyBridgeFromSourcePkt(sourcePkt, featureId);
                    message = "Legacy runtime hazır: " + legacy.OriginalWrapperTypeName;
                    return true;
                }
                finally
                {
                    // A failed delete is ignored so that it cannot hide the result of the
                    // preparation.
                    try { File.Delete(sourcePkt); } catch { }
                }
            }
            catch (Exception ex)
            {
                message = ex.GetType().Name + ": " + ex.Message;
                ProtectedSubassemblyDiagnostics.Log("RUNTIME_PREPARE_FAIL", "feature=" + featureId + "; " + ex.Message);
                return false;
            }
        }

        /// <summary>Installed runtime files present: the CoreWF PKT with its guard, or the legacy bridge record.</summary>
        internal static bool TryGetInstalledRuntimeHealth(string featureId, out string message)
        {
            // This only checks that the files exist. Whether the guard really matches the PKT is
            // checked by ValidateCoreWfGuardBindingOrThrow.
            string pkt = GetRuntimePktPath(featureId);
            if (File.Exists(pkt) && File.Exists(GetGuardPath(featureId)))
            {
                message = "CoreWF runtime PKT hazır.";
                return true;
            }
            string record = Path.Combine(ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(featureId), BridgeRecordName);
            string[] legacy = File.Exists(record) ? File.ReadAllLines(record) : new string[0];
            if (legacy.Length >= 5 && File.Exists(legacy[0]) && File.Exists(legacy[4]))
            {
                message = "Legacy runtime hazır.";
                return true;
            }
            // When the PKT exists but its guard does not, a separate message names the missing
            // device binding.
            message = File.Exists(pkt)
                ? "Runtime PKT cihaz bağı (guard) eksik. Onar / Kur ile yeniden hazırlayın."
                : "Çalışma dosyaları (runtime PKT) eksik. Onar / Kur ile yeniden hazırlayın.";
            return false;
        }

        /// <summary>The legacy DLL subassemblies need Civil's ProxyDllTemplate.tpl.</summary>
        internal static bool TryLegacyRuntimeAvailability(bool logDetails, out string message)
        {
            // A null result means no template was found under the host folder.
            string template = FindProxyTemplate();
            message = template == null
                ? "Bu Civil sürümü için gerekli legacy SAC runtime bileşeni (ProxyDllTemplate.tpl) bulunamadı."
                : "Legacy SAC runtime hazır: " + template;
            // The message is logged only when logDetails is set; the result is the same either
            // way.
            if (logDetails) ProtectedSubassemblyDiagnostics.Log("LEGACY_RUNTIME_CHECK", message);
            return template != null;
        }

        internal static bool TryLegacyInstallPreflight(string runtimePkt, out string message)
        {
            // When the template is missing, the availability message is returned unchanged as the
            // failure reason.
            if (!TryLegacyRuntimeAvailability(false, out message)) return false;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(runtimePkt))
                {
                    // Entry names are matched at any depth inside the archive, case-insensitively.
                    if (!zip.Entries.Any(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    {
                        message = "Legacy paket içinde subassembly DLL'i yok.";
                        return false;
                    }
                    if (ReadDotNetClass(zip) == null)
                    {
                        message = "Legacy paket ATC içinde DotNetClass bulunamadı.";
                        return false;
                    }
                }
                message = "Legacy paket kuruluma hazır.";
                return true;
            }
            catch (Exception ex)
            {
                // A missing file, a file that is not a zip, or malformed ATC XML all end up here
                // as false.
                message = "Legacy paket okunamadı: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A package with XAML activities becomes this device's runtime PKT: copied to the feature folder, with a
        /// DPAPI guard that binds its SHA-256 to the installation fingerprint. False (with the reason) otherwise.
        /// </summary>
        internal static bool TryPrepareCoreWfFromSourcePkt(string sourcePkt, string featureId, out CoreWfRuntimeInfo info, out string reason)
        {
            // info stays null on every false return.
            info = null;
            string className, assembly, version;
            // The archive is read and closed before the entitlement check and before the copy, so
            // the source file is not held open during File.Copy.
            using (ZipArchive zip = ZipFile.OpenRead(sourcePkt))
            {
                if (!zip.Entries.Any(e => e.FullName.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
                {
                    reason = "Kaynak PKT CoreWF (XAML) içermiyor.";
                    return false;
                }
                XElement dotNetClass = ReadDotNetClass(zip);
                if (dotNetClass == null) { reason = "Kaynak PKT ATC içinde DotNetClass bulunamadı."; return false; }
                className = dotNetClass.Value.Trim();
                // The Assembly attribute is used only in the log line below.
                assembly = (string)dotNetClass.Attribute("Assembly") ?? string.Empty;
                version = ReadSacVersion(zip);
            }
            SecureEntitlementProof proof;
            // The proof is needed for both the fingerprint and the guard entropy; if it cannot be
            // obtained, false is returned with the entitlement reason.
            if (!TryGetRuntimeEntitlement(featureId, out proof, out reason)) return false;

            string pkt = GetRuntimePktPath(featureId);
            Directory.CreateDirectory(Path.GetDirectoryName(pkt));
            // Any earlier runtime PKT is overwritten, so an old guard no longer matches it until
            // it is rewritten on the next lines.
            File.Copy(sourcePkt, pkt, true);
            string fingerprint = ProtectedFeatureRuntimeCore.BuildInstallationFingerprint(featureId, proof);
            // The guard text is the uppercase hex SHA-256 of the copied PKT, then '|', then the
            // fingerprint. It is computed from the copy, which is the file that validation later
            // hashes.
            byte[] guard = Encoding.UTF8.GetBytes(Sha256File(pkt) + "|" + fingerprint);
            // CurrentUser scope, together with entropy built from the ticket's activation id and
            // device key hash, means only the same Windows user with the same ticket values can
            // unprotect the guard.
            File.WriteAllBytes(GetGuardPath(featureId), ProtectedData.Protect(guard, GuardEntropy(featureId, proof), DataProtectionScope.CurrentUser));
            info = new CoreWfRuntimeInfo { InstallationFingerprint = fingerprint, RuntimePktPath = pkt, SacVersion = version, ClassName = className };
            reason = string.Empty;
            ProtectedSubassemblyDiagnostics.Log("COREWF_PREPARED", "feature=" + featureId + "; pkt=" + pkt + "; class=" + className + "; source=" + assembly);
            return true;
        }

        /// <summary>The runtime PKT must be the one the guard was written for, on this device and activation.</summary>
        internal static void ValidateCoreWfGuardBindingOrThrow(string featureId, SecureEntitlementProof proof)
        {
            string pkt = GetRuntimePktPath(featureId);
            string guardPath = GetGuardPath(featureId);
            if (!File.Exists(pkt) || !File.Exists(guardPath))
                throw new UnauthorizedAccessException("1E1 runtime PKT veya cihaz bağı bulunamadı [" + featureId + "].");
            // The expected value is recomputed from the current PKT, so changing any byte of the
            // file, or a different fingerprint, makes the comparison fail.
            string expected = Sha256File(pkt) + "|" + ProtectedFeatureRuntimeCore.BuildInstallationFingerprint(featureId, proof);
            string stored;
            try { stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(guardPath), GuardEntropy(featureId, proof), DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { stored = string.Empty; }
            if (!string.Equals(stored, expected, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("1E1 runtime PKT bu cihaza/lisansa bağlı değil [" + featureId + "].");
        }

        /// <summary>
        /// Legacy (DLL) packages: the package DLLs go to the feature folder and the palette tool points at this
        /// plug-in's bridge class, which calls the original wrapper through InvokeLegacyFeature.
        /// </summary>
        internal static LegacyBridgeInfo PrepareLegacyBridgeFromSourcePkt(string sourcePkt, string featureId)
        {
            // The id comparison is case-insensitive; no other feature has a bridge class.
            if (!string.Equals(featureId, GeneralWallFeatureId, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Bu korumalı içerik için legacy köprü sınıfı yok: " + featureId);
            string root = ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(featureId);
            Directory.CreateDirectory(root);
            // The palette loads the bridge from the approved LegacyBridges folder: a copy of this plug-in, whose bridge
            // class runs the feature through the runtime after the entitlement check.
            string bridge = GetLegacyBridgePath(featureId);
            Directory.CreateDirectory(Path.GetDirectoryName(bridge));
            // The currently loaded assembly file is copied to the bridge path, overwriting any
            // earlier copy.
            File.Copy(typeof(ProtectedSubassemblyRuntime).Assembly.Location, bridge, true);
            var info = new LegacyBridgeInfo
            {
                BridgeAssemblyPath = bridge,
                BridgeTypeName = ProtectedSubassemblyShellPackage.GeneralWallLegacyBridgeClass
            };
            string wrapperAssembly = null;
            using (ZipArchive zip = ZipFile.OpenRead(sourcePkt))
            {
                XElement dotNetClass = ReadDotNetClass(zip);
                if (dotNetClass == null) throw new InvalidOperationException("Kaynak PKT ATC içinde DotNetClass bulunamadı.");
                info.OriginalWrapperTypeName = dotNetClass.Value.Trim();
                info.SacVersion = ReadSacVersion(zip);
                // Only the file-name part of the Assembly attribute is kept, after turning
                // backslashes into slashes, so "bin\Foo.dll" becomes "Foo.dll".
                string assemblyName = Path.GetFileName(((string)dotNetClass.Attribute("Assembly") ?? string.Empty).Replace('\\', '/'));
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                {
                    // Folder structure inside the archive is flattened, so DLLs with the same file
                    // name in different folders overwrite each other and the last one extracted
                    // wins.
                    string target = Path.Combine(root, Path.GetFileName(entry.FullName));
                    entry.ExtractToFile(target, true);
                    // The first DLL is taken as the wrapper unless a later DLL's name matches the
                    // Assembly attribute. For example, with entries A.dll and Foo.dll and the
                    // attribute "Foo.dll", Foo.dll is chosen; with no match, A.dll is kept.
                    if (wrapperAssembly == null || string.Equals(Path.GetFileName(target), assemblyName, StringComparison.OrdinalIgnoreCase))
                        wrapperAssembly = target;
                }
            }
            // Any failure before this point leaves the earlier record, if there is one, untouched.
            if (wrapperAssembly == null) throw new InvalidOperationException("Legacy paket içinde subassembly DLL'i yok.");
            // The record is written last, and its line order is the one
            // TryGetInstalledRuntimeHealth and InvokeLegacyFeature index into.
            File.WriteAllLines(Path.Combine(root, BridgeRecordName), new[]
            {
                info.BridgeAssemblyPath, info.BridgeTypeName, info.OriginalWrapperTypeName, info.SacVersion, wrapperAssembly
            });
            return info;
        }

        internal static bool IsPreferredLegacyBridgePath(string assemblyPath, string featureId)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath)) return false;
            try
            {
                // Both paths are normalised to full paths and compared case-insensitively. An
                // invalid path makes GetFullPath throw, which is reported as false.
                return string.Equals(Path.GetFullPath(assemblyPath), Path.GetFullPath(GetLegacyBridgePath(featureId)), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static void InvokeGeneralRetainingWall(string methodName)
        {
            InvokeLegacyFeature(GeneralWallFeatureId, methodName);
        }

        /// <summary>
        /// Runs one method of the feature's original wrapper inside a secure feature context: the entitlement is
        /// demanded first and checked again right before the wrapper runs.
        /// </summary>
        internal static void InvokeLegacyFeature(string featureId, string methodName)
        {
            SecureFeatureExecutionContext context;
            // Only an InvalidOperationException from the gate is logged before being rethrown; any
            // other exception passes through without a log entry.
            try { context = SecureFeatureGate.Begin(featureId, false); }
            catch (InvalidOperationException ex)
            {
                ProtectedSubassemblyDiagnostics.Log("LEGACY_GATE_DENIED", "feature=" + featureId + "; " + ex.Message);
                throw;
            }
            string root = ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(featureId);
            // The record is read from the same stable root that PrepareLegacyBridgeFromSourcePkt
            // writes to.
            string[] record = File.Exists(Path.Combine(root, BridgeRecordName)) ? File.ReadAllLines(Path.Combine(root, BridgeRecordName)) : new string[0];
            // A short record or a missing wrapper DLL means preparation has not run, or its files
            // were removed.
            if (record.Length < 5 || !File.Exists(record[4]))
                throw new InvalidOperationException("Korumalı subassembly runtime hazırlanmamış [" + featureId + "]. 1E1_DOWNLOADS ile kurun.");
            Type wrapper = Assembly.LoadFrom(record[4]).GetType(record[2], true, false);
            // Only public methods without parameters are matched, whether static or instance.
            MethodInfo method = wrapper.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (method == null) throw new MissingMethodException(wrapper.FullName, methodName);
            // The checkpoint runs after the assembly is loaded and the method is found,
            // immediately before the wrapper code runs.
            SecureFeatureGate.Checkpoint(context, methodName);
            // For an instance method, a new wrapper object is created on every call through its
            // parameterless constructor. The reflection wrapper is removed so callers receive the
            // wrapper's own exception.
            try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(wrapper), null); }
            catch (TargetInvocationException tie) when (tie.InnerException != null) { throw tie.InnerException; }
        }

        internal static string GetProprietaryNoticeText(string featureId, string installationFingerprint)
        {
            // The feature id and fingerprint are inserted as given, with no escaping.
            return "PELNEVIO PROPRIETARY LICENSED CONTENT" + Environment.NewLine +
                "Feature: " + featureId + Environment.NewLine +
                "Installation: " + installationFingerprint + Environment.NewLine + Environment.NewLine +
                "This package is licensed to one activation and device. Unauthorized redistribution, reverse engineering, " +
                "AI/ML functional reconstruction, derivative implementation, or circumvention of license/device controls is " +
                "not authorized except where applicable law expressly permits." + Environment.NewLine;
        }

        internal static string GetAiUsePolicyJson(string featureId, string installationFingerprint)
        {
            // The JSON is built by hand; Json escapes only backslashes and double quotes in the
            // two inserted values.
            return "{\"feature\":\"" + Json(featureId) + "\",\"installation\":\"" + Json(installationFingerprint) +
                "\",\"aiTraining\":\"prohibited\",\"aiFunctionalReconstruction\":\"prohibited\",\"redistribution\":\"prohibited\"}";
        }

        internal static string GetCoreWfDiagnostic()
        {
            string pkt = GetRuntimePktPath(GeneralWallFeatureId);
            string health;
            TryGetInstalledRuntimeHealth(GeneralWallFeatureId, out health);
            // A year of zero or less is shown as unknown. The health message comes from the same
            // existence checks as TryGetInstalledRuntimeHealth.
            return "Civil yılı: " + (CommercialClientPolicy.CurrentCivilYear > 0 ? CommercialClientPolicy.CurrentCivilYear.ToString(CultureInfo.InvariantCulture) : "bilinmiyor") + Environment.NewLine +
                "Runtime PKT: " + pkt + (File.Exists(pkt) ? " (VAR)" : " (YOK)") + Environment.NewLine +
                "Cihaz bağı: " + (File.Exists(GetGuardPath(GeneralWallFeatureId)) ? "VAR" : "YOK") + Environment.NewLine +
                "Durum: " + health;
        }

        internal static string GetProxyTemplateDiagnostic()
        {
            string template = FindProxyTemplate();
            // The host's base directory is named in the error so that it shows where the search
            // took place.
            return template == null
                ? "HATA: ProxyDllTemplate.tpl bulunamadı (" + AppDomain.CurrentDomain.BaseDirectory + ")."
                : "OK: " + template;
        }

        /// <summary>ProxyDllTemplate.tpl ships with Civil 3D, under the host program's folder.</summary>
        private static string FindProxyTemplate()
        {
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                // The whole host base directory tree is searched, and the first path GetFiles
                // returns is used. Any I/O or access error is reported as null, meaning not found.
                return Directory.GetFiles(root, "ProxyDllTemplate.tpl", SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { return null; }
        }

        private static XElement ReadDotNetClass(ZipArchive zip)
        {
            // Only the first .atc entry is read. The first element whose local name is DotNetClass
            // is taken at any depth, regardless of XML namespace.
            ZipArchiveEntry atc = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".atc", StringComparison.OrdinalIgnoreCase));
            if (atc == null) return null;
            using (Stream s = atc.Open())
                return XDocument.Load(s).Descendants().FirstOrDefault(e => e.Name.LocalName == "DotNetClass");
        }

        private static string ReadSacVersion(ZipArchive zip)
        {
            ZipArchiveEntry atc = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".atc", StringComparison.OrdinalIgnoreCase));
            if (atc == null) return "?";
            using (Stream s = atc.Open())
            {
                // The first element in document order named Version or SacVersion wins; "?" stands
                // for no ATC or no such element.
                XElement version = XDocument.Load(s).Descendants().FirstOrDefault(e => e.Name.LocalName == "Version" || e.Name.LocalName == "SacVersion");
                return version == null ? "?" : version.Value.Trim();
            }
        }

        private static byte[] GuardEntropy(string featureId, SecureEntitlementProof proof)
        {
            // A null proof or ticket gives empty strings for both parts, so the entropy is then
            // built only from the feature id and those empty values.
            return ProtectedFeatureRuntimeCore.BuildGuardEntropy(featureId,
                proof == null || proof.Ticket == null ? string.Empty : proof.Ticket.ActivationId,
                proof == null || proof.Ticket == null ? string.Empty : proof.Ticket.DevicePublicKeyHash);
        }

        private static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", string.Empty);
        }

        private static string Json(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; null becomes an empty string.
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
