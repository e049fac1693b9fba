/*
 * Moves the pipe ends at assembly-type manholes onto the outer wall of the matching assembly
 * component. A manhole counts as an assembly when its block reference's effective block name maps
 * to a valid type in the assembly type repository. For each pipe listed in the manhole's invert
 * (akar kot) map, the code resolves the vertical assembly and picks the connection and boundary
 * for that pipe's invert. It then snaps the pipe's near 3D-polyline vertex to that boundary, with
 * Z set to the invert, and refreshes the pipe's texts, labels and arrows. Three entry points feed
 * one core routine: a single manhole, both ends of a new pipe, or a changed manhole plus its
 * pipe-linked neighbours. All work runs inside the caller's transaction and opens objects for
 * write; nothing here commits.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Experimental;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using DiagConn = _valmeTia.Diagnostics.ConnectionPairDiagnostics;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    internal static class ManholeAssemblyEditSynchronizer
    {
        /// <summary>
        /// Distance below which a resolved endpoint counts as unchanged, so the vertex is not
        /// rewritten. For example, a shift of 5e-8 between the current vertex and the target leaves
        /// the vertex as it is.
        /// </summary>
        private const double EndpointTolerance = 1e-7;

        /// <summary>
        /// Returns false for missing inputs. It also returns false when the id does not open as a
        /// BlockReference, because the `as` cast then yields null.
        /// </summary>
        internal static bool IsAssemblyDefined(
            Database database,
            Transaction transaction,
            ObjectId bacaId)
        {
            if (database == null || transaction == null || bacaId.IsNull)
                return false;

            var br = transaction.GetObject(bacaId, OpenMode.ForRead, false) as BlockReference;
            return IsAssemblyDefined(database, transaction, br);
        }

        /// <summary>
        /// True only when the effective block name (a dynamic block's definition name where one
        /// applies) maps to a repository type whose IsValid is true. Unlike TryResolvePipeEndpoint,
        /// this does not tell "no type" apart from "invalid type": both give false.
        /// </summary>
        internal static bool IsAssemblyDefined(
            Database database,
            Transaction transaction,
            BlockReference br)
        {
            if (database == null || transaction == null || br == null)
                return false;

            string blockName = ReadEffectiveBlockName(transaction, br);
            if (string.IsNullOrWhiteSpace(blockName))
                return false;

            ExperimentalManholeAssemblyType type =
                ExperimentalManholeAssemblyTypeRepository.FindByBlockName(
                    database,
                    transaction,
                    blockName);

            return type != null && type.IsValid;
        }

        /// <summary>
        /// Runs the core with the global presentation refresh on. After the per-pipe loop it
        /// rebuilds all pipe arrows from invert texts and this manhole's invert summary once,
        /// instead of updating each pipe's arrow.
        /// </summary>
        internal static ManholeAssemblySyncResult SynchronizeManhole(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId bacaId,
            InfrastructureMutationKind mutation,
            bool verboseLog)
        {
            return SynchronizeManholeCore(
                database,
                transaction,
                manager,
                bacaId,
                mutation,
                verboseLog,
                true);
        }

        /// <summary>
        /// Returns a result with IsAssembly false and every count zero when inputs are missing, the
        /// id is not a block reference, or the block is not an assembly. Callers can therefore tell
        /// "skipped" apart from "assembly with nothing to do".
        /// </summary>
        private static ManholeAssemblySyncResult SynchronizeManholeCore(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId bacaId,
            InfrastructureMutationKind mutation,
            bool verboseLog,
            bool refreshGlobalPresentation)
        {
            var result = new ManholeAssemblySyncResult();
            if (database == null || transaction == null || manager == null || bacaId.IsNull)
                return result;

            var br = transaction.GetObject(bacaId, OpenMode.ForWrite, false) as BlockReference;
            if (br == null)
                return result;

            if (!IsAssemblyDefined(database, transaction, br))
                return result;

            result.IsAssembly = true;

            // A missing record defers the whole manhole as one count; no pipe is examined.
            BacaRecord record = BacaTable.GetRecordByBacaId(database, transaction, manager, bacaId);
            if (record == null)
            {
                result.DeferredCount++;
                WriteLog(verboseLog, "[1E1][BACA-ASSEMBLY][SYNC][DEFER] BacaRecord bulunamadı.");
                return result;
            }

            // The keys are invert text handles and the values are their invert elevations. Any
            // exception while building the map is also counted as a single deferral for the whole
            // manhole.
            Dictionary<string, double> akarKotByBoruInvert;
            try
            {
                akarKotByBoruInvert =
                    PipeUtils.GetPipeAkarKotuMapForBaca(
                        bacaId,
                        transaction,
                        database,
                        manager);
            }
            catch (Exception ex)
            {
                result.DeferredCount++;
                WriteLog(verboseLog, "[1E1][BACA-ASSEMBLY][SYNC][DEFER] Akar kotları okunamadı: " + ex.Message);
                return result;
            }

            // With no inverts there is no pipe to move, but the solid-rebuild flag is still set
            // for topology, elevation, rotation or type changes. PipeSize is not in this mask,
            // unlike the final check below.
            if (akarKotByBoruInvert == null || akarKotByBoruInvert.Count == 0)
            {
                result.RequiresSolidRebuild =
                    (mutation &
                        (InfrastructureMutationKind.Topology |
                         InfrastructureMutationKind.Elevation |
                         InfrastructureMutationKind.Rotation |
                         InfrastructureMutationKind.Type)) != 0;
                return result;
            }

            // If two invert handles in the map lead to the same pipe record, only the first one in
            // enumeration order is processed.
            var syncedPipeHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in akarKotByBoruInvert)
            {
                string invertHandle = pair.Key;
                double invertZ = pair.Value;

                BoruRecord boru =
                    BoruTable.GetRecordByAnyInvertHandle(
                            database,
                            transaction,
                            manager,
                            invertHandle);

                if (boru == null || string.IsNullOrWhiteSpace(boru.PolyHandle))
                    continue;

                if (!syncedPipeHandles.Add(boru.PolyHandle))
                    continue;

                // This counts every distinct pipe found in the table, including ones skipped later
                // because the polyline, its vertices or endpoint resolution fail.
                result.ConnectedPipeCount++;

                ObjectId pipeId =
                    DbHandleUtils.FromHandleString(
                        database,
                        boru.PolyHandle);

                if (pipeId.IsNull)
                    continue;

                var pipeObject =
                    transaction.GetObject(
                        pipeId,
                        OpenMode.ForWrite,
                        false) as Polyline3d;

                if (pipeObject == null)
                    continue;

                // Vertex ids are copied into a list so the first and last can be indexed. A
                // polyline with fewer than two vertices has no separate ends and is skipped.
                var collection = new List<ObjectId>();
                foreach (ObjectId vertexId in pipeObject)
                    collection.Add(vertexId);

                if (collection.Count < 2)
                    continue;

                var startVertex =
                    transaction.GetObject(
                        collection[0],
                        OpenMode.ForWrite,
                        false) as PolylineVertex3d;

                var endVertex =
                    transaction.GetObject(
                        collection[collection.Count - 1],
                        OpenMode.ForWrite,
                        false) as PolylineVertex3d;

                if (startVertex == null || endVertex == null)
                    continue;

                // Which end belongs to this manhole is decided by matching the invert handle
                // against the record's start and end handles. If both match, the start end is
                // used; if neither matches, the pipe is skipped.
                bool fallbackAtStart =
                    string.Equals(
                        boru.StartHandle,
                        invertHandle,
                        StringComparison.OrdinalIgnoreCase);

                bool fallbackAtEnd =
                    string.Equals(
                        boru.EndHandle,
                        invertHandle,
                        StringComparison.OrdinalIgnoreCase);

                if (!fallbackAtStart && !fallbackAtEnd)
                    continue;

                Point3d fallbackPoint =
                    fallbackAtStart
                        ? startVertex.Position
                        : endVertex.Position;

                // The far end of the pipe goes to the boundary resolver as the approach point, so
                // the wall point is computed relative to where the pipe comes from.
                Point3d otherEnd =
                    fallbackAtStart
                        ? endVertex.Position
                        : startVertex.Position;

                // TryResolvePipeEndpoint reads the invert map, the record and the cover elevation
                // again for each pipe, and resolves the whole assembly again each time. A
                // NotAssembly status reaches none of the branches below and falls through to the
                // skip at the Resolved check.
                var status =
                    TryResolvePipeEndpoint(
                        database,
                        transaction,
                        manager,
                        bacaId,
                        br,
                        invertHandle,
                        otherEnd,
                        invertZ,
                        out Point3d resolvedPoint,
                        out var resolvedConnection,
                        out string message);

                if (status == AssemblyEndpointResolutionStatus.Deferred)
                {
                    result.DeferredCount++;

                    WriteLog(
                        verboseLog,
                        "[1E1][BACA-ASSEMBLY][SYNC][DEFER] Boru=" +
                        (boru.PolyHandle ?? "?") +
                        " | " + message);

                    continue;
                }

                if (status == AssemblyEndpointResolutionStatus.Invalid)
                {
                    result.InvalidCount++;

                    WriteLog(
                        verboseLog,
                        "[1E1][BACA-ASSEMBLY][SYNC][INVALID] Boru=" +
                        (boru.PolyHandle ?? "?") +
                        " | " + message);

                    continue;
                }

                if (status != AssemblyEndpointResolutionStatus.Resolved)
                    continue;

                result.ResolvedEndpointCount++;

                // Only X and Y come from the boundary point. Z is forced to this loop's invert
                // value, so the stored vertex always sits at the pipe's invert elevation.
                var target =
                    new Point3d(
                        resolvedPoint.X,
                        resolvedPoint.Y,
                        invertZ);

                // For example, a current end at (10, 5, 100.0) and a target at (10, 5,
                // 100.00000005) are 5e-8 apart, which is not above 1e-7. ResolvedEndpointCount
                // rises, but the vertex is left and ChangedEndpointCount does not.
                bool changed =
                    fallbackPoint.DistanceTo(target) > EndpointTolerance;

                if (changed)
                {
                    if (fallbackAtStart)
                        startVertex.Position = target;
                    else
                        endVertex.Position = target;

                    result.ChangedEndpointCount++;
                }

                // Texts and labels are refreshed for every resolved pipe, moved or not, using the
                // vertex positions after any change above.
                PipeUtils.UpdatePipeDerivedTexts(
                    database,
                    transaction,
                    pipeObject,
                    startVertex.Position,
                    endVertex.Position);

                NetworkEditor.RepositionPipeLabelSetForRecord(
                    database,
                    transaction,
                    boru);

                // On the pipe-creation path the global refresh is off, so each pipe's arrow is
                // updated from its own record here.
                if (!refreshGlobalPresentation)
                {
                    PipeUtils.UpdatePipeArrowFromRecord(
                        database,
                        transaction,
                        boru);
                }

                if (verboseLog && resolvedConnection != null)
                {
                    WriteLog(
                        true,
                        "[1E1][BACA-ASSEMBLY][SYNC] Boru=" +
                        (boru.PolyHandle ?? "?") +
                        " | " +
                        resolvedConnection.Message +
                        (changed
                            ? " | endpoint güncellendi."
                            : " | endpoint aynı."));
                }
            }

            // This runs once per call after the loop whenever the invert map was non-empty, even
            // if no pipe resolved.
            if (refreshGlobalPresentation)
            {
                PipeUtils.UpdatePipeArrowsFromInvTexts(
                    database,
                    transaction,
                    manager);

                NetworkEditor.UpdateOrCreateAkarKotSummaryForBaca(
                    database,
                    transaction,
                    manager,
                    bacaId,
                    null,
                    null);
            }

            // PipeSize is included here but not in the empty-map exit. For example, a
            // PipeSize-only mutation gives true here and false when the manhole has no inverts.
            result.RequiresSolidRebuild =
                (mutation &
                 (InfrastructureMutationKind.Topology |
                  InfrastructureMutationKind.Elevation |
                  InfrastructureMutationKind.Rotation |
                  InfrastructureMutationKind.Type |
                  InfrastructureMutationKind.PipeSize)) != 0;

            if (verboseLog)
            {
                WriteLog(
                    true,
                    "[1E1][BACA-ASSEMBLY][SYNC] Baca=" +
                    DbHandleUtils.ToHandleString(bacaId) +
                    " | Mutation=" + mutation +
                    " | Pipe=" + result.ConnectedPipeCount +
                    " | Resolved=" + result.ResolvedEndpointCount +
                    " | Changed=" + result.ChangedEndpointCount +
                    " | Deferred=" + result.DeferredCount +
                    " | Invalid=" + result.InvalidCount +
                    (result.RequiresSolidRebuild
                        ? " | 3D solid güncellemesi gerekli."
                        : string.Empty));
            }

            return result;
        }

        /// <summary>
        /// Syncs the start and end manholes of a newly created pipe as a Topology plus Elevation
        /// change, without the global refresh. The handle set stops a manhole from being synced
        /// twice when both ids name the same one. Null ids are skipped and the results are
        /// discarded.
        /// </summary>
        internal static void SynchronizeAfterPipeCreated(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId startBacaId,
            ObjectId endBacaId,
            bool verboseLog)
        {
            if (database == null || transaction == null || manager == null)
                return;

            var seenHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ObjectId[] requested = new[] { startBacaId, endBacaId };

            for (int i = 0; i < requested.Length; i++)
            {
                ObjectId id = requested[i];
                if (id.IsNull)
                    continue;

                string handle = DbHandleUtils.ToHandleString(id);
                if (string.IsNullOrWhiteSpace(handle) || !seenHandles.Add(handle))
                    continue;

                SynchronizeManholeCore(
                    database,
                    transaction,
                    manager,
                    id,
                    InfrastructureMutationKind.Topology |
                    InfrastructureMutationKind.Elevation,
                    verboseLog,
                    false);
            }
        }

        /// <summary>
        /// Syncs the changed manhole first and then each pipe-linked neighbour, all with the same
        /// mutation kind. Verbose logging is kept only for the changed manhole. Each call goes
        /// through SynchronizeManhole, so the global refresh runs once per affected manhole.
        /// </summary>
        internal static void SynchronizeNeighborhood(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId changedBacaId,
            InfrastructureMutationKind mutation,
            bool verboseLog)
        {
            if (database == null || transaction == null || manager == null || changedBacaId.IsNull)
                return;

            List<ObjectId> affected = ResolveAffectedManholes(
                database,
                transaction,
                manager,
                changedBacaId);

            for (int i = 0; i < affected.Count; i++)
            {
                SynchronizeManhole(
                    database,
                    transaction,
                    manager,
                    affected[i],
                    mutation,
                    verboseLog && affected[i] == changedBacaId);
            }
        }

        /// <summary>
        /// Status contract: NotAssembly means no block name or no type. Invalid means bad inputs,
        /// an invalid type, a resolver exception or unusable component geometry. Deferred means the
        /// data is not ready yet. Resolved sets resolvedPoint to the boundary point and message to
        /// the connection's message.
        /// </summary>
        internal static AssemblyEndpointResolutionStatus TryResolvePipeEndpoint(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId bacaId,
            BlockReference br,
            string invertHandle,
            Point3d approachPoint,
            double fallbackInvertZ,
            out Point3d resolvedPoint,
            out ResolvedManholeConnection resolvedConnection,
            out string message)
        {
            // Out values are reset first so every non-Resolved exit leaves the origin, a null
            // connection and a null message. The exception is later Invalid exits, which may
            // already carry the connection and a message.
            resolvedPoint = Point3d.Origin;
            resolvedConnection = null;
            message = null;

            if (database == null ||
                transaction == null ||
                manager == null ||
                bacaId.IsNull ||
                br == null)
            {
                message = "Assembly endpoint girdileri eksik.";
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            string blockName = ReadEffectiveBlockName(transaction, br);
            if (string.IsNullOrWhiteSpace(blockName))
                return AssemblyEndpointResolutionStatus.NotAssembly;

            ExperimentalManholeAssemblyType type =
                ExperimentalManholeAssemblyTypeRepository.FindByBlockName(
                    database,
                    transaction,
                    blockName);

            if (type == null)
                return AssemblyEndpointResolutionStatus.NotAssembly;

            // A type that exists but is invalid is reported as Invalid with a message, unlike the
            // plain false returned by IsAssemblyDefined.
            if (!type.IsValid)
            {
                message = blockName + " assembly tanımı geçersiz.";
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            Dictionary<string, double> map;
            try
            {
                map =
                    PipeUtils.GetPipeAkarKotuMapForBaca(
                        bacaId,
                        transaction,
                        database,
                        manager);
            }
            catch (Exception ex)
            {
                message = "Bağlı akar kotları okunamadı: " + ex.Message;
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            if (map == null || map.Count == 0)
            {
                message = "Assembly baca için bağlı akar kotları henüz hazır değil.";
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            // The lowest finite invert among all connected pipes sets the assembly bottom. NaN and
            // infinite values are dropped from both the minimum and the list passed to the
            // resolver. For example, {A: 101.2, B: 100.8, C: NaN} gives a lowest invert of 100.8
            // and the list A, B.
            double lowestInvert = double.PositiveInfinity;
            var invertValues = new List<KeyValuePair<string, double>>();

            foreach (KeyValuePair<string, double> pair in map)
            {
                if (double.IsNaN(pair.Value) || double.IsInfinity(pair.Value))
                    continue;

                invertValues.Add(pair);

                if (pair.Value < lowestInvert)
                    lowestInvert = pair.Value;
            }

            // This holds only when every map value was NaN or infinite.
            if (double.IsInfinity(lowestInvert) || invertValues.Count == 0)
            {
                message = "Geçerli en düşük bağlı akar bulunamadı.";
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            // The pipe's invert is taken from the current map entry for its handle, matched
            // case-insensitively. If the handle is missing or its value is not finite, the
            // caller's fallback value is used.
            double invertZ = fallbackInvertZ;

            if (TryGetCaseInsensitive(map, invertHandle, out double currentInvertZ) &&
                !double.IsNaN(currentInvertZ) &&
                !double.IsInfinity(currentInvertZ))
            {
                invertZ = currentInvertZ;
            }

            var record = BacaTable.GetRecordByBacaId(database, transaction, manager, bacaId);
            if (record == null)
            {
                message = "BacaRecord bulunamadı.";
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            // The try-method's return value is not checked. Only the resulting value is tested,
            // and the block's insertion Z is used when it is NaN or infinite.
            double coverZ = double.NaN;
            ProfileBuilder.TryReadCoverZFromKapakMText(
                database,
                transaction,
                record.KapakMtextHandle,
                out coverZ);

            if (double.IsNaN(coverZ) || double.IsInfinity(coverZ))
                coverZ = br.Position.Z;

            if (double.IsNaN(coverZ) || double.IsInfinity(coverZ))
            {
                message = "Baca üst/kapak kotu okunamadı.";
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            // The fit policy turns the type, lowest invert and cover elevation into effective
            // lower and cover heights, which are passed into the resolve request.
            ExperimentalManholeCustomSolidFitDecision customFit =
                ExperimentalManholeCustomSolidFitPolicy.Resolve(
                    type,
                    lowestInvert,
                    coverZ);

            ManholeAssemblyResolveRequest request;
            ResolvedManholeAssembly resolved;

            // A failure while building the request or resolving is Invalid, not Deferred, because
            // the assembly cannot be solved for these elevations as they stand.
            try
            {
                request =
                    ExperimentalAssemblyCoreAdapter.CreateResolveRequest(
                        type,
                        lowestInvert,
                        coverZ,
                        coverZ,
                        false,
                        invertValues,
                        customFit.EffectiveLowerHeight,
                        customFit.EffectiveCoverHeight);

                resolved =
                    ManholeAssemblyResolver.Resolve(request);
            }
            catch (Exception ex)
            {
                message = "Assembly düşey çözüm geçersiz: " + ex.Message;
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            resolvedConnection =
                FindResolvedConnection(
                    resolved,
                    invertHandle,
                    invertZ);

            // No connection matched by key or by invert within 1e-6, so the pipe is deferred
            // rather than placed on a guessed component.
            if (resolvedConnection == null)
            {
                message = "Bağlantı core resolver tarafından eşleştirilemedi.";
                return AssemblyEndpointResolutionStatus.Deferred;
            }

            // The connection's role picks which component outline the pipe meets. That outline is
            // converted to the geometry type the boundary resolver accepts.
            ExperimentalBoundaryDefinition boundary =
                GetBoundaryForConnection(
                    type,
                    resolvedConnection.Role);

            if (boundary == null || !boundary.IsValid)
            {
                message = resolvedConnection.Message + " | Component geometrisi geçersiz.";
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            ManholeBoundaryGeometry connectionBoundary =
                ToConnectionBoundaryGeometry(boundary);

            if (connectionBoundary == null || !connectionBoundary.IsValid)
            {
                message = resolvedConnection.Message + " | Component sınırı çözülemedi.";
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            // The block reference is passed together with the outline, the approach point and the
            // invert. The boundary error text, or a fixed fallback when it is null, is appended to
            // the connection message.
            if (!ManholeConnectionGeometryResolver.TryResolveOuterBoundaryPoint(
                    br,
                    connectionBoundary,
                    approachPoint,
                    invertZ,
                    out Point3d resolvedOnBoundary,
                    out string boundaryError))
            {
                message =
                    resolvedConnection.Message +
                    " | Component cidarı çözülemedi: " +
                    (boundaryError ?? "bilinmeyen hata");
                return AssemblyEndpointResolutionStatus.Invalid;
            }

            resolvedPoint = resolvedOnBoundary;
            message = resolvedConnection.Message;
            return AssemblyEndpointResolutionStatus.Resolved;
        }

        /// <summary>
        /// Builds the changed manhole's neighbourhood, with the changed manhole first. For each
        /// invert handle in its record, the code finds the pipe, takes the invert handle at the
        /// pipe's other end, and looks up the manhole whose table row lists that handle. Duplicates
        /// and unresolved neighbours are dropped.
        /// </summary>
        private static List<ObjectId> ResolveAffectedManholes(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            ObjectId changedBacaId)
        {
            var result = new List<ObjectId>();
            var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddUniqueBaca(changedBacaId, result, handles);

            var record = BacaTable.GetRecordByBacaId(database, transaction, manager, changedBacaId);
            if (record == null)
                return result;

            string[] invertHandles = DbHandleUtils.Split(record.ToAkarKotMtextListString());
            if (invertHandles == null || invertHandles.Length == 0)
                return result;

            for (int i = 0; i < invertHandles.Length; i++)
            {
                string invertHandle = invertHandles[i];
                if (string.IsNullOrWhiteSpace(invertHandle))
                    continue;

                BoruRecord boru = BoruTable.GetRecordByAnyInvertHandle(
                    database,
                    transaction,
                    manager,
                    invertHandle);

                if (boru == null)
                    continue;

                // If the invert matches neither end of the pipe, this stays null; the lookup then
                // returns a null id, which AddUniqueBaca ignores.
                string otherInvertHandle = null;
                if (string.Equals(boru.StartHandle, invertHandle, StringComparison.OrdinalIgnoreCase))
                {
                    otherInvertHandle = boru.EndHandle;
                }
                else if (string.Equals(boru.EndHandle, invertHandle, StringComparison.OrdinalIgnoreCase))
                {
                    otherInvertHandle = boru.StartHandle;
                }

                ObjectId otherBacaId = FindBacaByInvertHandle(
                    database,
                    transaction,
                    manager,
                    otherInvertHandle,
                    changedBacaId);

                AddUniqueBaca(otherBacaId, result, handles);
            }

            return result;
        }

        /// <summary>
        /// Linear scan of the manhole table, skipping row 0 and the excluded manhole. Column 0
        /// holds the manhole handle and column 4 its invert handle list. The first row listing the
        /// handle wins, so each call costs rows times handles.
        /// </summary>
        private static ObjectId FindBacaByInvertHandle(
            Database database,
            Transaction transaction,
            RelationalTableManager manager,
            string invertHandle,
            ObjectId excludeBacaId)
        {
            if (string.IsNullOrWhiteSpace(invertHandle))
                return ObjectId.Null;

            Autodesk.AutoCAD.DatabaseServices.Table table =
                manager.GetBacalarTable(transaction, OpenMode.ForRead);

            if (table == null)
                return ObjectId.Null;

            string excludeHandle = excludeBacaId.IsNull
                ? string.Empty
                : DbHandleUtils.ToHandleString(excludeBacaId);

            for (int row = 1; row < table.Rows.Count; row++)
            {
                string bacaHandle = table.Cells[row, 0].TextString;

                if (string.IsNullOrWhiteSpace(bacaHandle))
                    continue;

                if (string.Equals(
                        bacaHandle,
                        excludeHandle,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string akarText = table.Cells[row, 4].TextString;
                string[] handles = DbHandleUtils.Split(akarText);

                for (int i = 0; i < handles.Length; i++)
                {
                    if (!string.Equals(
                            handles[i],
                            invertHandle,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return DbHandleUtils.FromHandleString(database, bacaHandle);
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Appends only non-null ids whose handle string is non-blank and unseen, compared
        /// case-insensitively, so first-seen order is kept.
        /// </summary>
        private static void AddUniqueBaca(
            ObjectId id,
            IList<ObjectId> list,
            ISet<string> handles)
        {
            if (id.IsNull)
                return;

            string handle = DbHandleUtils.ToHandleString(id);
            if (string.IsNullOrWhiteSpace(handle) || !handles.Add(handle))
                return;

            list.Add(id);
        }
        /// <summary>
        /// Matches first by ConnectionKey equal to the invert handle, case-insensitively, with null
        /// treated as empty on both sides. Failing that, it takes the connection with the nearest
        /// InvertZ and accepts it only within 1e-6.
        /// </summary>
        private static ResolvedManholeConnection FindResolvedConnection(
            ResolvedManholeAssembly resolved,
            string invertHandle,
            double invertZ)
        {
            if (resolved == null || resolved.Connections == null)
                return null;

            for (int i = 0; i < resolved.Connections.Count; i++)
            {
                ResolvedManholeConnection connection = resolved.Connections[i];
                if (connection == null)
                    continue;

                if (string.Equals(
                        connection.ConnectionKey ?? string.Empty,
                        invertHandle ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return connection;
                }
            }

            // Ties keep the earlier connection. For example, with connections at 100.8 and 101.2,
            // an invertZ of 101.2000000005 is 5e-10 from the second, so that one is returned. An
            // invertZ of 101.21 is 0.01 away and returns null.
            ResolvedManholeConnection best = null;
            double bestDistance = double.PositiveInfinity;

            for (int i = 0; i < resolved.Connections.Count; i++)
            {
                ResolvedManholeConnection connection = resolved.Connections[i];
                if (connection == null)
                    continue;

                double distance = Math.Abs(connection.InvertZ - invertZ);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = connection;
                }
            }

            return bestDistance <= 1e-6 ? best : null;
        }

        /// <summary>
        /// Resolves boundary inheritance. Body uses the lower boundary when BodySameAsLower is set.
        /// Cover uses the body's effective boundary when CoverSameAsBody is set, so it can chain
        /// down to the lower boundary. Any other role gets null, which the caller reports as
        /// Invalid.
        /// </summary>
        private static ExperimentalBoundaryDefinition GetBoundaryForConnection(
            ExperimentalManholeAssemblyType type,
            ManholeConnectionResolutionRole role)
        {
            if (type == null)
                return null;

            if (role == ManholeConnectionResolutionRole.LowerSection)
                return type.LowerBoundary;

            if (role == ManholeConnectionResolutionRole.Body)
                return type.BodySameAsLower
                    ? type.LowerBoundary
                    : type.BodyBoundary;

            if (role == ManholeConnectionResolutionRole.Cover)
            {
                ExperimentalBoundaryDefinition body =
                    type.BodySameAsLower
                        ? type.LowerBoundary
                        : type.BodyBoundary;

                return type.CoverSameAsBody
                    ? body
                    : type.CoverBoundary;
            }

            return null;
        }

        /// <summary>
        /// A dynamic block reference points at an anonymous definition, so the dynamic base
        /// definition is opened instead to get the name the type repository is keyed by. Any
        /// exception falls back to br.Name, then to an empty string, which callers treat as "not an
        /// assembly".
        /// </summary>
        private static string ReadEffectiveBlockName(Transaction transaction, BlockReference br)
        {
            if (transaction == null || br == null)
                return string.Empty;

            try
            {
                ObjectId blockDefinitionId = br.BlockTableRecord;
                try
                {
                    if (br.IsDynamicBlock && !br.DynamicBlockTableRecord.IsNull)
                        blockDefinitionId = br.DynamicBlockTableRecord;
                }
                catch
                {
                }

                var btr = transaction.GetObject(
                    blockDefinitionId,
                    OpenMode.ForRead,
                    false) as BlockTableRecord;

                if (btr != null && !string.IsNullOrWhiteSpace(btr.Name))
                    return btr.Name;
            }
            catch
            {
            }

            try
            {
                return br.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries an exact lookup first, then a case-insensitive linear scan, because the map's key
        /// comparer is not controlled here. The value is 0.0 whenever this returns false.
        /// </summary>
        private static bool TryGetCaseInsensitive(
            IDictionary<string, double> map,
            string key,
            out double value)
        {
            value = 0.0;

            if (map == null || string.IsNullOrWhiteSpace(key))
                return false;

            if (map.TryGetValue(key, out value))
                return true;

            foreach (KeyValuePair<string, double> pair in map)
            {
                if (string.Equals(
                        pair.Key ?? string.Empty,
                        key,
                        StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies a circle's centre and radius, or a polyline's non-null points, into the geometry
        /// type the boundary resolver uses. A polyline is returned only if the copy is valid, and
        /// any other kind gives null.
        /// </summary>
        private static ManholeBoundaryGeometry ToConnectionBoundaryGeometry(
            ExperimentalBoundaryDefinition source)
        {
            if (source == null || !source.IsValid)
                return null;

            var target = new ManholeBoundaryGeometry();

            if (source.Kind == ExperimentalBoundaryKind.Circle)
            {
                target.Kind = ManholeBoundaryGeometryKind.Circle;
                target.CircleCenterX = source.CircleCenterX;
                target.CircleCenterY = source.CircleCenterY;
                target.CircleRadius = source.CircleRadius;
                return target;
            }

            if (source.Kind == ExperimentalBoundaryKind.Polyline)
            {
                target.Kind = ManholeBoundaryGeometryKind.Polyline;

                if (source.Points != null)
                {
                    for (int i = 0; i < source.Points.Count; i++)
                    {
                        ExperimentalPoint2 point = source.Points[i];
                        if (point == null)
                            continue;

                        target.Points.Add(
                            new ManholeBoundaryPoint2(point.X, point.Y));
                    }
                }

                return target.IsValid ? target : null;
            }

            return null;
        }

        /// <summary>
        /// Forwards the enabled flag and text to the connection diagnostics flow log, under the
        /// "Manhole" source and with no target handle.
        /// </summary>
        private static void WriteLog(bool enabled, string text)
        {
            DiagConn.WriteFlow(
                enabled: enabled,
                source: "Manhole",
                targetHandle: null,
                message: text);
        }
    }
}
