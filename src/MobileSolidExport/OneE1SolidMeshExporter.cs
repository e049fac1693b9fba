/*
 * Turns the selected AutoCAD 3D solids into one triangle mesh in meters and hands it to the
 * package writer. For each solid, Export gets a polygon mesh from the AutoCAD faceter and appends
 * its scaled vertices to a shared list. It then splits each polygon into triangles, drops
 * degenerate ones, reverses the winding when the signed volume is negative, and assigns face
 * groups by flood-filling near-coplanar neighbours across shared edges. All solids share one
 * vertex list, one triangle list and one face-group id counter, so every per-solid step works only
 * on the tail that begins at that solid's recorded vertex and triangle starts. A solid that yields
 * no usable triangles is rolled back and reported as a warning, and nothing is written if no solid
 * survives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia.MobileSolidExport
{
    /// <summary>
    /// AutoCAD 3DSOLID nesnelerini mobil uygulamadaki "1E1SOLID" paketine dönüştürür.
    /// Üçgenleme için AutoCAD faceter API'si kullanılır.
    /// </summary>
    internal static class OneE1SolidMeshExporter
    {
        /// <summary>
        /// Compared with the squared length of the edge cross product, which is four times the
        /// squared triangle area, so it removes triangles whose area is at most 5e-10 m².
        /// </summary>
        private const double DegenerateArea2 = 1e-18;

        /// <summary>
        /// Throws on a null document, on an empty selection, and when no solid yields triangles. A
        /// null options object is replaced with defaults, and ids that are not Solid3d objects are
        /// skipped without a warning.
        /// </summary>
        public static OneE1SolidExportResult Export(Document doc, ObjectId[] solidIds, string outputPath, string packageName, OneE1SolidExportOptions options)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (solidIds == null || solidIds.Length == 0) throw new ArgumentException("Solid seçimi boş.", "solidIds");
            if (options == null) options = new OneE1SolidExportOptions();

            Database db = doc.Database;
            Editor ed = doc.Editor;
            double unitScale = DrawingUnitMeters(db);
            // The negated comparison also catches NaN, falling back to treating drawing units as
            // meters.
            if (!(unitScale > 0.0)) unitScale = 1.0;

            // Sapma metre olarak verilir; çizim birimine çevrilir.
            double deviationDrawing = Math.Max(1e-9, options.DeviationMeters / unitScale);

            OneE1SolidModel model = new OneE1SolidModel();
            model.Name = string.IsNullOrWhiteSpace(packageName) ? "Solid" : packageName.Trim();
            model.Units = "meter";
            // An unsaved drawing has an empty Filename, so a generic source label is used instead.
            model.Source = string.IsNullOrWhiteSpace(db.Filename) ? "AutoCAD/Civil 3D" : db.Filename;
            model.Winding = "OUTWARD";

            try
            {
                // Any exception while reading the coordinate system sets Epsg to empty. A blank
                // code leaves the model's Epsg as it was.
                string code = _valmeTia.KmzImportModulu.Quick.KmzQuickCadImporter.GetActiveCoordinateSystemCode();
                if (!string.IsNullOrWhiteSpace(code)) model.Epsg = code.Trim();
            }
            catch { model.Epsg = string.Empty; }

            OneE1SolidExportResult result = new OneE1SolidExportResult { Path = outputPath };
            // Shared across all solids, so component names are unique case-insensitively for the
            // whole export.
            Dictionary<string, int> usedNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Starts at 1 because FaceGroupId 0 marks a triangle that has no group yet;
            // ParseFaceArray writes 0 and the leftover pass looks for it.
            int nextFaceGroupId = 1;

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                for (int si = 0; si < solidIds.Length; si++)
                {
                    Solid3d solid = tr.GetObject(solidIds[si], OpenMode.ForRead, false) as Solid3d;
                    if (solid == null) continue;

                    // Failed solids remove their component again, so ids stay contiguous from 1 to
                    // the number of exported components.
                    int componentId = model.Components.Count + 1;
                    string componentName = ComponentName(solid, componentId, options.ComponentNameFromLayer, usedNames);
                    model.Components.Add(new OneE1SolidComponent { Id = componentId, Name = componentName });

                    // These starts mark where this solid's data begins, for rollback and for the
                    // per-solid passes below.
                    int vertexStart = model.Vertices.Count;
                    int triangleStart = model.Triangles.Count;

                    MeshFaceterData faceter = new MeshFaceterData();
                    faceter.FaceterMeshType = 2;
                    faceter.FaceterDevSurface = deviationDrawing;
                    faceter.FaceterDevNormal = Math.Max(1e-6, options.NormalAngleRadians);
                    faceter.FaceterMaxEdgeLength = 0.0;

                    MeshDataCollection meshData = SubDMesh.GetObjectMesh(solid, faceter);
                    Point3dCollection dxfVertices = meshData.VertexArray;
                    Int32Collection dxfFaces = meshData.FaceArray;

                    // A single triangle needs at least 3 vertices and 4 face ints (the count plus
                    // three indices). No vertices have been appended yet, so only the component is
                    // removed.
                    if (dxfVertices == null || dxfVertices.Count < 3 || dxfFaces == null || dxfFaces.Count < 4)
                    {
                        result.Warnings.Add(componentName + ": AutoCAD faceter geçerli mesh üretemedi.");
                        model.Components.RemoveAt(model.Components.Count - 1);
                        continue;
                    }

                    for (int i = 0; i < dxfVertices.Count; i++)
                    {
                        Point3d p = dxfVertices[i];
                        // Vertices are scaled to meters here. With unitScale 0.001, the point
                        // (2500, 1000, 0) becomes (2.5, 1.0, 0), and a DeviationMeters of 0.01 was
                        // earlier turned into 10 drawing units.
                        model.Vertices.Add(new Point3d(p.X * unitScale, p.Y * unitScale, p.Z * unitScale));
                    }

                    // Her yüz kaydı (n, i0, i1, ..., i(n-1)) biçimindedir ve 0-tabanlı indeksler içerir.
                    ParseFaceArray(dxfFaces, vertexStart, componentId, model);

                    // Must run before the winding and grouping passes, which index vertices
                    // without bounds checks and divide by normal length.
                    RemoveDegenerateTriangles(model, triangleStart);
                    if (model.Triangles.Count == triangleStart)
                    {
                        result.Warnings.Add(componentName + ": üçgen üretilemedi.");
                        // This solid's vertices are already appended at this point, so they are
                        // trimmed back to vertexStart, keeping later solids' indices valid.
                        model.Vertices.RemoveRange(vertexStart, model.Vertices.Count - vertexStart);
                        model.Components.RemoveAt(model.Components.Count - 1);
                        continue;
                    }

                    // FlippedComponents counts solids whose triangles had B and C swapped.
                    if (EnsureOutwardWinding(model, triangleStart, componentId)) result.FlippedComponents++;
                    int beforeGroups = model.FaceGroups.Count;
                    BuildPlanarFaceGroups(model, triangleStart, componentId, ref nextFaceGroupId);
                    // Fallback: if grouping produced no group, every triangle of the component
                    // goes into one whole-surface group.
                    if (model.FaceGroups.Count == beforeGroups)
                    {
                        int groupId = nextFaceGroupId++;
                        model.FaceGroups.Add(new OneE1SolidFaceGroup { Id = groupId, ComponentId = componentId, Name = componentName + " - Tüm Yüzey" });
                        for (int t = triangleStart; t < model.Triangles.Count; t++) if (model.Triangles[t].ComponentId == componentId) model.Triangles[t].FaceGroupId = groupId;
                    }

                    result.SolidCount++;
                    // N0 with the invariant culture prints counts with comma thousands separators,
                    // e.g. 12,345.
                    ed.WriteMessage("\n[1E1][SOLIDEXPORT] " + componentName + " | V=" + (model.Vertices.Count - vertexStart).ToString("N0", CultureInfo.InvariantCulture) + " | T=" + (model.Triangles.Count - triangleStart).ToString("N0", CultureInfo.InvariantCulture));
                }

                tr.Commit();
            }

            // Checked after the transaction ends, so a selection with no usable solids writes no
            // file.
            if (model.Components.Count == 0 || model.Triangles.Count == 0)
                throw new InvalidOperationException("Seçilen 3DSOLID nesnelerinden export edilebilir üçgen mesh üretilemedi.");

            // The result counts are filled only after Write returns, so an exception from the
            // writer propagates without a partially filled result.
            OneE1SolidPackageWriter.Write(outputPath, model);
            result.VertexCount = model.Vertices.Count;
            result.TriangleCount = model.Triangles.Count;
            result.FaceGroupCount = model.FaceGroups.Count;
            return result;
        }

        /// <summary>
        /// Reads records of the form (n, i0..in-1) and fan-splits each polygon around its first
        /// index, shifting indices by vertexOffset. For example, the record 4,7,8,9,10 with offset
        /// 100 gives triangles (107,108,109) and (107,109,110). Indices are not checked against the
        /// vertex count here; RemoveDegenerateTriangles drops out-of-range triangles.
        /// </summary>
        private static void ParseFaceArray(Int32Collection faceArray, int vertexOffset, int componentId, OneE1SolidModel model)
        {
            int p = 0;
            while (p < faceArray.Count)
            {
                int n = faceArray[p++];
                // A count below 3 or a record running past the end of the array throws, aborting
                // the whole export.
                if (n < 3 || p + n > faceArray.Count)
                    throw new InvalidDataException("AutoCAD mesh faceArray bozuk veya desteklenmeyen biçimde.");

                int a = faceArray[p];
                for (int k = 1; k < n - 1; k++)
                {
                    int bRaw = faceArray[p + k];
                    int cRaw = faceArray[p + k + 1];

                    // A triangle is skipped when any of its raw indices is negative, while the
                    // rest of the fan is still emitted.
                    if (a >= 0 && bRaw >= 0 && cRaw >= 0)
                    {
                        model.Triangles.Add(new OneE1SolidTriangle
                        {
                            A = vertexOffset + a,
                            B = vertexOffset + bRaw,
                            C = vertexOffset + cRaw,
                            ComponentId = componentId,
                            FaceGroupId = 0
                        });
                    }
                }

                // p already points past the count, so adding n moves it to the next record.
                p += n;
            }
        }

        private static void RemoveDegenerateTriangles(OneE1SolidModel model, int triangleStart)
        {
            // Walks backwards so RemoveAt does not shift triangles that have not been checked yet.
            // Only this solid's tail is touched.
            for (int i = model.Triangles.Count - 1; i >= triangleStart; i--)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                // The uint casts make negative indices fail the bounds check as well.
                if (!((uint)t.A < (uint)model.Vertices.Count && (uint)t.B < (uint)model.Vertices.Count && (uint)t.C < (uint)model.Vertices.Count))
                {
                    model.Triangles.RemoveAt(i);
                    continue;
                }

                Point3d a = model.Vertices[t.A];
                Point3d b = model.Vertices[t.B];
                Point3d c = model.Vertices[t.C];
                Vector3d n = (b - a).CrossProduct(c - a);
                if (n.Length * n.Length <= DegenerateArea2) model.Triangles.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adds up the triple products of the triangle corners taken relative to the component's
        /// bounding-box centre, which gives six times the signed enclosed volume for a closed mesh.
        /// A negative sum means the triangles face inward, so B and C are swapped on every triangle
        /// of the component. A sum of exactly zero is left unchanged. Returns true only when
        /// triangles were flipped.
        /// </summary>
        private static bool EnsureOutwardWinding(OneE1SolidModel model, int triangleStart, int componentId)
        {
            Point3d center = ComponentCenter(model, triangleStart, componentId);
            double accumulated = 0.0;
            for (int i = triangleStart; i < model.Triangles.Count; i++)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                if (t.ComponentId != componentId) continue;
                Vector3d a = model.Vertices[t.A] - center;
                Vector3d b = model.Vertices[t.B] - center;
                Vector3d c = model.Vertices[t.C] - center;
                accumulated += a.DotProduct(b.CrossProduct(c));
            }

            if (accumulated >= 0.0) return false;

            for (int i = triangleStart; i < model.Triangles.Count; i++)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                if (t.ComponentId != componentId) continue;
                int tmp = t.B; t.B = t.C; t.C = tmp;
            }
            return true;
        }

        /// <summary>
        /// Returns the centre of the axis-aligned box around the vertices that the component's
        /// triangles use, not the average of those vertices.
        /// </summary>
        private static Point3d ComponentCenter(OneE1SolidModel model, int triangleStart, int componentId)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            for (int i = triangleStart; i < model.Triangles.Count; i++)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                if (t.ComponentId != componentId) continue;
                Acc(model.Vertices[t.A], ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                Acc(model.Vertices[t.B], ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                Acc(model.Vertices[t.C], ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            }
            return new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);
        }

        /// <summary>
        /// Widens the running min/max box by one point.
        /// </summary>
        private static void Acc(Point3d p, ref double minX, ref double minY, ref double minZ, ref double maxX, ref double maxY, ref double maxZ)
        {
            if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y; if (p.Z < minZ) minZ = p.Z;
            if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; if (p.Z > maxZ) maxZ = p.Z;
        }

        /// <summary>
        /// Caches each triangle's unit normal, area and centroid, and builds a map from each shared
        /// edge to its triangles. It then grows groups breadth-first from each unvisited seed.
        /// Neighbours are compared with the seed's normal and plane rather than the current
        /// triangle's, so a group cannot drift around a gently curved surface. Groups smaller than
        /// minArea are merged into one curved group. Triangles skipped for a near-zero normal are
        /// gathered into a leftover group.
        /// </summary>
        private static void BuildPlanarFaceGroups(OneE1SolidModel model, int triangleStart, int componentId, ref int nextFaceGroupId)
        {
            List<int> indices = new List<int>();
            Dictionary<int, TriGeom> geom = new Dictionary<int, TriGeom>();
            double totalArea = 0.0;

            for (int i = triangleStart; i < model.Triangles.Count; i++)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                if (t.ComponentId != componentId) continue;
                Point3d a = model.Vertices[t.A], b = model.Vertices[t.B], c = model.Vertices[t.C];
                Vector3d raw = (b - a).CrossProduct(c - a);
                double len = raw.Length;
                // Triangles skipped here keep FaceGroupId 0 and are picked up by the leftover pass
                // at the end.
                if (len <= 1e-12) continue;
                Vector3d n = raw / len;
                double area = len * 0.5;
                TriGeom item = new TriGeom();
                item.TriangleIndex = i;
                item.Normal = n;
                item.Area = area;
                item.Centroid = new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
                geom[i] = item;
                indices.Add(i);
                totalArea += area;
            }
            if (indices.Count == 0) return;

            // Keys are unordered vertex pairs, so the two triangles on an edge match even though
            // they traverse it in opposite directions. An edge with more than two triangles lists
            // all of them.
            Dictionary<ulong, List<int>> edges = new Dictionary<ulong, List<int>>();
            for (int k = 0; k < indices.Count; k++)
            {
                int ti = indices[k];
                OneE1SolidTriangle t = model.Triangles[ti];
                AddEdge(edges, t.A, t.B, ti);
                AddEdge(edges, t.B, t.C, ti);
                AddEdge(edges, t.C, t.A, ti);
            }

            // Both normals are unit length, so a dot product of at least cosTol means the angle
            // between them is at most that many radians.
            double cosTol = Math.Cos(0.002617993877991494);
            // The tolerance is in meters because the vertices were already scaled.
            double planeTol = 0.0005; // 0.5 mm

            HashSet<int> visited = new HashSet<int>();
            List<RawFaceGroup> rawGroups = new List<RawFaceGroup>();
            foreach (int start in indices)
            {
                // visited.Add returns false for triangles already taken into an earlier group, so
                // each triangle belongs to exactly one raw group.
                if (!visited.Add(start)) continue;
                TriGeom sg = geom[start];
                OneE1SolidTriangle st = model.Triangles[start];
                // The plane is fixed by the seed's first vertex and normal for the whole flood
                // fill.
                Point3d origin = model.Vertices[st.A];
                Vector3d planeNormal = sg.Normal;

                RawFaceGroup group = new RawFaceGroup();
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    int cur = queue.Dequeue();
                    TriGeom cg = geom[cur];
                    group.TriangleIndices.Add(cur);
                    group.Area += cg.Area;
                    // An area-weighted normal sum lets large triangles dominate the direction used
                    // to name the group.
                    group.WeightedNormal += cg.Normal * cg.Area;
                    OneE1SolidTriangle tri = model.Triangles[cur];
                    VisitNeighbors(tri.A, tri.B, cur, edges, visited, queue, geom, origin, planeNormal, cosTol, planeTol);
                    VisitNeighbors(tri.B, tri.C, cur, edges, visited, queue, geom, origin, planeNormal, cosTol, planeTol);
                    VisitNeighbors(tri.C, tri.A, cur, edges, visited, queue, geom, origin, planeNormal, cosTol, planeTol);
                }
                rawGroups.Add(group);
            }

            // Vertices are in meters, so totalArea is in m². For example, 50 m² gives a threshold
            // of 0.1 m², while 5 m² gives 0.01, which the floor raises to 0.02.
            double minArea = Math.Max(0.02, totalArea * 0.002); // m²: gürültü/mikro fasetleri ana gruplardan ayır
            List<int> curved = new List<int>();
            Dictionary<string, int> nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Largest first, so big groups get lower ids and the unsuffixed names.
            foreach (RawFaceGroup g in rawGroups.OrderByDescending(x => x.Area))
            {
                if (g.Area < minArea)
                {
                    curved.AddRange(g.TriangleIndices);
                    continue;
                }

                int groupId = nextFaceGroupId++;
                // A weighted normal that cancels to nearly zero falls back to +Z, so the group is
                // named as a top face.
                Vector3d n = g.WeightedNormal.Length > 1e-12 ? g.WeightedNormal.GetNormal() : Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
                string baseName = FaceGroupBaseName(n);
                // nameCounts is local to this call, so suffix numbering restarts for each solid.
                string name = UniqueGroupName(baseName, nameCounts);
                model.FaceGroups.Add(new OneE1SolidFaceGroup { Id = groupId, ComponentId = componentId, Name = name });
                foreach (int ti in g.TriangleIndices) model.Triangles[ti].FaceGroupId = groupId;
            }

            // All small groups share one curved group, created after the planar groups so its id
            // comes last.
            if (curved.Count > 0)
            {
                int groupId = nextFaceGroupId++;
                model.FaceGroups.Add(new OneE1SolidFaceGroup { Id = groupId, ComponentId = componentId, Name = "Eğri / Diğer Yüzeyler" });
                for (int i = 0; i < curved.Count; i++) model.Triangles[curved[i]].FaceGroupId = groupId;
            }

            // Gruplanamayan üçgenler ayrı bir "Diğer Yüzeyler" grubuna alınır.
            int leftovers = 0;
            // leftovers holds the group id, and 0 means the group is not created yet. It is
            // created only if some triangle is still unassigned.
            for (int i = triangleStart; i < model.Triangles.Count; i++)
            {
                OneE1SolidTriangle t = model.Triangles[i];
                if (t.ComponentId != componentId || t.FaceGroupId != 0) continue;
                if (leftovers == 0)
                {
                    leftovers = nextFaceGroupId++;
                    model.FaceGroups.Add(new OneE1SolidFaceGroup { Id = leftovers, ComponentId = componentId, Name = "Diğer Yüzeyler" });
                }
                t.FaceGroupId = leftovers;
            }
        }

        /// <summary>
        /// Enqueues the unvisited triangles that share edge (a, b) with current and pass the
        /// normal-angle and plane-distance tests. Triangles with no cached geometry are ignored.
        /// Marking a triangle visited when it is enqueued keeps it from entering the queue twice.
        /// </summary>
        private static void VisitNeighbors(int a, int b, int current,
            Dictionary<ulong, List<int>> edges, HashSet<int> visited, Queue<int> queue,
            Dictionary<int, TriGeom> geom, Point3d planePoint, Vector3d planeNormal, double cosTol, double planeTol)
        {
            List<int> n;
            if (!edges.TryGetValue(EdgeKey(a, b), out n)) return;
            for (int i = 0; i < n.Count; i++)
            {
                int neighbor = n[i];
                if (neighbor == current || visited.Contains(neighbor)) continue;
                TriGeom ng;
                if (!geom.TryGetValue(neighbor, out ng)) continue;
                if (ng.Normal.DotProduct(planeNormal) < cosTol) continue;
                // Perpendicular distance from the neighbour's centroid to the seed plane.
                double d = Math.Abs((ng.Centroid - planePoint).DotProduct(planeNormal));
                if (d > planeTol) continue;
                visited.Add(neighbor);
                queue.Enqueue(neighbor);
            }
        }

        /// <summary>
        /// Creates the list with room for two triangles, the usual count for an edge of a closed
        /// mesh.
        /// </summary>
        private static void AddEdge(Dictionary<ulong, List<int>> map, int a, int b, int tri)
        {
            ulong key = EdgeKey(a, b);
            List<int> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<int>(2);
                map.Add(key, list);
            }
            list.Add(tri);
        }

        /// <summary>
        /// Packs the smaller index into the high 32 bits and the larger into the low 32 bits, so
        /// EdgeKey(5, 3) and EdgeKey(3, 5) both give (3 &lt;&lt; 32) | 5.
        /// </summary>
        private static ulong EdgeKey(int a, int b)
        {
            uint low = (uint)Math.Min(a, b);
            uint high = (uint)Math.Max(a, b);
            return ((ulong)low << 32) | high;
        }

        /// <summary>
        /// Classifies by the Z component of the unit normal. For example, n = (0, 0.6, 0.8) is
        /// neither within 0.15 of horizontal nor at least 0.95 in magnitude, so it returns "Eğik
        /// Yüz".
        /// </summary>
        private static string FaceGroupBaseName(Vector3d n)
        {
            if (n.Z >= 0.95) return "Üst Yüz";
            if (n.Z <= -0.95) return "Alt Yüz";
            if (Math.Abs(n.Z) <= 0.15) return "Düşey Yüz";
            return "Eğik Yüz";
        }

        /// <summary>
        /// The first use returns the bare name, and later uses add a two-digit count: "Düşey Yüz",
        /// "Düşey Yüz 02", "Düşey Yüz 03".
        /// </summary>
        private static string UniqueGroupName(string baseName, Dictionary<string, int> counts)
        {
            int c;
            if (!counts.TryGetValue(baseName, out c)) c = 0;
            c++;
            counts[baseName] = c;
            return c == 1 ? baseName : baseName + " " + c.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the trimmed layer name when enabled. A blank layer, layer "0", or the option turned
        /// off gives "Solid NN" from the component index, e.g. "Solid 03". A repeated name gets "
        /// #count", so two solids on layer A become "A" and "A #2".
        /// </summary>
        private static string ComponentName(Solid3d solid, int index, bool fromLayer, Dictionary<string, int> used)
        {
            string layer = fromLayer ? ((solid.Layer ?? string.Empty).Trim()) : string.Empty;
            if (string.IsNullOrWhiteSpace(layer) || string.Equals(layer, "0", StringComparison.OrdinalIgnoreCase))
                layer = "Solid " + index.ToString("00", CultureInfo.InvariantCulture);
            int c;
            if (!used.TryGetValue(layer, out c)) c = 0;
            c++;
            used[layer] = c;
            if (c == 1) return layer;
            return layer + " #" + c.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the drawing's Insunits code to meters per drawing unit. Codes not listed, including
        /// 0, return 1.0, which treats the drawing as already in meters.
        /// </summary>
        private static double DrawingUnitMeters(Database db)
        {
            int u = Convert.ToInt32(db.Insunits, CultureInfo.InvariantCulture);
            switch (u)
            {
                case 1: return 0.0254;
                case 2: return 0.3048;
                case 3: return 1609.344;
                case 4: return 0.001;
                case 5: return 0.01;
                case 6: return 1.0;
                case 7: return 1000.0;
                case 8: return 0.0000000254;
                case 9: return 0.0000254;
                case 10: return 0.9144;
                case 11: return 0.0000000001;
                case 12: return 0.000000001;
                case 13: return 0.000001;
                case 14: return 0.1;
                case 15: return 10.0;
                case 16: return 100.0;
                case 17: return 1000000000.0;
                case 18: return 149597870700.0;
                case 19: return 9460730472580800.0;
                case 20: return 30856775814913670.0;
                case 21: return 0.3048006096012192;
                case 22: return 0.0254000508001016;
                case 23: return 0.9144018288036576;
                case 24: return 1609.3472186944373;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Cached per-triangle geometry, keyed in BuildPlanarFaceGroups by index into
        /// model.Triangles.
        /// </summary>
        private sealed class TriGeom
        {
            public int TriangleIndex;
            public Vector3d Normal;
            public double Area;
            public Point3d Centroid;
        }

        /// <summary>
        /// Accumulates one flood-filled group's triangle indices, total area and area-weighted
        /// normal before it is kept or merged.
        /// </summary>
        private sealed class RawFaceGroup
        {
            public double Area;
            public Vector3d WeightedNormal = new Vector3d(0, 0, 0);
            public readonly List<int> TriangleIndices = new List<int>();
        }
    }

    /// <summary>
    /// Package header whose defaults give the format tag, version 1, meter units and outward
    /// winding. The string fields default to empty rather than null, while the Components and
    /// FaceGroups lists stay null until assigned.
    /// </summary>
    internal sealed class OneE1SolidManifest
    {
        public string Format { get; set; } = "1E1SOLID";
        public int Version { get; set; } = 1;
        public string Name { get; set; }
        public string Units { get; set; } = "meter";
        public string Epsg { get; set; } = string.Empty;
        public string Wkt { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Winding { get; set; } = "OUTWARD";
        public int VertexCount { get; set; }
        public int TriangleCount { get; set; }
        public List<OneE1SolidComponent> Components { get; set; }
        public List<OneE1SolidFaceGroup> FaceGroups { get; set; }
    }
}
