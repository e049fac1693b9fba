/*
 * Builds replacement 3D pipe solids whose ends are cut back to manhole component boundaries. Build
 * walks the profile pipes and looks up each pipe's endpoint targets by its trimmed handle. For
 * each pipe, TryBuildOnePipe reads the two-vertex axis and keeps only Body/Cover targets. It
 * matches each target manhole to the nearer pipe end in plan and moves that end onto the
 * component's outer boundary, keeping the end's original Z. It then sweeps a circle along the
 * corrected axis into a Solid3d in model space. The solid layer is created before the loop because
 * every new solid is assigned to it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    /// <summary>
    /// Create-time, protected-only pipe solid correction.
    /// It uses Manhole Assembly component boundaries, but never recalculates depths
    /// and never moves the source Pipe Polyline3d or Civil 3D Pipe object.
    /// </summary>
    internal static class AssemblyConnectedPipeSolidWriter
    {
        /// <summary>
        /// Returns an empty result when any input is null or empty. A pipe whose TryBuildOnePipe
        /// returns false adds nothing to the result, so only successes and thrown exceptions are
        /// recorded.
        /// </summary>
        internal static AssemblyPipeSolidBuildResult Build(
            Database db,
            Transaction tr,
            ProfileData data,
            IDictionary<string, List<AssemblyPipeEndpointTarget>> targetsByPipe)
        {
            var result = new AssemblyPipeSolidBuildResult();
            if (db == null || tr == null || data == null || data.Pipes == null || data.Pipes.Count == 0 || targetsByPipe == null || targetsByPipe.Count == 0)
                return result;

            // Created once, before any pipe, because CreatePipeSweepSolid assigns this layer name
            // to each solid and the layer has to exist first.
            EnsureLayer(db, tr, "1E1_INFRA_SOLID_PIPE");

            foreach (ProfilePipe pipe in data.Pipes)
            {
                if (pipe == null || string.IsNullOrWhiteSpace(pipe.PipeHandle))
                    continue;

                // The trimmed handle is both the lookup key and the key stored in the result, so
                // dictionary keys must already be trimmed to match.
                string key = NormalizeHandle(pipe.PipeHandle);
                List<AssemblyPipeEndpointTarget> targets;
                if (!targetsByPipe.TryGetValue(key, out targets) || targets == null || targets.Count == 0)
                    continue;

                // Catching per pipe lets one failing pipe record its exception text while the loop
                // continues with the remaining pipes.
                try
                {
                    AssemblyPipeSolidAdjustmentInfo adjustment;
                    if (TryBuildOnePipe(db, tr, pipe.PipeHandle, pipe.Diameter, targets, out adjustment))
                    {
                        result.SuccessfulPipeHandles.Add(key);
                        if (adjustment != null)
                            result.Adjustments.Add(adjustment);
                    }
                }
                catch (Exception ex)
                {
                    result.Adjustments.Add(new AssemblyPipeSolidAdjustmentInfo
                    {
                        PipeHandle = key,
                        AdjustedEndpointCount = 0,
                        Message = "Assembly bağlantılı pipe solid üretilemedi; legacy pipe solid korunacak. " + ex.Message
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// On every false return, info.Message carries the reason. diameterMm is in millimetres and
        /// is converted only in CreatePipeSweepSolid.
        /// </summary>
        private static bool TryBuildOnePipe(
            Database db,
            Transaction tr,
            string pipeHandleRaw,
            double diameterMm,
            IList<AssemblyPipeEndpointTarget> rawTargets,
            out AssemblyPipeSolidAdjustmentInfo info)
        {
            info = new AssemblyPipeSolidAdjustmentInfo { PipeHandle = NormalizeHandle(pipeHandleRaw) };
            if (string.IsNullOrWhiteSpace(pipeHandleRaw) || diameterMm <= 1e-6)
            {
                info.Message = "Pipe handle/çap geçersiz; legacy pipe solid korunacak.";
                return false;
            }

            ObjectId pipeId = DbHandleUtils.FromHandleString(db, pipeHandleRaw);
            if (pipeId.IsNull)
            {
                info.Message = "Kaynak Pipe Polyline3d bulunamadı; legacy pipe solid korunacak.";
                return false;
            }

            // The source polyline is opened only for reading; the corrected ends go into the new
            // solid and are never written back.
            Polyline3d pl = tr.GetObject(pipeId, OpenMode.ForRead, false) as Polyline3d;
            if (pl == null)
            {
                info.Message = "Kaynak obje Polyline3d değil; legacy pipe solid korunacak.";
                return false;
            }

            List<Point3d> verts = ReadVertices(tr, pl);
            // Exactly two vertices are required so that the pipe is a single straight axis from
            // start to end.
            if (verts.Count != 2)
            {
                info.Message = "Pipe 2 vertexli değil; güvenlik için legacy pipe solid korunacak.";
                return false;
            }

            Point3d originalStart = verts[0];
            Point3d originalEnd = verts[1];
            // Adjusted ends start as copies of the originals, so an end with no resolved target
            // keeps its original position.
            Point3d adjustedStart = originalStart;
            Point3d adjustedEnd = originalEnd;

            List<AssemblyPipeEndpointTarget> targets = FilterValidTargets(rawTargets);
            if (targets.Count == 0)
            {
                info.Message = "Geçerli Body/Cover component hedefi yok; legacy pipe solid korunacak.";
                return false;
            }

            bool startAdjusted = false;
            bool endAdjusted = false;

            // With one target, the end nearer in plan to the component reference point is moved
            // and ties go to the start. For example, a start 2 m from the centre and an end 40 m
            // away means the start is adjusted, approached from the end.
            if (targets.Count == 1)
            {
                AssemblyPipeEndpointTarget endpointTarget = targets[0];
                BlockReference br = tr.GetObject(endpointTarget.ManholeId, OpenMode.ForRead, false) as BlockReference;
                if (br == null)
                {
                    info.Message = "Baca BlockReference açılamadı; legacy pipe solid korunacak.";
                    return false;
                }
                Point3d centerPoint;
                if (!ManholeConnectionGeometryResolver.TryGetBoundaryReferencePoint(br, endpointTarget.Boundary, out centerPoint))
                {
                    info.Message = "Component referans noktası çözülemedi; legacy pipe solid korunacak.";
                    return false;
                }
                double startDistance = Distance2D(originalStart, centerPoint);
                double endDistance = Distance2D(originalEnd, centerPoint);
                // The opposite end is passed as the approach point, and the moved end keeps its
                // own original Z.
                if (startDistance <= endDistance)
                    startAdjusted = TryAdjustEndpoint(tr, endpointTarget, originalEnd, originalStart.Z, ref adjustedStart, out info.Message);
                else
                    endAdjusted = TryAdjustEndpoint(tr, endpointTarget, originalStart, originalEnd.Z, ref adjustedEnd, out info.Message);
            }
            else
            {
                // targetA is the first filtered target; targetB is the first later target on a
                // different manhole.
                AssemblyPipeEndpointTarget targetA = targets[0];
                AssemblyPipeEndpointTarget targetB = FindSecondDistinctTarget(targets, targetA);
                // If every target sits on the same manhole, this is handled like the single-target
                // case using targetA.
                if (targetB == null)
                {
                    BlockReference br = tr.GetObject(targetA.ManholeId, OpenMode.ForRead, false) as BlockReference;
                    Point3d centerA;
                    if (br == null || !ManholeConnectionGeometryResolver.TryGetBoundaryReferencePoint(br, targetA.Boundary, out centerA))
                    {
                        info.Message = "Component referans noktası çözülemedi; legacy pipe solid korunacak.";
                        return false;
                    }
                    double startDistance = Distance2D(originalStart, centerA);
                    double endDistance = Distance2D(originalEnd, centerA);
                    if (startDistance <= endDistance)
                        startAdjusted = TryAdjustEndpoint(tr, targetA, originalEnd, originalStart.Z, ref adjustedStart, out info.Message);
                    else
                        endAdjusted = TryAdjustEndpoint(tr, targetA, originalStart, originalEnd.Z, ref adjustedEnd, out info.Message);
                }
                else
                {
                    BlockReference brA = tr.GetObject(targetA.ManholeId, OpenMode.ForRead, false) as BlockReference;
                    BlockReference brB = tr.GetObject(targetB.ManholeId, OpenMode.ForRead, false) as BlockReference;
                    Point3d centerA, centerB;
                    if (brA == null || brB == null ||
                        !ManholeConnectionGeometryResolver.TryGetBoundaryReferencePoint(brA, targetA.Boundary, out centerA) ||
                        !ManholeConnectionGeometryResolver.TryGetBoundaryReferencePoint(brB, targetB.Boundary, out centerB))
                    {
                        info.Message = "İki uçtan birinin component referansı çözülemedi; legacy pipe solid korunacak.";
                        return false;
                    }

                    // Targets are paired with ends by the lower total plan distance, and ties keep
                    // the direct pairing. For example, start 1 m from A and end 1 m from B gives a
                    // direct cost of 2, against a cross cost of about 2 + pipe length.
                    double directCost = Distance2D(originalStart, centerA) + Distance2D(originalEnd, centerB);
                    double crossCost = Distance2D(originalStart, centerB) + Distance2D(originalEnd, centerA);
                    if (directCost <= crossCost)
                    {
                        string startMessage;
                        string endMessage;
                        startAdjusted = TryAdjustEndpoint(tr, targetA, originalEnd, originalStart.Z, ref adjustedStart, out startMessage);
                        endAdjusted = TryAdjustEndpoint(tr, targetB, originalStart, originalEnd.Z, ref adjustedEnd, out endMessage);
                        // Both ends' messages are kept, joined by CombineMessages.
                        info.Message = CombineMessages(startMessage, endMessage);
                    }
                    else
                    {
                        string startMessage;
                        string endMessage;
                        startAdjusted = TryAdjustEndpoint(tr, targetB, originalEnd, originalStart.Z, ref adjustedStart, out startMessage);
                        endAdjusted = TryAdjustEndpoint(tr, targetA, originalStart, originalEnd.Z, ref adjustedEnd, out endMessage);
                        info.Message = CombineMessages(startMessage, endMessage);
                    }
                }
            }

            // A failure message from TryAdjustEndpoint is kept if one was set; otherwise a generic
            // one is used.
            if (!startAdjusted && !endAdjusted)
            {
                if (string.IsNullOrWhiteSpace(info.Message))
                    info.Message = "Hiçbir endpoint component sınırına çözülemedi; legacy pipe solid korunacak.";
                return false;
            }

            // Both moved ends can land almost on the same point, for example on a very short pipe
            // between touching components. That would give a zero-length sweep.
            if (adjustedStart.DistanceTo(adjustedEnd) <= 1e-6)
            {
                info.Message = "Düzeltilmiş pipe eksen uzunluğu sıfıra çok yakın; legacy pipe solid korunacak.";
                return false;
            }

            if (!CreatePipeSweepSolid(db, tr, adjustedStart, adjustedEnd, diameterMm))
            {
                info.Message = "Düzeltilmiş pipe sweep solid üretilemedi; legacy pipe solid korunacak.";
                return false;
            }

            // Moved ends keep their original Z, so the plan distance equals the full move. The
            // success text replaces any per-end component messages.
            info.AdjustedEndpointCount = (startAdjusted ? 1 : 0) + (endAdjusted ? 1 : 0);
            info.StartMoveDistance = startAdjusted ? Distance2D(originalStart, adjustedStart) : 0.0;
            info.EndMoveDistance = endAdjusted ? Distance2D(originalEnd, adjustedEnd) : 0.0;
            info.Message = "Component sınırına göre pipe solid üretildi.";
            return true;
        }

        /// <summary>
        /// Keeps input order and drops targets that are null, have a null manhole id, or have a
        /// missing or invalid boundary. It also drops targets in LegacyPipeEndpoint mode and
        /// targets whose connection role is neither Body nor Cover.
        /// </summary>
        private static List<AssemblyPipeEndpointTarget> FilterValidTargets(IList<AssemblyPipeEndpointTarget> rawTargets)
        {
            var result = new List<AssemblyPipeEndpointTarget>();
            if (rawTargets == null) return result;
            for (int i = 0; i < rawTargets.Count; i++)
            {
                AssemblyPipeEndpointTarget target = rawTargets[i];
                if (target == null || target.ManholeId.IsNull || target.Boundary == null || !target.Boundary.IsValid)
                    continue;
                if (target.GeometryMode == ManholePipeConnectionGeometryMode.LegacyPipeEndpoint)
                    continue;
                if (target.Connection == null ||
                    (target.Connection.Role != Domain.ManholeConnectionResolutionRole.Body &&
                     target.Connection.Role != Domain.ManholeConnectionResolutionRole.Cover))
                    continue;
                result.Add(target);
            }
            return result;
        }

        /// <summary>
        /// Scans from index 1 because first is expected to be targets[0]. Distinctness is by
        /// ManholeId only, so two components on the same manhole count as one.
        /// </summary>
        private static AssemblyPipeEndpointTarget FindSecondDistinctTarget(IList<AssemblyPipeEndpointTarget> targets, AssemblyPipeEndpointTarget first)
        {
            if (targets == null || first == null)
                return null;
            for (int i = 1; i < targets.Count; i++)
            {
                AssemblyPipeEndpointTarget candidate = targets[i];
                if (candidate == null)
                    continue;
                if (candidate.ManholeId != first.ManholeId)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// endpoint is written only on a true return. A null target returns false with a null
        /// message, which lets the caller fall back to its own text.
        /// </summary>
        private static bool TryAdjustEndpoint(
            Transaction tr,
            AssemblyPipeEndpointTarget target,
            Point3d approachPoint,
            double targetZ,
            ref Point3d endpoint,
            out string message)
        {
            message = null;
            if (target == null || target.ManholeId.IsNull)
                return false;

            BlockReference br = tr.GetObject(target.ManholeId, OpenMode.ForRead, false) as BlockReference;
            if (br == null)
            {
                message = "Baca BlockReference açılamadı.";
                return false;
            }

            Point3d boundaryPoint;
            string boundaryMessage;
            // The boundary point is resolved from the direction of the approach point at the end's
            // Z; the resolver's failure text is passed through.
            if (!ManholeConnectionGeometryResolver.TryResolveOuterBoundaryPoint(
                br,
                target.Boundary,
                approachPoint,
                targetZ,
                out boundaryPoint,
                out boundaryMessage))
            {
                message = boundaryMessage;
                return false;
            }

            // For CustomPenetration, the point is shifted in plan toward the block insertion point
            // by PenetrationLength. For example, boundary (10,0), position (0,0) and length 0.2
            // give (9.8,0).
            if (target.GeometryMode == ManholePipeConnectionGeometryMode.CustomPenetration && target.PenetrationLength > 1e-9)
            {
                var outward = new Vector3d(br.Position.X - boundaryPoint.X, br.Position.Y - boundaryPoint.Y, 0.0);
                // When the boundary point coincides with the insertion point in plan, there is no
                // direction, so no shift is applied.
                if (outward.Length > 1e-9)
                {
                    outward = outward.GetNormal();
                    boundaryPoint = boundaryPoint + outward.MultiplyBy(target.PenetrationLength);
                }
            }

            // Z is forced to targetZ whatever Z the resolver returned, so only X and Y move.
            endpoint = new Point3d(boundaryPoint.X, boundaryPoint.Y, targetZ);
            message = target.Connection == null ? "Component sınırı" : target.Connection.ComponentMessage;
            return true;
        }

        /// <summary>
        /// Returns false instead of throwing on failure. On success, the solid belongs to model
        /// space and the transaction.
        /// </summary>
        private static bool CreatePipeSweepSolid(
            Database db,
            Transaction tr,
            Point3d start,
            Point3d end,
            double diameterMm)
        {
            // Millimetres are converted to metres and halved, so 600 mm gives a radius of 0.3.
            double radius = (diameterMm * 0.001) * 0.5;
            if (radius <= 1e-9)
                return false;

            Vector3d axis = end - start;
            if (axis.Length <= 1e-9)
                return false;

            Vector3d dir = axis.GetNormal();
            Vector3d up = Vector3d.ZAxis;
            // This is the part of the Z axis perpendicular to the pipe. A vertical pipe makes it
            // zero, so any perpendicular vector is used instead.
            Vector3d sweepRadial = up - up.DotProduct(dir) * dir;
            if (sweepRadial.Length < 1e-6)
                sweepRadial = dir.GetPerpendicularVector();
            sweepRadial = sweepRadial.GetNormal();

            // The circle's normal is the pipe direction, so its plane is perpendicular to the
            // sweep path.
            Point3d cpStart = start + sweepRadial.MultiplyBy(radius);
            using (Line sweepPath = new Line(start, end))
            using (Circle sweepCircle = new Circle(cpStart, dir, radius))
            {
                // Not in a using block because on success the database takes ownership; every
                // failure path disposes it explicitly.
                Solid3d pipeSolid = new Solid3d();
                try
                {
                    pipeSolid.SetDatabaseDefaults(db);
                    SweepOptionsBuilder sob = new SweepOptionsBuilder { Align = SweepOptionsAlignOption.TranslateSweepEntityToPath };
                    pipeSolid.CreateSweptSolid(sweepCircle, sweepPath, sob.ToSweepOptions());
                    pipeSolid.Layer = "1E1_INFRA_SOLID_PIPE";

                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                    if (bt == null)
                    {
                        pipeSolid.Dispose();
                        return false;
                    }
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;
                    if (ms == null)
                    {
                        pipeSolid.Dispose();
                        return false;
                    }

                    ms.AppendEntity(pipeSolid);
                    tr.AddNewlyCreatedDBObject(pipeSolid, true);
                    return true;
                }
                catch
                {
                    try { pipeSolid.Dispose(); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// Enumerating a Polyline3d yields vertex ObjectIds; entries that do not open as
        /// PolylineVertex3d are skipped.
        /// </summary>
        private static List<Point3d> ReadVertices(Transaction tr, Polyline3d pl)
        {
            var rawVertices = new List<Point3d>();
            foreach (ObjectId vid in pl)
            {
                PolylineVertex3d v = tr.GetObject(vid, OpenMode.ForRead, false) as PolylineVertex3d;
                if (v != null)
                    rawVertices.Add(v.Position);
            }

            return rawVertices;
        }

        /// <summary>
        /// Plan distance that ignores Z; for example, (0,0,5) to (3,4,0) gives 5.
        /// </summary>
        private static double Distance2D(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static string NormalizeHandle(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Joins with " | ". When a is blank, b is returned unchanged even if it is also blank or
        /// null.
        /// </summary>
        private static string CombineMessages(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return b;
            if (string.IsNullOrWhiteSpace(b)) return a;
            return a + " | " + b;
        }

        /// <summary>
        /// Adds the layer with default properties only when it is missing; an existing layer is
        /// left untouched.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
            if (lt == null || lt.Has(name))
                return;
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord { Name = name };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
    }
}
