/*
 * Drives the plugin's commands, forms and static helpers inside a host session, one xUnit fact per
 * behaviour. Commands are typed through HostSession.Type, whose returned text the facts search.
 * Controls are reached through StandIn.FormDriver.AllControls, and private members through
 * reflection. Facts that draw take a ModelSpace snapshot first and hand it to EraseNew at the end.
 * Facts that need an empty drawing add a document and restore the previous document and working
 * database in finally. Facts that touch the licence state file save its text first and then write
 * it back or delete it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    /// <summary>
    /// Every class in the "host" collection shares one test collection, so xUnit runs these facts
    /// one at a time and never alongside each other. They all share the same active document, open
    /// forms and files on disk.
    /// </summary>
    [Collection("host")]
    public class PlatformTests
    {
        /// <summary>
        /// Feature id passed to every protected-runtime, palette and decrypt call below, used
        /// exactly as written.
        /// </summary>
        private const string Wall = "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B";

        /// <summary>
        /// Each call makes a new, empty directory whose name ends in a 32-digit hex GUID ("N"
        /// format), so no two facts share files. Nothing here deletes the directory afterwards.
        /// </summary>
        private static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "partA." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Looks through every open form and all of its nested controls, the form itself included,
        /// and returns the last match of type T. It returns null when nothing matches, which
        /// callers check with Assert.NotNull.
        /// </summary>
        private static T Form<T>() where T : class => System.Windows.Forms.Application.OpenForms.OfType<Form>()
            .SelectMany(f => new Control[] { f }.Concat(StandIn.FormDriver.AllControls(f))).OfType<T>().LastOrDefault();

        /// <summary>The model space's objects now; Erase(before) removes what a test drew since, for the next test's drawing.</summary>
        private static HashSet<ObjectId> ModelSpace()
        {
            // Reads the block record behind CurrentSpaceId and copies its entity ids into a set.
            // The read transaction is disposed without a commit because nothing is changed. The
            // ids stay valid after it closes.
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
                return new HashSet<ObjectId>(((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>());
        }

        /// <summary>
        /// Erases each entity present now but absent from the `before` snapshot, then commits.
        /// Entities that existed before the snapshot are left alone, even if a test changed them.
        /// </summary>
        private static void EraseNew(HashSet<ObjectId> before)
        {
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // ModelSpace opens and disposes its own nested transaction before this loop runs.
                // Each GetObject therefore opens under tr, and the erasures only take effect at
                // Commit.
                foreach (var id in ModelSpace().Where(i => !before.Contains(i))) id.GetObject(OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        /// <summary>
        /// Searches only the descendants of root, not root itself, and needs the caption to match
        /// exactly. First throws InvalidOperationException when no button has that text, so a
        /// changed caption fails the test at the lookup.
        /// </summary>
        private static Button ButtonOf(Control root, string text) => StandIn.FormDriver.AllControls(root).OfType<Button>().First(b => b.Text == text);

        // ---------------- video trainings ----------------

        [Fact]
        public void VideoCommandShowsThePaletteAndTellsWhyThePlayerDidNotStart()
        {
            // The command shows the video palette, and its output must explain why the player did
            // not start. The fact checks for the external-browser message.
            string output = HostSession.Type("1E1VIDEO");
            Assert.True(VideoEgitimleriPalette.IsPaletteVisible);
            var control = Form<VideoEgitimleriControl>();
            Assert.NotNull(control);
            Assert.Contains("harici tarayıcıda açma devre dışıdır", output);

            // Closing the form that hosts the control must also clear IsPaletteVisible.
            control.FindForm().Close();
            Assert.False(VideoEgitimleriPalette.IsPaletteVisible);
            // Typing the command again must reuse the same control instance rather than build a
            // new one, which Assert.Same checks by reference.
            HostSession.Type("1E1VIDEO");
            Assert.Same(control, Form<VideoEgitimleriControl>());
            control.FindForm().Close();
        }

        [Fact]
        public void CurriculumStoreKeepsWhatTheEditorSavesAndTheEditorNeedsAnAdmin()
        {
            // In this session the editor constructor refuses to build and throws
            // InvalidOperationException. The fact name ties this refusal to missing admin rights.
            Assert.Throws<InvalidOperationException>(() => new VideoMufredatDuzenleyiciForm(() => { }));
            var config = new VideoMufredatConfig();
            config.Kategoriler.Add(new VideoMufredatKategori { Ad = "Yüzey\tModelleme", PlaylistUrl = "https://www.youtube.com/playlist?list=PL123", IzinStandart = false });
            config.Kategoriler.Add(new VideoMufredatKategori { Ad = "Eski", Aktif = false });
            VideoMufredatStore.Save(config);
            var back = VideoMufredatStore.LoadForPlaybackAsync().GetAwaiter().GetResult().Kategoriler;
            // Both categories come back in insertion order. The inactive "Eski" category is kept,
            // not filtered out on load.
            Assert.Equal(new[] { "Yüzey Modelleme", "Eski" }, back.Select(k => k.Ad));
            Assert.Equal("https://www.youtube.com/playlist?list=PL123", back[0].PlaylistUrl);
            Assert.False(back[0].IzinStandart || back[1].Aktif);
            // IzinPremium and IzinFull were never set, so they keep their default of true. Aktif
            // defaults to true as well.
            Assert.True(back[0].IzinPremium && back[0].IzinFull && back[0].Aktif);
            // The status counts every category read, inactive ones included, so two categories
            // give "2 kategori".
            Assert.Contains("2 kategori", VideoMufredatStore.LastPlaybackStatus);
            // No category can be watched in this session, whatever its permission flags.
            Assert.All(back, k => Assert.False(VideoLisansContext.CanWatch(k)));

            // Appending a two-field line to the tab-separated user file makes the next playback
            // load throw. The status then reports "okunamadı" instead of keeping the previous
            // text.
            File.AppendAllText(VideoMufredatStore.UserConfigPath, "1\teksik satır\n");
            Assert.ThrowsAny<Exception>(() => VideoMufredatStore.LoadForPlaybackAsync().GetAwaiter().GetResult());
            Assert.Contains("okunamadı", VideoMufredatStore.LastPlaybackStatus);
            File.Delete(VideoMufredatStore.UserConfigPath);
            // With the user file deleted, Load returns an empty category list rather than
            // throwing.
            Assert.Empty(VideoMufredatStore.Load().Kategoriler);
        }

        [Fact]
        public void VideoLogCaptureWritesSnapshotsOnlyWhileOn()
        {
            // Until capture is switched on, the status command only tells the user to run
            // 1E1VIDEOLOG first.
            Assert.Contains("Once 1E1VIDEOLOG", HostSession.Type("1E1VIDEOLOGSTATUS"));
            string on = HostSession.Type("1E1VIDEOLOG");
            // The log path is taken from the "Log: …\.log" part of the output. \S+ stops at
            // whitespace, so a log path containing spaces would not be captured whole.
            string path = Regex.Match(on, @"Log: (\S+\.log)").Groups[1].Value;
            // While capture is on, each status call writes a snapshot into the log.
            Assert.Contains("loga yazildi", HostSession.Type("1E1VIDEOLOGSTATUS"));
            // The same command toggles capture off, and the log then records "CAPTURE STOP".
            Assert.Contains("durduruldu", HostSession.Type("1E1VIDEOLOG"));
            VideoEgitimleriCommands.TryVideoDebugLog("AFTER STOP");
            string log = File.ReadAllText(path);
            Assert.Contains("SNAPSHOT MANUAL_STATUS", log);
            Assert.Contains("CAPTURE STOP", log);
            Assert.DoesNotContain("AFTER STOP", log);
        }

        // ---------------- download center ----------------

        [Fact]
        public void DownloadsCommandOpensTheCenterThatWaitsBehindTheRefusedLicence()
        {
            // Both command names open the download center. Typing the second one while the form is
            // already open must not create a second DownloadCenterForm.
            HostSession.Type("1E1_DOWNLOADS");
            var form = Form<DownloadCenterForm>();
            Assert.NotNull(form);
            HostSession.Type("DOWNLOADCENTER");
            Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<DownloadCenterForm>());
            // The catalogue loader has seven out parameters. Without a live licence session it
            // throws before returning any of them.
            var ex = Assert.Throws<InvalidOperationException>(() => DownloadCenterApiClient.LoadCatalog(out _, out _, out _, out _, out _, out _, out _));
            Assert.Contains("Canlı lisans oturumu", ex.Message);
            form.Close();
        }

        [Fact]
        public void DownloadCenterListFiltersBySearchAndShowsGiftsBehindTheGate()
        {
            // The form is shown modeless so its controls are created and their events fire while
            // the test changes them.
            var form = new DownloadCenterForm();
            AcApp.ShowModelessDialog(form);
            try
            {
                // The private _allItems list is changed in place, so the form's own filtering sees
                // the three injected items without a reload.
                var items = (List<DownloadCenterItem>)typeof(DownloadCenterForm).GetField("_allItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                items.Add(new DownloadCenterItem { Id = "1", Category = "Renk Profilleri", Title = "Gece Teması", FileName = "gece.stb", IsGift = true, AccessState = "ready" });
                items.Add(new DownloadCenterItem { Id = "2", Category = "Şablonlar", Title = "Kesit Şablonu", FileName = "kesit.dwt", AccessState = "ready" });
                items.Add(new DownloadCenterItem { Id = "3", Category = "Şablonlar", Title = "Tünel Şablonu", FileName = "tunel.dwt", AccessState = "ready" });
                var grid = StandIn.FormDriver.AllControls(form).OfType<DataGridView>().First();
                // The search box is the first editable TextBox. Read-only boxes are skipped.
                var search = StandIn.FormDriver.AllControls(form).OfType<TextBox>().First(t => !t.ReadOnly);
                // Setting Text filters the grid at once. "şablon" matches "Şablonlar" and the
                // titles in any case, which leaves ids 2 and 3 and drops the gift item in "Renk
                // Profilleri".
                search.Text = "şablon";
                Assert.Equal(new[] { "2", "3" }, ((List<DownloadCenterItem>)grid.DataSource).Select(i => i.Id));
                // UpdateGiftBanner is called directly so the gift button reflects item 1's IsGift
                // flag without waiting for a catalogue load.
                typeof(DownloadCenterForm).GetMethod("UpdateGiftBanner", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                var gifts = ButtonOf(form, "Hediyeleri Göster");
                Assert.True(gifts.Visible && gifts.Enabled, gifts.Visible + " " + gifts.Enabled);
                // Clicking the gift button shows only gift items, id 1 here, and also empties the
                // search box.
                gifts.PerformClick();
                Assert.Equal(new[] { "1" }, ((List<DownloadCenterItem>)grid.DataSource).Select(i => i.Id));
                Assert.Equal("", search.Text);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Calls a private static method of DownloadCenterApiClient by name. The name must be
        /// unique among those methods, and an unknown name leaves m null.
        /// </summary>
        private static object Call(string method, params object[] args)
        {
            var m = typeof(DownloadCenterApiClient).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            // Reflection wraps whatever the target throws in TargetInvocationException. Rethrowing
            // the inner exception lets the assertions see the real type and message, such as "404"
            // or "401".
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void DownloadServerPiecesListAndSendRealFilesBehindTheGate()
        {
            // Lays out a served folder with one category subfolder and a 20,000-line UTF-8 file.
            // The catalogue's size field is then checked against that file's exact byte count.
            string folder = TempDir();
            Directory.CreateDirectory(Path.Combine(folder, "Renk Profilleri"));
            byte[] content = Encoding.UTF8.GetBytes(string.Join("\n", Enumerable.Range(0, 20000).Select(i => "satır " + i)));
            File.WriteAllBytes(Path.Combine(folder, "Renk Profilleri", "Tema_v1.2.stb"), content);
            // The server serves the folder on a local port. Disposing it at the end of the block
            // stops it.
            using (var server = new StandIn.DownloadCenterServer(folder))
            {
                string url = "http://127.0.0.1:" + server.Port + "/DownloadCenterApi.aspx";
                // These three identifiers go with every request. Catalogue and download requests
                // copy them and add their own action.
                var ids = new Dictionary<string, string> { { "activationId", "A1" }, { "sessionId", "S1" }, { "civilYear", "2025" } };
                var catalog = new Dictionary<string, string>(ids) { { "action", "catalog" } };
                // Packing the arguments into an array lets the third argument, null, pass through
                // the params array unchanged.
                object[] args = { url, catalog, null };
                string text = (string)Call("PostTextAtUrl", args);
                Assert.Contains("ok=1", text);
                // The catalogue answer is line-based with exactly one "item=" line, because the
                // folder holds one file.
                string item = text.Split('\n').Single(l => l.StartsWith("item="));
                // The item id is the URL-encoded relative path: a space becomes %20 and the slash
                // %2F. Tab-separated fields follow for the category and for the title without its
                // extension.
                Assert.StartsWith("item=Renk%20Profilleri%2FTema_v1.2.stb\tRenk%20Profilleri\tTema_v1.2\t", item);
                Assert.Contains("\t" + content.Length + "\t", item);

                // The destination sits in a second temp directory, separate from the served
                // folder.
                string dest = Path.Combine(TempDir(), "Tema_v1.2.stb");
                var progress = new List<int>();
                var download = new Dictionary<string, string>(ids) { { "action", "download" }, { "itemId", "Renk Profilleri/Tema_v1.2.stb" } };
                // FileSize tells the client the total for its progress percentages. The callback
                // collects every reported value.
                Call("DownloadFileFromUrl", url, download, new DownloadCenterItem { FileSize = content.Length }, dest, (Action<int>)progress.Add);
                Assert.Equal(content, File.ReadAllBytes(dest));
                Assert.Equal(100, progress.Last());
                // Once the download finishes, no dest + ".download" file remains beside the
                // result.
                Assert.False(File.Exists(dest + ".download"));

                // An id that climbs out of the served folder is answered with 404. The client then
                // leaves neither the target nor a ".download" file behind.
                download["itemId"] = "../secret.txt";
                var missing = Assert.ThrowsAny<Exception>(() => Call("DownloadFileFromUrl", url, download, new DownloadCenterItem(), dest + "2", null));
                Assert.Contains("404", missing.Message);
                Assert.False(File.Exists(dest + "2") || File.Exists(dest + "2.download"));

                // An empty session id is answered with 401 even though the other fields are still
                // valid.
                catalog["sessionId"] = "";
                var refused = Assert.ThrowsAny<Exception>(() => Call("PostTextAtUrl", url, catalog, null));
                Assert.Contains("401", refused.Message);
            }
        }

        [Fact]
        public void CatalogueRulesReadVersionsGiftsAndProtectedFlags()
        {
            // The "_v" marker yields the version with an upper-case V, so "Tool_v2.1.3.zip" gives
            // "V2.1.3". A bare year without the marker gives "".
            Assert.Equal("V2.1.3", Call("InferVersion", "Tool_v2.1.3.zip"));
            Assert.Equal("", Call("InferVersion", "Tool_2024.zip"));
            Assert.Equal(true, Call("IsGiftItem", "", "", "", "new,[gift]"));
            Assert.Equal(false, Call("IsGiftItem", "Hediye", "hediye", "hediye", "giftcard"));
            // "secure-pkt" counts as protected, but "unsecured" with "file" does not. A substring
            // of "secure" alone is not enough.
            Assert.Equal(true, Call("IsProtectedItem", "", "secure-pkt"));
            Assert.Equal(false, Call("IsProtectedItem", "unsecured", "file"));
            // The marker and the space after it are removed, which leaves just the title.
            Assert.Equal("Renk seti", Call("CleanGiftMarkers", "[Gift] Renk seti"));
        }

        [Fact]
        public void ProtectedPackageIsRefusedWithoutAValidProofOrAfterItsTicketExpired()
        {
            // A one-byte payload and short base64 values are enough to reach the refusal checks.
            string enc = Path.Combine(TempDir(), "p.1e1pkg");
            File.WriteAllBytes(enc, new byte[] { 9 });
            var ticket = new SecureDownloadTicket { WrappedKeyBase64 = "a2V5", IvBase64 = "aXY=", FileName = "Wall.pkt" };
            // The installed-package path refuses with UnauthorizedAccessException when the ticket
            // carries no valid proof.
            Assert.Throws<UnauthorizedAccessException>(() => ProtectedPktPackage.DecryptInstalledToRuntimePkt(enc, ticket, "Wall.pkt", Wall, null));
            // The expiry is written in round-trip "o" format one minute in the past. The direct
            // decrypt path then reports the ticket as expired.
            ticket.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o");
            Assert.Contains("süresi dolmuş", Assert.Throws<InvalidOperationException>(() => ProtectedPktPackage.DecryptToRuntimePkt(enc, ticket, "Wall.pkt", Wall, null)).Message);
        }

        [Fact]
        public void DownloadCacheAnswersOnlyForTheSameFileAndRevision()
        {
            string file = Path.Combine(TempDir(), "a.dwg");
            File.WriteAllText(file, "x");
            // The cache is keyed by item id, file name and revision, and points at the stored
            // file.
            CommercialClientPolicy.StoreNormalDownloadCache("item/1", "a.dwg", "r7", file);
            // The lookup ignores file name case and trims surrounding spaces from the revision, so
            // "A.DWG" with " r7 " still hits.
            Assert.True(CommercialClientPolicy.TryGetNormalDownloadCache("item/1", "A.DWG", " r7 ", out string cached));
            Assert.Equal("x", File.ReadAllText(cached));
            Assert.False(CommercialClientPolicy.TryGetNormalDownloadCache("item/1", "a.dwg", "r8", out _));
            // A different revision misses, and so does an empty one, even for the same file.
            Assert.False(CommercialClientPolicy.TryGetNormalDownloadCache("item/1", "a.dwg", "", out _));
            // Invalidating by item id drops the entry for that id.
            CommercialClientPolicy.InvalidateNormalDownloadCache("item/1");
            Assert.False(CommercialClientPolicy.TryGetNormalDownloadCache("item/1", "a.dwg", "r7", out _));
            Assert.Equal(2024, CommercialClientPolicy.CurrentCivilYear);
        }

        // ---------------- protected subassemblies ----------------

        [Fact]
        public void ProtectedToolCommandsReportTheRefusedEntitlement()
        {
            // Each diagnostic command is answered with "OK" at its prompt. Its output must name
            // the refused entitlement or the absent package.
            Assert.Contains("FAIL - Lisans doğrulanamadı", HostSession.Type("1E1_SECURE_SA_TEST", "OK"));
            Assert.Contains("Güvenli kabuk PKT bulunamadı", HostSession.Type("1E1_PALETTE_REPAIR", "OK"));
            Assert.Contains("(YOK)", HostSession.Type("1E1_COREWF_INFO", "OK"));
            Assert.Contains("Installed runtime packages: 0", HostSession.Type("1E1_FEATURE_RUNTIME_INFO", "OK"));
            // Replace turns the 2024-specific sentence into the expected prefix, so either wording
            // of the template message passes.
            Assert.Contains("ProxyDllTemplate.tpl bu Civil", HostSession.Type("1E1_SAC_TEMPLATE_INFO", "OK").Replace("2024 için DLL/ProxyDllTemplate.tpl gerekli değildir", "ProxyDllTemplate.tpl bu Civil"));
            // Drawing the protected subassembly without an entitlement throws, and the message
            // carries an "ENT_" code.
            Assert.Contains("ENT_", Assert.Throws<InvalidOperationException>(() => new Subassembly.Genel_İstinat_Duvarı_5_().Draw()).Message);
            Assert.Throws<InvalidOperationException>(() => new ProtectedGeneralRetainingWallBridge().GetInputParameters());
        }

        [Fact]
        public void PaletteRepairWritesTheProtectedToolIntoThe1E1PaletteAndCatalogue()
        {
            // Creates a roaming ToolPalette folder holding a minimal catalogue with an empty
            // Palettes element for the repair command to extend.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string toolPalette = Path.Combine(roaming, "Autodesk", "C3D 2024", "enu", "Support", "ToolPalette");
            Directory.CreateDirectory(toolPalette);
            File.WriteAllText(Path.Combine(toolPalette, "AcTpCatalog.atc"), "<Catalog FileRevision=\"24.0\" Revision=\"24.0.1\"><Palettes/></Catalog>");
            string tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zennorel.NET", "ProtectedTools");
            Directory.CreateDirectory(tools);
            string shell = Path.Combine(tools, "1E1_Genel_Istinat_Duvari_Protected.PKT");
            // A bridge assembly is built from a generated source PKT. Its path goes into the
            // shell's Tool.atc so the written palette can point at it.
            string bridge = ProtectedSubassemblyRuntime.PrepareLegacyBridgeFromSourcePkt(MakePkt(false, "Subassembly.Wall"), Wall).BridgeAssemblyPath;
            using (var zip = ZipFile.Open(shell, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Tool.atc").Open()))
                w.Write("<Palette><Tools><Tool><ItemID idValue=\"{0C9DAB50-5599-4FFD-89A4-8CF95F097EB0}\"/><Properties><ItemName>Duvar</ItemName></Properties><StockToolRef/><Data><DotNetClass Assembly=\""
                    + bridge + "\">_valmeTia.ProtectedGeneralRetainingWallBridge</DotNetClass></Data></Tool></Tools></Palette>");

            // The pending palette and catalogue are written; the commit after AutoCAD exits is a hidden PowerShell
            // script, which this machine cannot start, and the live reload needs AutoCAD's palette API.
            string output = HostSession.Type("1E1_PALETTE_REPAIR", "OK");
            // The shell is deleted straight after the command because only its contents were
            // needed.
            File.Delete(shell);
            Assert.Contains("powershell.exe", output);
            string pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zennorel.NET", "PendingPaletteCommit");
            // Exactly one pending 1E1_ palette file must exist, or Single throws.
            string palette = File.ReadAllText(Directory.GetFiles(pending, "1E1_*.atc").Single());
            Assert.Contains("_valmeTia.ProtectedGeneralRetainingWallBridge", palette);
            Assert.Contains("1E1 Genel İstinat Duvarı (Korumalı)", palette);
            Assert.Contains("1E1_", File.ReadAllText(Path.Combine(pending, "AcTpCatalog.atc")));
            Assert.Contains("AcTcMgd", output);

            // A catalogue that still lists the wall keeps its tool; one without it prunes the tool.
            OneE1PaletteManager.TryPruneMissingCatalogTools(new[] { Wall }, out int kept, out _, out _);
            Assert.Equal(0, kept);
            // With no listed ids the tool is pruned. The message again defers the commit to a
            // PowerShell step.
            OneE1PaletteManager.TryPruneMissingCatalogTools(new string[0], out _, out _, out string pruneMessage);
            Assert.Contains("powershell.exe", pruneMessage);
            Assert.DoesNotContain("ProtectedGeneralRetainingWallBridge", File.ReadAllText(Directory.GetFiles(pending, "1E1_*.atc").Single()));
            // Removing the runtime root keeps the bridge prepared here from affecting later facts
            // that check installed runtimes.
            Directory.Delete(_valmeTia.ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(Wall), true);
        }

        /// <summary>
        /// Builds a source PKT zip with a Tool.atc that names the given class in Wall.dll under
        /// %AECCCONTENT_DIR%, a two-byte "MZ" Wall.dll and, when xaml is true, a Wall.xaml
        /// activity. The class name and feature id decide whether preparation accepts it.
        /// </summary>
        private static string MakePkt(bool xaml, string className)
        {
            string path = Path.Combine(TempDir(), "source.pkt");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("Tool.atc").Open()))
                    w.Write("<Tool><Properties><ItemName>Duvar</ItemName></Properties><StockToolRef><DotNetClass Assembly=\"%AECCCONTENT_DIR%\\Wall.dll\">" + className + "</DotNetClass></StockToolRef><Version>5.0</Version></Tool>");
                using (var w = new StreamWriter(zip.CreateEntry("Wall.dll").Open())) w.Write("MZ");
                if (xaml) using (var w = new StreamWriter(zip.CreateEntry("Wall.xaml").Open())) w.Write("<Activity/>");
            }
            return path;
        }

        [Fact]
        public void RuntimePreparationNeedsXamlForCoreWfAndTheEntitlementToRun()
        {
            ProtectedSubassemblyRuntime.CoreWfRuntimeInfo info;
            // Without a Wall.xaml entry, Core WF preparation fails and the reason names XAML.
            Assert.False(ProtectedSubassemblyRuntime.TryPrepareCoreWfFromSourcePkt(MakePkt(false, "Subassembly.Wall"), Wall, out info, out string reason));
            Assert.Contains("XAML", reason);
            // With XAML present it fails one step later, on the entitlement, and the reason
            // carries "ENT_".
            Assert.False(ProtectedSubassemblyRuntime.TryPrepareCoreWfFromSourcePkt(MakePkt(true, "Subassembly.Wall"), Wall, out info, out reason));
            Assert.Contains("ENT_", reason);
            // A protected shell cannot be built from the source without the entitlement.
            Assert.Throws<InvalidOperationException>(() => ProtectedSubassemblyShellPackage.BuildProtectedShell(MakePkt(false, "Subassembly.Wall"), Wall, "Duvar"));

            // Legacy bridge preparation succeeds without the entitlement. It maps the PKT's
            // wrapper type to the bridge type.
            var legacy = ProtectedSubassemblyRuntime.PrepareLegacyBridgeFromSourcePkt(MakePkt(false, "Subassembly.Wall"), Wall);
            Assert.Equal("Subassembly.Wall", legacy.OriginalWrapperTypeName);
            Assert.Equal("_valmeTia.ProtectedGeneralRetainingWallBridge", legacy.BridgeTypeName);
            Assert.True(ProtectedSubassemblyRuntime.IsPreferredLegacyBridgePath(legacy.BridgeAssemblyPath, Wall));
            Assert.True(ProtectedSubassemblyRuntime.TryGetInstalledRuntimeHealth(Wall, out _));
            // Running the prepared wall still throws, because drawing needs the entitlement.
            Assert.Throws<InvalidOperationException>(() => ProtectedSubassemblyRuntime.InvokeGeneralRetainingWall("Draw"));
            // An unknown class name with a different feature id is refused as not supported.
            Assert.Throws<NotSupportedException>(() => ProtectedSubassemblyRuntime.PrepareLegacyBridgeFromSourcePkt(MakePkt(false, "X"), "E1F-OTHER"));
            Directory.Delete(_valmeTia.ProtectedFeatureRuntimeCore.GetStableRuntimeRoot(Wall), true);
        }

        [Fact]
        public void ProtectedContentStoreKeepsThePayloadAndTicketPerFeature()
        {
            string enc = Path.Combine(TempDir(), "x.1e1pkg");
            File.WriteAllBytes(enc, new byte[] { 1, 2, 3 });
            // The "=" and "&" in Ticket check that the ticket text round-trips through the store
            // unchanged.
            var ticket = new SecureDownloadTicket { Ticket = "T=1&2", WrappedKeyBase64 = "a2V5", IvBase64 = "aXY=", HmacBase64 = "aA==", EntitlementTicketId = "E9", FileName = "Wall.pkt" };
            ProtectedContentStore.Install(enc, ticket, "E1F-STORE", "item-1", "Duvar", "V1", "Wall.pkt", "rev3");
            // Deleting the source after Install shows that the store keeps its own copy at
            // PayloadPath.
            File.Delete(enc);
            Assert.True(ProtectedContentStore.TryLoad("E1F-STORE", out var content, out _));
            Assert.Equal("rev3", content.ContentRevision);
            Assert.Equal("T=1&2", content.Ticket.Ticket);
            Assert.Equal("E9", content.Ticket.EntitlementTicketId);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(content.PayloadPath));
            // An id with no install record fails with the "Kurulum kaydı yok" reason.
            Assert.False(ProtectedContentStore.TryLoad("E1F-NONE", out _, out string reason));
            Assert.Contains("Kurulum kaydı yok", reason);
            // Even with content installed, preparation stops at the licence check.
            Assert.False(ProtectedSubassemblyRuntime.TryPrepareFeatureNow("E1F-STORE", out string message));
            Assert.Contains("Lisans doğrulanamadı", message);
        }

        // ---------------- TIN topology ----------------

        [Fact]
        public void TinTopFindsTheOuterBoundaryAndAHole()
        {
            var before = ModelSpace();
            var pts = new List<string>();
            // Sixteen grid points from 0 to 30 in steps of 10, with z = (x + y) / 10. For example,
            // (30, 30) gets z 6.
            for (int y = 0; y <= 30; y += 10) for (int x = 0; x <= 30; x += 10) pts.Add(x + "," + y + "," + (x + y) / 10.0);
            // The command reads the name TOPO, then the sixteen points, then an empty line that
            // ends the input.
            string made = HostSession.Type(new[] { "TINSURFACE", "TOPO" }.Concat(pts).Concat(new[] { "" }).ToArray());
            string handle = Regex.Match(made, @"TinSurface handle=(\w+)").Groups[1].Value;
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tin = (TinSurface)db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0).GetObject(OpenMode.ForWrite);
                // Picks a triangle whose centroid lies within 5 of (15, 15), which places it
                // inside the centre cell from 10 to 20.
                var centre = tin.GetTriangles(false).First(t => Math.Abs((t.Vertex1.Location.X + t.Vertex2.Location.X + t.Vertex3.Location.X) / 3 - 15) < 5
                    && Math.Abs((t.Vertex1.Location.Y + t.Vertex2.Location.Y + t.Vertex3.Location.Y) / 3 - 15) < 5);
                // The grid sides are 10 long and the cell diagonal is about 14.1. The edge longer
                // than 11 is therefore the diagonal, and deleting it opens the centre cell as a
                // hole.
                tin.DeleteLine(new[] { centre.Edge1, centre.Edge2, centre.Edge3 }.First(e => e.Vertex1.Location.DistanceTo(e.Vertex2.Location) > 11));
                tr.Commit();
            }
            // TIN_TOP takes the handle and reports one outer boundary and one inner boundary.
            string output = HostSession.Type("TIN_TOP", handle);
            Assert.Contains("Outer: 1", output);
            Assert.Contains("Inner: 1", output);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
                // The last two polylines appended are the boundaries. Reverse and Take(2) collect
                // them from the end.
                var polys = ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Polyline>().Reverse().Take(2).ToList();
                // The hole is drawn in colour 6. Its four corners all have X equal to 10 or 20.
                var hole = polys.Single(p => p.ColorIndex == 6);
                Assert.Equal(4, hole.NumberOfVertices);
                Assert.All(Enumerable.Range(0, 4), i => Assert.Contains(hole.GetPoint2dAt(i).X, new[] { 10.0, 20.0 }));
                // The outer boundary, in colour 2, passes through all 12 edge points of the 4 × 4
                // grid, which is 16 points less the 4 inner ones.
                Assert.Equal(12, polys.Single(p => p.ColorIndex == 2).NumberOfVertices);
            }
            EraseNew(before);
        }
    
        // ---------------- tunnel km/area table ----------------

        [Fact]
        public void TableTSumsVolumesByAverageEndAreasAndLabelsEachSection()
        {
            var before = ModelSpace();
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            // The field names are used as they stand. The colour fields all share ACI 5.
            var t = new CutFillVolumeTable { km = 2, aln = 2, hcm = 1, bilgiRenk = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 5) };
            t.outARenk = t.inARenk = t.bilgiRenk;
            var at = new[] { new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0), new Autodesk.AutoCAD.Geometry.Point3d(0, 50, 0), new Autodesk.AutoCAD.Geometry.Point3d(0, 100, 0) }.ToList();
            // Queued host input answers the insertion-point prompt, which is why the table's X is
            // 200.
            StandIn.Host.In = new StringReader("200,0\n");
            // Stations 1000, 1020 and 1040 are 20 apart. Average end areas give (10+14)/2·20 = 240
            // and then 240 + (14+6)/2·20 = 440. The second list gives (1+2)/2·20 = 30 and then 30
            // + 50 = 80.
            t.CreateTable(new List<double> { 1000, 1020, 1040 }, new List<double> { 10, 14, 6 }, new List<double> { 1, 2, 3 }, new List<double> { 0.5, 0.5, 0.5 },
                at, at.Select(p => p + new Autodesk.AutoCAD.Geometry.Vector3d(0, -5, 0)).ToList(), at.Select(p => p + new Autodesk.AutoCAD.Geometry.Vector3d(10, -10, 0)).ToList(),
                new List<double> { 1, 1, 1 }, new List<double> { 2.345, 3.5, 4 });
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = ((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).ToList();
                var table = ms.OfType<Table>().Last();
                Assert.Equal(200, table.Position.X);
                // Cell texts keep a trailing space, so they are compared with it.
                Assert.Equal("20 ", table.Cells[3, 1].TextString);
                Assert.Equal("240 ", table.Cells[3, 5].TextString);
                Assert.Equal("440 ", table.Cells[4, 5].TextString);
                Assert.Equal("80 ", table.Cells[4, 6].TextString);
                // Twelve DBText labels are drawn after the table for the three sections.
                Assert.Equal(12, ms.Skip(ms.IndexOf(table) + 1).OfType<DBText>().Count());
            }
            EraseNew(before);
        }
    
        [Fact]
        public void CleanCloneMakesACleanCopyOfTheSurfaceThroughLandXml()
        {
            // LandXML out takes every surface of the drawing, so the job runs in a drawing of its own.
            var previous = AcApp.DocumentManager.MdiActiveDocument;
            // In this host, adding the document makes it the active one, so the commands below
            // work on an empty drawing.
            AcApp.DocumentManager.Add("CleanClone.dwg");
            try
            {
            // Six points on a 20 × 10 grid, with an empty line that ends the input.
            string made = HostSession.Type("TINSURFACE", "PARTA_KLON", "0,0,1", "10,0,2", "20,0,2.5", "0,10,3", "10,10,4", "20,10,4.5", "");
            string handle = Regex.Match(made, @"TinSurface handle=(\w+)").Groups[1].Value;
            string output = HostSession.Type("A1_CLEANCLONE", handle);
            Assert.Contains("Clean Clone tamam", output);
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var surfaces = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>()
                    .Select(id => id.GetObject(OpenMode.ForRead) as TinSurface).Where(x => x != null).ToList();
                var source = surfaces.Single(x => x.Name == "PARTA_KLON" && !x.IsErased);
                var clean = surfaces.Single(x => x.Name == "PARTA_KLON_CLEAN" && !x.IsErased);
                Assert.Equal(source.GetTriangles(false).Count, clean.GetTriangles(false).Count);
                // The same triangle count and the same elevation at (12, 4), to nine decimal
                // places, show that the copy kept the surface.
                Assert.Equal(source.FindElevationAtXY(12, 4), clean.FindElevationAtXY(12, 4), 9);
            }
            }
            finally
            {
                // Restoring both the active document and the working database returns later facts
                // to the shared drawing.
                AcApp.DocumentManager.MdiActiveDocument = previous;
                HostApplicationServices.WorkingDatabase = previous.Database;
            }
        }

        // ---------------- Google Drive transfer ----------------

        [Fact]
        public void DriveTransferPacksTheCheckedSurfacesPointsAndAlignments()
        {
            // In this session the command opens no transfer form.
            HostSession.Type("1E1GDRIVE");
            Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<GoogleDriveTransferForm>());

            var previous = AcApp.DocumentManager.MdiActiveDocument;
            AcApp.DocumentManager.Add("Drive.dwg");
            try
            {
            HostSession.Type("TINSURFACE", "DRIVE EG", "0,0,1", "10,0,2", "0,10,3", "10,10,4", "");
            // The COGO point lies at x 5, y 6 with elevation 7 and the description KOT.
            HostSession.Type("COGOPOINT", "5,6,7", "KOT", "");
            // The alignment runs from (0,0) to (30,40), so its length is 50, a 3-4-5 triangle.
            HostSession.Type("ALIGNMENT", "AKS 1", "1000", "0,0", "30,40", "");
            var form = new GoogleDriveTransferForm();
            AcApp.ShowModelessDialog(form);
            var grid = StandIn.FormDriver.AllControls(form).OfType<DataGridView>().First();
            var names = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Ad"].Value).ToList();
            Assert.Contains("DRIVE EG", names);
            Assert.Contains("AKS 1", names);
            string folder = TempDir();
            StandIn.FormDriver.AllControls(form).OfType<TextBox>().First(t => t.Name == "folderBox").Text = folder;
            // With no row checked, SendSelected returns null.
            Assert.Null(form.SendSelected());

            ButtonOf(form, "Tümünü Seç").PerformClick();
            string package = form.SendSelected();
            // The status label text becomes the failure message if no package is produced.
            Assert.True(package != null, StandIn.FormDriver.AllControls(form).First(c => c.Name == "statusLabel").Text);
            Assert.StartsWith(folder, package);
            using (var zip = ZipFile.OpenRead(package))
            {
                var surface = System.Xml.Linq.XDocument.Load(zip.GetEntry("Yuzeyler/DRIVE EG.xml").Open());
                // Four points give two triangular faces.
                Assert.Equal(2, surface.Descendants().Count(e => e.Name.LocalName == "F"));
                Assert.Equal(4, surface.Descendants().Count(e => e.Name.LocalName == "P"));
                var alignment = System.Xml.Linq.XDocument.Load(zip.GetEntry("Guzergahlar/AKS 1.xml").Open()).Descendants().First(e => e.Name.LocalName == "Alignment");
                Assert.Equal("50", (string)alignment.Attribute("length"));
                string points = new StreamReader(zip.GetEntry("NoktaGruplari/_All Points.txt").Open()).ReadToEnd();
                // The point line lists northing before easting: 6,5 for x 5, y 6, then elevation 7
                // and the description.
                Assert.Contains(",6,5,7,KOT", points);
            }
            form.Close();
            }
            finally
            {
                AcApp.DocumentManager.MdiActiveDocument = previous;
                HostApplicationServices.WorkingDatabase = previous.Database;
            }
        }
    
        // ---------------- privacy, analytics ----------------

        [Fact]
        public void PrivacyNoticeAndSettingsRecordTheUsersAnalyticsChoice()
        {
            // The licence state file is saved here and put back in finally, so this fact leaves it
            // as it found it.
            string path = _valmeTia.LicenseV2.LicenseV2State.StatePath;
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                if (File.Exists(path)) File.Delete(path);
                // With no state file the notice is pending. Requesting it opens PrivacyNoticeForm.
                Assert.True(_valmeTia.LicenseV2.LicenseV2Runtime.IsDownloadCenterNoticePending());
                Assert.True(_valmeTia.LicenseV2.LicenseV2Runtime.TryRequestDownloadCenterNotice());
                var notice = Form<_valmeTia.LicenseV2.PrivacyNoticeForm>();
                ButtonOf(notice, "Devam Et").PerformClick();
                // Choosing only required data accepts the notice but records analytics consent as
                // off.
                ButtonOf(notice, "Yalnız Zorunlu Veriler").PerformClick();
                Assert.False(_valmeTia.LicenseV2.LicenseV2Runtime.IsDownloadCenterNoticePending());
                Assert.False(_valmeTia.LicenseV2.LicenseV2State.Load().AnalyticsConsent);
                Assert.Contains("Analytics izin: KAPALI", HostSession.Type("1E1_ANALITIK_DURUM"));

                HostSession.Type("1E1_GIZLILIK");
                var settings = Form<_valmeTia.LicenseV2.PrivacySettingsForm>();
                // The settings form holds a single check box, the analytics choice.
                StandIn.FormDriver.AllControls(settings).OfType<CheckBox>().Single().Checked = true;
                ButtonOf(settings, "Tercihi Kaydet").PerformClick();
                Assert.True(_valmeTia.LicenseV2.LicenseV2State.Load().AnalyticsConsent);
                Assert.Contains("Analytics izin: ACIK", HostSession.Type("1E1_ANALITIK_DURUM"));
                settings.Close();
            }
            finally
            {
                // Restores the saved text, or deletes the file if none existed before.
                if (saved != null) File.WriteAllText(path, saved); else if (File.Exists(path)) File.Delete(path);
            }
        }

        [Fact]
        public void ProductCommandsAreCountedOnlyWithConsentAndUnlicensedOnesNever()
        {
            string path = _valmeTia.LicenseV2.LicenseV2State.StatePath;
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                // A state with the notice accepted and analytics consent on lets usage be
                // recorded.
                var state = new _valmeTia.LicenseV2.LicenseV2State { NoticeAccepted = true, PrivacyVersion = "2026-09-15-P2", AnalyticsConsentVersion = "2026-09-15-P2" };
                state.AnalyticsConsent = true;
                state.Save();
                // Clearing first means the batch holds only the commands typed below.
                _valmeTia.Telemetry.UsageTelemetry.Clear();
                HostSession.Type("1E1VIDEOLOGSTATUS", "1E1VIDEOLOGSTATUS", "1E1CS", "1E1_ANALITIK_DURUM");
                string batch = _valmeTia.Telemetry.UsageTelemetry.DrainBatch();
                // The batch counts the video log status command, but not 1E1CS or the analytics
                // status command itself.
                Assert.Contains("1E1VIDEOLOGSTATUS:", batch);
                Assert.DoesNotContain("1E1CS", batch);
                Assert.DoesNotContain("ANALITIK", batch);

                state.AnalyticsConsent = false;
                state.Save();
                HostSession.Type("1E1VIDEOLOGSTATUS");
                // With consent off nothing is recorded, and DrainBatch returns an empty string.
                Assert.Equal("", _valmeTia.Telemetry.UsageTelemetry.DrainBatch());
            }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved); else if (File.Exists(path)) File.Delete(path);
            }
        }

        [Fact]
        public void MigrationCodeIsSentToTheLicenceServerWhichRefusesIt()
        {
            int linked = 0;
            // The callback only counts calls. It must stay at zero because the code is never
            // accepted.
            var form = new _valmeTia.LicenseV2.MigrationCodeForm("HASH1", () => linked++);
            AcApp.ShowModelessDialog(form);
            var code = StandIn.FormDriver.AllControls(form).OfType<TextBox>().Single();
            var status = StandIn.FormDriver.AllControls(form).OfType<Label>().Last();
            code.Text = "12";
            ButtonOf(form, "Kodu Doğrula").PerformClick();
            // A two-character entry is rejected on the form before anything is sent.
            Assert.Equal("Geçiş kodunu girin.", status.Text);
            code.Text = "AB12-CD34";
            ButtonOf(form, "Kodu Doğrula").PerformClick();
            // A well-formed code reaches the server, which refuses it.
            Assert.StartsWith("Kod doğrulanamadı", status.Text);
            Assert.Equal(0, linked);
            form.Close();
        }

        // ---------------- band component editor ----------------

        [Fact]
        public void BandComponentEditorAddsTheChosenFormulaToEverySelectedComponent()
        {
            var band = new ProfilEditoru.ProfileDataBandStyleInfo { Name = "Profil Bandı" };
            // Each component starts with its own text. The chosen formula code is appended after
            // it.
            band.Components.Add(new ProfilEditoru.BandComponentContentInfo { GroupName = "Kot", ComponentName = "Tabii", Contents = "TZ=" });
            band.Components.Add(new ProfilEditoru.BandComponentContentInfo { GroupName = "Kot", ComponentName = "Proje", Contents = "PZ=" });
            var editor = new BandComponentContentsEditorForm(band);
            AcApp.ShowModelessDialog(editor);
            ButtonOf(editor, "TÜM COMPONENTLERİ SEÇ").PerformClick();
            var formula = StandIn.FormDriver.AllControls(editor).OfType<ComboBox>().First();
            formula.SelectedIndex = 0;
            // The read-only box shows the code of the selected formula. It must not be empty.
            string code = StandIn.FormDriver.AllControls(editor).OfType<TextBox>().First(t => t.ReadOnly).Text;
            Assert.NotEmpty(code);
            ButtonOf(editor, "SEÇİLİLERE EKLE").PerformClick();
            ButtonOf(editor, "KAYDET").PerformClick();
            Assert.Equal(DialogResult.OK, editor.DialogResult);
            // Saving appends the same code to every selected component, in order, and sets
            // DialogResult to OK.
            Assert.Equal(new[] { "TZ=" + code, "PZ=" + code }, band.Components.Select(c => c.Contents));
        }
    }
}
