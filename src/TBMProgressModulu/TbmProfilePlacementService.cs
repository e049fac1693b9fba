/*
 * Draws a TBM's component chain inside a Civil 3D profile view as block references, creating them
 * or updating earlier ones. Update does nothing when the binding is missing or disabled. Otherwise
 * it resolves the profile and view from stored hex handle strings, ensures the registered app and
 * a per-TBM layer, and takes or computes the chain. Each component shown in profile is placed at
 * its station and profile elevation converted to view coordinates. Rotation comes from a second
 * sample toward the tail, and scale from view units per station and elevation unit. Missing
 * objects, blocks or coordinates throw InvalidOperationException, leaving the caller's transaction
 * to decide the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil = Autodesk.Civil.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public static class TbmProfilePlacementService
    {
        /// <summary>
        /// Runs inside the caller's open transaction, and modelSpace must be open for write when
        /// new references are appended. The result holds one state per placed or updated reference.
        /// precomputedChain lets a caller reuse a chain it already calculated, for example for the
        /// plan view.
        /// </summary>
        public static List<TbmPlacedComponentState> Update(
            Transaction tr,
            Database db,
            BlockTable bt,
            BlockTableRecord modelSpace,
            Civil.Alignment alignment,
            TbmMachineInstance instance,
            TbmMachineDefinition definition,
            TbmRouteBinding binding,
            double cutterStation,
            double directionSign,
            IList<string> messages,
            IList<TbmChainItem> precomputedChain = null)
        {
            var states = new List<TbmPlacedComponentState>();
            if (binding == null || !binding.ProfileEnabled)
            {
                messages?.Add("Profil bağlantısı aktif değil; yalnızca plan zinciri güncellendi.");
                return states;
            }

            var profileId = ResolveHandle(db, binding.ProfileHandle);
            var viewId = ResolveHandle(db, binding.ProfileViewHandle);
            // An enabled binding whose objects cannot be resolved is treated as an error rather
            // than skipped, so the caller learns the link is stale.
            if (profileId.IsNull || viewId.IsNull) throw new InvalidOperationException("Profil bağlantısı aktif fakat Profile/ProfileView objesi bulunamadı.");
            var profile = tr.GetObject(profileId, OpenMode.ForRead) as Civil.Profile;
            var profileView = tr.GetObject(viewId, OpenMode.ForRead) as Civil.ProfileView;
            if (profile == null || profileView == null) throw new InvalidOperationException("Profil bağlantısındaki Civil 3D objeleri okunamadı.");

            TbmEntityIdentityService.EnsureRegApp(tr, db);
            var layerName = GetLayerName(instance.Name);
            EnsureLayer(tr, db, layerName);
            var chain = precomputedChain ?? TbmChainCalculator.Calculate(tr, bt, definition, cutterStation, directionSign);

            foreach (var item in chain)
            {
                var component = item.Component;
                if (!component.ShowInProfile) continue;
                var blockName = ResolveProfileBlockName(definition, component);
                var resolved = TbmBlockCatalogService.ResolveBlockName(tr, bt, blockName);
                if (resolved == null)
                {
                    throw new InvalidOperationException("TBM profil bloğu bulunamadı: " + component.DisplayName + " → " + blockName);
                }

                // Components past the alignment's ends stack at the boundary. For example, with
                // stations 0 to 1000, an item at 1012.5 is drawn at 1000.
                var station = Clamp(item.Station, alignment.StartingStation, alignment.EndingStation);
                var elevation = GetElevation(profile, station) + component.ProfileVerticalOffset;

                if (!TryProfilePoint(profileView, station, elevation, out var x, out var y)) throw new InvalidOperationException("ProfileView koordinatı hesaplanamadı: " + component.DisplayName);

                // Block rotasyonu profil görünümü içindeki TBM kuyruk-baş yönünden türetilir.
                var localTailSpan = component.Role == TbmComponentRole.Cutter ? 0.05 : Math.Max(0.05, Math.Min(Math.Max(item.EffectiveLength, 0.05), 20.0));
                var tailStation = Clamp(station + directionSign * localTailSpan, alignment.StartingStation, alignment.EndingStation);
                // At an alignment end the clamp can collapse the tail sample onto the station
                // itself. In that case the sample is taken on the opposite side instead.
                if (Math.Abs(tailStation - station) < 0.000000001) tailStation = Clamp(station - directionSign * localTailSpan, alignment.StartingStation, alignment.EndingStation);
                var tailElevation = GetElevation(profile, tailStation) + component.ProfileVerticalOffset;
                if (!TryProfilePoint(profileView, tailStation, tailElevation, out var tailX, out var tailY)) throw new InvalidOperationException("Profil TBM yönü hesaplanamadı: " + component.DisplayName);
                // Flips the vector when the sample was taken on the opposite side, so it still
                // points tail-ward. Example: directionSign 1, station 1000 at the end, tail 991.6.
                // Then (991.6−1000)·1 < 0, so sampleFlip is −1.
                var sampleFlip = (tailStation - station) * directionSign < 0.0 ? -1.0 : 1.0;
                var dx = (tailX - x) * sampleFlip;
                var dy = (tailY - y) * sampleFlip;
                if (Math.Sqrt(dx * dx + dy * dy) < 1e-9) throw new InvalidOperationException("Profil TBM yön vektörü sıfır: " + component.DisplayName);
                // Atan2 gives the angle from the component point toward the tail. Adding π turns
                // it to face away from the tail, and the component's correction is added on top.
                var rotation = Math.Atan2(dy, dx) + Math.PI + component.ProfileRotationCorrection;

                // Recomputed for every component, so the block follows the view's horizontal and
                // vertical scale at its own station.
                GetProfileViewScale(profileView, station, elevation, alignment, out var scaleX, out var scaleY);
                // Existing references are found by instance Id, component Id and the Profile view
                // type. That is the same identity StampComponent writes, so repeated updates move
                // the same entity instead of adding copies.
                var existingId = TbmEntityIdentityService.FindComponent(tr, modelSpace, instance.Id, component.Id, TbmViewType.Profile);
                BlockReference br;
                if (existingId.IsNull)
                {
                    br = new BlockReference(new Point3d(x, y, 0.0), bt[resolved]);
                    br.Layer = layerName;
                    br.ScaleFactors = new Scale3d(scaleX, scaleY, 1.0);
                    br.Rotation = rotation;
                    modelSpace.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    CreateAttributes(tr, br, resolved, bt, instance.Name);
                    TbmEntityIdentityService.StampComponent(br, instance.Id, component.Id, TbmViewType.Profile);
                }
                else
                {
                    br = tr.GetObject(existingId, OpenMode.ForWrite) as BlockReference;
                    // An id that does not open as a block reference is skipped and produces no
                    // state entry.
                    if (br == null) { continue; }
                    // Swaps the block definition when the resolved profile block name has changed
                    // since the reference was created.
                    if (br.BlockTableRecord != bt[resolved]) br.BlockTableRecord = bt[resolved];
                    br.Position = new Point3d(x, y, 0.0);
                    br.ScaleFactors = new Scale3d(scaleX, scaleY, 1.0);
                    br.Rotation = rotation;
                    br.Layer = layerName;
                    SynchronizeAttributes(tr, br, bt, resolved, instance.Name);
                    TbmEntityIdentityService.StampComponent(br, instance.Id, component.Id, TbmViewType.Profile);
                }
                // Each placed reference is moved to the top of model space draw order, so it is
                // drawn over the profile view.
                MoveToTop(tr, modelSpace, br.ObjectId);
                states.Add(new TbmPlacedComponentState { ComponentId = component.Id, ViewType = TbmViewType.Profile, EntityHandle = br.Handle.ToString() });
            }
            messages?.Add("Profil TBM zinciri güncellendi: " + states.Count.ToString() + " component.");
            return states;
        }

        /// <summary>
        /// Order of choice: the component's own profile block wins when it is not forced to plan
        /// and the name is not blank. Next comes the plan block, if the component or the whole
        /// definition asks for it. Otherwise the profile name is returned, even if blank. So a
        /// component with its own profile block ignores the definition-wide plan flag.
        /// </summary>
        private static string ResolveProfileBlockName(TbmMachineDefinition definition, TbmComponentDefinition component)
        {
            if (!component.UsePlanBlockForProfile && !string.IsNullOrWhiteSpace(component.ProfileBlockName)) return component.ProfileBlockName;
            if (component.UsePlanBlockForProfile || definition.UsePlanBlocksForProfile) return component.PlanBlockName;
            return component.ProfileBlockName;
        }

        /// <summary>
        /// Failures are rethrown with the station formatted to three decimals in invariant culture,
        /// keeping the original exception as inner.
        /// </summary>
        private static double GetElevation(Civil.Profile profile, double station)
        {
            try { return profile.ElevationAt(station); }
            catch (Exception ex) { throw new InvalidOperationException("Tünel profilinden kot okunamadı. KM: " + station.ToString("F3", CultureInfo.InvariantCulture), ex); }
        }

        /// <summary>
        /// Any exception from the view counts as failure. Both outputs stay 0.0 and the result is
        /// false.
        /// </summary>
        private static bool TryProfilePoint(Civil.ProfileView profileView, double station, double elevation, out double x, out double y)
        {
            x = 0.0;
            y = 0.0;
            try { return profileView.FindXYAtStationAndElevation(station, elevation, ref x, ref y); }
            catch { return false; }
        }

        /// <summary>
        /// scaleX is the drawing units per station unit and scaleY the drawing units per elevation
        /// unit, each measured at this point. For example, a view with 1 unit per metre across and
        /// 10 times vertical exaggeration gives 1 and 10. Any failed or near-zero measurement
        /// leaves that factor at 1.0.
        /// </summary>
        private static void GetProfileViewScale(Civil.ProfileView profileView, double station, double elevation, Civil.Alignment alignment, out double scaleX, out double scaleY)
        {
            scaleX = 1.0;
            scaleY = 1.0;
            if (!TryProfilePoint(profileView, station, elevation, out var x0, out var y0)) return;
            // Samples one station ahead, or one behind at the end. Near a short alignment's end
            // the step can be under 1, which is why the X difference is divided by the actual
            // step.
            var stationDelta = Clamp(station + 1.0, alignment.StartingStation, alignment.EndingStation);
            if (Math.Abs(stationDelta - station) < 1e-9) stationDelta = Clamp(station - 1.0, alignment.StartingStation, alignment.EndingStation);
            if (Math.Abs(stationDelta - station) > 1e-9 && TryProfilePoint(profileView, stationDelta, elevation, out var x1, out var y1))
            {
                var unitX = Math.Abs(x1 - x0) / Math.Abs(stationDelta - station);
                if (unitX > 1e-9) scaleX = unitX;
            }
            if (TryProfilePoint(profileView, station, elevation + 1.0, out _, out var y2))
            {
                var unitY = Math.Abs(y2 - y0);
                if (unitY > 1e-9) scaleY = unitY;
            }
        }

        /// <summary>
        /// Parses the text as a hexadecimal handle and maps it to an ObjectId in db. A null
        /// database, blank or non-hex text, or a failing lookup all return ObjectId.Null, which
        /// callers check with IsNull.
        /// </summary>
        public static ObjectId ResolveHandle(Database db, string handleText)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleText)) return ObjectId.Null;
            long raw;
            if (!long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw)) return ObjectId.Null;
            try { return db.GetObjectId(false, new Handle(raw), 0); } catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Called after the reference is appended to the database. Adds one attribute per
        /// non-constant definition, placed by the block transform with its default text. Only the
        /// TBMNAME tag is set, to the TBM name.
        /// </summary>
        private static void CreateAttributes(Transaction tr, BlockReference br, string blockName, BlockTable bt, string tbmName)
        {
            var def = tr.GetObject(bt[blockName], OpenMode.ForRead) as BlockTableRecord;
            if (def == null) return;
            foreach (ObjectId id in def)
            {
                var ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || ad.Constant) continue;
                var ar = new AttributeReference();
                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                if (string.Equals(ar.Tag, "TBMNAME", StringComparison.OrdinalIgnoreCase)) ar.TextString = tbmName;
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
            }
        }

        /// <summary>
        /// Re-places existing attributes from the current definition while keeping each attribute's
        /// text, except TBMNAME, which is reset to the TBM name. It does not add attributes for new
        /// definitions or remove ones whose tag no longer exists.
        /// </summary>
        private static void SynchronizeAttributes(Transaction tr, BlockReference br, BlockTable bt, string blockName, string tbmName)
        {
            if (tr == null || br == null || bt == null || string.IsNullOrWhiteSpace(blockName)) return;
            var def = tr.GetObject(bt[blockName], OpenMode.ForRead) as BlockTableRecord;
            if (def == null) return;

            // Block'taki güncel öznitelik tanımlarını oku.
            var definitionsByTag = new Dictionary<string, AttributeDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in def)
            {
                var ad = tr.GetObject(id, OpenMode.ForRead, false) as AttributeDefinition;
                if (ad == null || ad.Constant || string.IsNullOrWhiteSpace(ad.Tag)) continue;
                // If two definitions share a tag, ignoring case, the later one wins.
                definitionsByTag[ad.Tag] = ad;
            }

            foreach (ObjectId id in br.AttributeCollection)
            {
                var ar = tr.GetObject(id, OpenMode.ForWrite, false) as AttributeReference;
                if (ar == null) continue;
                // The text is kept because SetAttributeFromBlock replaces it with the definition's
                // default.
                var oldText = ar.TextString;
                var tag = ar.Tag ?? string.Empty;
                AttributeDefinition ad;
                if (definitionsByTag.TryGetValue(tag, out ad))
                {
                    // Position, height, mirror, oblique, justification ve style değerlerini
                    // block definition üzerinden geri yükle.
                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                }
                ar.TextString = string.Equals(tag, "TBMNAME", StringComparison.OrdinalIgnoreCase) ? tbmName : oldText;
                // Recomputes the alignment points after the changes. Failures are ignored, so
                // attribute syncing never stops the update.
                try { ar.AdjustAlignment(br.Database); } catch { }
            }
        }
        /// <summary>
        /// Draw order is best effort: any failure to open or change the draw order table is
        /// swallowed.
        /// </summary>
        private static void MoveToTop(Transaction tr, BlockTableRecord modelSpace, ObjectId id)
        {
            try
            {
                var order = tr.GetObject(modelSpace.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                if (order == null) return;
                var ids = new ObjectIdCollection { id };
                order.MoveToTop(ids);
            }
            catch { }
        }

        /// <summary>
        /// The table is opened for write only when the layer is missing. The new layer keeps
        /// default properties.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null || lt.Has(layerName)) return;
            lt.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName };
            lt.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// Replaces only spaces and both slash kinds with underscores. For example, "TBM 1/A"
        /// becomes "TBM_1_A_TBM_PROFILE", and a null name gives "TBM_TBM_PROFILE".
        /// </summary>
        private static string GetLayerName(string tbmName)
        {
            var safe = (tbmName ?? "TBM").Replace(" ", "_").Replace("/", "_").Replace("\\", "_");
            return safe + "_TBM_PROFILE";
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
