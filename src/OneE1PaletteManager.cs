/*
 * Stages a single "1E1" palette file and a matching reference in the native Civil 3D
 * AcTpCatalog.atc, and fills that palette with tools taken from shell PKT archives. Installs and
 * prunes write to pending copies under local AppData. Each call then starts a hidden PowerShell
 * watcher that waits for the current process to exit, copies the pending files over the live ones
 * and renames other 1E1 palettes aside. TryReload can instead push the same files into the open
 * session and reload catalogs through reflection. Install, prune and reload all take one lock
 * because they rewrite the same pending files. Tool ids are a fixed GUID for the general retaining
 * wall and name-based GUIDs per feature and runtime profile, so repeated installs replace entries
 * rather than duplicate them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace _valmeTia
{
    /// <summary>
    /// Installs 1E1 protected tools into the native Civil 3D Tool Palette.
    /// The palette and catalog are built from the host AcTpCatalog revision
    /// attributes, prepared as pending copies, committed after acad.exe exits
    /// and can be hot-reloaded into the running session.
    /// </summary>
    internal static class OneE1PaletteManager
    {
        /// <summary>
        /// Used as the ItemName of both the palette root and its catalog entry.
        /// UpsertNativeCatalogReference also treats any catalog palette with this name as a stale
        /// reference to remove. IsApprovedLegacyBridgeRoot uses it as the folder segment after
        /// Imported Tools.
        /// </summary>
        private const string PaletteName = "1E1";
        /// <summary>
        /// Expected full name of the compiled bridge type. ValidateDirectBridge fails if
        /// ProtectedGeneralRetainingWallBridge is renamed or moved to another namespace while this
        /// string stays the same.
        /// </summary>
        private const string DirectBridgeClassName = "_valmeTia.ProtectedGeneralRetainingWallBridge";
        /// <summary>
        /// Bundle-relative ToolPalettePath entry. Comparisons go through
        /// NormalizeRelativePalettePath, so a quoted form with backslashes or a trailing slash
        /// counts as the same entry.
        /// </summary>
        private const string RelativeToolPalettePath = "./Contents/ToolPalette";
        /// <summary>
        /// Lock shared by install, prune and reload, which all load, change and save the same
        /// pending palette and catalog. It only orders callers inside this process and has no
        /// effect on the watcher script that later copies those files.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Fixed palette GUID. Its upper-case N form names the palette file, e.g.
        /// 1E1_34FE1AF51A635DF782EEC9575319FCC6.atc, and it is the ItemID of both the palette root
        /// and the catalog entry, so every install targets the same file and catalog record.
        /// </summary>
        private static readonly Guid PaletteId = new Guid("34FE1AF5-1A63-5DF7-82EE-C9575319FCC6");
        /// <summary>
        /// Fixed Tool ItemID for the general retaining wall feature. Every other feature gets its
        /// id from StableGuid, so only this entry keeps the same id in both runtime profiles.
        /// </summary>
        private static readonly Guid GeneralWallToolId = new Guid("0C9DAB50-5599-4FFD-89A4-8CF95F097EB0");

        /// <summary>
        /// Result handed back instead of an exception. On failure only Success (false) and Message
        /// (exception type plus message) are set, and the three paths stay null.
        /// </summary>
        internal sealed class InstallResult
        {
            internal bool Success;
            internal string Message;
            internal string PaletteRoot;
            internal string PaletteFile;
            internal string CatalogFile;
        }

        /// <summary>
        /// Paths inside the staging folder: the pending palette and catalog written by install,
        /// prune and reload, plus the watcher script and the log it appends to after the host
        /// exits.
        /// </summary>
        private sealed class DeferredCommitPaths
        {
            internal string Root;
            internal string PendingPaletteFile;
            internal string PendingCatalogFile;
            internal string WatcherScript;
            internal string WatcherLog;
        }

        /// <summary>
        /// Locations derived from the selected AcTpCatalog.atc. Root is the catalog's folder, and
        /// Palettes and Images are subfolders of that root.
        /// </summary>
        private sealed class NativeProfileLayout
        {
            internal string Root;
            internal string CatalogFile;
            internal string PalettesDir;
            internal string ImagesDir;
        }

        /// <summary>
        /// Folders of the .bundle that contains this assembly, as found by ResolveBundleLayout.
        /// AssetsDir sits below the bundle's ToolPalette folder.
        /// </summary>
        private sealed class BundleLayout
        {
            internal string BundleRoot;
            internal string ContentsDir;
            internal string PackageContents;
            internal string ToolPaletteDir;
            internal string AssetsDir;
        }

        /// <summary>
        /// What ReadShellTool extracts from a shell PKT: a detached copy of the Tool element, the
        /// icon bytes with a normalised extension, and the DotNetClass assembly path and class
        /// name. CoreWfMode is true exactly when that assembly path ends in .pkt.
        /// </summary>
        private sealed class ShellToolData
        {
            internal XElement Tool;
            internal byte[] ImageBytes;
            internal string ImageExtension;
            internal string AssemblyPath;
            internal string ClassName;
            internal bool CoreWfMode;
        }

        /// <summary>
        /// Reads the shell PKT, writes the tool image, prepares the pending
        /// palette and catalog and queues their commit after acad.exe exits.
        /// </summary>
        internal static InstallResult InstallOrUpdateProtectedTool(string shellPkt, string featureId, string displayName)
        {
            // Everything below runs under Sync inside one try. Any exception from validation, file
            // access or verification is logged and returned as a failed InstallResult instead of
            // propagating.
            lock (Sync)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(shellPkt) || !File.Exists(shellPkt))
                        throw new FileNotFoundException("1E1 palette icin kabuk PKT bulunamadi.", shellPkt);
                    if (string.IsNullOrWhiteSpace(featureId))
                        throw new ArgumentException("featureId bos olamaz.", nameof(featureId));
                    // A blank display name is replaced with a default rather than rejected. The
                    // shell path and featureId are required and throw when missing.
                    if (string.IsNullOrWhiteSpace(displayName))
                        displayName = "1E1 Korumali Subassembly";

                    // The shell PKT is opened as a zip. Its first .atc entry supplies the Tool
                    // template, the icon and the DotNetClass binding used below.
                    ShellToolData shellTool = ReadShellTool(shellPkt);

                    // A .pkt assembly path means the runtime payload itself is CoreWF.
                    string runtimeAssemblyPath;
                    string runtimeClassName;
                    string runtimeProfile;
                    // Both branches resolve the shell's Assembly value with Path.GetFullPath. A
                    // relative value therefore resolves against the process working directory, and
                    // an empty one throws and ends the install. The CoreWF branch then checks the
                    // .pkt extension of the resolved path. The legacy branch instead loads and
                    // inspects the bridge type.
                    if (shellTool.CoreWfMode)
                    {
                        runtimeAssemblyPath = Path.GetFullPath(shellTool.AssemblyPath);
                        runtimeClassName = shellTool.ClassName;
                        runtimeProfile = "COREWF_PKT";
                        if (!File.Exists(runtimeAssemblyPath))
                            throw new FileNotFoundException("CoreWF runtime PKT bulunamadi.", runtimeAssemblyPath);
                        if (!runtimeAssemblyPath.EndsWith(".pkt", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("V3.7B3B CoreWF Assembly yolu .pkt olmali: " + runtimeAssemblyPath);
                        if (string.IsNullOrWhiteSpace(runtimeClassName))
                            throw new InvalidDataException("CoreWF runtime class adi bos.");
                    }
                    else
                    {
                        runtimeAssemblyPath = Path.GetFullPath(shellTool.AssemblyPath);
                        runtimeClassName = shellTool.ClassName;
                        runtimeProfile = "LEGACY_BRIDGE";
                        if (!File.Exists(runtimeAssemblyPath))
                            throw new FileNotFoundException("Legacy lisans bridge DLL bulunamadi.", runtimeAssemblyPath);
                        if (string.IsNullOrWhiteSpace(runtimeClassName))
                            throw new InvalidDataException("Legacy lisans bridge class adi bos.");
                        // Loads the bridge assembly into this process, checks that it lies under
                        // an approved root and exposes the expected parameterless members. Any
                        // mismatch throws here, before any file is written.
                        ValidateGenericLegacyBridge(runtimeAssemblyPath, runtimeClassName);
                    }

                    // Picks the live AcTpCatalog.atc: the host-reported one first, otherwise the
                    // newest by write time. It then makes sure the Palettes and Images folders
                    // exist, because the icon is written to Images right away and the live palette
                    // later goes to Palettes.
                    NativeProfileLayout profile = ResolveNativeProfileLayout();
                    Directory.CreateDirectory(profile.PalettesDir);
                    Directory.CreateDirectory(profile.ImagesDir);

                    string catalogFileRevision;
                    string catalogRevision;
                    // The catalog's FileRevision and Revision are stamped onto the palette root,
                    // onto the new Tool and onto the catalog entry, which keeps all three at the
                    // host's revision.
                    ReadCatalogRevision(profile.CatalogFile, out catalogFileRevision, out catalogRevision);

                    // General Retaining Wall keeps its stable GUID. Other tools are
                    // profile-separated so AcTpCatalog does not reuse an icon cache item.
                    Guid toolId = string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase)
                        ? GeneralWallToolId
                        : StableGuid("1E1|TOOL|FEATURE|" + runtimeProfile + "|" + featureId.Trim().ToUpperInvariant());

                    // The image name includes a hash of the icon bytes, so a changed icon goes to
                    // a new file rather than over the old one. With no icon bytes imageRelative is
                    // null, nothing is written and the Tool gets no Image element.
                    string imageRelative = BuildVersionedImageFileName(toolId, shellTool.ImageBytes, shellTool.ImageExtension);
                    string imagePath = string.IsNullOrWhiteSpace(imageRelative)
                        ? null
                        : Path.Combine(profile.ImagesDir, imageRelative);
                    // Only the palette and catalog are staged. The icon goes straight into the
                    // live Images folder, and earlier icon files for the same tool are left where
                    // they are.
                    if (!string.IsNullOrWhiteSpace(imagePath))
                        WriteBytesAtomically(imagePath, shellTool.ImageBytes);

                    string paletteFileName = "1E1_" + PaletteId.ToString("N").ToUpperInvariant() + ".atc";
                    string palettePath = Path.Combine(profile.PalettesDir, paletteFileName);
                    // Resolving the pending paths also creates the staging folder, so the saves
                    // below need no directory check of their own.
                    DeferredCommitPaths pending = ResolveDeferredCommitPaths(paletteFileName);
                    // Continue from an already prepared pending palette instead of rebuilding it.
                    string sourcePalettePathForPendingRepair = File.Exists(pending.PendingPaletteFile)
                        ? pending.PendingPaletteFile
                        : palettePath;

                    // Builds on the pending copy when one exists, otherwise on the live palette,
                    // otherwise on a fresh skeleton. Tools from earlier installs in the same
                    // session therefore survive, because UpsertTool only replaces the entry with
                    // this tool's id and its other-profile twin.
                    XDocument paletteDoc = LoadOrCreatePalette(sourcePalettePathForPendingRepair, catalogFileRevision, catalogRevision);
                    // Adds the licence comment as the root's first node only when no root-level
                    // comment already contains its marker text, so repeated installs do not stack
                    // copies.
                    EnsureProprietaryPolicyComment(paletteDoc);
                    UpsertTool(
                        paletteDoc,
                        shellTool.Tool,
                        featureId,
                        toolId,
                        displayName,
                        runtimeAssemblyPath,
                        runtimeClassName,
                        string.IsNullOrWhiteSpace(imageRelative) ? null : "..\\Images\\" + imageRelative,
                        catalogRevision);
                    // The palette is only saved to the pending path here. The live .atc in
                    // Palettes is replaced later, by the watcher after exit or by TryReload.
                    SaveXmlAtomically(paletteDoc, pending.PendingPaletteFile);
                    // Re-reads the saved file and throws when the tool id, assembly path, class or
                    // .pkt checksum differ. Because the save has already happened, a failure
                    // leaves the pending palette on disk but stops before the catalog is prepared
                    // and before any watcher starts.
                    VerifySavedPalette(pending.PendingPaletteFile, toolId, runtimeAssemblyPath, runtimeClassName);

                    // The live AcTpCatalog is left untouched while acad.exe is running;
                    // pending copies are committed after exit.
                    PreparePendingCatalog(
                        profile.CatalogFile,
                        pending.PendingCatalogFile,
                        paletteFileName,
                        catalogFileRevision,
                        catalogRevision);
                    // Starts a new hidden watcher on every install, even while one from an earlier
                    // call is still waiting. QueueDeferredNativeCommit describes what it does
                    // after exit.
                    string queueInfo = QueueDeferredNativeCommit(
                        pending,
                        palettePath,
                        profile.CatalogFile,
                        profile.PalettesDir);

                    // Older 1E1 palette copies are retired by the deferred commit script.
                    string retired = "restart-sonrasi deferred cleanup";
                    // Both cleanups below report only through their out messages and never throw.
                    // A problem with the bundle manifest or the profile setting shows up in the
                    // log line, not as a failed install.
                    string autoloaderPalette;
                    TryDisableBundleAutoloaderPalette(out autoloaderPalette);

                    // Remove former %AppData% profile paths from Files.ToolPalettePath
                    // so no second 1E1 catalog is used.
                    string legacyProfilePaths;
                    TryRemoveLegacyProfilePalettePaths(out legacyProfilePaths);

                    string msg =
                        "1E1 native Civil 3D Tool Palette guncellemesi hazirlandi: " + displayName +
                        ". RC1J hot-refresh icin pending palette/catalog hazir; deferred exit commit de guvenlik olarak etkin. " +
                        queueInfo;

                    // The logged checksum is the same MD5 text that UpsertTool writes into the
                    // DotNetClass for .pkt runtimes. For bridge DLLs it is logged as n/a.
                    ProtectedSubassemblyDiagnostics.Log(
                        "PALETTE_NATIVE_B3B_OK",
                        "feature=" + featureId +
                        "; profileRoot=" + profile.Root +
                        "; catalog=" + profile.CatalogFile +
                        "; palette=" + palettePath +
                        "; runtimeMode=" + runtimeProfile +
                        "; runtimeAssembly=" + runtimeAssemblyPath +
                        "; runtimeClass=" + runtimeClassName +
                        "; checksum=" + (runtimeAssemblyPath.EndsWith(".pkt", StringComparison.OrdinalIgnoreCase) ? ComputeFileMd5(runtimeAssemblyPath) : "n/a") +
                        "; tool=" + toolId.ToString("D") +
                        "; paletteGeneration=V3_7B3B_FIX2_RC1Y_2024_HEALTH" +
                        "; autoloader=" + autoloaderPalette +
                        "; legacyProfileCleanup=" + legacyProfilePaths +
                        "; retired=" + retired.Replace(Environment.NewLine, " | "));

                    // Success means the pending files were written and verified and a watcher was
                    // started. The live palette and catalog stay unchanged until the host exits or
                    // TryReload runs.
                    return new InstallResult
                    {
                        Success = true,
                        Message = msg,
                        PaletteRoot = profile.Root,
                        PaletteFile = palettePath,
                        CatalogFile = profile.CatalogFile
                    };
                }
                catch (Exception ex)
                {
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_NATIVE_B3B_FAIL", ex);
                    return new InstallResult
                    {
                        Success = false,
                        Message = ex.GetType().Name + ": " + ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Removes 1E1-managed Tool records whose feature is absent from the
        /// currently authorized server catalog. Non-1E1 palette records are left
        /// untouched. The change is staged and promoted through the deferred commit.
        /// </summary>
        internal static bool TryPruneMissingCatalogTools(
            IEnumerable<string> catalogFeatureIds,
            out int removedCount,
            out bool updateQueued,
            out string message)
        {
            // Outputs are set before the lock, so every exit path, the catch included, returns
            // defined values. The return value is false only when an exception occurred. A palette
            // that does not exist yet, or has nothing to remove, still returns true.
            removedCount = 0;
            updateQueued = false;
            message = string.Empty;

            lock (Sync)
            {
                try
                {
                    HashSet<Guid> allowedToolIds = new HashSet<Guid>();
                    // A null list is treated as empty. That leaves the allowed set empty, so every
                    // managed tool with a parseable id is pruned, the retaining wall included.
                    // Blank entries are skipped.
                    foreach (string featureText in catalogFeatureIds ?? Enumerable.Empty<string>())
                    {
                        string feature = (featureText ?? string.Empty).Trim();
                        if (feature.Length == 0)
                            continue;
                        // The retaining wall keeps its stable GUID; every other tool
                        // may exist in either runtime profile.
                        if (string.Equals(feature, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase))
                        {
                            allowedToolIds.Add(GeneralWallToolId);
                        }
                        else
                        {
                            // Both profile ids are allowed because install may have used either.
                            // The key is built from the trimmed, upper-cased feature id exactly as
                            // install builds it, e.g. " ab-1 " gives
                            // 1E1|TOOL|FEATURE|COREWF_PKT|AB-1.
                            allowedToolIds.Add(StableGuid("1E1|TOOL|FEATURE|COREWF_PKT|" + feature.ToUpperInvariant()));
                            allowedToolIds.Add(StableGuid("1E1|TOOL|FEATURE|LEGACY_BRIDGE|" + feature.ToUpperInvariant()));
                        }
                    }

                    NativeProfileLayout profile = ResolveNativeProfileLayout();
                    string paletteFileName = "1E1_" + PaletteId.ToString("N").ToUpperInvariant() + ".atc";
                    string palettePath = Path.Combine(profile.PalettesDir, paletteFileName);
                    DeferredCommitPaths pending = ResolveDeferredCommitPaths(paletteFileName);
                    // Reads the pending copy first, so pruning builds on an install made earlier
                    // in the same session. Without one it works from the live palette.
                    string sourcePath = File.Exists(pending.PendingPaletteFile) ? pending.PendingPaletteFile : palettePath;
                    if (!File.Exists(sourcePath))
                    {
                        message = "1E1 palette henüz oluşturulmamış.";
                        return true;
                    }

                    XDocument doc = XDocument.Load(sourcePath, LoadOptions.PreserveWhitespace);
                    XElement palette = doc.Root;
                    // A palette without a root or without a Tools element is reported as having no
                    // tools and returns true without writing anything.
                    XElement tools = palette == null ? null : Child(palette, "Tools");
                    if (tools == null)
                    {
                        message = "1E1 palette içinde araç kaydı yok.";
                        return true;
                    }

                    // A tool is removed only when three things hold: it is named Tool, it counts
                    // as 1E1-managed, and its ItemID parses to a GUID outside the allowed set. A
                    // managed tool whose id is missing or unparsable is kept. Tools nested deeper
                    // than Tools' direct children are not examined.
                    List<XElement> stale = tools.Elements()
                        .Where(x => x.Name.LocalName == "Tool")
                        .Where(IsManaged1E1Tool)
                        .Where(x =>
                        {
                            XElement itemId = Child(x, "ItemID");
                            string idText = itemId == null ? null : (string)itemId.Attribute("idValue");
                            Guid id;
                            return Guid.TryParse((idText ?? string.Empty).Trim().Trim('{', '}'), out id) && !allowedToolIds.Contains(id);
                        })
                        .ToList();

                    // Nothing stale means nothing is saved and no watcher is started, so a
                    // matching catalog costs only one file read.
                    if (stale.Count == 0)
                    {
                        message = "1E1 palette web kataloğuyla uyumlu.";
                        return true;
                    }

                    foreach (XElement element in stale)
                        element.Remove();

                    // Touches the first Time element in document order. For a palette built by
                    // LoadOrCreatePalette that is the palette's own Properties/Time rather than a
                    // tool's.
                    XElement timestamp = palette.Descendants().FirstOrDefault(x => x.Name.LocalName == "Time");
                    if (timestamp != null)
                        SetAttr(timestamp, "modifiedUniversalDateTime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));

                    string fileRevision;
                    string revision;
                    // Revisions are read again because PreparePendingCatalog rewrites the 1E1
                    // catalog entry with them. The staged palette and catalog are then queued just
                    // as after an install. No VerifySavedPalette step follows a prune.
                    ReadCatalogRevision(profile.CatalogFile, out fileRevision, out revision);
                    SaveXmlAtomically(doc, pending.PendingPaletteFile);
                    PreparePendingCatalog(profile.CatalogFile, pending.PendingCatalogFile, paletteFileName, fileRevision, revision);
                    QueueDeferredNativeCommit(pending, palettePath, profile.CatalogFile, profile.PalettesDir);

                    removedCount = stale.Count;
                    updateQueued = true;
                    message = removedCount.ToString() + " kaldırılmış araç 1E1 paletinden temizlenmek üzere hazırlandı.";
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_CATALOG_PRUNE_QUEUED", "removed=" + removedCount.ToString() + "; allowed=" + allowedToolIds.Count.ToString() + "; palette=" + sourcePath);
                    return true;
                }
                catch (Exception ex)
                {
                    message = ex.GetType().Name + ": " + ex.Message;
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_CATALOG_PRUNE_FAIL", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// A tool counts as 1E1-managed when its ItemID is the General Retaining Wall id, its
        /// Assembly path contains "\zennorel.NET\ProtectedTools\", or its class name starts with
        /// "_valmeTia.Protected". Pruning leaves every other palette entry alone.
        /// </summary>
        private static bool IsManaged1E1Tool(XElement tool)
        {
            if (tool == null || tool.Name.LocalName != "Tool")
                return false;
            XElement id = Child(tool, "ItemID");
            string idText = id == null ? null : (string)id.Attribute("idValue");
            if (SameGuid(idText, GeneralWallToolId)) return true;
            // Only the first DotNetClass under the tool is inspected. A tool without one counts as
            // managed only through the retaining wall id checked above.
            XElement dotNet = tool.Descendants().FirstOrDefault(x => x.Name.LocalName == "DotNetClass");
            if (dotNet == null) return false;
            // Forward slashes are folded to backslashes, so
            // "C:/x/zennorel.NET/ProtectedTools/a.dll" also matches.
            string assembly = (((string)dotNet.Attribute("Assembly")) ?? string.Empty).Replace('/', '\\');
            string className = (dotNet.Value ?? string.Empty).Trim();
            if (assembly.IndexOf("\\zennorel.NET\\ProtectedTools\\", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return className.StartsWith("_valmeTia.Protected", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the prepared 1E1 palette into place, updates the catalog and
        /// reloads the catalogs in the open Civil 3D session via AcTcMgd.
        /// </summary>
        internal static bool TryReload(out string message)
        {
            lock (Sync)
            {
                try
                {
                    NativeProfileLayout profile = ResolveNativeProfileLayout();
                    string paletteFileName = "1E1_" + PaletteId.ToString("N").ToUpperInvariant() + ".atc";
                    string liveCopy = Path.Combine(profile.PalettesDir, paletteFileName);
                    DeferredCommitPaths pending = ResolveDeferredCommitPaths(paletteFileName);
                    // Hot reload needs both staged files. Without them it returns false and
                    // touches no live file, so an install or prune has to stage them first.
                    if (!File.Exists(pending.PendingPaletteFile))
                    {
                        message = "Canli yenileme icin pending 1E1 palette dosyasi bulunamadi.";
                        ProtectedSubassemblyDiagnostics.Log("PALETTE_HOT_RELOAD_SKIP", message);
                        return false;
                    }
                    if (!File.Exists(pending.PendingCatalogFile))
                    {
                        message = "Canli yenileme icin pending AcTpCatalog dosyasi bulunamadi.";
                        ProtectedSubassemblyDiagnostics.Log("PALETTE_HOT_RELOAD_SKIP", message);
                        return false;
                    }

                    // The live folders are recreated in case the profile folders were removed
                    // after staging.
                    Directory.CreateDirectory(profile.PalettesDir);
                    Directory.CreateDirectory(profile.ImagesDir);
                    // The pending palette is copied, not moved, so it stays for the exit-time
                    // watcher. The watcher copies it again and then deletes it.
                    CopyFileAtomically(pending.PendingPaletteFile, liveCopy);
                    string fileRevision;
                    string revision;
                    ReadCatalogRevision(profile.CatalogFile, out fileRevision, out revision);
                    // Unlike install and prune, this writes the 1E1 entry into the live catalog.
                    // It then copies that live catalog over the pending one, so the watcher later
                    // commits the same content rather than an older staged copy.
                    UpsertNativeCatalogReference(profile.CatalogFile, paletteFileName, fileRevision, revision);
                    CopyFileAtomically(profile.CatalogFile, pending.PendingCatalogFile);

                    // ToolPaletteManager is reached through reflection on AcTcMgd, so no
                    // compile-time reference is needed. Each missing piece throws and is reported
                    // as a failed reload.
                    Assembly acTc = FindAcTcAssembly();
                    if (acTc == null)
                        throw new InvalidOperationException("AcTcMgd yuklu degil; Tool Palette canli yenilemesi yapilamadi.");
                    Type managerType = acTc.GetType("Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager", false, false);
                    if (managerType == null)
                        throw new InvalidOperationException("ToolPaletteManager tipi bulunamadi.");
                    PropertyInfo managerProperty = managerType.GetProperty("Manager", BindingFlags.Public | BindingFlags.Static);
                    object manager = managerProperty == null ? null : managerProperty.GetValue(null, null);
                    if (manager == null)
                        throw new InvalidOperationException("ToolPaletteManager.Manager alinamadi.");
                    MethodInfo loadCatalogs = manager.GetType().GetMethod("LoadCatalogs", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (loadCatalogs == null)
                        throw new MissingMethodException(manager.GetType().FullName, "LoadCatalogs");
                    // LoadCatalogs makes the running session read the catalogs again. An exception
                    // it throws arrives wrapped in TargetInvocationException and is unwrapped
                    // below.
                    loadCatalogs.Invoke(manager, null);

                    message = "1E1 Tool Palette acik Civil 3D oturumunda yenilendi.";
                    ProtectedSubassemblyDiagnostics.Log(
                        "PALETTE_HOT_RELOAD_OK",
                        "palette=" + liveCopy + "; catalog=" + profile.CatalogFile);
                    return true;
                }
                catch (TargetInvocationException tie)
                {
                    // The live palette and catalog may already have been replaced when this
                    // happens. The message tells the user that the deferred commit still applies
                    // at exit.
                    Exception inner = tie.InnerException ?? tie;
                    message = "Canli palette yenilemesi uygulanamadi: " + inner.Message + ". Degisiklikler guvende; Civil 3D kapatildiginda deferred commit uygulanacak.";
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_HOT_RELOAD_FAIL", inner);
                    return false;
                }
                catch (Exception ex)
                {
                    message = "Canli palette yenilemesi uygulanamadi: " + ex.Message + ". Degisiklikler guvende; Civil 3D kapatildiginda deferred commit uygulanacak.";
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_HOT_RELOAD_FAIL", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds a multi-line diagnostic text with the resolved profile, catalog, palette path and
        /// whether a pending palette exists. Any failure, such as no catalog being found, is
        /// returned as text instead of thrown. The call creates the staging folder as a side
        /// effect.
        /// </summary>
        internal static string GetResolvedPaletteRootForDiagnostics()
        {
            try
            {
                NativeProfileLayout profile = ResolveNativeProfileLayout();
                string paletteFileName = "1E1_" + PaletteId.ToString("N").ToUpperInvariant() + ".atc";
                string palettePath = Path.Combine(profile.PalettesDir, paletteFileName);
                DeferredCommitPaths pending = ResolveDeferredCommitPaths(paletteFileName);
                return
                    "Native profile: " + profile.Root + Environment.NewLine +
                    "AcTpCatalog: " + profile.CatalogFile + Environment.NewLine +
                    "1E1 Palette: " + palettePath + Environment.NewLine +
                    "Pending palette: " + (File.Exists(pending.PendingPaletteFile) ? "VAR" : "YOK") + Environment.NewLine +
                    "Mode: V3.7B3B FIX2 + RC1Y 2024-XAML/runtime-health" + Environment.NewLine +
                    Environment.NewLine +
                    CommercialClientPolicy.GetCivilMetricPaletteIntegrationDiagnostic();
            }
            catch (Exception ex)
            {
                return "HATA: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// The staging folder is %LocalAppData%\zennorel.NET\PendingPaletteCommit, or a folder
        /// under the temp path when LocalAppData is unavailable, and it is created on every call.
        /// The paths do not depend on the native profile, so one pending catalog is used whatever
        /// profile was resolved.
        /// </summary>
        private static DeferredCommitPaths ResolveDeferredCommitPaths(string paletteFileName)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
            string root = Path.Combine(local, "zennorel.NET", "PendingPaletteCommit");
            Directory.CreateDirectory(root);
            return new DeferredCommitPaths
            {
                Root = root,
                PendingPaletteFile = Path.Combine(root, paletteFileName),
                PendingCatalogFile = Path.Combine(root, "AcTpCatalog.atc"),
                WatcherScript = Path.Combine(root, "Commit1E1PaletteAfterAcadExit.ps1"),
                WatcherLog = Path.Combine(root, "DeferredPaletteCommit.log")
            };
        }

        /// <summary>
        /// Seeds the pending catalog from the live one only when no pending copy exists, then
        /// rewrites its 1E1 entry. Repeated calls in one session therefore keep editing the same
        /// staged catalog until the watcher deletes it.
        /// </summary>
        private static void PreparePendingCatalog(
            string liveCatalogFile,
            string pendingCatalogFile,
            string paletteFileName,
            string fileRevision,
            string revision)
        {
            if (!File.Exists(pendingCatalogFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pendingCatalogFile));
                File.Copy(liveCatalogFile, pendingCatalogFile, true);
            }

            UpsertNativeCatalogReference(pendingCatalogFile, paletteFileName, fileRevision, revision);
        }

        /// <summary>
        /// Generates a PowerShell script, saves it over the previous one and starts it hidden. The
        /// script waits for this process id to exit and pauses 1.2 seconds. It copies the pending
        /// palette and catalog over the live files and renames other 1E1 palettes aside. It then
        /// deletes both pending files whether or not the copies worked. The method returns a fixed
        /// status text.
        /// </summary>
        private static string QueueDeferredNativeCommit(
            DeferredCommitPaths pending,
            string livePaletteFile,
            string liveCatalogFile,
            string palettesDir)
        {
            if (pending == null) throw new ArgumentNullException("pending");
            if (!File.Exists(pending.PendingPaletteFile))
                throw new FileNotFoundException("Pending 1E1 palette dosyasi yok.", pending.PendingPaletteFile);
            if (!File.Exists(pending.PendingCatalogFile))
                throw new FileNotFoundException("Pending AcTpCatalog dosyasi yok.", pending.PendingCatalogFile);

            // The watcher is tied to the id of the process running this code. Paths are embedded
            // as single-quoted PowerShell literals, so each one goes through PsQuote.
            // SilentlyContinue keeps a failing step from ending the script before cleanup.
            int acadPid = Process.GetCurrentProcess().Id;
            string liveFull = Path.GetFullPath(livePaletteFile);
            // Retirement in the script applies to every .atc in palettesDir other than the live
            // palette whose name starts with 1E1_, or whose Palette root has ItemName 1E1. Such a
            // file is moved to its name plus .v37b3b-fix2-obsolete, after any older file with that
            // name is deleted. A file that fails to parse as XML is only retired when its name
            // matches.
            string script =
                "$ErrorActionPreference='SilentlyContinue'\r\n" +
                "$pidToWait=" + acadPid.ToString() + "\r\n" +
                "$pendingPalette='" + PsQuote(pending.PendingPaletteFile) + "'\r\n" +
                "$livePalette='" + PsQuote(livePaletteFile) + "'\r\n" +
                "$pendingCatalog='" + PsQuote(pending.PendingCatalogFile) + "'\r\n" +
                "$liveCatalog='" + PsQuote(liveCatalogFile) + "'\r\n" +
                "$palettesDir='" + PsQuote(palettesDir) + "'\r\n" +
                "$log='" + PsQuote(pending.WatcherLog) + "'\r\n" +
                "function Log([string]$m){ try { Add-Content -LiteralPath $log -Value ((Get-Date).ToString('o')+' | '+$m) -Encoding UTF8 } catch {} }\r\n" +
                "Log ('WAIT acad PID='+$pidToWait)\r\n" +
                "try { Wait-Process -Id $pidToWait -ErrorAction SilentlyContinue } catch {}\r\n" +
                "Start-Sleep -Milliseconds 1200\r\n" +
                "try {\r\n" +
                "  if(Test-Path -LiteralPath $pendingPalette){ Copy-Item -LiteralPath $pendingPalette -Destination $livePalette -Force; Log 'PALETTE_COMMIT_OK' } else { Log 'PALETTE_PENDING_MISSING' }\r\n" +
                "  if(Test-Path -LiteralPath $pendingCatalog){ Copy-Item -LiteralPath $pendingCatalog -Destination $liveCatalog -Force; Log 'CATALOG_COMMIT_OK' } else { Log 'CATALOG_PENDING_MISSING' }\r\n" +
                "  if(Test-Path -LiteralPath $palettesDir){\r\n" +
                "    Get-ChildItem -LiteralPath $palettesDir -Filter '*.atc' -File | ForEach-Object {\r\n" +
                "      if(-not [string]::Equals($_.FullName,$livePalette,[System.StringComparison]::OrdinalIgnoreCase)){\r\n" +
                "        $is1e1=$_.Name.StartsWith('1E1_',[System.StringComparison]::OrdinalIgnoreCase)\r\n" +
                "        if(-not $is1e1){ try { [xml]$x=Get-Content -LiteralPath $_.FullName -Raw; $root=$x.DocumentElement; if($root -and $root.Name -eq 'Palette'){ $nm=$root.Properties.ItemName; if($nm -and ([string]$nm).Trim() -eq '1E1'){ $is1e1=$true } } } catch {} }\r\n" +
                "        if($is1e1){ $obsolete=$_.FullName+'.v37b3b-fix2-obsolete'; Remove-Item -LiteralPath $obsolete -Force -ErrorAction SilentlyContinue; Move-Item -LiteralPath $_.FullName -Destination $obsolete -Force -ErrorAction SilentlyContinue; Log ('RETIRED_DUPLICATE '+$_.FullName) }\r\n" +
                "      }\r\n" +
                "    }\r\n" +
                "  }\r\n" +
                "} catch { Log ('COMMIT_FAIL '+$_.Exception.Message) }\r\n" +
                "Remove-Item -LiteralPath $pendingPalette -Force -ErrorAction SilentlyContinue\r\n" +
                "Remove-Item -LiteralPath $pendingCatalog -Force -ErrorAction SilentlyContinue\r\n" +
                "Log 'DONE'\r\n";

            // Written as UTF-8 with a byte order mark. Windows PowerShell reads a script without
            // one in the legacy code page, which would garble non-ASCII characters in the embedded
            // paths.
            File.WriteAllText(pending.WatcherScript, script, new UTF8Encoding(true));

            // -ExecutionPolicy Bypass applies only to this PowerShell process and lets the
            // generated, unsigned script run. UseShellExecute false together with CreateNoWindow
            // keeps it windowless. The process is not waited on; only its id is logged.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments =
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                    pending.WatcherScript + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Process.Start returns null when no new process was started. That case throws, and
            // the callers' catch turns it into a failure.
            Process watcher = Process.Start(psi);
            if (watcher == null)
                throw new InvalidOperationException("Deferred palette commit watcher baslatilamadi.");

            ProtectedSubassemblyDiagnostics.Log(
                "PALETTE_DEFERRED_COMMIT_QUEUED",
                "acadPid=" + acadPid.ToString() +
                "; pendingPalette=" + pending.PendingPaletteFile +
                "; livePalette=" + liveFull +
                "; pendingCatalog=" + pending.PendingCatalogFile +
                "; liveCatalog=" + liveCatalogFile +
                "; watcherPid=" + watcher.Id.ToString());

            return "Palette/catalog commit islemi acad.exe kapanisindan sonraya kuyruklandi.";
        }

        /// <summary>
        /// Doubles single quotes for a PowerShell single-quoted string, e.g. C:\a'b becomes
        /// C:\a''b. Null becomes an empty literal.
        /// </summary>
        private static string PsQuote(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static NativeProfileLayout ResolveNativeProfileLayout()
        {
            // The host-reported catalog path wins; otherwise the most recently
            // written Civil 3D ToolPalette catalog under %AppData%\Autodesk is used.
            List<string> candidates = new List<string>();
            string hostCatalog = null;
            // CatalogPath from the running tool palette manager may hold several entries separated
            // by semicolons. Each entry may be quoted, may use environment variables, and may
            // point at either the catalog file or its folder. The first usable entry becomes
            // hostCatalog. Entries that cannot be resolved are skipped silently.
            string catalogPathValue = GetCatalogPathViaAcTc();
            if (!string.IsNullOrWhiteSpace(catalogPathValue))
            {
                string[] parts = catalogPathValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string raw in parts)
                {
                    string item = raw.Trim().Trim('"');
                    try
                    {
                        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(item));
                        if (File.Exists(full) && string.Equals(Path.GetFileName(full), "AcTpCatalog.atc", StringComparison.OrdinalIgnoreCase))
                        {
                            candidates.Add(full);
                            if (hostCatalog == null) hostCatalog = full;
                        }
                        else if (Directory.Exists(full))
                        {
                            string sibling = Path.Combine(full, "AcTpCatalog.atc");
                            if (File.Exists(sibling))
                            {
                                candidates.Add(sibling);
                                if (hostCatalog == null) hostCatalog = sibling;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Fallback scan of every AcTpCatalog.atc under %AppData%\Autodesk. A match needs both
            // "\C3D 20" and "\Support\ToolPalette\" in its path, like ...\C3D
            // 2024\...\Support\ToolPalette\AcTpCatalog.atc. A failing scan is logged and only
            // drops this fallback.
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string acadRoaming = string.IsNullOrWhiteSpace(roamingAppData) ? null : Path.Combine(roamingAppData, "Autodesk");
            if (!string.IsNullOrWhiteSpace(acadRoaming) && Directory.Exists(acadRoaming))
            {
                try
                {
                    foreach (string file in Directory.GetFiles(acadRoaming, "AcTpCatalog.atc", SearchOption.AllDirectories))
                    {
                        string normalized = file.Replace('/', '\\');
                        if (normalized.IndexOf("\\C3D 20", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            normalized.IndexOf("\\Support\\ToolPalette\\", StringComparison.OrdinalIgnoreCase) >= 0)
                            candidates.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_NATIVE_SCAN_NOTE", ex);
                }
            }

            // A host catalog wins outright. Otherwise the newest candidate by UTC write time is
            // chosen, and files whose time cannot be read rank last as DateTime.MinValue. No
            // candidate at all throws, which fails install, prune and reload.
            string selectedCatalog = (!string.IsNullOrWhiteSpace(hostCatalog) && File.Exists(hostCatalog))
                ? hostCatalog
                : candidates
                    .Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(f =>
                    {
                        try { return File.GetLastWriteTimeUtc(f); }
                        catch { return DateTime.MinValue; }
                    })
                    .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(selectedCatalog))
                throw new DirectoryNotFoundException("Civil 3D native AcTpCatalog.atc bulunamadi.");

            // Palettes and Images are always siblings of the selected catalog file, and paths are
            // made absolute so later comparisons and the watcher script see one spelling.
            string root = Path.GetDirectoryName(Path.GetFullPath(selectedCatalog));
            return new NativeProfileLayout
            {
                Root = root,
                CatalogFile = Path.GetFullPath(selectedCatalog),
                PalettesDir = Path.Combine(root, "Palettes"),
                ImagesDir = Path.Combine(root, "Images")
            };
        }

        /// <summary>
        /// Both values default to 23.1.0, but a catalog without Revision falls back to its own
        /// FileRevision: FileRevision="24.0.0" alone gives 24.0.0 twice. Blank attributes count as
        /// missing. A missing file or a root other than Catalog throws.
        /// </summary>
        private static void ReadCatalogRevision(string catalogFile, out string fileRevision, out string revision)
        {
            fileRevision = "23.1.0";
            revision = fileRevision;
            XDocument doc = XDocument.Load(catalogFile, LoadOptions.PreserveWhitespace);
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "Catalog")
                throw new InvalidDataException("Civil 3D AcTpCatalog root gecersiz.");
            fileRevision = Attr(root, "FileRevision", fileRevision);
            revision = Attr(root, "Revision", fileRevision);
        }

        private static void UpsertNativeCatalogReference(string catalogFile, string paletteFileName, string fileRevision, string revision)
        {
            XDocument doc = XDocument.Load(catalogFile, LoadOptions.PreserveWhitespace);
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "Catalog")
                throw new InvalidDataException("Civil 3D AcTpCatalog root gecersiz.");

            // A catalog without a Palettes element gets one appended at the end of the root.
            XElement palettes = Child(root, "Palettes");
            if (palettes == null)
            {
                palettes = new XElement("Palettes");
                root.Add(palettes);
            }

            List<XElement> stale = palettes.Elements()
                .Where(x => x.Name.LocalName == "Palette")
                .Where(x =>
                {
                    XElement itemId = Child(x, "ItemID");
                    XElement url = Child(x, "Url");
                    XElement properties = Child(x, "Properties");
                    XElement itemName = Child(properties, "ItemName");
                    string href = url == null ? string.Empty : ((string)url.Attribute("href")) ?? string.Empty;
                    string name = itemName == null ? string.Empty : (itemName.Value ?? string.Empty).Trim();
                    string idValue = itemId == null ? string.Empty : ((string)itemId.Attribute("idValue")) ?? string.Empty;
                    string hrefFile = string.Empty;
                    try { hrefFile = Path.GetFileName(href.Replace('/', '\\')); } catch { }
                    // A catalog palette is stale when its ItemName is 1E1, its ItemID equals
                    // PaletteId, or the file name in its href starts with 1E1_. Any one of these
                    // is enough, so palette copies with other GUIDs are also dropped.
                    return string.Equals(name, PaletteName, StringComparison.OrdinalIgnoreCase) ||
                           SameGuid(idValue, PaletteId) ||
                           (!string.IsNullOrWhiteSpace(hrefFile) && hrefFile.StartsWith("1E1_", StringComparison.OrdinalIgnoreCase));
                })
                .ToList();
            foreach (XElement old in stale)
                old.Remove();

            // The entry mirrors the palette root: same id, name and revision, option 0, and an
            // href relative to the catalog folder.
            XElement palette = new XElement("Palette",
                new XAttribute("Revision", revision),
                new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", Braced(PaletteId))),
                new XElement("Url", new XAttribute("href", "Palettes\\" + paletteFileName)),
                new XElement("Properties",
                    new XElement("ItemName", PaletteName),
                    new XElement("Images", new XAttribute("option", "0"))),
                new XElement("Source"));

            palettes.Add(palette);
            // BackupOnce keeps only the first .1e1.bak made for this path, so the backup shows the
            // catalog as it was at the first call, not before the latest save.
            BackupOnce(catalogFile);
            SaveXmlAtomically(doc, catalogFile);

            XDocument verify = XDocument.Load(catalogFile);
            // Verification counts every Palette element anywhere in the file whose ItemID equals
            // PaletteId. Anything other than exactly one throws, after the file has already been
            // saved.
            int matches = verify.Descendants()
                .Where(x => x.Name.LocalName == "Palette")
                .Count(x =>
                {
                    XElement itemId = Child(x, "ItemID");
                    return itemId != null && SameGuid((string)itemId.Attribute("idValue"), PaletteId);
                });
            if (matches != 1)
                throw new InvalidDataException("1E1 native AcTpCatalog referansi dogrulanamadi; count=" + matches.ToString());
        }

        private static void EnsureProprietaryPolicyComment(XDocument paletteDoc)
        {
            XElement root = paletteDoc == null ? null : paletteDoc.Root;
            if (root == null)
                return;

            // Only direct child comments of the root are checked, matched case-insensitively on
            // the marker text.
            bool exists = root.Nodes()
                .OfType<XComment>()
                .Any(c => (c.Value ?? string.Empty).IndexOf("1E1 PROPRIETARY", StringComparison.OrdinalIgnoreCase) >= 0);

            if (!exists)
            {
                root.AddFirst(new XComment("1E1 PROPRIETARY LICENSED CONTENT. Unauthorized redistribution, reverse engineering, AI/ML functional reconstruction, derivative implementation, or circumvention of license/device controls is not authorized except where applicable law expressly permits."));
            }
        }

        /// <summary>
        /// Renames every top-level 1E1_*.atc in the folder except the current palette to its name
        /// plus .v37b2-obsolete, replacing an older renamed copy. Per-file errors are logged and
        /// skipped. The result is a count text such as retired=2, or a fixed text when the folder
        /// is missing.
        /// </summary>
        private static string RetireObsoleteNativePaletteCopies(string palettesDir, string currentPaletteFile)
        {
            if (string.IsNullOrWhiteSpace(palettesDir) || !Directory.Exists(palettesDir))
                return "native palette klasoru yok";

            int retired = 0;
            foreach (string file in Directory.GetFiles(palettesDir, "1E1_*.atc", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(currentPaletteFile), StringComparison.OrdinalIgnoreCase))
                        continue;
                    string destination = file + ".v37b2-obsolete";
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(file, destination);
                    retired++;
                }
                catch (Exception ex)
                {
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_NATIVE_RETIRE_NOTE", file + " | " + ex.Message);
                }
            }

            return "retired=" + retired.ToString();
        }

        private static void TryDisableBundleAutoloaderPalette(out string message)
        {
            // Keep PackageContents readable, but remove the bundle ToolPalettePath
            // so Civil 3D cannot reimport an old fallback palette.
            message = "bundle autoloader palette yolu yok/degismedi";
            try
            {
                BundleLayout layout = ResolveBundleLayout();
                if (string.IsNullOrWhiteSpace(layout.PackageContents) || !File.Exists(layout.PackageContents))
                    return;

                XDocument doc = XDocument.Load(layout.PackageContents, LoadOptions.PreserveWhitespace);
                int removed = 0;
                foreach (XElement runtime in doc.Descendants().Where(x => x.Name.LocalName == "RuntimeRequirements"))
                {
                    XAttribute attr = runtime.Attribute("ToolPalettePath");
                    if (attr == null)
                        continue;
                    // Entries are trimmed, and the bundle's ./Contents/ToolPalette entry is
                    // dropped after normalisation. For example "./Contents/ToolPalette;./Other"
                    // becomes "./Other". When nothing is left, the attribute itself is removed.
                    List<string> parts = (attr.Value ?? string.Empty)
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => v.Trim())
                        .Where(v => !string.Equals(NormalizeRelativePalettePath(v), NormalizeRelativePalettePath(RelativeToolPalettePath), StringComparison.OrdinalIgnoreCase))
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .ToList();
                    string next = string.Join(";", parts.ToArray());
                    // The rebuilt value is compared ordinally with the original. A value that
                    // differs only in spacing around semicolons therefore also counts as changed
                    // and is rewritten.
                    if (!string.Equals(next, attr.Value, StringComparison.Ordinal))
                    {
                        if (string.IsNullOrWhiteSpace(next)) attr.Remove();
                        else attr.Value = next;
                        removed++;
                    }
                }

                // The manifest is backed up once and saved only when some attribute changed. A
                // missing PackageContents.xml leaves the default message. A layout error ends in
                // the catch below.
                if (removed > 0)
                {
                    BackupOnce(layout.PackageContents);
                    SaveXmlAtomically(doc, layout.PackageContents);
                    message = "bundle ToolPalettePath kaldirildi; RuntimeRequirements=" + removed.ToString();
                }
            }
            catch (Exception ex)
            {
                message = ex.GetType().Name + ": " + ex.Message;
                ProtectedSubassemblyDiagnostics.Log("PALETTE_BUNDLE_DISABLE_NOTE", ex);
            }
        }

        /// <summary>
        /// Walks upward from the assembly folder, itself included, through at most eight folders.
        /// It stops at the first folder whose name ends in .bundle and which holds
        /// PackageContents.xml. For X.bundle\Contents\Win64\valmeTia.dll the third step finds
        /// X.bundle. Contents falls back to the assembly folder when the bundle has none. Running
        /// out of parents or steps throws.
        /// </summary>
        private static BundleLayout ResolveBundleLayout()
        {
            string assemblyPath = typeof(OneE1PaletteManager).Assembly.Location;
            if (string.IsNullOrWhiteSpace(assemblyPath))
                throw new InvalidOperationException("valmeTia.dll assembly yolu okunamadi.");

            string assemblyDir = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
            string current = assemblyDir;
            for (int i = 0; i < 8 && !string.IsNullOrWhiteSpace(current); i++)
            {
                string package = Path.Combine(current, "PackageContents.xml");
                if (Directory.Exists(current)
                    && current.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(package))
                {
                    string contents = Path.Combine(current, "Contents");
                    if (!Directory.Exists(contents)) contents = assemblyDir;
                    string toolPalette = Path.Combine(contents, "ToolPalette");
                    return new BundleLayout
                    {
                        BundleRoot = current,
                        ContentsDir = contents,
                        PackageContents = package,
                        ToolPaletteDir = toolPalette,
                        AssetsDir = Path.Combine(toolPalette, "1E1Assets")
                    };
                }

                var parent = Directory.GetParent(current);
                current = parent == null ? null : parent.FullName;
            }

            throw new DirectoryNotFoundException("quabeVik .bundle / PackageContents.xml bulunamadi. valmeTia.dll bir Autodesk ApplicationPlugins bundle icinden yuklenmeli.");
        }

        /// <summary>
        /// Adds ./Contents/ToolPalette to every RuntimeRequirements element that lacks it. For
        /// example "./Tools;" becomes "./Tools;./Contents/ToolPalette", and an empty value becomes
        /// just the entry. A missing file or a manifest without RuntimeRequirements throws. The
        /// file is backed up and saved only when something changed.
        /// </summary>
        private static void EnsurePackageToolPalettePath(string packagePath, out string message)
        {
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("PackageContents.xml bulunamadi.", packagePath);

            XDocument doc = XDocument.Load(packagePath, LoadOptions.PreserveWhitespace);
            List<XElement> runtimes = doc.Descendants().Where(x => x.Name.LocalName == "RuntimeRequirements").ToList();
            if (runtimes.Count == 0)
                throw new InvalidDataException("PackageContents.xml icinde RuntimeRequirements bulunamadi.");

            int changed = 0;
            foreach (XElement runtime in runtimes)
            {
                XAttribute attr = runtime.Attribute("ToolPalettePath");
                string raw = attr == null ? string.Empty : attr.Value ?? string.Empty;
                if (PathListContainsRelative(raw, RelativeToolPalettePath))
                    continue;

                string next = string.IsNullOrWhiteSpace(raw)
                    ? RelativeToolPalettePath
                    : raw.Trim().TrimEnd(';') + ";" + RelativeToolPalettePath;
                runtime.SetAttributeValue("ToolPalettePath", next);
                changed++;
            }

            if (changed > 0)
            {
                BackupOnce(packagePath);
                SaveXmlAtomically(doc, packagePath);
                message = "PackageContents ToolPalettePath eklendi; RuntimeRequirements=" + changed.ToString();
            }
            else
            {
                message = "PackageContents ToolPalettePath zaten kayitli";
            }
        }

        /// <summary>
        /// Returns the distinct non-blank ToolPalettePath values joined by " | ". That is an empty
        /// string when there are none, and null when the file is missing or cannot be parsed.
        /// </summary>
        private static string ReadPackageToolPalettePath(string packagePath)
        {
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                return null;
            try
            {
                XDocument doc = XDocument.Load(packagePath);
                return string.Join(" | ", doc.Descendants()
                    .Where(x => x.Name.LocalName == "RuntimeRequirements")
                    .Select(x => (string)x.Attribute("ToolPalettePath"))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares each semicolon-separated entry after NormalizeRelativePalettePath,
        /// case-insensitively. A blank list never contains anything.
        /// </summary>
        private static bool PathListContainsRelative(string raw, string expected)
        {
            string wanted = NormalizeRelativePalettePath(expected);
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            foreach (string part in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(NormalizeRelativePalettePath(part), wanted, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trims spaces and quotes, turns backslashes into slashes and drops trailing slashes. A
        /// quoted .\Contents\ToolPalette\ becomes ./Contents/ToolPalette. Case is kept; callers
        /// compare case-insensitively.
        /// </summary>
        private static string NormalizeRelativePalettePath(string value)
        {
            return (value ?? string.Empty)
                .Trim()
                .Trim('"')
                .Replace('\\', '/')
                .TrimEnd('/');
        }

        /// <summary>
        /// Removes entries under %AppData%\zennorel.NET\ToolPalette from the profile's
        /// Files.ToolPalettePath through the COM preferences object. The value is written back only
        /// when something was removed.
        /// </summary>
        private static void TryRemoveLegacyProfilePalettePaths(out string message)
        {
            message = "legacy profile path yok/degismedi";
            try
            {
                string oldValue;
                string error;
                // An unreadable or empty setting ends the cleanup with the error in the message,
                // and nothing is written back.
                if (!TryGetToolPalettePathViaActiveX(out oldValue, out error) || string.IsNullOrWhiteSpace(oldValue))
                {
                    message = "profile okunamadi: " + error;
                    return;
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string legacyRoot = string.IsNullOrWhiteSpace(appData)
                    ? null
                    : Path.Combine(appData, "zennorel.NET", "ToolPalette");
                if (string.IsNullOrWhiteSpace(legacyRoot))
                    return;

                string legacyNormalized = NormalizeDirectory(legacyRoot);
                List<string> parts = new List<string>();
                bool removed = false;
                // Entries are split on semicolons with empty ones dropped, so doubled separators
                // disappear from the rewritten value.
                foreach (string rawPart in oldValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = rawPart.Trim().Trim('"');
                    string normalized = NormalizeDirectory(Environment.ExpandEnvironmentVariables(trimmed));
                    bool isLegacy = false;
                    if (!string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(legacyNormalized))
                    {
                        // A separator is appended, so only entries strictly inside the legacy root
                        // match. %AppData%\zennorel.NET\ToolPalette\x is removed, while the root
                        // itself or a sibling like ToolPaletteOld is kept. Environment variables
                        // are expanded for this test only.
                        isLegacy = normalized.StartsWith(
                            legacyNormalized + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase);
                    }

                    if (isLegacy)
                    {
                        removed = true;
                        continue;
                    }

                    // Kept entries are written back trimmed and without surrounding quotes, but
                    // otherwise unchanged and unexpanded.
                    parts.Add(trimmed);
                }

                if (!removed)
                    return;

                string newValue = string.Join(";", parts.ToArray());
                string setError;
                if (TrySetToolPalettePathViaActiveX(newValue, out setError))
                    message = "V3.2 legacy profile ToolPalettePath temizlendi";
                else
                    message = "legacy profile temizlenemedi: " + setError;
            }
            catch (Exception ex)
            {
                message = ex.GetType().Name + ": " + ex.Message;
                ProtectedSubassemblyDiagnostics.Log("PALETTE_LEGACY_PROFILE_CLEANUP_NOTE", ex);
            }
        }

        private static ShellToolData ReadShellTool(string shellPkt)
        {
            using (ZipArchive archive = ZipFile.OpenRead(shellPkt))
            {
                // Only the first .atc entry in the archive is used, and inside it only the first
                // Tool element in document order.
                ZipArchiveEntry atc = archive.Entries.FirstOrDefault(e => string.Equals(Path.GetExtension(e.FullName), ".atc", StringComparison.OrdinalIgnoreCase));
                if (atc == null)
                    throw new InvalidDataException("Kabuk PKT icinde ATC bulunamadi.");

                XDocument doc;
                using (Stream s = atc.Open())
                    doc = XDocument.Load(s, LoadOptions.PreserveWhitespace);

                XElement tool = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "Tool");
                if (tool == null)
                    throw new InvalidDataException("Kabuk PKT ATC icinde Tool bulunamadi.");

                XElement imageElement = tool.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "Image" && x.Attribute("src") != null);
                string imageSrc = imageElement == null
                    ? string.Empty
                    : ((string)imageElement.Attribute("src") ?? string.Empty).Trim();
                ZipArchiveEntry image = null;
                // The icon is looked up in this order: the entry whose path equals the Image src
                // after slash normalisation, then any entry with the same file name, then the
                // first png, jpg, jpeg, bmp or gif entry. When none exists, ImageBytes is null and
                // the extension defaults to .png.
                if (!string.IsNullOrWhiteSpace(imageSrc))
                {
                    string normalized = imageSrc.Replace('\\', '/').TrimStart('/');
                    image = archive.Entries.FirstOrDefault(e =>
                        string.Equals((e.FullName ?? string.Empty).Replace('\\', '/').TrimStart('/'), normalized, StringComparison.OrdinalIgnoreCase));
                    if (image == null)
                    {
                        string wantedName = Path.GetFileName(normalized);
                        image = archive.Entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e.FullName), wantedName, StringComparison.OrdinalIgnoreCase));
                    }
                }
                if (image == null)
                {
                    image = archive.Entries.FirstOrDefault(e =>
                    {
                        string ext = (Path.GetExtension(e.FullName) ?? string.Empty).ToLowerInvariant();
                        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif";
                    });
                }

                XElement dotNet = tool.Descendants().FirstOrDefault(x => x.Name.LocalName == "DotNetClass");
                if (dotNet == null)
                    throw new InvalidDataException("Kabuk PKT Tool icinde DotNetClass bulunamadi.");

                string assemblyPath = ((string)dotNet.Attribute("Assembly") ?? string.Empty).Trim();
                string className = (dotNet.Value ?? string.Empty).Trim();

                // An Assembly path ending in .pkt selects the CoreWF profile. Anything else,
                // including an empty path, is treated as the legacy bridge profile.
                bool coreWf = assemblyPath.EndsWith(".pkt", StringComparison.OrdinalIgnoreCase);
                // The Tool is copied with new XElement, so it remains usable after the archive is
                // disposed.
                return new ShellToolData
                {
                    Tool = new XElement(tool),
                    ImageBytes = image == null ? null : ReadAllBytes(image),
                    ImageExtension = image == null ? ".png" : NormalizeImageExtension(Path.GetExtension(image.FullName)),
                    AssemblyPath = assemblyPath,
                    ClassName = className,
                    CoreWfMode = coreWf
                };
            }
        }

        private static byte[] ReadAllBytes(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Lower-cases the extension and maps .jpeg to .jpg. Unsupported or missing extensions
        /// become .png: .TIF gives .png and .GIF gives .gif.
        /// </summary>
        private static string NormalizeImageExtension(string ext)
        {
            string e = (ext ?? string.Empty).ToLowerInvariant();
            if (e == ".jpeg") return ".jpg";
            return (e == ".png" || e == ".jpg" || e == ".bmp" || e == ".gif") ? e : ".png";
        }

        /// <summary>
        /// Builds an image file name from the tool id and a content hash so
        /// an icon change is published under a new name.
        /// </summary>
        private static string BuildVersionedImageFileName(Guid toolId, byte[] imageBytes, string imageExtension)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                return null;

            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(imageBytes);
                hash = BitConverter.ToString(digest).Replace("-", string.Empty);
            }
            // The SHA-256 digest becomes 64 upper-case hex characters, and the first 12 are kept.
            // A name is 1E1_TOOL_ plus 32 id digits, an underscore, 12 hash digits and .png, 58
            // characters in all. Null or empty bytes return null, which callers read as no icon.
            if (hash.Length > 12) hash = hash.Substring(0, 12);

            return "1E1_TOOL_" + toolId.ToString("N").ToUpperInvariant() + "_" + hash + NormalizeImageExtension(imageExtension);
        }

        /// <summary>
        /// Checks whether the installed shell PKT's icon is already published in the palette, and
        /// reinstalls the tool when it is not. Returns true for the nothing-to-do cases and after a
        /// successful rebuild or reinstall, and false on failure. updateQueued tells whether
        /// anything was staged. These checks run without Sync; InstallOrUpdateProtectedTool takes
        /// the lock for the reinstall.
        /// </summary>
        internal static bool TryEnsureInstalledProtectedToolVisual(
            string featureId,
            string displayName,
            out bool updateQueued,
            out string message)
        {
            updateQueued = false;
            message = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(featureId))
                {
                    message = "FeatureId bos.";
                    return false;
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(appData)) appData = Path.GetTempPath();
                string toolRoot = Path.Combine(appData, "zennorel.NET", "ProtectedTools");
                int visualCivilYear = CommercialClientPolicy.CurrentCivilYear;
                // Shells are kept in a per-Civil-year folder: year 2024 gives
                // ProtectedTools\Civil2024, and a year of zero or less gives CivilUnknown.
                string civilRoot = visualCivilYear > 0
                    ? "Civil" + visualCivilYear.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "CivilUnknown";
                string civilToolRoot = Path.Combine(toolRoot, civilRoot);
                // The retaining wall has a fixed shell file name. Other features put the key from
                // ProtectedSubassemblyRuntime.GetFeatureFileKey between 1E1_ and _Protected.PKT.
                string fileName = string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase)
                    ? "1E1_Genel_Istinat_Duvari_Protected.PKT"
                    : "1E1_" + ProtectedSubassemblyRuntime.GetFeatureFileKey(featureId) + "_Protected.PKT";
                string installedShell = Path.Combine(civilToolRoot, fileName);
                // For year 2025 and later, a shell missing from the year folder is also looked for
                // directly under ProtectedTools.
                if (!File.Exists(installedShell) && visualCivilYear >= 2025)
                {
                    string legacyShell = Path.Combine(toolRoot, fileName);
                    if (File.Exists(legacyShell)) installedShell = legacyShell;
                }
                if (!File.Exists(installedShell))
                {
                    message = "Kurulu shell PKT bulunamadi.";
                    return true;
                }

                ShellToolData shellTool = ReadShellTool(installedShell);
                // A legacy shell whose bridge path is not the preferred one for this feature is
                // rebuilt by ProtectedSubassemblyShellPackage. The method then returns without
                // touching the palette itself. A successful rebuild sets updateQueued.
                if (!shellTool.CoreWfMode
                    && !ProtectedSubassemblyRuntime.IsPreferredLegacyBridgePath(shellTool.AssemblyPath, featureId))
                {
                    string migratedShell;
                    string migrateMessage;
                    bool migrated = ProtectedSubassemblyShellPackage.TryRebuildInstalledProtectedShell(
                        featureId, displayName, out migratedShell, out migrateMessage);
                    if (!migrated)
                    {
                        message = "Legacy palette binding onarilamadi: " + migrateMessage;
                        return false;
                    }
                    updateQueued = true;
                    message = "Legacy bridge Civil Imported Tools yoluna tasindi. " + migrateMessage;
                    return true;
                }
                // A shell without an icon needs no image migration and counts as success.
                if (shellTool.ImageBytes == null || shellTool.ImageBytes.Length == 0)
                {
                    message = "Shell PKT icinde ikon yok.";
                    return true;
                }

                string runtimeProfile = shellTool.CoreWfMode ? "COREWF_PKT" : "LEGACY_BRIDGE";
                Guid toolId = string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase)
                    ? GeneralWallToolId
                    : StableGuid("1E1|TOOL|FEATURE|" + runtimeProfile + "|" + featureId.Trim().ToUpperInvariant());
                // The image name and toolId are derived exactly as install derives them, so the
                // comparison below looks for the file an install would write.
                string imageRelative = BuildVersionedImageFileName(
                    toolId,
                    shellTool.ImageBytes,
                    shellTool.ImageExtension);
                string imageRelativePath = "..\\Images\\" + imageRelative;
                NativeProfileLayout profile = ResolveNativeProfileLayout();
                string paletteFileName = "1E1_" + PaletteId.ToString("N").ToUpperInvariant() + ".atc";
                string palettePath = Path.Combine(profile.PalettesDir, paletteFileName);
                DeferredCommitPaths pending = ResolveDeferredCommitPaths(paletteFileName);
                string livePaletteFound = File.Exists(pending.PendingPaletteFile)
                    ? pending.PendingPaletteFile
                    : palettePath;
                // Up to date means both of two things. The versioned image file exists with
                // identical bytes, and the matching tool in the pending palette (or the live one
                // when nothing is pending) points its first Image at ..\Images\<name>. If either
                // check fails, the whole tool is reinstalled.
                string imagePathFound = Path.Combine(profile.ImagesDir, imageRelative);
                bool imageFileSame = File.Exists(imagePathFound) && FileBytesEqual(imagePathFound, shellTool.ImageBytes);
                bool paletteImageSame = PaletteToolUsesImage(livePaletteFound, toolId, imageRelativePath);
                if (imageFileSame && paletteImageSame)
                {
                    message = "Palette ikonu guncel.";
                    return true;
                }

                // Reuses the full install path, which writes the image, stages the palette and
                // catalog, and starts a watcher.
                InstallResult r = InstallOrUpdateProtectedTool(installedShell, featureId, displayName);
                if (r == null || !r.Success)
                {
                    message = r == null ? "Palette ikon migrasyonu sonucu alinamadi." : r.Message;
                    return false;
                }

                updateQueued = true;
                message = r.Message;
                ProtectedSubassemblyDiagnostics.Log(
                    "PALETTE_ICON_MIGRATION_QUEUED",
                    "feature=" + featureId + "; image=" + imageRelative);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.GetType().Name + ": " + ex.Message;
                ProtectedSubassemblyDiagnostics.Log("PALETTE_ICON_MIGRATION_FAIL", "feature=" + featureId + "; " + ex);
                return false;
            }
        }

        /// <summary>
        /// Finds the first Tool whose ItemID matches toolId and compares its first Image src with
        /// the desired path, ignoring case and slash direction. A missing file, tool or image, or
        /// any parse error, returns false.
        /// </summary>
        private static bool PaletteToolUsesImage(string paletteFile, Guid toolId, string desiredRelativePath)
        {
            if (string.IsNullOrWhiteSpace(paletteFile) || !File.Exists(paletteFile))
                return false;
            try
            {
                XDocument doc = XDocument.Load(paletteFile, LoadOptions.PreserveWhitespace);
                XElement tool = doc.Descendants().FirstOrDefault(x =>
                {
                    if (x.Name.LocalName != "Tool") return false;
                    XElement itemId = Child(x, "ItemID");
                    string idText = itemId == null ? null : (string)itemId.Attribute("idValue");
                    return SameGuid(idText, toolId);
                });
                if (tool == null) return false;
                XElement image = tool.Descendants().FirstOrDefault(x => x.Name.LocalName == "Image");
                string src = image == null ? string.Empty : ((string)image.Attribute("src") ?? string.Empty);
                return string.Equals((src ?? string.Empty).Replace('/', '\\'),
                    (desiredRelativePath ?? string.Empty).Replace('/', '\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks the length from FileInfo first, so a size mismatch is caught without reading the
        /// file, then compares byte by byte. Null expected bytes, a missing file or any I/O error
        /// give false.
        /// </summary>
        private static bool FileBytesEqual(string path, byte[] expected)
        {
            try
            {
                if (expected == null || !File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                if (fi.Length != expected.Length) return false;
                byte[] actual = File.ReadAllBytes(path);
                if (actual.Length != expected.Length) return false;
                for (int i = 0; i < actual.Length; i++)
                    if (actual[i] != expected[i]) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A file with a Palette root is reused, with its FileRevision, Revision and option
        /// refreshed. A missing file, a parse error (logged) or another root produces a new
        /// skeleton. The skeleton has the fixed palette id and name, a Time element stamped in UTC
        /// and an empty Tools element.
        /// </summary>
        private static XDocument LoadOrCreatePalette(string path, string fileRevision, string revision)
        {
            if (File.Exists(path))
            {
                try
                {
                    XDocument doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
                    if (doc.Root != null && doc.Root.Name.LocalName == "Palette")
                    {
                        SetAttr(doc.Root, "FileRevision", fileRevision);
                        SetAttr(doc.Root, "Revision", revision);
                        SetAttr(doc.Root, "option", "0");
                        return doc;
                    }
                }
                catch (Exception ex)
                {
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_EXISTING_PARSE_FAIL", ex);
                }
            }

            // Timestamps are UTC without a zone suffix. UpsertTool and prune write the same
            // pattern into modifiedUniversalDateTime.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            XElement root = new XElement("Palette",
                new XAttribute("FileRevision", fileRevision),
                new XAttribute("Revision", revision),
                new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", Braced(PaletteId))),
                new XElement("Properties",
                    new XElement("ItemName", PaletteName),
                    new XElement("Images", new XAttribute("option", "0")),
                    new XElement("Time",
                        new XAttribute("createdUniversalDateTime", now),
                        new XAttribute("modifiedUniversalDateTime", now))),
                new XElement("CustomData", new XElement("Translation", new XAttribute("status", "1"))),
                new XElement("Source"),
                new XElement("Tools"));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        /// <summary>
        /// Empties the Tools element, or creates it when absent. A document without a root is left
        /// alone.
        /// </summary>
        private static void ResetPaletteTools(XDocument paletteDoc)
        {
            XElement root = paletteDoc == null ? null : paletteDoc.Root;
            if (root == null)
                return;

            XElement tools = Child(root, "Tools");
            if (tools == null)
            {
                tools = new XElement("Tools");
                root.Add(tools);
            }
            else
            {
                tools.RemoveNodes();
            }
        }

        /// <summary>
        /// Assembly paths are compared after GetFullPath and case-insensitively, and class names
        /// ordinally. For a .pkt runtime the stored Checksum must equal the file's current MD5,
        /// compared case-insensitively. A PKT replaced after UpsertTool computed the checksum
        /// therefore fails here.
        /// </summary>
        private static void VerifySavedPalette(string paletteFile, Guid expectedToolId, string expectedAssembly, string expectedClass)
        {
            XDocument doc = XDocument.Load(paletteFile, LoadOptions.PreserveWhitespace);
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "Palette")
                throw new InvalidDataException("V3.7A.2 palette dogrulama: Palette root yok.");

            // Tools are searched anywhere under the root, and the total count goes into the error
            // text to show what the file did hold.
            List<XElement> tools = root.Descendants().Where(x => x.Name.LocalName == "Tool").ToList();
            XElement tool = tools.FirstOrDefault(x =>
            {
                XElement itemId = Child(x, "ItemID");
                string idText = itemId == null ? null : (string)itemId.Attribute("idValue");
                return SameGuid(idText, expectedToolId);
            });
            if (tool == null)
                throw new InvalidDataException("V3.7B3B palette dogrulama: beklenen tool GUID bulunamadi. Toplam tool=" + tools.Count.ToString());

            XElement dotNet = tool.Descendants().FirstOrDefault(x => x.Name.LocalName == "DotNetClass");
            if (dotNet == null)
                throw new InvalidDataException("V3.7A.2 palette dogrulama: DotNetClass yok.");

            string assemblyValue = ((string)dotNet.Attribute("Assembly") ?? string.Empty).Trim();
            string classValue = (dotNet.Value ?? string.Empty).Trim();
            if (!string.Equals(Path.GetFullPath(assemblyValue), Path.GetFullPath(expectedAssembly), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("V3.7A.2 palette dogrulama: Assembly yolu uyusmuyor.");
            if (!string.Equals(classValue, expectedClass, StringComparison.Ordinal))
                throw new InvalidDataException("V3.7A.2 palette dogrulama: class adi uyusmuyor.");

            if (expectedAssembly.EndsWith(".pkt", StringComparison.OrdinalIgnoreCase))
            {
                string checksumValue = ((string)dotNet.Attribute("Checksum") ?? string.Empty).Trim();
                string actual = ComputeFileMd5(expectedAssembly);
                if (!string.Equals(checksumValue, actual, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("V3.7A.2 palette dogrulama: PKT checksum uyusmuyor.");
            }

            ProtectedSubassemblyDiagnostics.Log("PALETTE_VERIFY_OK", "palette=" + paletteFile + "; tool=" + expectedToolId.ToString("D") + "; assembly=" + expectedAssembly + "; class=" + expectedClass);
        }

        /// <summary>
        /// Builds a fresh Tool from the shell template. Only the copied Data element and the
        /// StockToolRef id are kept. Name, a fixed tooltip, timestamps, an optional 72x72 image and
        /// the DotNetClass binding are set here. The new element takes the place of any tool with
        /// the same id, keeping its position, or is appended.
        /// </summary>
        private static void UpsertTool(
            XDocument paletteDoc,
            XElement sourceTool,
            string featureId,
            Guid toolId,
            string displayName,
            string runtimeAssemblyPath,
            string runtimeClassName,
            string imageRelativePath,
            string revision)
        {
            XElement root = paletteDoc.Root;
            if (root == null)
                throw new InvalidDataException("1E1 palette ATC root yok.");

            XElement tools = Child(root, "Tools");
            if (tools == null)
            {
                tools = new XElement("Tools");
                root.Add(tools);
            }

            // The template must carry a Data element, since it holds the DotNetClass and
            // parameters that the palette tool runs with. Without one the install fails.
            XElement sourceData = Child(sourceTool, "Data");
            if (sourceData == null)
                throw new InvalidDataException("Kaynak subassembly Tool icinde Data bulunamadi.");

            XElement stockRef = sourceTool.Elements().FirstOrDefault(x => x.Name.LocalName == "StockToolRef");
            // Without a StockToolRef, or without its idValue, the fixed default id is used.
            string stockToolId = stockRef == null ? "{7F55AAC0-0256-48D7-BFA5-914702663FDE}" : (string)stockRef.Attribute("idValue") ?? "{7F55AAC0-0256-48D7-BFA5-914702663FDE}";
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

            XElement properties = new XElement("Properties",
                new XElement("ItemName", displayName),
                new XElement("Images", new XAttribute("option", "0")),
                new XElement("ToolTip", "Version: 0.0"),
                new XElement("Time",
                    new XAttribute("createdUniversalDateTime", now),
                    new XAttribute("modifiedUniversalDateTime", now)));
            // The Image element is added only when an icon was written, so a tool without an icon
            // has an empty Images element.
            if (!string.IsNullOrWhiteSpace(imageRelativePath))
            {
                XElement images = Child(properties, "Images");
                images.Add(new XElement("Image",
                    new XAttribute("cx", "72"),
                    new XAttribute("cy", "72"),
                    new XAttribute("IsDark", "false"),
                    new XAttribute("src", imageRelativePath)));
            }

            XElement newTool = new XElement("Tool",
                new XAttribute("Revision", revision),
                new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", Braced(toolId))),
                properties,
                new XElement("Source"),
                new XElement("ToolType", "1"),
                new XElement("StockToolRef", new XAttribute("idValue", stockToolId)),
                new XElement(sourceData));

            XElement dotNet = newTool.Descendants().FirstOrDefault(x => x.Name.LocalName == "DotNetClass");
            if (dotNet == null)
                throw new InvalidDataException("Subassembly Tool Data icinde DotNetClass bulunamadi.");
            // The template's Assembly and class are always overwritten with the validated runtime
            // binding. A Checksum is set only for an existing .pkt, and VerifySavedPalette checks
            // it.
            SetAttr(dotNet, "Assembly", runtimeAssemblyPath);
            dotNet.Value = runtimeClassName;
            if (!string.IsNullOrWhiteSpace(runtimeAssemblyPath) &&
                runtimeAssemblyPath.EndsWith(".pkt", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(runtimeAssemblyPath))
            {
                SetAttr(dotNet, "Checksum", ComputeFileMd5(runtimeAssemblyPath));
            }

            // Only the retaining wall tool gets these two display names and descriptions. A
            // template lacking the parameter element is left as is.
            if (string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase))
            {
                RestoreFriendlyParameterName(newTool, "Parameter28", "Orjin Yatay Ofset", "Seçilen orijinden yatay ofset (+ sağ / - sol)");
                RestoreFriendlyParameterName(newTool, "Parameter29", "Orjin Düşey Ofset", "Seçilen orijinden düşey ofset (+ yukarı / - aşağı)");
            }

            // Remove this feature's entry from the other runtime profile only;
            // tools of other products stay untouched.
            if (!string.Equals(featureId, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", StringComparison.OrdinalIgnoreCase))
            {
                Guid coreId = StableGuid("1E1|TOOL|FEATURE|COREWF_PKT|" + featureId.Trim().ToUpperInvariant());
                Guid bridgeId = StableGuid("1E1|TOOL|FEATURE|LEGACY_BRIDGE|" + featureId.Trim().ToUpperInvariant());
                // Installing in CoreWF mode removes any tool carrying the LEGACY_BRIDGE id of the
                // same feature, and the reverse. One feature therefore does not appear twice after
                // a mode change.
                Guid alternateId = toolId == coreId ? bridgeId : coreId;
                foreach (XElement staleAlternate in tools.Elements().Where(x =>
                {
                    if (x.Name.LocalName != "Tool") return false;
                    XElement itemId = Child(x, "ItemID");
                    string idText = itemId == null ? null : (string)itemId.Attribute("idValue");
                    return SameGuid(idText, alternateId);
                }).ToList())
                {
                    staleAlternate.Remove();
                }
            }

            // Only direct children of Tools are matched. The first tool with this id is replaced;
            // further duplicates with the same id would remain.
            XElement existing = tools.Elements().FirstOrDefault(x =>
            {
                if (x.Name.LocalName != "Tool") return false;
                XElement id = Child(x, "ItemID");
                string idText = id == null ? null : (string)id.Attribute("idValue");
                return SameGuid(idText, toolId);
            });
            if (existing != null)
                existing.ReplaceWith(newTool);
            else
                tools.Add(newTool);

            // A replaced tool gets a new created time, because the element is rebuilt. Afterwards
            // only the first Time in document order is bumped, normally the palette's own.
            XElement time = root.Descendants().FirstOrDefault(x => x.Name.LocalName == "Time");
            if (time != null)
                SetAttr(time, "modifiedUniversalDateTime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        /// <summary>
        /// Sets both attributes on the first descendant with the given local name. A null root or a
        /// missing element is a no-op.
        /// </summary>
        private static void RestoreFriendlyParameterName(XElement root, string localName, string displayName, string description)
        {
            XElement param = root == null ? null : root.Descendants().FirstOrDefault(x => x.Name.LocalName == localName);
            if (param == null) return;
            SetAttr(param, "DisplayName", displayName);
            SetAttr(param, "Description", description);
        }

        /// <summary>
        /// Separate revision read that treats CatalogPath as one folder and looks for
        /// AcTpCatalog.atc inside it. Any failure, including a semicolon list that is not a single
        /// folder, leaves the 23.1.0 defaults.
        /// </summary>
        private static void TryReadHostPaletteRevision(out string fileRevision, out string revision)
        {
            fileRevision = "23.1.0";
            revision = fileRevision;
            try
            {
                string catalogPath = GetCatalogPathViaAcTc();
                if (string.IsNullOrWhiteSpace(catalogPath))
                    return;
                string candidate = Path.Combine(catalogPath, "AcTpCatalog.atc");
                if (!File.Exists(candidate))
                    return;

                XDocument doc = XDocument.Load(candidate);
                XElement root = doc.Root;
                if (root == null || root.Name.LocalName != "Catalog")
                    return;
                fileRevision = Attr(root, "FileRevision", fileRevision);
                revision = Attr(root, "Revision", fileRevision);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns ToolPaletteManager.Manager.CatalogPath as text through reflection. Returns null
        /// when AcTcMgd, the type, the manager or the property is missing, or when anything throws.
        /// </summary>
        private static string GetCatalogPathViaAcTc()
        {
            try
            {
                Assembly ac = FindAcTcAssembly();
                if (ac == null)
                    return null;
                Type type = ac.GetType("Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager", false, false);
                if (type == null)
                    return null;
                PropertyInfo managerProp = type.GetProperty("Manager", BindingFlags.Public | BindingFlags.Static);
                object manager = managerProp == null ? null : managerProp.GetValue(null, null);
                if (manager == null)
                    return null;
                PropertyInfo catalogProp = manager.GetType().GetProperty("CatalogPath", BindingFlags.Public | BindingFlags.Instance);
                return catalogProp == null ? null : Convert.ToString(catalogProp.GetValue(manager, null));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers an already loaded AcTcMgd and otherwise tries to load it by simple name. Returns
        /// null when that fails, for example outside the host.
        /// </summary>
        private static Assembly FindAcTcAssembly()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Assemblies whose name cannot be read are skipped rather than ending the
                    // search.
                    if (string.Equals(a.GetName().Name, "AcTcMgd", StringComparison.OrdinalIgnoreCase))
                        return a;
                }
                catch
                {
                }
            }
            try { return Assembly.Load("AcTcMgd"); } catch { return null; }
        }

        /// <summary>
        /// Walks AcadApplication.Preferences.Files.ToolPalettePath through late-bound calls. Any
        /// failure becomes false with the exception text in error, including a null object along
        /// the way, which makes ComGet throw.
        /// </summary>
        private static bool TryGetToolPalettePathViaActiveX(out string value, out string error)
        {
            value = null;
            error = string.Empty;
            try
            {
                object acad = GetAcadApplicationObject();
                if (acad == null)
                {
                    error = "AcadApplication yok";
                    return false;
                }
                object preferences = ComGet(acad, "Preferences");
                object files = ComGet(preferences, "Files");
                object raw = ComGet(files, "ToolPalettePath");
                value = Convert.ToString(raw);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Mirrors the getter but assigns the whole semicolon list in one property set. Success
        /// only means the assignment did not throw.
        /// </summary>
        private static bool TrySetToolPalettePathViaActiveX(string value, out string error)
        {
            error = string.Empty;
            try
            {
                object acad = GetAcadApplicationObject();
                if (acad == null)
                {
                    error = "AcadApplication yok";
                    return false;
                }
                object preferences = ComGet(acad, "Preferences");
                object files = ComGet(preferences, "Files");
                ComSet(files, "ToolPalettePath", value);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Searches loaded assemblies for the Core Application type first, then
        /// ApplicationServices.Application. Returns the first non-null static AcadApplication, or
        /// null when none is found.
        /// </summary>
        private static object GetAcadApplicationObject()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type appType = null;
                try
                {
                    appType = asm.GetType("Autodesk.AutoCAD.ApplicationServices.Core.Application", false, false)
                        ?? asm.GetType("Autodesk.AutoCAD.ApplicationServices.Application", false, false);
                }
                catch
                {
                }
                if (appType == null) continue;
                PropertyInfo p = appType.GetProperty("AcadApplication", BindingFlags.Public | BindingFlags.Static);
                if (p != null)
                {
                    object value = p.GetValue(null, null);
                    if (value != null) return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Type.InvokeMember calls the property by name, so this works on COM objects without
        /// interop types. A null target throws ArgumentNullException, which the callers catch.
        /// </summary>
        private static object ComGet(object target, string propertyName)
        {
            if (target == null) throw new ArgumentNullException("target");
            return target.GetType().InvokeMember(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, null);
        }

        private static void ComSet(object target, string propertyName, object value)
        {
            if (target == null) throw new ArgumentNullException("target");
            target.GetType().InvokeMember(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, null, target, new object[] { value });
        }

        private static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                string trimmed = path.Trim().Trim('"');
                Uri uri;
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && uri.IsFile)
                    trimmed = uri.LocalPath;
                return Path.GetFullPath(trimmed).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the approved root first, then loads the DLL with Assembly.LoadFrom, so it stays
        /// loaded in this process. It requires the named type, a public parameterless constructor
        /// and public parameterless Draw, GetLogicalNames, GetInputParameters and
        /// GetOutputParameters. A missing type throws TypeLoadException because GetType is told to
        /// throw.
        /// </summary>
        private static void ValidateGenericLegacyBridge(string bridgeAssemblyPath, string bridgeTypeName)
        {
            if (string.IsNullOrWhiteSpace(bridgeAssemblyPath) || !File.Exists(bridgeAssemblyPath))
                throw new FileNotFoundException("Legacy lisans bridge DLL bulunamadi.", bridgeAssemblyPath);
            if (string.IsNullOrWhiteSpace(bridgeTypeName))
                throw new InvalidDataException("Legacy lisans bridge class adi bos.");
            string fullPath = Path.GetFullPath(bridgeAssemblyPath);
            if (!IsApprovedLegacyBridgeRoot(fullPath))
                throw new InvalidDataException("Legacy bridge onayli 1E1/Civil runtime klasoru disinda: " + fullPath);

            Assembly lib = Assembly.LoadFrom(fullPath);
            Type type = lib.GetType(bridgeTypeName, true, false);
            if (type.GetConstructor(Type.EmptyTypes) == null ||
                type.GetMethod("Draw", Type.EmptyTypes) == null ||
                type.GetMethod("GetLogicalNames", Type.EmptyTypes) == null ||
                type.GetMethod("GetInputParameters", Type.EmptyTypes) == null ||
                type.GetMethod("GetOutputParameters", Type.EmptyTypes) == null)
                throw new MissingMethodException("Legacy lisans bridge beklenen public constructor/metodlari sunmuyor.");

            ProtectedSubassemblyDiagnostics.Log(
                "LEGACY_GENERIC_BRIDGE_OK",
                "assembly=" + fullPath + "; type=" + bridgeTypeName);
        }

        /// <summary>
        /// Accepts three roots: under CommonApplicationData\Autodesk with an "\Imported Tools\1E1\"
        /// segment, "&lt;assembly folder&gt;\1E1LegacyBridges\", and
        /// "zennorel.NET\ProtectedTools\LegacyBridges\" under local AppData. A separator is appended
        /// to each root, so "LegacyBridgesX\a.dll" does not match. Any exception yields false.
        /// </summary>
        private static bool IsApprovedLegacyBridgeRoot(string fullPath)
        {
            try
            {
                string candidate = Path.GetFullPath(fullPath);
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(common))
                {
                    string autodeskRoot = Path.GetFullPath(Path.Combine(common, "Autodesk"));
                    if (candidate.StartsWith(autodeskRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && candidate.IndexOf(Path.DirectorySeparatorChar + "Imported Tools" + Path.DirectorySeparatorChar + PaletteName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                string asmDir = null;
                try { asmDir = Path.GetDirectoryName(typeof(OneE1PaletteManager).Assembly.Location); } catch { }
                if (!string.IsNullOrWhiteSpace(asmDir))
                {
                    string contentRoot = Path.GetFullPath(Path.Combine(asmDir, "1E1LegacyBridges"));
                    if (candidate.StartsWith(contentRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
                string privateRoot = Path.GetFullPath(Path.Combine(local, "zennorel.NET", "ProtectedTools", "LegacyBridges"));
                if (candidate.StartsWith(privateRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only checks that the file exists. The checks that follow inspect the compiled
        /// ProtectedGeneralRetainingWallBridge type, not that file. Its full name must equal
        /// DirectBridgeClassName, and it must expose the same public parameterless members as a
        /// legacy bridge.
        /// </summary>
        private static void ValidateDirectBridge(string mainAssemblyPath)
        {
            if (string.IsNullOrWhiteSpace(mainAssemblyPath) || !File.Exists(mainAssemblyPath))
                throw new FileNotFoundException("Ana valmeTia.dll bulunamadi.", mainAssemblyPath);

            Type type = typeof(ProtectedGeneralRetainingWallBridge);
            if (!string.Equals(type.FullName, DirectBridgeClassName, StringComparison.Ordinal))
                throw new InvalidDataException("Direct bridge class adi beklenenden farkli: " + (type.FullName ?? string.Empty));

            if (type.GetConstructor(Type.EmptyTypes) == null ||
                type.GetMethod("Draw", Type.EmptyTypes) == null ||
                type.GetMethod("GetLogicalNames", Type.EmptyTypes) == null ||
                type.GetMethod("GetInputParameters", Type.EmptyTypes) == null ||
                type.GetMethod("GetOutputParameters", Type.EmptyTypes) == null)
                throw new MissingMethodException("Direct bridge beklenen public constructor/metodlari sunmuyor.");

            ProtectedSubassemblyDiagnostics.Log("DIRECT_BRIDGE_OK",
                "assembly=" + mainAssemblyPath + "; type=" + type.FullName + "; asm=" + type.Assembly.FullName);
        }

        /// <summary>
        /// Performs no file work and returns a fixed status text.
        /// </summary>
        internal static string PatchLegacyPaletteCopiesForDirectBridge()
        {
            return "V3.7A.1 yeni palette/tool GUID ile Civil 3D cache sifirlanir; eski ATC kopyalari emekliye ayrilir.";
        }

        /// <summary>
        /// Renames every known 1E1_*.atc except the current palette to its name plus
        /// .v37a1-obsolete. Returns a count line followed by the retired paths, one per line.
        /// </summary>
        private static string RetireObsoletePaletteCopies(string currentPaletteFile)
        {
            int retired = 0;
            List<string> names = new List<string>();

            foreach (string file in EnumerateKnownOneE1PaletteFiles())
            {
                try
                {
                    // Paths are compared after GetFullPath and case-insensitively, so the current
                    // palette is skipped however it was spelled.
                    if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(currentPaletteFile), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!File.Exists(file))
                        continue;

                    string dest = file + ".v37a1-obsolete";
                    try
                    {
                        if (File.Exists(dest))
                            File.Delete(dest);
                    }
                    catch
                    {
                    }

                    try
                    {
                        File.Move(file, dest);
                    }
                    catch
                    {
                        // When a move fails, for example because the target could not be deleted
                        // first, a copy with overwrite followed by a delete is tried. If that also
                        // throws, the outer catch logs the file and moves on.
                        File.Copy(file, dest, true);
                        File.Delete(file);
                    }

                    retired++;
                    names.Add(file);
                }
                catch (Exception ex)
                {
                    ProtectedSubassemblyDiagnostics.Log("PALETTE_RETIRE_NOTE", file + " | " + ex.Message);
                }
            }

            string msg = "V3.7A.1 eski 1E1 palette ATC emekliye alindi: " + retired.ToString();
            if (names.Count > 0)
                msg += Environment.NewLine + string.Join(Environment.NewLine, names.ToArray());

            ProtectedSubassemblyDiagnostics.Log("PALETTE_RETIRE_OK", "count=" + retired.ToString());
            return msg;
        }

        /// <summary>
        /// Collects 1E1_*.atc files from three places: the bundle's ToolPalette folder (top level
        /// only), %AppData%\zennorel.NET\ToolPalette, and every ToolPalette folder under
        /// %AppData%\Autodesk. The last search is recursive and so includes native Palettes
        /// subfolders. The set ignores case, so a file reached twice is listed once. Inaccessible
        /// locations are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateKnownOneE1PaletteFiles()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                BundleLayout layout = ResolveBundleLayout();
                if (Directory.Exists(layout.ToolPaletteDir))
                {
                    foreach (string file in Directory.GetFiles(layout.ToolPaletteDir, "1E1_*.atc", SearchOption.TopDirectoryOnly))
                        set.Add(file);
                }
            }
            catch
            {
            }

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(appData))
            {
                string legacyRoot = Path.Combine(appData, "zennorel.NET", "ToolPalette");
                AddPaletteFilesRecursive(set, legacyRoot);

                string acadRoot = Path.Combine(appData, "Autodesk");
                if (Directory.Exists(acadRoot))
                {
                    try
                    {
                        foreach (string dir in Directory.GetDirectories(acadRoot, "ToolPalette", SearchOption.AllDirectories))
                            AddPaletteFilesRecursive(set, dir);
                    }
                    catch
                    {
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Missing folders and enumeration errors add nothing to the set.
        /// </summary>
        private static void AddPaletteFilesRecursive(HashSet<string> set, string root)
        {
            try
            {
                if (!Directory.Exists(root))
                    return;
                foreach (string file in Directory.GetFiles(root, "1E1_*.atc", SearchOption.AllDirectories))
                    set.Add(file);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies to a uniquely named temp file beside the destination. Then it deletes the
        /// destination, clearing read-only first, and moves the temp into place. The destination
        /// holds either the old or the new complete file, apart from the moment between delete and
        /// move.
        /// </summary>
        private static void CopyFileAtomically(string source, string destination)
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                throw new FileNotFoundException("Atomik kopya kaynak dosyasi bulunamadi.", source);
            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentException("Atomik kopya hedef yolu bos.", nameof(destination));

            string dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            string tmp = destination + ".1e1hot." + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, tmp, true);
                if (File.Exists(destination))
                {
                    try
                    {
                        File.SetAttributes(destination, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                    File.Delete(destination);
                }
                File.Move(tmp, destination);
            }
            finally
            {
                // Removes a temp file left behind when any step above threw. Errors during that
                // cleanup are ignored.
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same pattern as CopyFileAtomically but with a fixed temp name, path plus .1e1tmp, opened
        /// with FileShare.None. Output is UTF-8 without a BOM and with formatting disabled, so
        /// whitespace preserved at load is written back unchanged.
        /// </summary>
        private static void SaveXmlAtomically(XDocument doc, string path)
        {
            string tmp = path + ".1e1tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    doc.Save(w, SaveOptions.DisableFormatting);
                }

                if (File.Exists(path))
                {
                    try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                    File.Delete(path);
                }

                File.Move(tmp, path);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Null data throws before anything is written. Empty data still writes an empty file. Uses
        /// the same fixed temp name scheme as SaveXmlAtomically.
        /// </summary>
        private static void WriteBytesAtomically(string path, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            string tmp = path + ".1e1tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path))
                {
                    try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Creates path.1e1.bak only when it does not exist yet, so the oldest backup is kept. A
        /// missing source returns quietly, and copy errors are ignored.
        /// </summary>
        private static void BackupOnce(string path)
        {
            if (!File.Exists(path)) return;
            string backup = path + ".1e1.bak";
            if (File.Exists(backup)) return;
            try { File.Copy(path, backup, false); } catch { }
        }

        /// <summary>
        /// Returns the MD5 as 32 upper-case hex digits. This exact text is what UpsertTool stores
        /// as Checksum and what VerifySavedPalette compares.
        /// </summary>
        private static string ComputeFileMd5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Derives a repeatable GUID from text: the first 16 bytes of SHA-256 over its UTF-8 bytes.
        /// bytes[7] is forced to a high nibble of 5 and bytes[8] to the 10xx variant bits; e.g.
        /// 0xA3 becomes 0x53 and 0xFF becomes 0xBF. Guid stores its third group little-endian, so
        /// bytes[7] prints first and that group always starts with 5. Equal input gives the same id
        /// on every run.
        /// </summary>
        private static Guid StableGuid(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                byte[] bytes = new byte[16];
                Buffer.BlockCopy(hash, 0, bytes, 0, 16);
                bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
                bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
                return new Guid(bytes);
            }
        }

        /// <summary>
        /// Upper-case D format inside braces, e.g. {0C9DAB50-5599-4FFD-89A4-8CF95F097EB0}, the form
        /// written into every ItemID here.
        /// </summary>
        private static string Braced(Guid id)
        {
            return "{" + id.ToString("D").ToUpperInvariant() + "}";
        }

        /// <summary>
        /// Parses loosely, so braced, unbraced and lower-case forms of the same id compare equal.
        /// Null or unparsable text never matches.
        /// </summary>
        private static bool SameGuid(string text, Guid id)
        {
            Guid parsed;
            return Guid.TryParse((text ?? string.Empty).Trim().Trim('{', '}'), out parsed) && parsed == id;
        }

        /// <summary>
        /// Direct children only, matched by local name, so any namespace is ignored. A null parent
        /// gives null, which lets lookups be chained.
        /// </summary>
        private static XElement Child(XElement parent, string localName)
        {
            return parent == null ? null : parent.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
        }

        /// <summary>
        /// Missing, empty or whitespace-only attributes return the fallback.
        /// </summary>
        private static string Attr(XElement el, string name, string fallback)
        {
            XAttribute a = el == null ? null : el.Attribute(name);
            return a == null || string.IsNullOrWhiteSpace(a.Value) ? fallback : a.Value;
        }

        /// <summary>
        /// A null value is written as an empty string, so this never removes an attribute as
        /// SetAttributeValue(null) would. A null element is ignored.
        /// </summary>
        private static void SetAttr(XElement el, string name, string value)
        {
            if (el == null) return;
            el.SetAttributeValue(name, value ?? string.Empty);
        }
    }
}
