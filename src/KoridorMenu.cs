/*
 * Builds a fixed-size tool window of stacked buttons, each of which runs one action against
 * whichever drawing is active when it is clicked. Some buttons only send a command string or open
 * another dialog. The others prompt in the editor, build a service object, run it and show the
 * service's message in a box. The profile-view batch reads every alignment's profile PVI
 * elevations to suggest elevation bands, then draws and stacks the views upwards. The
 * junction-corridor action asks for three assemblies in a fixed order, saves the chosen target
 * mappings in the drawing, and only then applies the road-region rules and builds the corridors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The corridor tools menu (ribbon "Koridor Araçları"): batch profile views of the drawing's alignments,
    /// through button14 the infrastructure tools, the Leica LandXML export (corridor or KTB+KSP, and an alignment
    /// alone) and the junction chain: missing fillet targets, extended junction curves, fillet alignments, their
    /// profiles from the road corridors' surfaces, the road regions split at the fillets, the assemblies' target
    /// mapping, the road region rules and the intersection corridors.
    /// </summary>
    public class KoridorMenu : Form
    {
        public KoridorMenu()
        {
            Text = "Koridor Araçları";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            // The height is sized to the lowest button: 370 + 32 + a 10 margin gives 412.
            ClientSize = new Size(280, 412);
            var toplu = new Button { Name = "btnTopluProfil", Text = "Toplu Profil Görünüşü", Location = new Point(10, 10), Size = new Size(260, 32) };
            toplu.Click += (s, e) => TopluProfilGorunusu();
            var altyapi = new Button { Name = "button14", Text = "Altyapı Araçları", Location = new Point(10, 50), Size = new Size(260, 32) };
            // The trailing space acts as Enter, so the command runs at once, and the
            // null-conditional call does nothing when no document is open.
            altyapi.Click += (s, e) => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("1E1_ALTYAPI_ARACLARI ", true, false, true);
            Controls.Add(toplu);
            Controls.Add(altyapi);
            // Shown modeless, so the export form can stay open while the user works in the
            // drawing.
            AddButton("btnLeica", "Leica LandXML", 90, () => Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, new LeicaLandXmlExportForm(ObjectId.Null), false));
            AddButton("btnGuzergahXml", "Güzergah LandXML", 130, GuzergahLandXml);
            AddButton("btnKavsakFillet", "Eksik Kavşak Fillet Hedefleri", 170, EksikKavsakFillet);
            AddButton("btnKavsakUzat", "Kavşak Dönüşlerini Uzat", 210, () => Rapor(new IntersectionTargetPolylineService(Belge).CreateFromUserSelection(new IntersectionTargetOptions()).BuildMessage()));
            AddButton("btnFilletGuzergah", "Hedeflerden Fillet Güzergahı", 250, () => Rapor(new FilletAlignmentService(Belge, Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument).CreateFromUserSelection(new FilletAlignmentOptions()).BuildMessage()));
            AddButton("btnFilletProfil", "Fillet Profilleri", 290, FilletProfilleri);
            // Buttons appear by their y value, not by the order they are added, so "Yol
            // Bölgelerini Böl" (330) sits above this one (370).
            AddButton("btnKavsakKoridor", "Tipkesit Hedefleri ve Kavşak Koridorları", 370, KavsakKoridorlari);
            AddButton("btnYolBolge", "Yol Bölgelerini Böl", 330, () => Rapor(new FilletRoadRegionBoundaryService(Belge, Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument).CreateRegionBoundaries(null, 0.01).BuildMessage(false)));
        }

        /// <summary>
        /// Resolved again at every access, so each handler acts on the document that is active at
        /// the moment of the click, not the one that was active when the menu was built.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document Belge => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Every button shares the x position 10 and the size 260×32, so only the y value places
        /// it. The click simply calls the given action.
        /// </summary>
        private void AddButton(string name, string text, int y, Action action)
        {
            var button = new Button { Name = name, Text = text, Location = new Point(10, y), Size = new Size(260, 32) };
            button.Click += (s, e) => action();
            Controls.Add(button);
        }

        private static void Rapor(string message) => MessageBox.Show(message, "Koridor Araçları");

        /// <summary>The junction chain's first step: the fillet settings, then target polylines at the missing fillets.</summary>
        private void EksikKavsakFillet()
        {
            // The dialog is seeded with the default extension length of a fresh options object,
            // and the options the user confirms are read back from the dialog after OK.
            using (var dialog = new AutomaticFilletSettingsDialog(new AutomaticFilletOptions().ExtensionLength))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                Rapor(new AutomaticIntersectionFilletService(Belge).CreateFromUserSelection(dialog.Options).BuildMessage());
            }
        }

        /// <summary>Profiles of all fillet alignments from the road corridors' surfaces, in the drawing's first profile style and label set.</summary>
        private void FilletProfilleri()
        {
            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            // Index 0 takes the first profile style and the first profile label set in the
            // collections' order, without asking the user.
            var options = new FilletLinearProfileOptions { ProfileStyleId = civil.Styles.ProfileStyles[0], ProfileLabelSetId = civil.Styles.LabelSetStyles.ProfileLabelSetStyles[0] };
            Rapor(new FilletLinearProfileService(Belge, civil).CreateOrUpdateProfiles(null, options).BuildMessage(false));
        }

        /// <summary>
        /// The junction chain's last steps: the half-road and fillet assemblies are picked, their targets mapped
        /// ("Tipkesit Hedefleri", saved in the drawing), the road regions ruled (half roads beside the fillets) and
        /// one corridor an intersection made along the fillet alignments and profiles.
        /// </summary>
        private void KavsakKoridorlari()
        {
            var doc = Belge;
            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            // roles, prompts, assemblies and names are parallel arrays: index 0 is road 1, index 1
            // is road 2 and index 2 is the fillet, and the rule and corridor calls below depend on
            // that order.
            var roles = new[] { KavsakTargetMappingRoles.Road1, KavsakTargetMappingRoles.Road2, KavsakTargetMappingRoles.Fillet };
            var prompts = new[] { "\nSağ yarım yol (1. yol) tipkesitini seçin:", "\nSol yarım yol (2. yol) tipkesitini seçin:", "\nFillet kavşak tipkesitini seçin:" };
            var assemblies = new ObjectId[3];
            var names = new string[3];
            for (int i = 0; i < 3; i++)
            {
                var options = new PromptEntityOptions(prompts[i]);
                options.SetRejectMessage("\nTipkesit (assembly) seçin.");
                options.AddAllowedClass(typeof(Assembly), false);
                PromptEntityResult picked = doc.Editor.GetEntity(options);
                // Cancelling any of the three picks returns before anything is read, saved or
                // built.
                if (picked.Status != PromptStatus.OK) return;
                assemblies[i] = picked.ObjectId;
                // A short transaction only reads the assembly name and is disposed without commit.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    names[i] = ((Assembly)tr.GetObject(picked.ObjectId, OpenMode.ForRead)).Name;
            }
            // One context is built for each role, in the same index order as the picked assembly
            // names.
            var contexts = roles.Select((role, i) => KavsakTargetMappingDiscovery.BuildRoleContext(doc, civil, role, names[i])).ToList();
            IList<KavsakTargetMapping> mappings;
            using (var form = new KavsakTargetMappingForm(contexts))
            {
                // Cancelling the mapping form stops here, so nothing is saved and no rules or
                // corridors are made.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                mappings = form.SelectedMappings;
            }
            // The mappings are saved before the rules and corridors run, so they stay in the
            // drawing even if a later step reports a problem.
            KavsakTargetMappingRepository.Save(doc, mappings);
            // The first mapping whose RoleKey matches the role, ignoring case, is returned; a role
            // with no mapping yields null.
            Func<string, KavsakTargetMapping> mapping = role => mappings.FirstOrDefault(m => string.Equals(m.RoleKey, role, StringComparison.OrdinalIgnoreCase));
            // Road-region rules take roads 1 and 2 (indices 0 and 1) with their mappings and a
            // 0.01 tolerance. Their report is shown before corridor creation starts.
            Rapor(new FilletRoadRegionRuleService(doc, civil).ApplyRules(null, assemblies[0], names[0], mapping(roles[0]), assemblies[1], names[1], mapping(roles[1]), 0.01).BuildMessage(false));
            var corridorOptions = new FilletIntersectionCorridorOptions { AssemblyId = assemblies[2], TargetMapping = mapping(roles[2]) };
            // The fillet assembly's name (index 2) is handed to the report text.
            Rapor(new FilletIntersectionCorridorService(doc, civil).CreateIntersectionCorridors(null, corridorOptions).BuildMessage(false, names[2]));
        }

        /// <summary>An alignment's horizontal geometry alone as LandXML 1.0 (CorridorLeicaLandXmlExporter.ExportAlignmentOnly).</summary>
        private void GuzergahLandXml()
        {
            var doc = Belge;
            var options = new PromptEntityOptions("\nLandXML'e aktarılacak güzergahı seçin:");
            options.SetRejectMessage("\nGüzergah seçin.");
            options.AddAllowedClass(typeof(Alignment), false);
            PromptEntityResult picked = doc.Editor.GetEntity(options);
            // Cancelling the pick or the save dialog returns before any file is written.
            if (picked.Status != PromptStatus.OK) return;
            using (var sfd = new SaveFileDialog { Filter = "LandXML / XML (*.xml)|*.xml", DefaultExt = "xml" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                // The document is locked for the transaction because a modeless form can call
                // this. The commit follows the export, and the message is written only after both
                // succeed.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    CorridorLeicaLandXmlExporter.ExportAlignmentOnly(tr, picked.ObjectId, sfd.FileName);
                    tr.Commit();
                }
                doc.Editor.WriteMessage("\nGüzergah LandXML yazıldı: " + sfd.FileName);
            }
        }

        /// <summary>
        /// One profile view an alignment, stacked upwards from the picked point. The dialog suggests each view's
        /// datum and height from the alignment's profiles (0–10 m without one); the station range stays the
        /// alignment's.
        /// </summary>
        private void TopluProfilGorunusu()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            var rows = new List<KoridorBatchProfileRow>();
            foreach (ObjectId id in civil.GetAlignmentIds())
            {
                var alignment = (Alignment)id.GetObject(OpenMode.ForRead);
                // All PVI elevations of all profiles on this alignment are pooled into one list.
                var elevations = alignment.GetProfileIds().Cast<ObjectId>().SelectMany(p => ((Profile)p.GetObject(OpenMode.ForRead)).PVIs.Select(v => v.Elevation)).ToList();
                // The bottom is one metre below the floored minimum and the height is at least 10.
                // For example, PVIs from 95.4 to 120.2 give bottom = 95 − 1 = 94 and height =
                // max(10, 121 + 1 − 94) = 28. PVIs from 102.3 to 108.7 give bottom 101 and height
                // max(10, 9) = 10.
                double bottom = elevations.Count == 0 ? 0 : Math.Floor(elevations.Min()) - 1;
                double height = elevations.Count == 0 ? 10 : Math.Max(10, Math.Ceiling(elevations.Max()) + 1 - bottom);
                rows.Add(new KoridorBatchProfileRow { AlignmentId = id, AlignmentName = alignment.Name, Bottom = bottom, Height = height });
            }
            // With no alignments the dialog is never shown.
            if (rows.Count == 0) { MessageBox.Show("Çizimde güzergah bulunamadı."); return; }
            var viewStyles = civil.Styles.ProfileViewStyles.Cast<ObjectId>().Select(id => new KoridorBatchStyleChoice(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name, id)).ToList();
            var bandSets = civil.Styles.ProfileViewBandSetStyles.Cast<ObjectId>().Select(id => new KoridorBatchStyleChoice(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name, id)).ToList();
            using (var dialog = new KoridorBatchProfileDialog(rows, viewStyles, bandSets, "Standard", "Standard"))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                // The picked point's X is shared by all views; its Y is the base of the first
                // view.
                PromptPointResult konum = doc.Editor.GetPoint("\nProfil görünüşlerinin yerleşeceği noktayı seçin:");
                if (konum.Status != PromptStatus.OK) return;
                var service = new ProfileDrawingService();
                double y = konum.Value.Y;
                foreach (KoridorBatchProfileRow row in rows)
                {
                    // Each view is placed at the running y, so the views are stacked in the order
                    // of the rows list.
                    ObjectId viewId = service.DrawProfileViewForAlignment(row.AlignmentId, new Point3d(konum.Value.X, y, 0), row.AlignmentName, dialog.SelectedBandId, dialog.SelectedViewStyleId);
                    using (doc.LockDocument())
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var view = (ProfileView)tr.GetObject(viewId, OpenMode.ForWrite);
                        // Switching the view to a user-specified elevation range is what makes
                        // ElevationMin and ElevationMax take effect.
                        view.ElevationRangeMode = ElevationRangeType.UserSpecified;
                        view.ElevationMin = row.Bottom;
                        view.ElevationMax = row.Bottom + row.Height;
                        // The next base rises by the view's drawn height plus a 20 gap. For
                        // example, height 28 at vertical scale 10 moves y up by 28 × 10 + 20 =
                        // 300.
                        y += row.Height * view.VerticalScale + 20;
                        tr.Commit();
                    }
                }
                doc.Editor.WriteMessage("\n" + rows.Count + " profil görünüşü çizildi.");
            }
        }
    }

    public class KoridorMenuKomut
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_KORIDOR_ARACLARI")]
        public void KoridorMenuAc()
        {
            // The menu is created only inside the factory passed to Class6.OpenIfLicensed along
            // with 9.
            Class6.OpenIfLicensed(9, () => new KoridorMenu());
        }
    }
}
