using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using _valmeTia.SubStructureModulu.Application;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Integration;
using _valmeTia.SubStructureModulu.Persistence;
using _valmeTia.SubStructureModulu.UI;

namespace _valmeTia
{
    /// <summary>
    /// The palette's excavation buttons: the drawing's excavation project (manhole excavation, manhole types, trench
    /// sections), the excavation surface over the surface chosen in the palette, and the earthwork volumes table.
    /// </summary>
    public partial class SubStructures
    {
        /// <summary>
        /// A new coordinator is built per click. SelectedSurfaceProvider gets this palette, so
        /// generation and volumes use the surface chosen in it.
        /// </summary>
        private ExcavationCoordinator NewExcavationCoordinator() => new ExcavationCoordinator(
            new InfrastructureSnapshotBuilder(), new SelectedSurfaceProvider(this), new SubStructureProjectRepository(), new IntegratedExcavationSurfaceBackend(new DefaultTrenchSectionResolver()));

        /// <summary>Opens one of the project's definition dialogs; the project is saved when it closes with OK.</summary>
        private void EditExcavationProject(Func<ExcavationProject, InfrastructureNetworkSnapshot, Form> dialog)
        {
            var coordinator = NewExcavationCoordinator();
            ExcavationProject project;
            InfrastructureNetworkSnapshot snapshot;
            // The lock covers only loading and the snapshot. It is released before the modal
            // dialog opens and taken again just for the save.
            using (AcadDoc.LockDocument())
            {
                project = coordinator.LoadOrCreateProject(db);
                snapshot = coordinator.BuildSnapshot(db);
            }
            using (Form form = dialog(project, snapshot))
            {
                // Any other result returns without saving.
                if (form.ShowDialog() != DialogResult.OK) return;
                using (AcadDoc.LockDocument()) coordinator.SaveProject(db, project);
                ed.WriteMessage("\nKazı projesi kaydedildi.");
            }
        }

        /// <summary>
        /// The block selected in the palette is passed to the dialog.
        /// </summary>
        private void btnBacaKazi_Click(object sender, EventArgs e) => EditExcavationProject((p, s) => new BacaKaziTanimForm(p, s, GetSelectedBacaBlockName()));
        private void btnBacaTipi_Click(object sender, EventArgs e) => EditExcavationProject((p, s) => new BacaTipTanimForm(p, s, GetSelectedBacaBlockName()));
        private void btnTipKesit_Click(object sender, EventArgs e) => EditExcavationProject((p, s) => new TipKesitTanimForm(p, s));

        /// <summary>
        /// Modeless and not hidden like the other buttons, so the palette stays open beside it.
        /// </summary>
        private void btnKaziFaz1_Click(object sender, EventArgs e)
            => Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new ExcavationFormationPhase1Form());

        private void btnKaziUret_Click(object sender, EventArgs e)
        {
            try
            {
                using (AcadDoc.LockDocument())
                {
                    var coordinator = NewExcavationCoordinator();
                    var output = coordinator.Generate(db, coordinator.LoadOrCreateProject(db), false);
                    ed.WriteMessage("\nKazı yüzeyi üretildi: " + output.ExcavationSurfaceHandles.Count + " yüzey, " + output.Generated.Objects.Count + " nesne.");
                    // Warnings are listed after the counts.
                    foreach (string w in output.Warnings) ed.WriteMessage("\n[UYARI] " + w);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Kazı Üret"); }
        }

        private void btnHacim_Click(object sender, EventArgs e)
        {
            // Hidden so the table point can be picked; finally restores the palette even when the
            // pick is cancelled.
            Hide();
            try
            {
                using (AcadDoc.LockDocument())
                {
                    var coordinator = NewExcavationCoordinator();
                    EarthworkResult result = coordinator.CalculateVolumes(db, coordinator.LoadOrCreateProject(db));
                    // Written before the point prompt, so the totals are shown even when no table
                    // is placed.
                    ed.WriteMessage($"\nKazı: {result.CutVolumeM3:0.###} m³, dolgu: {result.FillVolumeM3:0.###} m³, geri dolgu: {result.BackfillVolumeM3:0.###} m³");
                    PromptPointResult at = ed.GetPoint("\nHacim tablosu noktası: ");
                    if (at.Status != PromptStatus.OK) return;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        EarthworkTableWriter.WriteSummary(db, tr, at.Value, result);
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Hacim Hesapla"); }
            finally { RestoreFormState(); }
        }
    }
}
