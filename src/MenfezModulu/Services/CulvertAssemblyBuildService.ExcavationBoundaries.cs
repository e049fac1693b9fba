/*
 * Builds the plan boundaries for the excavation bottoms of a culvert body and its mouth aprons.
 * Each boundary is a closed loop of 3D points. The apron boundary is anchored on the station frame
 * at the axis start or end. It comes either from a custom plan footprint or from the inline outer
 * edges of the two wings, and is then lowered by the apron and lean concrete thicknesses and may
 * be widened outward. The composite boundary unites the body and apron loops as flat AutoCAD
 * regions, keeps the largest outer loop, and takes each point's elevation from the nearest edge of
 * the source loops. The corridor boundary samples paired side offsets along the axis, removes
 * self-crossings on each side, and stitches the two sides into one ring.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;

namespace _valmeTia.MenfezModulu.Services;

public sealed partial class CulvertAssemblyBuildService
{
    /// <summary>
    /// Returns null when the apron cannot be built: missing inputs, apron disabled, apron thickness
    /// not above 1e-6, wings not both enabled and parametric for the auto source, or a custom
    /// footprint with fewer than three vertices. It throws only when no plan direction can be found
    /// at the mouth. The custom-polyline branch and the wing-edge branch lower and widen the
    /// boundary in different ways, described below.
    /// </summary>
    private static System.Collections.Generic.List<Point3d> BuildApronBottomBoundaryForExcavation(
            Core.CulvertSectionDefinition section,
            Geometry.ICulvertAxisGeometry axis,
            Geometry.ICulvertProfileGeometry profile,
            Core.CulvertMouthDefinition mouth,
            Core.CulvertLeanConcreteDefinition leanConcrete,
            bool profileNormalMouthRoot)
        {
            if (section == null ||
                section.OuterLoop == null ||
                axis == null ||
                profile == null ||
                mouth == null ||
                !mouth.ApronEnabled ||
                mouth.ApronThickness <= 1e-6)
            {
                return null;
            }

            // Only the AutoFromWings source needs both wings enabled and parametric. Every other
            // non-custom source still reaches the wing-edge branch without this check.
            if (mouth.ApronFootprintSource == Core.CulvertApronFootprintSource.AutoFromWings)
            {
                if (mouth.LeftWing == null ||
                    !mouth.LeftWing.Enabled ||
                    mouth.RightWing == null ||
                    !mouth.RightWing.Enabled)
                {
                    return null;
                }

                if (mouth.LeftWing.GeometrySource != Core.CulvertWingGeometrySource.Parametric ||
                    mouth.RightWing.GeometrySource != Core.CulvertWingGeometrySource.Parametric)
                {
                    return null;
                }
            }

            // The inlet mouth sits at station 0 and the outlet mouth at the axis end, so the frame
            // is evaluated exactly at the culvert opening.
            double clamp = mouth.Side == Core.CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            Geometry.CulvertStationFrame frame = Geometry.CulvertStationFrame.Create(axis, profile, clamp);
            // The result points away from the culvert body. At the inlet this is against the axis
            // direction, and at the outlet it is along it.
            Vector3d toward = mouth.Side == Core.CulvertMouthSide.Inlet
                ? -frame.Along
                : frame.Along;
            // Dropping Z keeps the heading horizontal under a sloped profile. A frame direction
            // that is purely vertical becomes zero here and is rejected just below.
            toward = new Vector3d(toward.X, toward.Y, 0.0);
            if (toward.Length <= 1e-9)
            {
                throw new System.InvalidOperationException("Apron kazı tabanı ağız doğrultusu hesaplanamadı.");
            }

            toward = toward.GetNormal();
            // This is toward rotated a quarter turn counterclockwise in plan. For example, toward
            // (1,0,0) gives (0,1,0). Both footprint branches use toward and this vector as their
            // local plan axes.
            Vector3d right = new Vector3d(-toward.Y, toward.X, 0.0).GetNormal();
            // The anchor keeps the frame origin's plan position but takes its height from the wing
            // bottom at the mouth. Both branches measure their footprint and slope from this
            // point.
            double culvertRootElevation = ResolveWingBottomElevationAtMouth(
                section,
                frame);
            Point3d culvertRootCenter = new Point3d(
                frame.Origin.X,
                frame.Origin.Y,
                culvertRootElevation);

            double outwardSlope = ResolveApronOutwardSlope(axis, profile, mouth, clamp);

            List<Point3d> worldBoundary;
            if (mouth.ApronFootprintSource == Core.CulvertApronFootprintSource.CustomPlanPolyline)
            {
                Core.CulvertFootprintDefinition footprint = mouth.ApronCustomFootprint;
                if (footprint == null ||
                    footprint.Vertices == null ||
                    footprint.Vertices.Count < 3)
                {
                    return null;
                }

                // The custom footprint is mapped into world coordinates around the anchor using
                // the toward and right axes and the outward slope. A result with fewer than three
                // points is treated like a missing apron.
                worldBoundary = BuildApronWorldPoints(
                    footprint,
                    culvertRootCenter,
                    toward,
                    right,
                    outwardSlope);
                if (worldBoundary == null || worldBoundary.Count < 3)
                {
                    return null;
                }
            }
            else
            {
                // These bounds give the section's lateral extent relative to its axis. For
                // example, vertex L values 2, 5 and 8 with AxisL 5 give -3 and 3.
                double minRelative = double.MaxValue;
                double maxRelative = double.MinValue;
                foreach (Core.CulvertSectionVertex vertex in section.OuterLoop.Vertices)
                {
                    double relative = vertex.L - section.AxisL;
                    minRelative = System.Math.Min(minRelative, relative);
                    maxRelative = System.Math.Max(maxRelative, relative);
                }

                // Both bounds keep their sentinels only when the outer loop has no vertices.
                if (minRelative == double.MaxValue || maxRelative == double.MinValue)
                {
                    throw new System.InvalidOperationException(
                        "Apron kazı tabanı için menfez dış kesit sınırı okunamadı.");
                }

                // The left and right edges are built from identical inputs. Only the side flag and
                // the wing definition differ.
                InlineApronWingOuterEdge leftInline = BuildInlineApronOuterEdge(
                    section,
                    axis,
                    profile,
                    mouth.Side,
                    profileNormalMouthRoot,
                    frame,
                    toward,
                    right,
                    culvertRootCenter,
                    outwardSlope,
                    minRelative,
                    maxRelative,
                    leftWing: true,
                    wing: mouth.LeftWing,
                    forwardExtension: mouth.ApronForwardExtension);

                InlineApronWingOuterEdge rightInline = BuildInlineApronOuterEdge(
                    section,
                    axis,
                    profile,
                    mouth.Side,
                    profileNormalMouthRoot,
                    frame,
                    toward,
                    right,
                    culvertRootCenter,
                    outwardSlope,
                    minRelative,
                    maxRelative,
                    leftWing: false,
                    wing: mouth.RightWing,
                    forwardExtension: mouth.ApronForwardExtension);

                // A single overhang, the larger of the two sides and floored at zero, is used for
                // both wings.
                double estimatedLeanOverhangForLean = leanConcrete == null
                    ? 0.0
                    : System.Math.Max(0.0, System.Math.Max(
                        leanConcrete.LeftOverhang,
                        leanConcrete.RightOverhang));
                double apronLeanThickness = leanConcrete == null
                    ? 0.0
                    : System.Math.Max(0.0, leanConcrete.Thickness);
                // In this branch the apron thickness and overhang go into the top boundary
                // builder. The loop below then drops each point only by the lean concrete
                // thickness, for example from Z 100 to 99.9 with a 0.1 thickness.
                List<Point3d> workingTop = BuildAutoMouthLeanTopBoundary(
                    leftInline,
                    rightInline,
                    toward,
                    outwardSlope,
                    System.Math.Max(0.0, mouth.ApronThickness),
                    estimatedLeanOverhangForLean);

                List<Point3d> apronLeanBottomBoundary =
                    new List<Point3d>(workingTop.Count);
                foreach (Point3d p in workingTop)
                {
                    apronLeanBottomBoundary.Add(
                        p - Vector3d.ZAxis * apronLeanThickness);
                }

                // The wing-edge branch returns here, so the overhang offset further down never
                // applies to it.
                EnsureSimpleBoundary(
                    apronLeanBottomBoundary,
                    (mouth.Side == Core.CulvertMouthSide.Inlet ? "Giriş" : "Çıkış")
                    + " apron+kanat grobeton alt sınırı");
                return apronLeanBottomBoundary;
            }

            // A negative lean thickness is treated as zero. The apron thickness needs no clamp
            // because values of 1e-6 or less already returned null above.
            double leanThickness = leanConcrete == null
                ? 0.0
                : System.Math.Max(0.0, leanConcrete.Thickness);
            List<Point3d> lowered = new List<Point3d>(
                worldBoundary.Count);
            foreach (Point3d p in worldBoundary)
            {
                // Each custom footprint point drops by both layers. For example, Z 100 with a 0.3
                // apron and 0.1 lean ends at 99.6.
                lowered.Add(new Point3d(
                    p.X,
                    p.Y,
                    p.Z - mouth.ApronThickness - leanThickness));
            }
            double estimatedLeanOverhang = leanConcrete == null
                ? 0.0
                : System.Math.Max(0.0, System.Math.Max(
                    leanConcrete.LeftOverhang,
                    leanConcrete.RightOverhang));
            // The working offset runs only for an overhang above 1e-7. The offset routine picks
            // whichever side grows the area, so the vertex winding of the custom footprint does
            // not matter.
            if (estimatedLeanOverhang > 1e-7)
            {
                lowered = BuildOutwardWorkingBoundary(
                    lowered,
                    estimatedLeanOverhang);
            }
            EnsureSimpleBoundary(
                lowered,
                (mouth.Side == Core.CulvertMouthSide.Inlet ? "Giriş" : "Çıkış")
                + " apron grobeton alt sınırı");
            return lowered;
        }

        /// <summary>
        /// Throws when there is no loop. A single loop comes back as a new list, so later edits to
        /// the result leave the input untouched. Two or more loops are united in plan, and each
        /// point's elevation is taken from the source loops.
        /// </summary>
        private static List<Point3d> BuildCompositeExcavationBottomBoundary(
            IList<List<Point3d>> componentLoops)
        {
            if (componentLoops == null || componentLoops.Count == 0)
                throw new System.InvalidOperationException(
                    "Birleşik kazı tabanı için footprint bulunamadı.");

            if (componentLoops.Count == 1)
                return new List<Point3d>(componentLoops[0]);

            // Union the 2D footprints as plan regions.
            Region unionRegion = null;
            // The outer finally disposes the accumulating union region on every path, including
            // the throws inside the loop.
            try
            {
                // The first loop is labeled as the body and the rest as numbered aprons. Creation
                // failures for this first region are not rewrapped by the catch below.
                unionRegion = CreatePlanRegion(componentLoops[0], "Gövde kazı tabanı");
                for (int componentIndex = 1;
                     componentIndex < componentLoops.Count;
                     componentIndex++)
                {
                    Region nextRegion = null;
                    try
                    {
                        nextRegion = CreatePlanRegion(
                            componentLoops[componentIndex],
                            "Apron kazı tabanı " + componentIndex.ToString(
                                System.Globalization.CultureInfo.InvariantCulture));
                        // BoolUnite merges the next region into the union. AutoCAD errors from
                        // creating or uniting that piece are rethrown with the ErrorStatus in the
                        // message and the original as the inner exception.
                        unionRegion.BooleanOperation(
                            BooleanOperationType.BoolUnite,
                            nextRegion);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        throw new System.InvalidOperationException(
                            "Gövde ve apron kazı tabanları tek footprint olarak birleştirilemedi ("
                            + ex.ErrorStatus.ToString()
                            + "). Apron footprint'inin gövde ağzıyla temasını kontrol edin.",
                            ex);
                    }
                    finally
                    {
                        ((System.IDisposable)nextRegion)?.Dispose();
                    }
                }

                // Only the loop with the largest area survives. Any other loop the union produces,
                // such as a piece that did not touch the rest, is discarded.
                List<Point2d> outer = ExtractLargestRegionLoop(unionRegion);
                if (outer.Count < 3)
                {
                    throw new System.InvalidOperationException(
                        "Gövde + apron birleşik kazı tabanı dış sınırı okunamadı.");
                }

                List<Point3d> worldEnvelope = new List<Point3d>(outer.Count);
                foreach (Point2d point in outer)
                {
                    // The union is flat at Z 0, so each outline point gets its height back from
                    // the closest edge of the original 3D loops.
                    double elevation = ResolveBoundaryElevation(point, componentLoops);
                    worldEnvelope.Add(new Point3d(point.X, point.Y, elevation));
                }

                // Near-duplicate points left by tessellation or seams are removed before the
                // simplicity check.
                worldEnvelope = RemoveNearDuplicatePoints(worldEnvelope);
                EnsureSimpleBoundary(
                    worldEnvelope,
                    "Gövde + apron birleşik kazı tabanı");
                return worldEnvelope;
            }
            finally
            {
                ((System.IDisposable)unionRegion)?.Dispose();
            }
        }

        /// <summary>
        /// Every point is flattened to Z 0 so that loops at different elevations become coplanar
        /// regions that can be combined. A null loop passes an empty list on.
        /// </summary>
        private static Region CreatePlanRegion(
            IList<Point3d> loop,
            string label)
        {
            List<Point3d> planLoop = new List<Point3d>();
            if (loop != null)
            {
                foreach (Point3d point in loop)
                    planLoop.Add(new Point3d(point.X, point.Y, 0.0));
            }

            return CreateRegionFromClosedPointLoop(planLoop, label);
        }

        /// <summary>
        /// Explodes the region and keeps only Line and Polyline pieces, with arcs tessellated, as
        /// plan edges. It chains these edges into loops by matching endpoints within 1e-5 and
        /// returns the loop with the largest absolute area, or an empty list when fewer than three
        /// edges exist. The exploded objects are disposed after the edges are copied out.
        /// </summary>
        private static List<Point2d> ExtractLargestRegionLoop(Region region)
        {
            List<ExcavationPlanEdge> edges = new List<ExcavationPlanEdge>();
            DBObjectCollection exploded = new DBObjectCollection();
            region.Explode(exploded);
            try
            {
                foreach (DBObject obj in exploded)
                {
                    Line line = obj as Line;
                    if (line != null)
                    {
                        edges.Add(new ExcavationPlanEdge
                        {
                            A = new Point2d(line.StartPoint.X, line.StartPoint.Y),
                            B = new Point2d(line.EndPoint.X, line.EndPoint.Y)
                        });
                        continue;
                    }

                    Polyline polyline = obj as Polyline;
                    if (polyline != null)
                    {
                        // Consecutive tessellated points become edges. A closed polyline also gets
                        // the edge from its last point back to its first.
                        List<Point2d> tessellated = TessellatePolyline(polyline);
                        for (int i = 0; i < tessellated.Count - 1; i++)
                            edges.Add(new ExcavationPlanEdge
                            {
                                A = tessellated[i],
                                B = tessellated[i + 1]
                            });
                        if (polyline.Closed && tessellated.Count > 2)
                            edges.Add(new ExcavationPlanEdge
                            {
                                A = tessellated[tessellated.Count - 1],
                                B = tessellated[0]
                            });
                    }
                }
            }
            finally
            {
                foreach (DBObject obj in exploded)
                    obj.Dispose();
            }

            if (edges.Count < 3)
                return new List<Point2d>();

            // Chaining is greedy. Starting from each unused edge, it appends any unused edge that
            // touches the current end, flipping the edge when its B end matches. It stops when the
            // chain returns to its start or no edge matches. The guard caps the steps at the edge
            // count plus five.
            bool[] used = new bool[edges.Count];
            List<List<Point2d>> loops = new List<List<Point2d>>();
            for (int start = 0; start < edges.Count; start++)
            {
                if (used[start])
                    continue;

                used[start] = true;
                List<Point2d> chain = new List<Point2d>
                {
                    edges[start].A,
                    edges[start].B
                };
                Point2d first = edges[start].A;
                Point2d last = edges[start].B;
                int guard = 0;

                while (last.GetDistanceTo(first) > 1e-5 && guard++ < edges.Count + 5)
                {
                    int next = -1;
                    bool reversed = false;
                    for (int i = 0; i < edges.Count; i++)
                    {
                        if (used[i])
                            continue;
                        if (edges[i].A.GetDistanceTo(last) <= 1e-5)
                        {
                            next = i;
                            reversed = false;
                            break;
                        }
                        if (edges[i].B.GetDistanceTo(last) <= 1e-5)
                        {
                            next = i;
                            reversed = true;
                            break;
                        }
                    }

                    if (next < 0)
                        break;

                    used[next] = true;
                    last = reversed ? edges[next].A : edges[next].B;
                    chain.Add(last);
                }

                // A closed chain ends on a copy of its first point, which is dropped. A chain that
                // never closed is also kept when it has at least three points.
                if (chain.Count >= 4 &&
                    chain[chain.Count - 1].GetDistanceTo(chain[0]) <= 1e-5)
                {
                    chain.RemoveAt(chain.Count - 1);
                }
                if (chain.Count >= 3)
                    loops.Add(chain);
            }

            // The largest absolute area wins, and on equal areas the earlier loop stays.
            List<Point2d> best = new List<Point2d>();
            double bestArea = -1.0;
            foreach (List<Point2d> loop in loops)
            {
                double area = System.Math.Abs(SignedArea2d(loop));
                if (area > bestArea)
                {
                    bestArea = area;
                    best = loop;
                }
            }
            return best;
        }

        /// <summary>
        /// Each segment contributes its start point. Arc segments also add intermediate points, so
        /// the end of each segment is supplied by the next segment's start. An open polyline adds
        /// its final vertex separately, while a closed one wraps its last segment to vertex 0.
        /// </summary>
        private static List<Point2d> TessellatePolyline(Polyline pl)
        {
            List<Point2d> result = new List<Point2d>();
            if (pl == null || pl.NumberOfVertices < 2)
                return result;

            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p1 = pl.GetPoint2dAt(i);
                int next = i + 1;
                if (next >= pl.NumberOfVertices)
                {
                    if (!pl.Closed)
                    {
                        result.Add(p1);
                        break;
                    }
                    next = 0;
                }

                Point2d p2 = pl.GetPoint2dAt(next);
                double bulge = pl.GetBulgeAt(i);
                if (System.Math.Abs(bulge) <= 1e-10 ||
                    p1.GetDistanceTo(p2) <= 1e-10)
                {
                    result.Add(p1);
                    continue;
                }

                // The bulge is the tangent of a quarter of the included angle, and its sign gives
                // the turn direction. For example, a bulge of 1 gives pi, a half circle.
                double includedAngle = 4.0 * System.Math.Atan(bulge);
                Vector2d chord = p2 - p1;
                double chordLength = chord.Length;
                // The center lies on the chord's left normal at a signed distance c(1-b²)/(4b)
                // from the chord midpoint. For example, chord length 2 with bulge 1 gives distance
                // 0 and radius 1, and chord length 2 with bulge 0.5 gives 0.75 and radius 1.25.
                Vector2d toCenter = new Vector2d(-chord.Y, chord.X).GetNormal();
                Point2d mid = new Point2d(
                    0.5 * (p1.X + p2.X),
                    0.5 * (p1.Y + p2.Y));
                double apothem = chordLength * (1.0 - bulge * bulge)
                    / (4.0 * bulge);
                Point2d center = mid + toCenter * apothem;
                double radius = center.GetDistanceTo(p1);
                double startAngle = System.Math.Atan2(
                    p1.Y - center.Y,
                    p1.X - center.X);
                const double maxArcStep = System.Math.PI / 18.0; // 10 degrees
                // Steps are at most 10 degrees and there are at least two per arc. For example, a
                // half circle gives ceil(180/10) = 18 points. The loop stops before the arc end,
                // which the next segment supplies.
                int segments = System.Math.Max(
                    2,
                    (int)System.Math.Ceiling(
                        System.Math.Abs(includedAngle) / maxArcStep));

                for (int k = 0; k < segments; k++)
                {
                    double angle = startAngle + includedAngle
                        * ((double)k / segments);
                    result.Add(new Point2d(
                        center.X + radius * System.Math.Cos(angle),
                        center.Y + radius * System.Math.Sin(angle)));
                }
            }
            return result;
        }

        /// <summary>
        /// Shoelace formula, which is positive for counterclockwise loops. Fewer than three points
        /// give 0, and the closing edge is included through the modulo index.
        /// </summary>
        private static double SignedArea2d(IList<Point2d> pts)
        {
            if (pts == null || pts.Count < 3)
                return 0.0;
            double a = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d p = pts[i];
                Point2d q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Same formula for 3D points. Z is ignored, so the result is the plan area.
        /// </summary>
        private static double SignedArea2d(IList<Point3d> pts)
        {
            if (pts == null || pts.Count < 3)
                return 0.0;
            double a = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p = pts[i];
                Point3d q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Scans every edge of every loop, including each closing edge, for the smallest squared
        /// plan distance. It then interpolates Z at the foot point's parameter. Distances equal
        /// within 1e-10 keep the lowest Z. Throws when no loop has at least two points.
        /// </summary>
        private static double ResolveBoundaryElevation(
            Point2d point,
            IList<List<Point3d>> componentLoops)
        {
            double best = double.MaxValue;
            double elevation = 0.0;
            bool found = false;
            foreach (List<Point3d> loop in componentLoops)
            {
                if (loop == null || loop.Count < 2)
                    continue;
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d a = loop[i];
                    Point3d b = loop[(i + 1) % loop.Count];
                    double t;
                    double distance = DistanceSquaredToSegment2d(
                        point,
                        a,
                        b,
                        out t);
                    double candidateZ = a.Z + (b.Z - a.Z) * t;
                    if (!found || distance < best - 1e-10)
                    {
                        best = distance;
                        elevation = candidateZ;
                        found = true;
                    }
                    else if (System.Math.Abs(distance - best) <= 1e-10)
                    {
                        // Shared seams resolve to the deeper surface.
                        elevation = System.Math.Min(elevation, candidateZ);
                    }
                }
            }
            if (!found)
                throw new System.InvalidOperationException(
                    "Birleşik kazı tabanı kotu çözümlenemedi.");
            return elevation;
        }

        /// <summary>
        /// The projection parameter is clamped to the segment. For example, a=(0,0), b=(2,0) and
        /// p=(3,1) give t 1.5 clamped to 1, the closest point (2,0), and a result of 2. A segment
        /// of near-zero length measures to a with t 0.
        /// </summary>
        private static double DistanceSquaredToSegment2d(
            Point2d p,
            Point3d a,
            Point3d b,
            out double t)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double lengthSquared = vx * vx + vy * vy;
            if (lengthSquared <= 1e-20)
            {
                t = 0.0;
                double ex = p.X - a.X;
                double ey = p.Y - a.Y;
                return ex * ex + ey * ey;
            }

            t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lengthSquared;
            t = System.Math.Max(0.0, System.Math.Min(1.0, t));
            double x = a.X + vx * t;
            double y = a.Y + vy * t;
            double dx = p.X - x;
            double dy = p.Y - y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Throws for fewer than three points and returns a copy when working is 1e-7 or less.
        /// Otherwise it offsets the plan outline by plus and minus working and keeps the closed
        /// offset whose area exceeds the source by more than 1e-7, so the outward side wins
        /// whatever the winding. Heights then come from the nearest source edge.
        /// </summary>
        private static List<Point3d> BuildOutwardWorkingBoundary(
            IList<Point3d> bottomBoundary,
            double working)
        {
            if (bottomBoundary == null || bottomBoundary.Count < 3)
                throw new System.InvalidOperationException(
                    "Çalışma sınırı için kazı tabanı yetersiz.");
            if (working <= 1e-7)
                return new List<Point3d>(bottomBoundary);

            // Straight segments only. Each vertex gets zero bulge and widths, so the offset acts
            // on the plan outline.
            Polyline source = new Polyline(bottomBoundary.Count);
            try
            {
                for (int i = 0; i < bottomBoundary.Count; i++)
                    source.AddVertexAt(
                        i,
                        new Point2d(bottomBoundary[i].X, bottomBoundary[i].Y),
                        0.0,
                        0.0,
                        0.0);
                source.Closed = true;

                double sourceArea = System.Math.Abs(SignedArea2d(bottomBoundary));
                List<Point2d> best = null;
                // The search starts at the source area, so an inward offset, being smaller, is
                // never chosen. If neither direction grows the area, the check after the loop
                // throws.
                double bestArea = sourceArea;

                double[] distances = new double[] { working, -working };
                foreach (double distance in distances)
                {
                    DBObjectCollection offsets = null;
                    try
                    {
                        offsets = source.GetOffsetCurves(distance);
                        if (offsets == null)
                            continue;

                        foreach (DBObject obj in offsets)
                        {
                            Polyline offset = obj as Polyline;
                            if (offset == null ||
                                !offset.Closed ||
                                offset.NumberOfVertices < 3)
                            {
                                continue;
                            }

                            List<Point2d> loop = TessellatePolyline(offset);
                            if (loop.Count < 3)
                                continue;

                            double area = System.Math.Abs(SignedArea2d(loop));
                            if (area > bestArea + 1e-7)
                            {
                                bestArea = area;
                                best = loop;
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // An offset direction that fails is skipped; the other
                        // direction may still give the working area.
                    }
                    finally
                    {
                        // Offset curves are disposed once their points have been copied into the
                        // tessellated loop.
                        if (offsets != null)
                        {
                            foreach (DBObject obj in offsets)
                                obj.Dispose();
                        }
                    }
                }

                if (best == null || best.Count < 3)
                    throw new System.InvalidOperationException(
                        "Gövde + apron footprint'inden dış çalışma payı offset'i üretilemedi.");

                // The offset outline is flat, so each new point gets the Z of the closest edge of
                // the original boundary.
                IList<List<Point3d>> sourceLoops = new List<List<Point3d>>
                {
                    new List<Point3d>(bottomBoundary)
                };
                List<Point3d> result = new List<Point3d>(best.Count);
                foreach (Point2d point in best)
                    result.Add(new Point3d(
                        point.X,
                        point.Y,
                        ResolveBoundaryElevation(point, sourceLoops)));

                result = RemoveNearDuplicatePoints(result);
                EnsureSimpleBoundary(
                    result,
                    "Gövde + apron çalışma payı sınırı");
                // Records the distance and both areas with invariant formatting to three decimals.
                LogExcavation("WORKING_OFFSET | Distance="
                              + working.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                              + " | SourceArea="
                              + sourceArea.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                              + " | OffsetArea="
                              + bestArea.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                return result;
            }
            finally
            {
                source.Dispose();
            }
        }

        /// <summary>
        /// Clamps both stations into the axis length and swaps them if reversed, then throws for a
        /// span of 1e-7 or less. It samples a positive-side and a negative-side point at each
        /// station, stretches the two ends along the axis tangents, clears self-crossings on each
        /// side, and joins the sides into one ring.
        /// </summary>
        private static List<Point3d> BuildCorridorBoundary(
            ICulvertAxisGeometry axis,
            double startStation,
            double endStation,
            System.Func<double, double> negativeOffset,
            System.Func<double, double> positiveOffset,
            System.Func<double, double> elevation,
            double startExtension,
            double endExtension,
            double sampleStep)
        {
            double lo = System.Math.Max(0.0, System.Math.Min(axis.Length, startStation));
            double hi = System.Math.Max(0.0, System.Math.Min(axis.Length, endStation));
            if (hi < lo)
            {
                double swap = lo;
                lo = hi;
                hi = swap;
            }

            if (hi - lo <= 1e-7)
                throw new System.InvalidOperationException("Kazı footprint station aralığı sıfır.");

            List<double> rawBreakStations = new List<double>();
            // Break stations are gathered only when the axis provides them, and are normalized to
            // the clamped range before sampling.
            if (axis is ICulvertAxisBreakProvider breakProvider)
            {
                rawBreakStations.AddRange(breakProvider.GetBreakStations(lo, hi));
            }

            List<double> breakStations = NormalizeGradingBreakStations(
                axis,
                rawBreakStations,
                lo,
                hi);

            if (rawBreakStations.Count > 0 || breakStations.Count > 0)
            {
                LogExcavation("GRADING_BREAKS | Raw="
                + FormatStations(rawBreakStations)
                + " | Normalized="
                + FormatStations(breakStations));
            }

            // The station list comes from the range, the sample step and the normalized breaks.
            // The offset and elevation callbacks are evaluated at every listed station for each
            // side.
            List<double> stations = BuildStations(
            lo,
            hi,
            sampleStep,
            breakStations);

            List<Point3d> positive = new List<Point3d>();
            List<Point3d> negative = new List<Point3d>();

            foreach (double station in stations)
            {
                positive.Add(BuildOffsetPoint(
                    axis,
                    station,
                    positiveOffset(station),
                    elevation(station),
                    breakStations,
                    lo,
                    hi));

                negative.Add(BuildOffsetPoint(
                    axis,
                    station,
                    negativeOffset(station),
                    elevation(station),
                    breakStations,
                    lo,
                    hi));
            }

            // The extensions shift only X and Y. For example, a start tangent (1,0) with
            // startExtension 2 moves both first points 2 units back in X at unchanged height.
            Vector2d startTangent = axis.GetTangent(lo);
            Vector2d endTangent = axis.GetTangent(hi);
            if (startTangent.Length > 1e-9 && startExtension > 1e-9)
            {
                startTangent = startTangent.GetNormal();
                positive[0] = new Point3d(
                    positive[0].X - startTangent.X * startExtension,
                    positive[0].Y - startTangent.Y * startExtension,
                    positive[0].Z);
                negative[0] = new Point3d(
                    negative[0].X - startTangent.X * startExtension,
                    negative[0].Y - startTangent.Y * startExtension,
                    negative[0].Z);
            }

            if (endTangent.Length > 1e-9 && endExtension > 1e-9)
            {
                endTangent = endTangent.GetNormal();
                int last = positive.Count - 1;
                positive[last] = new Point3d(
                    positive[last].X + endTangent.X * endExtension,
                    positive[last].Y + endTangent.Y * endExtension,
                    positive[last].Z);
                negative[last] = new Point3d(
                    negative[last].X + endTangent.X * endExtension,
                    negative[last].Y + endTangent.Y * endExtension,
                    negative[last].Z);
            }

            // Crossings are removed on each side separately, and the log records only when a side
            // lost points.
            int rawPositive = positive.Count, rawNegative = negative.Count;
            positive = CleanOpenOffsetPathTopology(positive);
            negative = CleanOpenOffsetPathTopology(negative);
            if (positive.Count != rawPositive || negative.Count != rawNegative)
            {
                LogExcavation("OFFSET_LOOP_CLEANUP | Positive=" + rawPositive.ToString()
                    + "->" + positive.Count.ToString()
                    + " | Negative=" + rawNegative.ToString()
                    + "->" + negative.Count.ToString());
            }

            // The positive side runs forward and the negative side runs backward, so the ring
            // closes without repeating its first point.
            List<Point3d> loop = new List<Point3d>(positive.Count + negative.Count);
            loop.AddRange(positive);
            for (int i = negative.Count - 1; i >= 0; i--)
                loop.Add(negative[i]);

            return RemoveNearDuplicatePoints(loop);
        }

        /// <summary>
        /// Removes small loops from an open path. For the first pair of non-adjacent segments that
        /// properly cross, the points between them are replaced by the crossing point, and the scan
        /// restarts. For example, if segments 1 and 3 cross at X, the points P0..P5 become P0, P1,
        /// X, P4, P5. There are at most 64 passes, and paths under four points are returned after
        /// deduplication.
        /// </summary>
        private static List<Point3d> CleanOpenOffsetPathTopology(
            List<Point3d> source)
        {
            List<Point3d> points = RemoveNearDuplicatePoints(source);
            if (points.Count < 4)
                return points;

            for (int pass = 0; pass < 64; pass++)
            {
                bool changed = false;
                for (int i = 0; i < points.Count - 1 && !changed; i++)
                {
                    // Starting at i+2 skips the adjacent segment, which shares a vertex. The bound
                    // still includes the last segment, whose end index is Count-1.
                    for (int j = i + 2; j < points.Count - 1; j++)
                    {
                        Point3d intersection;
                        if (!TryProperSegmentIntersection2d(
                                points[i], points[i + 1],
                                points[j], points[j + 1],
                                out intersection))
                            continue;

                        List<Point3d> repaired = new List<Point3d>(points.Count - (j - i - 1));
                        for (int k = 0; k <= i; k++)
                            repaired.Add(points[k]);
                        // The crossing point and the points after it are appended only when more
                        // than 1e-6 from the previous point, so no zero-length segments appear.
                        if (repaired.Count == 0 || repaired[repaired.Count - 1].DistanceTo(intersection) > 1e-6)
                            repaired.Add(intersection);
                        for (int k = j + 1; k < points.Count; k++)
                        {
                            if (repaired.Count == 0 ||
                                repaired[repaired.Count - 1].DistanceTo(points[k]) > 1e-6)
                                repaired.Add(points[k]);
                        }
                        // Indices shift after a splice, so the scan breaks out and the next pass
                        // starts over from the first segment.
                        points = repaired;
                        changed = true;
                        break;
                    }
                }

                if (!changed)
                    break;
            }
            return RemoveNearDuplicatePoints(points);
        }
}
