using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// The link between a drawn profile and its line: every profile entity carries XData 1E1_DYNPROFILE (profile id,
    /// origin point handle); the origin DBPoint keeps the profile's settings in its extension dictionary (1E1_DYNPROFILE_META).
    /// </summary>
    public partial class SubStructures
    {
        /// <summary>
        /// XData application name on every profile entity. It is added to the RegAppTable before
        /// any XData is written under it, because AutoCAD rejects XData whose application name is
        /// not registered.
        /// </summary>
        private const string DynamicProfileApp = "1E1_DYNPROFILE";
        private const string DynamicProfileMetaKey = "1E1_DYNPROFILE_META";

        /// <summary>"PROFİL ÇİZDİR": draws the picked line's profile at the picked origin and registers it, so "Profil Güncelle" redraws it.</summary>
        private void btnProfilCiz_Click(object sender, EventArgs e)
        {
            // The palette is hidden while the user picks in the drawing. The finally block
            // restores it on every path, including the cancelled prompts below.
            Hide();
            try
            {
                PromptEntityResult per = ed.GetEntity("\nProfili çizilecek altyapı hattını seçin: ");
                if (per.Status != PromptStatus.OK) return;
                PromptPointResult ppr = ed.GetPoint("\nProfil başlangıç noktası: ");
                if (ppr.Status != PromptStatus.OK) return;
                using (AcadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var mgr = new RelationalTableManager();
                    mgr.LoadExistingTables(db, tr);
                    string hatHandle = DbHandleUtils.ToHandleString(per.ObjectId);
                    ProfileData data = BuildProfileDataForKnownHat(db, tr, mgr, per.ObjectId, hatHandle);
                    // This throws before anything is appended, so the transaction is disposed
                    // uncommitted and the drawing is unchanged.
                    if (data == null || data.Pipes == null || data.Pipes.Count == 0) throw new InvalidOperationException("Seçilen hattan profil verisi üretilemedi.");
                    // Only these fields are set here. The grid spacings, ExtendManholes, the
                    // reference handle and the other scales keep whatever DynamicProfileMeta
                    // starts with, and those values are stored. Only listBox2 items of type
                    // SurfaceInfo are kept.
                    var meta = new DynamicProfileMeta
                    {
                        ProfileId = Guid.NewGuid().ToString("N"), HatHandle = hatHandle,
                        SurfaceHandles = listBox2.Items.OfType<SurfaceInfo>().Select(s => DbHandleUtils.ToHandleString(s.SurfaceId)).ToList(),
                        TextScale = ProfileDrawer.TextScale, VerticalExaggeration = ProfileDrawer.VerticalExaggeration,
                    };
                    // Surfaces are resolved from their handles just as the update path resolves
                    // them, so the first draw and a redraw start from the same list.
                    data.Surfaces = ResolveDynamicProfileSurfaces(db, tr, data, meta.SurfaceHandles, out _);
                    var origin = new DBPoint(ppr.Value);
                    ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(origin);
                    tr.AddNewlyCreatedDBObject(origin, true);
                    // This is taken after the origin point is appended, so the point is already in
                    // the set. It is neither tagged nor listed in EntityHandles, and an update
                    // erases the profile but keeps the point.
                    HashSet<ObjectId> beforeIds = CaptureModelSpaceEntityIds(db, tr);
                    var at = new Point2d(ppr.Value.X, ppr.Value.Y);
                    ProfileDrawer.DrawProfile(db, tr, data, at, meta.GridY, meta.GridX, meta.ExtendManholes);
                    // On a first draw this also creates the RegApp, the extension dictionary and
                    // the Xrecord.
                    UpdateExistingDynamicProfileRegistration(db, tr, origin, meta, at, GetNewModelSpaceEntityIds(db, tr, beforeIds));
                    tr.Commit();
                }
                ed.WriteMessage("\nProfil çizildi.");
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, "Profil Çizdir"); }
            finally { RestoreFormState(); }
        }

        /// <summary>
        /// Expects the layout written at registration: [0] application name, [1] profile id, [2]
        /// origin handle. A null entity, missing XData, fewer than three values, or a blank id or
        /// handle gives false.
        /// </summary>
        private static bool TryGetDynamicProfileTag(Entity entity, out string profileId, out string originHandle)
        {
            profileId = originHandle = null;
            TypedValue[] xd = entity?.GetXDataForApplication(DynamicProfileApp)?.AsArray();
            if (xd == null || xd.Length < 3) return false;
            profileId = Convert.ToString(xd[1].Value);
            originHandle = Convert.ToString(xd[2].Value);
            return !string.IsNullOrWhiteSpace(profileId) && !string.IsNullOrWhiteSpace(originHandle);
        }

        /// <summary>
        /// The position of each value is the storage format. ReadDynamicProfileMeta reads f[0] to
        /// f[16] by index, so both must change together and new fields go at the end.
        /// </summary>
        private static string[] MetaFields(DynamicProfileMeta m) => new[]
        {
            m.ProfileId, m.HatHandle, m.ReferenceEntityHandle, string.Join(";", m.SurfaceHandles), string.Join(";", m.EntityHandles),
            D(m.OriginX), D(m.OriginY), D(m.GridY), D(m.GridX), D(m.FrameTextScale), D(m.TextScale), D(m.VerticalExaggeration),
            D(m.BandTitleTextScale), D(m.TerrainSampleInterval), m.ExtendManholes ? "1" : "0", D(m.ReferenceMinX), D(m.ReferenceMinY)
        };

        /// <summary>
        /// Uses the round-trip format with invariant culture, so the text parses back to the same
        /// double on any locale; 1.5 is always "1.5", never "1,5".
        /// </summary>
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Unparseable or empty text reads as 0, which ApplyDynamicProfileDrawerSettings treats as
        /// "keep the current setting".
        /// </summary>
        private static double P(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

        private static DynamicProfileMeta ReadDynamicProfileMeta(Transaction tr, DBPoint origin)
        {
            if (origin.ExtensionDictionary.IsNull) return null;
            var dict = (DBDictionary)tr.GetObject(origin.ExtensionDictionary, OpenMode.ForRead);
            if (!dict.Contains(DynamicProfileMetaKey) || !(tr.GetObject(dict.GetAt(DynamicProfileMetaKey), OpenMode.ForRead) is Xrecord xr) || xr.Data == null) return null;
            string[] f = xr.Data.AsArray().Select(v => Convert.ToString(v.Value)).ToArray();
            // A record with fewer than 17 values is rejected as a whole; extra values are ignored.
            if (f.Length < 17) return null;
            // Empty parts are dropped, so "" gives an empty list and "2A;;3F" gives two handles.
            List<string> L(string s) => s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return new DynamicProfileMeta
            {
                ProfileId = f[0], HatHandle = f[1], ReferenceEntityHandle = f[2], SurfaceHandles = L(f[3]), EntityHandles = L(f[4]),
                OriginX = P(f[5]), OriginY = P(f[6]), GridY = P(f[7]), GridX = P(f[8]), FrameTextScale = P(f[9]), TextScale = P(f[10]),
                VerticalExaggeration = P(f[11]), BandTitleTextScale = P(f[12]), TerrainSampleInterval = P(f[13]), ExtendManholes = f[14] == "1",
                ReferenceMinX = P(f[15]), ReferenceMinY = P(f[16])
            };
        }

        /// <summary>The stored origin, moved by as much as the reference entity has moved since the profile was drawn.</summary>
        private static Point2d ResolveCurrentDynamicProfileOrigin(Database database, Transaction tr, DynamicProfileMeta meta)
        {
            var origin = new Point2d(meta.OriginX, meta.OriginY);
            // Without a resolvable reference entity the stored origin is used unchanged.
            if (!TryResolveHandle(database, meta.ReferenceEntityHandle, out ObjectId refId) || !(tr.GetObject(refId, OpenMode.ForRead) is Entity e)) return origin;
            Point3d min = e.GeometricExtents.MinPoint;
            // Stored origin (100, 50), stored minimum (10, 20) and current minimum (15, 18) give
            // (105, 48).
            return new Point2d(origin.X + min.X - meta.ReferenceMinX, origin.Y + min.Y - meta.ReferenceMinY);
        }

        private static ProfileData BuildProfileDataForKnownHat(Database database, Transaction tr, RelationalTableManager mgr, ObjectId hatId, string hatHandle)
            => ProfileBuilder.BuildProfileData(database, tr, mgr, hatId, hatHandle);

        private static List<SurfaceInfo> ResolveDynamicProfileSurfaces(Database database, Transaction tr, ProfileData data, List<string> handles, out int skipped)
        {
            skipped = 0;
            var list = new List<SurfaceInfo>();
            foreach (string h in handles)
            {
                // Handles that no longer resolve, or that resolve to something other than a
                // TinSurface, are counted in skipped. The rest keep their order.
                if (TryResolveHandle(database, h, out ObjectId id) && tr.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.TinSurface s)
                    list.Add(new SurfaceInfo { SurfaceId = id, Name = s.Name });
                else skipped++;
            }
            return list;
        }

        private static void ApplyDynamicProfileDrawerSettings(DynamicProfileMeta meta)
        {
            // Only positive stored values are applied. The drawer settings are static, so they
            // stay in effect for later draws.
            if (meta.VerticalExaggeration > 0) ProfileDrawer.VerticalExaggeration = meta.VerticalExaggeration;
            if (meta.TextScale > 0) ProfileDrawer.TextScale = meta.TextScale;
        }

        private static void EraseOldDynamicProfileEntities(Database database, Transaction tr, DynamicProfileMeta meta)
        {
            // Handles that don't resolve to an entity are skipped.
            foreach (string h in meta.EntityHandles)
                if (TryResolveHandle(database, h, out ObjectId id) && tr.GetObject(id, OpenMode.ForWrite) is Entity e) e.Erase();
        }

        private static HashSet<ObjectId> CaptureModelSpaceEntityIds(Database database, Transaction tr)
            => new HashSet<ObjectId>(GetModelSpaceObjectIds(database, tr));

        private static List<ObjectId> GetNewModelSpaceEntityIds(Database database, Transaction tr, HashSet<ObjectId> before)
            => GetModelSpaceObjectIds(database, tr).Where(id => !before.Contains(id)).ToList();

        /// <summary>Tags the new entities, moves the origin point and rewrites the stored settings with the new entity list.</summary>
        private static void UpdateExistingDynamicProfileRegistration(Database database, Transaction tr, DBPoint origin, DynamicProfileMeta meta, Point2d currentOrigin, List<ObjectId> newIds)
        {
            var rat = (RegAppTable)tr.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (!rat.Has(DynamicProfileApp))
            {
                rat.UpgradeOpen();
                var rec = new RegAppTableRecord { Name = DynamicProfileApp };
                rat.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            string originHandle = DbHandleUtils.ToHandleString(origin.ObjectId);
            foreach (ObjectId id in newIds)
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, DynamicProfileApp),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, meta.ProfileId),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, originHandle));
            // The list is replaced, not appended to, because the previous handles belong to
            // entities erased before the redraw.
            meta.EntityHandles = newIds.Select(DbHandleUtils.ToHandleString).ToList();
            meta.OriginX = currentOrigin.X;
            meta.OriginY = currentOrigin.Y;
            origin.Position = new Point3d(currentOrigin.X, currentOrigin.Y, origin.Position.Z);
            if (origin.ExtensionDictionary.IsNull) origin.CreateExtensionDictionary();
            var dict = (DBDictionary)tr.GetObject(origin.ExtensionDictionary, OpenMode.ForWrite);
            // Null fields are written as empty text, so every record holds all 17 values.
            var data = new ResultBuffer(MetaFields(meta).Select(v => new TypedValue((int)DxfCode.Text, v ?? "")).ToArray());
            // An existing record is overwritten in place. Otherwise a new Xrecord is added and
            // registered with the transaction.
            if (dict.Contains(DynamicProfileMetaKey)) ((Xrecord)tr.GetObject(dict.GetAt(DynamicProfileMetaKey), OpenMode.ForWrite)).Data = data;
            else { var xr = new Xrecord { Data = data }; dict.SetAt(DynamicProfileMetaKey, xr); tr.AddNewlyCreatedDBObject(xr, true); }
        }
    }
}
