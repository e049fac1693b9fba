/*
 * Manages the 3D infrastructure solids and several palette controls for drawing substructures. The
 * static helpers find solids through IsInfrastructureSolid and read an ownership tag stored in an
 * Xrecord in each solid's extension dictionary. Depending on that tag, they erase the solids of
 * one source line, or count and erase the untagged ones. Every helper works inside a transaction
 * the caller supplies, and the caller decides whether to commit. The form handlers hide the
 * palette while the user picks in the drawing, then run their work under a document lock and a
 * single transaction. They delete solids, toggle solid visibility, redraw a dynamic profile from
 * its source line and rotate or flip manhole blocks. The remaining handlers push slope mode, draw
 * style, offsets, elevation digits, grid filter and color-cell formatting into the shared style
 * state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static _valmeTia.SubStructures;
using ComboBox = System.Windows.Forms.ComboBox;
using CheckBox = System.Windows.Forms.CheckBox;
using ListBox = System.Windows.Forms.ListBox;
using GroupBox = System.Windows.Forms.GroupBox;
using Label = System.Windows.Forms.Label;
using TextBoxBase = System.Windows.Forms.TextBoxBase;
using TextBox = System.Windows.Forms.TextBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Color = Autodesk.AutoCAD.Colors.Color;
using System.Windows.Documents;
using static System.Net.WebRequestMethods;


namespace _valmeTia
{
    public partial class SubStructures : System.Windows.Forms.Form
    {
        /// <summary>
        /// Opens the entity's extension dictionary and looks up the Xrecord stored under
        /// InfraSolidSourceRecordKey. The second Text-typed value in that Xrecord is returned as
        /// hatHandle. It returns false when the transaction or entity is null, there is no
        /// extension dictionary, the key or the Xrecord data is missing, fewer than two Text values
        /// exist, or the second one is blank.
        /// </summary>
        private static bool TryReadInfrastructureSolidSourceTag(
            Transaction tr,
            Entity entity,
            out string hatHandle)
        {
            // hatHandle is assigned before any check, so every false return hands back an empty
            // string.
            hatHandle = string.Empty;
            if (tr == null || entity == null || entity.ExtensionDictionary.IsNull)
            {
                return false;
            }

            DBDictionary extDict = tr.GetObject(
                entity.ExtensionDictionary,
                OpenMode.ForRead,
                false) as DBDictionary;
            if (extDict == null || !extDict.Contains(InfraSolidSourceRecordKey))
            {
                return false;
            }

            Xrecord xrec = tr.GetObject(
                extDict.GetAt(InfraSolidSourceRecordKey),
                OpenMode.ForRead,
                false) as Xrecord;
            if (xrec?.Data == null) return false;

            // Only DxfCode.Text entries advance the counter, and other type codes in between are
            // skipped. For data [Text "A", Int32 5, Text "1F3"], "A" is ordinal 1, the integer is
            // passed over, and "1F3" is returned as ordinal 2.
            int stringOrdinal = 0;
            foreach (TypedValue value in xrec.Data)
            {
                if (value.TypeCode != (int)DxfCode.Text)
                {
                    continue;
                }

                stringOrdinal++;
                if (stringOrdinal == 2)
                {
                    // The search stops at the second Text value and never looks further. If that
                    // value is whitespace, the solid is reported as untagged.
                    hatHandle = Convert.ToString(value.Value) ?? string.Empty;
                    return !string.IsNullOrWhiteSpace(hatHandle);
                }
            }

            return false;
        }

        /// <summary>
        /// Erases every model-space infrastructure solid whose tag matches hatHandle and returns
        /// how many were erased. Untagged solids and solids tagged for other handles are kept. A
        /// null database or transaction, or a blank handle, returns 0 without opening anything.
        /// </summary>
        private static int DeleteTaggedInfrastructureSolidsForHat(
            Database db,
            Transaction tr,
            string hatHandle)
        {
            if (db == null || tr == null || string.IsNullOrWhiteSpace(hatHandle))
            {
                return 0;
            }

            int deleted = 0;
            // GetModelSpaceObjectIds builds the id list before the loop starts. Erasing entities
            // therefore does not change the sequence being walked.
            foreach (ObjectId id in GetModelSpaceObjectIds(db, tr))
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (!IsInfrastructureSolid(entity))
                {
                    continue;
                }

                string sourceHandle;
                // Handles are compared with OrdinalIgnoreCase, so a tag of "1a" matches a
                // requested "1A".
                if (!TryReadInfrastructureSolidSourceTag(tr, entity, out sourceHandle) ||
                    !string.Equals(sourceHandle, hatHandle, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each entity is opened for read and upgraded only once it is known to match, so
                // non-matching entities are never opened for write.
                entity.UpgradeOpen();
                entity.Erase();
                deleted++;
            }

            return deleted;
        }

        // Counts 3D solids on the infra layers that do NOT carry the
        // ownership tag.
        private static int CountLegacyInfrastructureSolids(Database db, Transaction tr)
        {
            // Uses the same IsInfrastructureSolid filter and tag test as
            // DeleteLegacyInfrastructureSolids. Within one unchanged transaction, the count equals
            // the number that method would erase.
            int n = 0;
            foreach (ObjectId id in GetModelSpaceObjectIds(db, tr))
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (!IsInfrastructureSolid(entity))
                {
                    continue;
                }

                string sourceHandle;
                // A solid whose second Text value is blank makes the reader return false, so it is
                // counted here as untagged.
                if (!TryReadInfrastructureSolidSourceTag(tr, entity, out sourceHandle))
                {
                    n++;
                }
            }
            return n;
        }

        // Erases only those infra solids that lack the ownership tag.
        // Tagged solids are left untouched.
        private static int DeleteLegacyInfrastructureSolids(Database db, Transaction tr)
        {
            int n = 0;
            foreach (ObjectId id in GetModelSpaceObjectIds(db, tr))
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (!IsInfrastructureSolid(entity))
                {
                    continue;
                }

                string sourceHandle;
                // Because this uses the same reader, solids with a blank tag are treated as legacy
                // and erased.
                if (TryReadInfrastructureSolidSourceTag(tr, entity, out sourceHandle))
                {
                    continue;
                }

                entity.UpgradeOpen();
                entity.Erase();
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns an empty list when the block table or model space cannot be opened. Otherwise it
        /// keeps only the ids that DbHandleUtils.IsLiveObjectId accepts. Callers then open each id
        /// with openErased set to false.
        /// </summary>
        private static System.Collections.Generic.List<ObjectId> GetModelSpaceObjectIds(Database db, Transaction tr)
        {
            var ids = new System.Collections.Generic.List<ObjectId>();
            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null) return ids;

            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;
            if (ms == null) return ids;

            foreach (ObjectId id in ms)
            {
                if (DbHandleUtils.IsLiveObjectId(id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Offers two paths. The "Seçilen" path erases the picked entities that lie on the two
        /// infra layers. The "Tüm" path asks for confirmation, then erases all infra solids through
        /// DeleteAllInfraSolids, hides their layers and unchecks checkBox6.
        /// </summary>
        private void button16_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptKeywordOptions pko = new PromptKeywordOptions(
                "\nNe silinsin? [Seçilen Solidler/Tüm Solidler]",
                "Seçilen Tüm")
            {
                AllowNone = false
            };

            pko.Keywords.Default = "Seçilen";

            PromptResult pr = ed.GetKeywords(pko);
            // A cancelled keyword prompt returns before anything is locked or opened.
            if (pr.Status != PromptStatus.OK)
                return;

            if (pr.StringResult == "Seçilen")
            {
                PromptSelectionResult psr = ed.GetSelection();

                // An empty or cancelled selection prints a message and returns before the document
                // lock is taken.
                if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
                {
                    ed.WriteMessage("\nSeçili solid bulunamadı.");
                    return;
                }

                // The handler runs from a modeless form outside any command, so the document must
                // be locked before the database is modified.
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject selObj in psr.Value)
                        {
                            // Every picked entity is opened for read; only those on the two
                            // infra layers are upgraded and erased. Layer names are compared case-sensitively.
                            Entity ent = tr.GetObject(selObj.ObjectId, OpenMode.ForRead, false) as Entity;
                            if (ent == null)
                                continue;

                            // Sadece bizim çizdiğimiz altyapı katmanlarındaki solidleri silelim
                            if (ent.Layer == "1E1_INFRA_SOLID_PIPE" || ent.Layer == "1E1_INFRA_SOLID_MANHOLE")
                            {
                                ent.UpgradeOpen();
                                ent.Erase(true);
                            }
                        }

                        // Erasures persist only on Commit. Disposing the transaction without
                        // committing would undo them.
                        tr.Commit();
                    }
                }

                // This message prints even when none of the picked entities was on an infra layer
                // and nothing was erased.
                ed.WriteMessage("\nSeçilen solidler silindi.");
            }
            else if (pr.StringResult == "Tüm")
            {
                PromptKeywordOptions evetHayir = new PromptKeywordOptions(
                    "\nTÜM altyapı solidleri silinecek. Emin misiniz? [Evet/Hayır]",
                    "Evet Hayır")
                {
                    AllowNone = false
                };

                // With "Hayır" as the default, anything other than an explicit "Evet" reaches the
                // cancel branch below.
                evetHayir.Keywords.Default = "Hayır";

                PromptResult onay = ed.GetKeywords(evetHayir);
                if (onay.Status != PromptStatus.OK)
                    return;

                if (onay.StringResult != "Evet")
                {
                    ed.WriteMessage("\nİşlem iptal edildi.");
                    return;
                }

                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Deleting the solids and hiding their layers share one transaction, so
                        // both commit together or not at all.
                        DeleteAllInfraSolids(db, tr);
                        SetInfraSolidLayerVisibility(db, tr, false);
                        tr.Commit();
                    }
                }

                // If the box was checked, this raises checkBox6_CheckedChanged, which runs
                // SetInfraSolidsVisible(false) in its own transaction after this one has
                // committed.
                checkBox6.Checked = false;
                ed.WriteMessage("\nTüm altyapı solidleri silindi.");
            }
        }

        /// <summary>
        /// Passes the box state to SetInfraSolidsVisible inside a locked transaction. With no
        /// active document it returns silently.
        /// </summary>
        private void checkBox6_CheckedChanged(object sender, EventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    SetInfraSolidsVisible(db, tr, checkBox6.Checked);
                    tr.Commit();
                }
            }

            // The caption is set to the same fixed text whether the box is checked or unchecked.
            checkBox6.Text = "3D Solidleri Göster";
        }

        /// <summary>
        /// Redraws a dynamic profile from its current source line. The picked entity's tag gives
        /// the profile id and the origin handle. The origin point's metadata must carry the same
        /// profile id and resolve to an existing line. Table data is then reloaded and profile data
        /// rebuilt, the old profile entities are erased and the profile is drawn again. The new
        /// entity ids are registered on the origin before commit. Any exception leaves the
        /// transaction uncommitted, so the erasures roll back and the old profile stays.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            // Hide the palette while the user picks in the drawing;
            // RestoreFormState brings it back afterwards.
            this.TopMost = false;
            this.Hide();
            try
            {

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A return inside try still runs finally, so RestoreFormState brings the palette
                // back on every exit path.
                if (doc == null) return;

                Database db = doc.Database;
                Editor ed = doc.Editor;

                PromptEntityOptions peo = new PromptEntityOptions(
                    "\nGüncellenecek profil üzerindeki herhangi bir çizgi veya yazıyı seçin: ");

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                int skippedSurfaces = 0;

                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Entity selectedEntity = tr.GetObject(per.ObjectId, OpenMode.ForRead, false) as Entity;

                        string profileId;
                        string originHandle;
                        // When the pick carries no profile tag, an information box is shown and
                        // the method returns with nothing written.
                        if (!TryGetDynamicProfileTag(selectedEntity, out profileId, out originHandle))
                        {
                            MessageBox.Show(
                                "Seçilen nesne güncellenebilir bir profile bağlı değil.\n\n" +
                                "Bu özellik eklenmeden önce çizilmiş profili bir kez silip PROFİL ÇİZDİR ile yeniden oluşturun.",
                                "Profil Güncelle",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            return;
                        }

                        ObjectId originId;
                        if (!TryResolveHandle(db, originHandle, out originId))
                        {
                            throw new System.InvalidOperationException("Profil bağlantı noktası bulunamadı.");
                        }

                        // The origin point is opened for write up front because it is the object
                        // later passed to UpdateExistingDynamicProfileRegistration.
                        DBPoint origin = tr.GetObject(originId, OpenMode.ForWrite, false) as DBPoint;
                        if (origin == null)
                        {
                            throw new System.InvalidOperationException("Profil bağlantı kaydı okunamadı.");
                        }

                        DynamicProfileMeta meta = ReadDynamicProfileMeta(tr, origin);
                        // The metadata's ProfileId must match the tag on the picked entity,
                        // ignoring case. A missing or mismatched value throws before any drawing
                        // work is done.
                        if (meta == null || !string.Equals(meta.ProfileId, profileId, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new System.InvalidOperationException("Profil bağlantı bilgisi geçersiz veya eksik.");
                        }

                        ObjectId hatId;
                        if (!TryResolveHandle(db, meta.HatHandle, out hatId))
                        {
                            throw new System.InvalidOperationException("Profilin bağlı olduğu altyapı hattı bulunamadı. Hat silinmiş olabilir.");
                        }

                        // The same point is passed both to DrawProfile and to the registration
                        // update, so the stored origin and the drawn geometry agree.
                        Point2d currentOrigin = ResolveCurrentDynamicProfileOrigin(
                            db, tr, meta);

                        // Fresh manager load: pipe/manhole rows may have been edited
                        // since the profile was drawn, so every line attribute is re-read.
                        RelationalTableManager relationalTableManager = new RelationalTableManager();
                        relationalTableManager.LoadExistingTables(db, tr);

                        ProfileData data = BuildProfileDataForKnownHat(db, tr, relationalTableManager, hatId, meta.HatHandle);
                        // This check runs before EraseOldDynamicProfileEntities. When no data or
                        // no pipes come back, the method throws with the old profile still intact.
                        if (data == null || data.Pipes == null || data.Pipes.Count == 0)
                        {
                            throw new System.InvalidOperationException("Kaynak hattan güncel profil verisi üretilemedi.");
                        }

                        // skippedSurfaces is declared outside the transaction so that the message
                        // built after commit can report how many stored surfaces could not be
                        // resolved.
                        data.Surfaces = ResolveDynamicProfileSurfaces(db, tr, data, meta.SurfaceHandles, out skippedSurfaces);
                        ApplyDynamicProfileDrawerSettings(meta);
                        // The erase shares the transaction with the redraw. A throw further down
                        // therefore restores the old profile when the transaction is disposed
                        // without commit.
                        EraseOldDynamicProfileEntities(db, tr, meta);

                        // Snapshot every model-space entity id that exists right now. Anything created
                        // after the draw call belongs to the freshly drawn profile.
                        HashSet<ObjectId> beforeIds = CaptureModelSpaceEntityIds(db, tr);

                        ProfileDrawer.DrawProfile(
                            db,
                            tr,
                            data,
                            currentOrigin,
                            meta.GridY,
                            meta.GridX,
                            meta.ExtendManholes);

                        List<ObjectId> newIds = GetNewModelSpaceEntityIds(db, tr, beforeIds);
                        // A draw that created nothing throws instead of registering an empty set,
                        // which also rolls back the erase.
                        if (newIds.Count == 0)
                        {
                            throw new System.InvalidOperationException("Güncel profil çizim nesneleri oluşturulamadı.");
                        }

                        UpdateExistingDynamicProfileRegistration(
                            db,
                            tr,
                            origin,
                            meta,
                            currentOrigin,
                            newIds);

                        tr.Commit();
                    }
                }

                // Regen runs after commit so that the redrawn geometry shows on screen.
                ed.Regen();
                string message = "\nProfil güncellendi. 3D solidlere dokunulmadı.";
                if (skippedSurfaces > 0)
                {
                    message += " " + skippedSurfaces.ToString() + " kayıtlı yüzey bulunamadığı için atlandı.";
                }

                ed.WriteMessage(message);
            }
            catch (System.Exception ex)
            {
                // By the time this message box shows, the using blocks have already disposed the
                // transaction uncommitted.
                MessageBox.Show(
                    "Profil güncelleme sırasında hata: " + ex.Message,
                    "Profil Güncelle",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                RestoreFormState();
            }
        }
        /// <summary>
        /// Rotates a picked manhole block with a drag jig. Under a document lock and one
        /// transaction, the block is opened for write and handed to ManholeRotateJig. On OK,
        /// NetworkEditor.RotateManholeAndUpdateConnectedPipes applies the final angle and updates
        /// the connected pipes. Otherwise the jig puts the original rotation back.
        /// </summary>
        private void button18_Click(object sender, EventArgs e)
        {
            // Same hide-then-restore pattern as button17, so the drag
            // jig gets the mouse input in the drawing.
            this.TopMost = false;
            this.Hide();
            try
            {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed    = doc.Editor;
            Database db  = doc.Database;

            var peo = new PromptEntityOptions("\nDöndürülecek bacayı seçin:");
            peo.SetRejectMessage("\nBir baca bloğu seçmelisiniz.");
            // Passing false as exactMatch also lets classes derived from BlockReference be picked.
            peo.AddAllowedClass(typeof(BlockReference), false);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) { RestoreFormState(); return; }

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                // Unlike button17, which constructs a manager and calls LoadExistingTables, this
                // handler obtains its manager through InitForCurrentDrawing.
                RelationalTableManager relationalTableManager = RelationalTableManager.InitForCurrentDrawing();
                if (relationalTableManager == null)
                {
                    ed.WriteMessage("\n[ERR] RelationalTableManager açılamadı.");
                    RestoreFormState();
                    return;
                }

                // Open for write so the jig can change Rotation directly.
                BlockReference mhRef = tr.GetObject(per.ObjectId, OpenMode.ForWrite) as BlockReference;
                if (mhRef == null) { RestoreFormState(); return; }

                var jig = new ManholeRotateJig(mhRef);
                // Drag runs the jig interactively, and the jig writes each trial angle directly to
                // the open block reference.
                PromptResult jr = ed.Drag(jig);

                if (jr.Status == PromptStatus.OK)
                {
                    double finalAngle = jig.FinalAngle;
                    NetworkEditor.RotateManholeAndUpdateConnectedPipes(
                        db, tr, relationalTableManager,
                        per.ObjectId, finalAngle, verboseLog: true);
                }
                else
                {
                    // Escape — put the block back where it was.
                    jig.RestoreOriginalRotation();
                }

                // Commit runs on both branches. After Escape, the committed state is the restored
                // original rotation.
                tr.Commit();
                } // Transaction
            } // LockDocument
            }
            catch (System.Exception)
            {
                // Errors are ignored here.
            }
            finally
            {
                RestoreFormState();
            }
        }

        /// <summary>
        /// Hides the palette, runs NetworkEditor.RunBacaFlipCommand, and then shows and activates
        /// the palette again. There is no catch here, so an exception from the flip still reaches
        /// the caller after the palette returns.
        /// </summary>
        private void button19_Click(object sender, EventArgs e)
        {
            try
            {
                this.Hide();
                NetworkEditor.RunBacaFlipCommand();
            }
            finally
            {
                // Bring the palette back after the flip.
                this.Show();
                this.Activate();
            }
        }

        private void radioButton6_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires for both the button being cleared and the one being checked.
            // This guard lets only the newly checked button act.
            if (!radioButton6.Checked) return;

            // Only InfraStyleManager.Current changes. No transaction is opened and nothing is
            // saved to the drawing, unlike radioButton7 and radioButton8.
            InfraStyleManager.Current.PipeSlopeMode = InfraStyleManager.PipeSlopeDisplayMode.Ratio;
        }

        private void radioButton5_CheckedChanged(object sender, EventArgs e)
        {
            if (!radioButton5.Checked) return;

            InfraStyleManager.Current.PipeSlopeMode = InfraStyleManager.PipeSlopeDisplayMode.Percent;
        }

        private void radioButton9_CheckedChanged(object sender, EventArgs e)
        {
            if (!radioButton9.Checked) return;

            InfraStyleManager.Current.PipeSlopeMode = InfraStyleManager.PipeSlopeDisplayMode.Fraction;
        }

        /// <summary>
        /// Selects the style through SyncInfraStyleFromUi, puts "7.00" into textBox5 and then
        /// stores the style in the drawing.
        /// </summary>
        private void radioButton7_CheckedChanged(object sender, EventArgs e)
        {
            if (!radioButton7.Checked) return;

            SyncInfraStyleFromUi();
            textBox5.Text = "7.00";
            // Saving comes after SyncInfraStyleFromUi, so the stored value is the style just
            // selected.
            SaveCurrentMode();
        }

        private void radioButton8_CheckedChanged(object sender, EventArgs e)
        {
            if (!radioButton8.Checked) return;

            SyncInfraStyleFromUi();
            // Same sequence as radioButton7, with "2.00" written to textBox5 and the other style
            // selected.
            textBox5.Text = "2.00";
            SaveCurrentMode();
        }

        /// <summary>
        /// Writes InfraDrawStyleContext.CurrentStyle into the active drawing through
        /// SubStructureModeStore, in a locked, committed transaction. With no active document,
        /// nothing is saved.
        /// </summary>
        private void SaveCurrentMode()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    SubStructureModeStore.Write(doc.Database, tr, InfraDrawStyleContext.CurrentStyle);
                    tr.Commit();
                }
            }
        }

        private void SyncInfraStyleFromUi()
        {
            // Any state other than radioButton8 checked maps to Standard, so radioButton7 selects
            // Standard.
            InfraDrawStyleContext.CurrentStyle =
                radioButton8.Checked ? InfraDrawStyle.IllerBankasi : InfraDrawStyle.Standard;

            // The style is assigned before ApplyStyleLayerVisibility runs, so layer visibility
            // follows the newly chosen style.
            ApplyStyleLayerVisibility();
        }
        /// <summary>
        /// A layer name not found in the table is silently ignored. Only the layer record is opened
        /// for write, and IsOff is assigned only when it would change.
        /// </summary>
        private void SetLayerOff(Transaction tr, Database db, string layerName)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName)) return;
            LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
            if (!ltr.IsOff) ltr.IsOff = true;
        }

        /// <summary>
        /// Mirrors SetLayerOff: missing layers are ignored and IsOff is cleared only when it is
        /// currently set.
        /// </summary>
        private void SetLayerOn(Transaction tr, Database db, string layerName)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName)) return;
            LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
            if (ltr.IsOff) ltr.IsOff = false;
        }

        // Live-rebind: writing the offset field here is enough for the next
        // render pass to pick up the new value. Silent no-op on invalid input:
        // type-time state can be briefly unparseable (mid-keystroke "-" or empty
        // string) and we don't want a popup per edit.
        private void textBox16_TextChanged(object sender, EventArgs e)
        {
            // double.TryParse here follows the current culture's decimal separator. Negative
            // values and unparsable text leave the previous InvertAlong value in place.
            if (double.TryParse(textBox16.Text, out double val) && val >= 0)
            {
                InfraStyleManager.Current.PipeOffset.InvertAlong = val;
            }
        }

        private void textBox17_TextChanged(object sender, EventArgs e)
        {
            // Same rule as textBox16: only a parsed, non-negative value replaces ArrowAlong.
            if (double.TryParse(textBox17.Text, out double val) && val >= 0)
            {
                InfraStyleManager.Current.PipeOffset.ArrowAlong = val;
            }
        }

        private void domainUpDown1_SelectedItemChanged(object sender, EventArgs e)
        {
            // Live rebind for the elevation digits spinner; unparseable
            // text is ignored.
            if (int.TryParse(domainUpDown1.Text, out int digits))
            {
                // No range check is made, so any parsed integer, including a negative one, becomes
                // ElevationDigits.
                InfraNumberFormat.ElevationDigits = digits;
            }
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            // Every keystroke refilters the pipe grid with the full current text of the box.
            RefreshPipeGridFromTable(textBox2.Text);
        }

        private void dataGridView3_CellFormatting(
            object sender,
            System.Windows.Forms.DataGridViewCellFormattingEventArgs e)
        {
            // Header cells report index -1 and are skipped. Only columns whose Name ends in
            // "_Color", ignoring case, are styled.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            System.Windows.Forms.DataGridView dgv = (System.Windows.Forms.DataGridView)sender;
            System.Windows.Forms.DataGridViewColumn col = dgv.Columns[e.ColumnIndex];
            if (!col.Name.EndsWith("_Color", StringComparison.OrdinalIgnoreCase)) return;

            // Cell may be empty in some views (sentinel rows, placeholder cells).
            // Skip paint when value is null or not a parseable ACI rather than
            // throwing — the formatting event fires for every paint pass, and a
            // grid scroll would otherwise trip a wall of exceptions on those.
            if (e.Value == null) return;
            short aci;
            // The value must parse as a short and is not range-checked here. For example, a
            // "Pipe_Color" cell holding "3" passes aci 3, and "300" also parses and is passed on
            // unchanged.
            if (!short.TryParse(e.Value.ToString(), out aci)) return;

            ApplyColorCellStyle(dgv.Rows[e.RowIndex].Cells[e.ColumnIndex], aci);
        }

        private void dataGridView3_CellClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Disposes the components container only on an explicit dispose, not during finalization,
        /// and then lets the base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
