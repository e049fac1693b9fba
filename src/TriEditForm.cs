/*
 * A WinForms window that lists the TIN editing tools as a column of buttons and starts each one
 * from its click. The constructor registers every tool through Tool, which stores the caption in
 * _labels and returns the name/action pair kept in _tools; the layout loop then reads each caption
 * back through Label. Every click goes through Run, which turns an exception into a command-line
 * message. The private helpers prompt for a TIN with PromptTin, then either lock the document and
 * work in one transaction or hand the job to an isolation service and print its result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// TriEdit (ribbon "Yüzey Düzenle"): one window over the TIN editing tools. Each button runs its tool, which
    /// asks for its surfaces and boundaries at the command line.
    /// </summary>
    public class TriEditForm : Form
    {
        /// <summary>
        /// Registers the static method as the AutoCAD command 1E1_TRIEDIT; the form is passed as a
        /// factory lambda rather than built here.
        /// </summary>
        [CommandMethod("1E1_TRIEDIT")]
        public static void OpenTriEdit()
        {
            Class6.OpenIfLicensed(9, () => new TriEditForm());
        }

        /// <summary>
        /// Name/action pairs in button order from top to bottom; the name is used both as
        /// Button.Name and as the key into _labels.
        /// </summary>
        private readonly List<KeyValuePair<string, Action>> _tools;

        public TriEditForm()
        {
            Text = "Yüzey Düzenle (TriEdit)";
            StartPosition = FormStartPosition.CenterScreen;
            // Tool writes into _labels, which works here because field initializers, such as the
            // one for _labels, run before the constructor body.
            _tools = new List<KeyValuePair<string, Action>>
            {
                Tool("btnPointsOn", "Noktaları Göster", () => TriEditController.RunPointDisplay(PointDisplayMode.On)),
                Tool("btnPointsOff", "Noktaları Gizle", () => TriEditController.RunPointDisplay(PointDisplayMode.Off)),
                Tool("btnPointsStyle", "Nokta Görünümü (Yeni Stil)", () => TriEditTool_PointDisplay.ExecuteWithNewStyle(PointDisplayMode.Off)),
                Tool("btnEdgesOn", "Üçgen Kenarlarını Göster", () => TriEditController.RunEdgeDisplay(EdgeDisplayMode.On)),
                Tool("btnEdgesOff", "Üçgen Kenarlarını Gizle", () => TriEditController.RunEdgeDisplay(EdgeDisplayMode.Off)),
                Tool("btnDeletePoints", "Alan İçindeki Noktaları Sil", TriEditTool_DeletePoints.Execute),
                Tool("btnCutLine", "Kesim Çizgisi Ekle", AddCutLine),
                Tool("btnGhost", "Gizli Nokta Temizliği", TriEditSafeGhostCleaner.Execute),
                Tool("btnIsolate", "Yerinde İzole Et", () => IsolateInPlace()),
                Tool("btnIsolateCopy", "İzole Kopya Oluştur", () => IsolateCopy()),
                Tool("btnPatchHoles", "Boşlukları Kapat", TinHolePatchTool.PatchHoles),
                Tool("btnFixHoles", "Boşlukları Onar (Tümü / Tıkla)", TinHoleCloseTool.FixAllHoles),
                Tool("btnCleanUnused", "Kullanılmayan Noktaları Temizle", () => CleanVertices(false)),
                Tool("btnCleanFindXY", "Yüzey Dışı Noktaları Temizle", () => CleanVertices(true)),
                Tool("btnBake", "Kenarları Breakline Yap (Bake)", TinTopologyBake.Run),
                Tool("btnClipHatch", "Üçgenleri Tarama ile Kırp", TriangleClipEngine.DemoCommand),
                Tool("btnMaskHatch", "Tarama ile Maskele", SurfaceMaskByHatch.Run),
                Tool("btnMutualClip", "Çakışan Yüzeyleri Karşılıklı Kırp", () => SurfaceInterferenceClipEngine.RunInteractive(false)),
                Tool("btnMerge", "MAX/MIN Birleştir", SurfaceCutEngine_MergePartitionCommand.Run),
                Tool("btnZeroEdge", "Sıfır Kot Kenarları", VolumeZeroEdge.Run),
                Tool("btnVirtualTerrain", "Sanal Arazi", () => new SanalAraziForm().Show()),
                Tool("btnSectionXml", "TIN'den Kesit XML (Leica)", () => new TinKesitXmlForm().Show()),
            };
            // Buttons are 26 pixels high and placed 30 apart starting at 10: with 22 tools the
            // loop ends at y = 10 + 22 * 30 = 670, giving a client height of 680.
            int y = 10;
            foreach (var t in _tools)
            {
                var b = new Button { Name = t.Key, Text = Label(t.Key), Location = new System.Drawing.Point(10, y), Size = new Size(300, 26) };
                // Each button's handler captures its own action, so a click runs only that
                // button's tool.
                Action run = t.Value;
                b.Click += (s, e) => Run(run);
                Controls.Add(b);
                y += 30;
            }
            ClientSize = new Size(320, y + 10);
        }

        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        /// <summary>
        /// Throws KeyNotFoundException for a name never passed to Tool; every name in _tools comes
        /// from Tool, and a name registered twice keeps the later caption.
        /// </summary>
        private string Label(string name) => _labels[name];

        private KeyValuePair<string, Action> Tool(string name, string text, Action action)
        {
            _labels[name] = text;
            return new KeyValuePair<string, Action>(name, action);
        }

        private static void Run(Action action)
        {
            // The editor is taken before the tool runs; an exception from the tool is reduced to
            // its Message on the command line and does not leave the click handler.
            Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
            try { action(); }
            catch (System.Exception ex) { ed.WriteMessage("\n[TriEdit] Hata: " + ex.Message); }
        }

        private static ObjectId PromptTin(string message)
        {
            List<ObjectId> ids = TriEditSelectionUtils.PromptTinSurfaces(message);
            // Only the first selected surface is used; an empty selection becomes ObjectId.Null,
            // which every caller checks before going on.
            return ids.Count == 0 ? ObjectId.Null : ids[0];
        }

        /// <summary>Vertex cleaners: points no triangle uses (and those inside an optional hide polyline), or points where
        /// the surface gives no elevation.</summary>
        private static void CleanVertices(bool byFindXY)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            ObjectId tinId = PromptTin("Temizlenecek TIN yüzeyini seçin:");
            if (tinId.IsNull) return;
            // The hide boundary is asked for only in the unused-vertex mode and is optional: a
            // null id selects the plain triangle-usage cleaner below.
            ObjectId hideId = byFindXY ? ObjectId.Null : TriEditSelectionUtils.PromptClosedPolyline("Gizleme sınırı polyline seçin (yoksa Enter):");
            // All prompts happen before the lock. If the chosen cleaner throws, the transaction is
            // disposed without Commit, so its changes are discarded and Run prints the error.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                TinSurface tin = (TinSurface)tr.GetObject(tinId, OpenMode.ForWrite);
                if (byFindXY) SurfaceFindXYCleaner.CleanByFindXY(tin, doc.Editor);
                else if (hideId.IsNull) SurfaceTriangleCleaner.CleanByTriangleUsage(tin, doc.Editor);
                else SurfaceHiddenVertexCleaner.CleanHiddenVertices(tin, (Polyline)tr.GetObject(hideId, OpenMode.ForRead), doc.Editor);
                tr.Commit();
            }
        }

        /// <summary>Adds TIN vertices where a polyline crosses the triangle edges, so the TIN gets edges along it.</summary>
        private static void AddCutLine()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            ObjectId tinId = PromptTin("Kesim çizgisi eklenecek TIN yüzeyini seçin:");
            if (tinId.IsNull) return;
            ObjectId polyId = TriEditSelectionUtils.PromptPolyline("Kesim çizgisi polyline seçin:");
            if (polyId.IsNull) return;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                TinSurface tin = (TinSurface)tr.GetObject(tinId, OpenMode.ForWrite);
                Polyline poly = (Polyline)tr.GetObject(polyId, OpenMode.ForRead);
                Point3dCollection vertices = TriEditSurfaceCutLineEngine.BuildCutVertices(tin, poly);
                // An empty result skips AddVertices, yet the transaction still commits and the
                // message reports 0 points.
                if (vertices.Count > 0) tin.AddVertices(vertices);
                tr.Commit();
                doc.Editor.WriteMessage("\n[TriEdit] Kesim çizgisi: " + vertices.Count + " nokta eklendi.");
            }
        }

        private static void IsolateInPlace()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            ObjectId tinId = PromptTin("Yerinde izole edilecek TIN yüzeyini seçin:");
            if (tinId.IsNull) return;
            // Of the returned result, only success, engine, message and the triangle and operation
            // pairs are printed.
            TinSurfaceIsolationResult r = TinSurfaceIsolationService.ExecuteDeep(doc, tinId);
            doc.Editor.WriteMessage("\n[TriEdit] İzolasyon " + (r.Success ? "başarılı" : "başarısız") + " (" + r.EngineName + "): " + r.Message +
                " | üçgen " + r.TriangleCountBefore + " → " + r.TriangleCountAfter + " | operasyon " + r.OperationCountBefore + " → " + r.OperationCountAfter);
        }

        private static void IsolateCopy()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            ObjectId tinId = PromptTin("İzole kopyası alınacak TIN yüzeyini seçin:");
            if (tinId.IsNull) return;
            TinIsolationV2Result r = TinIsolationV2Service.Execute(doc, tinId);
            // OutputName is printed only on success; triangle, part and hole counts are printed
            // either way.
            doc.Editor.WriteMessage("\n[TriEdit] İzole kopya " + (r.Success ? "oluşturuldu: " + r.OutputName : "oluşturulamadı") + " (" + r.Engine + "): " + r.Message +
                " | üçgen " + r.TriangleCount + " | parça " + r.ComponentCount + " | boşluk " + r.HoleCount);
        }
    }
}
