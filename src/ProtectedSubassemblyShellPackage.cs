/*
 * Turns a decrypted source package (read as a ZIP archive) into a shell package for this
 * installation and registers it on the tool palette. BuildProtectedShell first tries to prepare a
 * CoreWF runtime and falls back to a legacy bridge assembly. It then streams the source entries
 * into a temporary archive, dropping .xaml and .dll entries and rewriting each .atc catalog so its
 * DotNetClass points at the prepared runtime. It also appends notice and policy text entries, then
 * moves the finished file into place and installs it on the palette.
 * TryRebuildInstalledProtectedShell wraps this for installed content: it checks the license, loads
 * and decrypts the content to a temporary package, builds the shell, and always deletes the
 * decrypted copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace _valmeTia
{
    internal static class ProtectedSubassemblyShellPackage
    {
        internal const string GeneralWallLegacyBridgeClass = "_valmeTia.ProtectedGeneralRetainingWallBridge";

        /// <summary>
        /// These two values are shared static state: they describe only the most recent
        /// BuildProtectedShell call, which resets them on entry, and
        /// TryRebuildInstalledProtectedShell reads them immediately after that call returns.
        /// </summary>
        internal static string LastPaletteMessage { get; private set; }
        internal static bool LastPaletteSucceeded { get; private set; }

        /// <summary>
        /// This feature id also selects the fixed output file name and the Parameter28/Parameter29
        /// renames in WritePatchedAtc.
        /// </summary>
        internal static string BuildGeneralRetainingWallShell(string decryptedSourcePkt)
        {
            return BuildProtectedShell(
                decryptedSourcePkt,
                "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B",
                "PELNEVIO Genel İstinat Duvarı (Korumalı)");
        }

        /// <summary>
        /// Returns the full path of the written shell. It throws FileNotFoundException for a blank
        /// or missing source and ArgumentException for a blank featureId, while a blank displayName
        /// is replaced by a default label.
        /// </summary>
        internal static string BuildProtectedShell(string decryptedSourcePkt, string featureId, string displayName)
        {
            if (string.IsNullOrWhiteSpace(decryptedSourcePkt) || !File.Exists(decryptedSourcePkt))
                throw new FileNotFoundException("Kabuk PKT için kaynak paket bulunamadı.", decryptedSourcePkt);
            if (string.IsNullOrWhiteSpace(featureId)) throw new ArgumentException("featureId bos olamaz.", "featureId");
            if (string.IsNullOrWhiteSpace(displayName)) displayName = "PELNEVIO Korumalı Subassembly";

            // Reset before any work, so a call that fails anywhere below leaves
            // LastPaletteSucceeded false rather than a value left over from an earlier call.
            LastPaletteSucceeded = false;
            LastPaletteMessage = string.Empty;

            _valmeTia.ProtectedSubassemblyRuntime.CoreWfRuntimeInfo coreInfo;
            string coreReason;
            // The CoreWF path is preferred; coreReason is kept so it can be added to the 2024
            // error text and the legacy-mode log line.
            bool useCoreWf = _valmeTia.ProtectedSubassemblyRuntime.TryPrepareCoreWfFromSourcePkt(
                decryptedSourcePkt,
                featureId,
                out coreInfo,
                out coreReason);

            _valmeTia.ProtectedSubassemblyRuntime.LegacyBridgeInfo legacyInfo = null;
            if (!useCoreWf)
            {
                // When the civil year is 2024 there is no fallback, and a failed CoreWF
                // preparation aborts the build with coreReason appended.
                if (CommercialClientPolicy.CurrentCivilYear == 2024)
                    throw new InvalidOperationException(
                        "Civil 3D 2024 için XAML runtime hazırlanamadı. Legacy ProxyDllTemplate yolu 2024'te kullanılmaz. " +
                        (string.IsNullOrWhiteSpace(coreReason) ? string.Empty : coreReason));
                legacyInfo = _valmeTia.ProtectedSubassemblyRuntime.PrepareLegacyBridgeFromSourcePkt(
                    decryptedSourcePkt,
                    featureId);
            }

            // The output root is LocalApplicationData, or the temp folder if that is empty, plus
            // fixed subfolders and a year folder. For example, year 2025 gives "Civil2025", and 0
            // or a negative year gives "CivilUnknown".
            string localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localRoot)) localRoot = Path.GetTempPath();
            int runtimeCivilYear = CommercialClientPolicy.CurrentCivilYear;
            string runtimeYearFolder = runtimeCivilYear > 0
                ? "Civil" + runtimeCivilYear.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "CivilUnknown";
            string root = Path.Combine(localRoot, "zennorel.NET", "ProtectedTools", runtimeYearFolder);
            Directory.CreateDirectory(root);
            // The same feature and year always map to the same path, so a rebuild replaces the
            // previous shell. Other ids use "1E1_" + GetFeatureFileKey(featureId) +
            // "_Protected.PKT".
            string outPath = string.Equals(
                featureId,
                "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B",
                StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(root, "1E1_Genel_Istinat_Duvari_Protected.PKT")
                    : Path.Combine(root, "1E1_" + _valmeTia.ProtectedSubassemblyRuntime.GetFeatureFileKey(featureId) + "_Protected.PKT");
            string tempOutPath = outPath + ".tmp";
            // Removes a temporary file left by an interrupted earlier run before a new one is
            // created.
            if (File.Exists(tempOutPath)) File.Delete(tempOutPath);

            try
            {
                // The using order disposes target before output, so the ZIP central directory is
                // written before the file closes. The move below runs only after this block ends.
                using (ZipArchive source = ZipFile.OpenRead(decryptedSourcePkt))
                using (FileStream output = new FileStream(tempOutPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
                {
                    foreach (ZipArchiveEntry entry in source.Entries)
                    {
                        // The extension is lower-cased, so ".XAML" or ".Dll" entries are filtered
                        // too; entries without an extension fall through to CopyEntry.
                        string extension = (Path.GetExtension(entry.FullName) ?? string.Empty).ToLowerInvariant();
                        // These entries are left out of the shell, and the patched .atc entries
                        // reference the prepared runtime assembly instead.
                        if (extension == ".xaml") continue;
                        if (extension == ".dll") continue;
                        if (extension == ".atc")
                        {
                            // Every .atc entry is patched, not just the first one, and each
                            // patched entry replaces its original under the same entry name.
                            WritePatchedAtc(entry, target, featureId, displayName, useCoreWf, coreInfo, legacyInfo);
                            continue;
                        }
                        CopyEntry(entry, target);
                    }

                    // The CoreWF mode writes the fingerprint from coreInfo, or "UNAVAILABLE" when
                    // that value is null. The legacy mode writes the literal "LEGACY" into both
                    // text entries.
                    string installationFingerprint = useCoreWf && coreInfo != null
                        ? (coreInfo.InstallationFingerprint ?? "UNAVAILABLE")
                        : "LEGACY";
                    WriteTextEntry(target,
                        "PELNEVIO_PROPRIETARY_AND_AI_USE_NOTICE.txt",
                        _valmeTia.ProtectedSubassemblyRuntime.GetProprietaryNoticeText(featureId, installationFingerprint));
                    WriteTextEntry(target,
                        "PELNEVIO_AI_USE_POLICY.json",
                        _valmeTia.ProtectedSubassemblyRuntime.GetAiUsePolicyJson(featureId, installationFingerprint));
                }

                // The two-argument File.Move throws when the destination exists, so an older shell
                // is deleted first.
                if (File.Exists(outPath)) File.Delete(outPath);
                File.Move(tempOutPath, outPath);
                _valmeTia.ProtectedSubassemblyDiagnostics.Log(
                    "SHELL_OK",
                    "feature=" + featureId +
                    "; mode=" + (useCoreWf ? "COREWF_PKT" : "LEGACY_BRIDGE") +
                    "; output=" + outPath +
                    (useCoreWf
                        ? "; runtimePkt=" + coreInfo.RuntimePktPath + "; sacVersion=" + coreInfo.SacVersion
                        : "; legacyBridge=" + (legacyInfo == null ? string.Empty : legacyInfo.BridgeAssemblyPath) +
                          "; legacyType=" + (legacyInfo == null ? string.Empty : legacyInfo.OriginalWrapperTypeName) +
                          "; sacVersion=" + (legacyInfo == null ? "?" : legacyInfo.SacVersion) +
                          "; coreReason=" + coreReason));
                // Palette installation runs only after the shell is at its final path, because it
                // receives outPath.
                var paletteResult = OneE1PaletteManager.InstallOrUpdateProtectedTool(outPath, featureId, displayName);
                LastPaletteMessage = paletteResult == null ? string.Empty : paletteResult.Message;
                LastPaletteSucceeded = paletteResult != null && paletteResult.Success;
                // A palette failure is logged, then thrown; the catch below logs it again as
                // SHELL_FAIL and rethrows it. The moved shell file stays on disk.
                if (!LastPaletteSucceeded)
                {
                    string reason = paletteResult == null
                        ? "PELNEVIO palette sonucu alinamadi."
                        : (paletteResult.Message ?? "PELNEVIO palette hazirlanamadi.");
                    _valmeTia.ProtectedSubassemblyDiagnostics.Log(
                        "SHELL_PALETTE_FAIL",
                        "feature=" + featureId + "; " + reason);
                    throw new InvalidOperationException("PELNEVIO Tool Palette kaydi hazirlanamadi. Ayrinti tanilama gunlugune yazildi.");
                }
                return outPath;
            }
            catch (Exception ex)
            {
                LastPaletteSucceeded = false;
                _valmeTia.ProtectedSubassemblyDiagnostics.Log("SHELL_FAIL", "feature=" + featureId + "; " + ex);
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                // After a successful Move the temporary file no longer exists, so this delete
                // matters only on failure paths; errors during cleanup are swallowed so they
                // cannot hide the original outcome.
                try { if (File.Exists(tempOutPath)) File.Delete(tempOutPath); } catch { }
            }
        }

        /// <summary>
        /// Never throws: each failure becomes false plus a message. It returns true only when
        /// palette installation succeeded and the shell file exists.
        /// </summary>
        internal static bool TryRebuildInstalledProtectedShell(
            string featureId,
            string displayName,
            out string shellPath,
            out string message)
        {
            shellPath = string.Empty;
            message = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(featureId))
                {
                    message = "FeatureId bos olamaz.";
                    return false;
                }

                _valmeTia.LicenseV2.SecureEntitlementProof proof;
                string reason;
                // The entitlement proof obtained here is required by the decryption step below.
                if (!ProtectedSubassemblyRuntime.TryGetRuntimeEntitlement(featureId, out proof, out reason))
                {
                    message = "Lisans doğrulanamadı: " + reason;
                    return false;
                }

                InstalledProtectedContent content;
                string contentReason;
                if (!ProtectedContentStore.TryLoad(featureId, out content, out contentReason))
                {
                    message = "Korumalı içerik kurulu değil: " + contentReason;
                    return false;
                }

                // Produces a decrypted temporary package. The inner finally deletes it whether the
                // build succeeds or throws.
                string decryptedSourcePkt = ProtectedPktPackage.DecryptInstalledToRuntimePkt(
                    content.PayloadPath,
                    content.Ticket,
                    content.OriginalFileName,
                    featureId,
                    proof);
                try
                {
                    shellPath = BuildProtectedShell(decryptedSourcePkt, featureId, displayName);
                    // Uses the palette's own message when it has one, and a generic success text
                    // otherwise, even when the return value below is false.
                    message = string.IsNullOrWhiteSpace(LastPaletteMessage)
                        ? "Korumalı shell ve palette kaydı yeniden oluşturuldu."
                        : LastPaletteMessage;
                    return LastPaletteSucceeded &&
                        !string.IsNullOrWhiteSpace(shellPath) && File.Exists(shellPath);
                }
                finally
                {
                    try { if (File.Exists(decryptedSourcePkt)) File.Delete(decryptedSourcePkt); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Reports the exception type and text; shellPath stays empty if the failure came
                // before or inside BuildProtectedShell.
                message = ex.GetType().Name + ": " + ex.Message;
                _valmeTia.ProtectedSubassemblyDiagnostics.Log(
                    "SHELL_REBUILD_INSTALLED_FAIL",
                    "feature=" + (featureId ?? string.Empty) + "; " + ex);
                return false;
            }
        }

        /// <summary>
        /// Reads one catalog entry as XML, adds a notice comment, retargets the first DotNetClass
        /// element to the prepared runtime, sets the tool's ItemName, and writes the result to
        /// target under the source entry's name.
        /// </summary>
        private static void WritePatchedAtc(
            ZipArchiveEntry sourceEntry,
            ZipArchive target,
            string featureId,
            string displayName,
            bool coreWf,
            _valmeTia.ProtectedSubassemblyRuntime.CoreWfRuntimeInfo coreInfo,
            _valmeTia.ProtectedSubassemblyRuntime.LegacyBridgeInfo legacyInfo)
        {
            string xml;
            // detectEncodingFromByteOrderMarks lets catalogs saved with a UTF-8 or UTF-16 BOM be
            // read correctly.
            using (StreamReader reader = new StreamReader(sourceEntry.Open(), detectEncodingFromByteOrderMarks: true))
                xml = reader.ReadToEnd();

            // PreserveWhitespace together with SaveOptions.DisableFormatting keeps the original
            // whitespace instead of reindenting the document.
            XDocument doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            if (doc.Root != null)
                doc.Root.AddFirst(new XComment(
                    "PELNEVIO PROPRIETARY LICENSED CONTENT. Unauthorized redistribution, reverse engineering, AI/ML functional reconstruction, derivative implementation, or circumvention of license/device controls is not authorized except where applicable law expressly permits."));

            XElement dotNetClass = null;
            // Matching by LocalName finds the element whatever XML namespace it uses; only the
            // first match in document order is rewritten.
            foreach (XElement element in doc.Descendants())
            {
                if (element.Name.LocalName == "DotNetClass") { dotNetClass = element; break; }
            }
            if (dotNetClass == null) throw new InvalidOperationException("Kaynak PKT ATC içinde DotNetClass bulunamadı.");

            if (coreWf)
            {
                if (coreInfo == null || string.IsNullOrWhiteSpace(coreInfo.RuntimePktPath))
                    throw new InvalidOperationException("CoreWF runtime PKT yolu hazırlanmadı.");
                // The Assembly attribute receives an absolute path, and setting Value replaces the
                // element's entire content with the class name.
                dotNetClass.SetAttributeValue("Assembly", Path.GetFullPath(coreInfo.RuntimePktPath));
                dotNetClass.Value = coreInfo.ClassName;
            }
            else
            {
                if (legacyInfo == null || string.IsNullOrWhiteSpace(legacyInfo.BridgeAssemblyPath) || string.IsNullOrWhiteSpace(legacyInfo.BridgeTypeName))
                    throw new InvalidOperationException("Legacy bridge bilgisi hazırlanmadı.");
                dotNetClass.SetAttributeValue("Assembly", Path.GetFullPath(legacyInfo.BridgeAssemblyPath));
                dotNetClass.Value = legacyInfo.BridgeTypeName;
            }

            // The Tool, Properties and ItemName elements are all optional; if any is missing, the
            // displayed name is left unchanged and no error is raised.
            XElement tool = null;
            foreach (XElement element in doc.Descendants())
            {
                if (element.Name.LocalName == "Tool") { tool = element; break; }
            }
            if (tool != null)
            {
                XElement properties = null;
                foreach (XElement child in tool.Elements())
                {
                    if (child.Name.LocalName == "Properties") { properties = child; break; }
                }
                if (properties != null)
                {
                    foreach (XElement child in properties.Elements())
                    {
                        if (child.Name.LocalName == "ItemName") { child.Value = displayName; break; }
                    }
                }
            }

            // For this one feature only, two parameters get readable display names and
            // descriptions.
            if (string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase))
            {
                RestoreFriendlyParameterName(doc, "Parameter28", "Orjin Yatay Ofset",
                    "Seçilen orijinden yatay ofset (+ sağ / - sol)");
                RestoreFriendlyParameterName(doc, "Parameter29", "Orjin Düşey Ofset",
                    "Seçilen orijinden düşey ofset (+ yukarı / - aşağı)");
            }

            // UTF-8 without a BOM is used for the rewritten catalog, whatever encoding the source
            // entry had.
            ZipArchiveEntry targetEntry = target.CreateEntry(sourceEntry.FullName, CompressionLevel.Optimal);
            using (Stream stream = targetEntry.Open())
            using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                doc.Save(writer, SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Sets the attributes on the first element with the given local name; if no such element
        /// exists, the document is left unchanged.
        /// </summary>
        private static void RestoreFriendlyParameterName(
            XDocument doc,
            string localName,
            string displayName,
            string description)
        {
            XElement parameter = null;
            foreach (XElement element in doc.Descendants())
            {
                if (element.Name.LocalName == localName) { parameter = element; break; }
            }
            if (parameter == null) return;
            parameter.SetAttributeValue("DisplayName", displayName);
            parameter.SetAttributeValue("Description", description);
        }

        /// <summary>
        /// A null text produces an empty entry instead of an exception.
        /// </summary>
        private static void WriteTextEntry(ZipArchive target, string name, string text)
        {
            ZipArchiveEntry entry = target.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                writer.Write(text ?? string.Empty);
        }

        /// <summary>
        /// Copies the decompressed bytes and recompresses them at Optimal level under the same path
        /// inside the archive.
        /// </summary>
        private static void CopyEntry(ZipArchiveEntry source, ZipArchive target)
        {
            ZipArchiveEntry entry = target.CreateEntry(source.FullName, CompressionLevel.Optimal);
            using (Stream input = source.Open())
            using (Stream output = entry.Open())
                input.CopyTo(output);
        }
    }
}
