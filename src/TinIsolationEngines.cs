/*
 * Builds a stand-alone copy of a TIN surface in one of three ways and checks the copy triangle for
 * triangle against a captured TinIsoSnapshot. Each engine's TryBuild creates the surface under the
 * output name and hands it to TinIsoBake.FreezeAndVerify. That method opens its own locked
 * transaction, freezes the surface in a snapshot, strips the earlier operations and compares the
 * triangles. The engines catch exceptions and report them through the error out-parameter instead
 * of throwing. TinMinimalLandXmlWriter produces the file that the LandXML engine imports,
 * TinIsolationSession tracks such temp files for deletion, and TinIsolationMetadataService
 * supplies a free surface name and the drawing units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>The temp files of one isolation run; they are deleted when the run ends.</summary>
    internal sealed class TinIsolationSession : IDisposable
    {
        /// <summary>
        /// Paths are kept in the order tracked. A path tracked twice does no harm, because the
        /// second delete finds no file.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        public void TrackTempFile(string path)
        {
            // Blank or null paths are ignored.
            if (!string.IsNullOrWhiteSpace(path)) _files.Add(path);
        }

        public void DeleteTempFilesNow()
        {
            foreach (string f in _files)
            {
                // Each delete is tried on its own, so a locked or already-removed file is passed
                // over and the rest are still deleted.
                try { if (File.Exists(f)) File.Delete(f); }
                catch { }
            }
            // Cleared even when some deletes failed, so those files are not tried again by a later
            // call or by Dispose.
            _files.Clear();
        }

        /// <summary>
        /// Lets a using block around a run remove the files on every exit path.
        /// </summary>
        public void Dispose() { DeleteTempFilesNow(); }
    }

    internal static class TinIsolationMetadataService
    {
        /// <summary>The name, or the name with _2, _3 ... when a surface already has it.</summary>
        public static string GetUniqueSurfaceName(Transaction tr, string baseName)
        {
            // Names compare without regard to case, so "tin" and "TIN" count as the same name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
            {
                Autodesk.Civil.DatabaseServices.Surface s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                if (s != null) used.Add(s.Name);
            }
            string name = baseName;
            // Example: with "Base" and "Base_2" taken, the loop returns "Base_3". A free base name
            // is returned unchanged.
            for (int i = 2; used.Contains(name); i++) name = baseName + "_" + i;
            return name;
        }

        public static TinIsoUnits GetDrawingUnits()
        {
            UnitsValue u = Application.DocumentManager.MdiActiveDocument.Database.Insunits;
            // Anything other than inches or feet, unitless drawings included, counts as metric.
            // The survey-foot flag is always false, so imperial output is written as plain feet.
            return new TinIsoUnits { IsMetric = u != UnitsValue.Inches && u != UnitsValue.Feet, IsUsSurveyFoot = false };
        }
    }

    /// <summary>Shared steps of the bake engines.</summary>
    internal static class TinIsoBake
    {
        /// <summary>Freezes the new surface in a snapshot, drops every operation before it and checks the triangles.</summary>
        public static bool FreezeAndVerify(Document document, ObjectId id, TinIsoSnapshot source, out string error)
        {
            error = null;
            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                // Opened for write because the description, the snapshot and the operation list
                // all change.
                TinSurface s = tr.GetObject(id, OpenMode.ForWrite) as TinSurface;
                if (s == null) { error = "Oluşturulan TIN bulunamadı."; return false; }
                s.Description = source.Description;
                // The count is read before the snapshot, so only the operations that existed
                // before it are removed.
                int before = s.Operations.Count;
                s.CreateSnapshot();
                // Removing from the highest index down keeps the lower indices valid; with before
                // = 3 it removes 2, 1 and 0. Entries at or past the old count stay.
                for (int i = before - 1; i >= 0; i--) s.Operations.RemoveAt(i);
                s.Rebuild();
                // The rebuilt triangles are captured in the same form as the source so that the
                // two can be compared.
                TinIsoSnapshot built = TinTriangleReader.Capture(s, source.CogoCountBefore);
                // On a mismatch the method returns before Commit, so disposing the transaction
                // undoes the description, the snapshot and the removals. The new surface itself,
                // already committed by the engine, stays.
                if (!TinIsolationValidatorV2.AreEquivalent(source, built, out error)) return false;
                tr.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns the first TIN surface whose name matches without regard to case, or
        /// ObjectId.Null; surfaces of other types are skipped.
        /// </summary>
        public static ObjectId FindSurface(Transaction tr, string name)
        {
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
            {
                TinSurface s = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (s != null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return id;
            }
            return ObjectId.Null;
        }
    }

    /// <summary>Engine 1: a deep clone of the source surface, frozen in a snapshot.</summary>
    internal static class TinDeepCloneSnapshotBakeEngine
    {
        public static bool TryBuild(Document document, ObjectId sourceId, TinIsoSnapshot source, string outputName, out ObjectId newId, out string error)
        {
            newId = ObjectId.Null;
            try
            {
                Database db = document.Database;
                using (document.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    IdMapping map = new IdMapping();
                    // The clone is owned by the current space, and the mapping records which new
                    // object came from the source.
                    db.DeepCloneObjects(new ObjectIdCollection(new[] { sourceId }), db.CurrentSpaceId, map, false);
                    newId = map[sourceId].Value;
                    TinSurface copy = (TinSurface)tr.GetObject(newId, OpenMode.ForWrite);
                    copy.Name = outputName;
                    // Committed before verification because FreezeAndVerify locks the document and
                    // opens a transaction of its own.
                    tr.Commit();
                }
                return TinIsoBake.FreezeAndVerify(document, newId, source, out error);
            }
            catch (Exception ex)
            {
                // Any failure, a failed clone or a wrong cast included, comes back as false with
                // the exception text.
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Writes the snapshot as a minimal LandXML 1.2 TIN surface into a temp file.</summary>
    internal static class TinMinimalLandXmlWriter
    {
        private const string Ns = "http://www.landxml.org/schema/LandXML-1.2";

        public static string WriteTemp(TinIsoSnapshot snapshot, string surfaceName, TinIsoUnits units)
        {
            // A new GUID in the file name keeps the files of separate runs apart; the caller is
            // left to delete the file, for example through TinIsolationSession.
            string path = Path.Combine(Path.GetTempPath(), "1E1_TIN_IZOLE_" + Guid.NewGuid().ToString("N") + ".xml");
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter w = XmlWriter.Create(path, settings))
            {
                w.WriteStartElement("LandXML", Ns);
                w.WriteAttributeString("version", "1.2");
                w.WriteStartElement("Units", Ns);
                // Null units fall back to metric.
                if (units != null && !units.IsMetric)
                {
                    w.WriteStartElement("Imperial", Ns);
                    w.WriteAttributeString("linearUnit", units.IsUsSurveyFoot ? "USSurveyFoot" : "foot");
                    w.WriteAttributeString("areaUnit", "squareFoot");
                    w.WriteAttributeString("volumeUnit", "cubicFeet");
                }
                else
                {
                    w.WriteStartElement("Metric", Ns);
                    w.WriteAttributeString("linearUnit", "meter");
                    w.WriteAttributeString("areaUnit", "squareMeter");
                    w.WriteAttributeString("volumeUnit", "cubicMeter");
                }
                // These two calls close the unit element and then Units.
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("Surfaces", Ns);
                w.WriteStartElement("Surface", Ns);
                w.WriteAttributeString("name", surfaceName);
                w.WriteStartElement("Definition", Ns);
                w.WriteAttributeString("surfType", "TIN");
                w.WriteStartElement("Pnts", Ns);
                for (int i = 0; i < snapshot.Vertices.Count; i++)
                {
                    Point3d p = snapshot.Vertices[i];
                    w.WriteStartElement("P", Ns);
                    w.WriteAttributeString("id", (i + 1).ToString(CultureInfo.InvariantCulture));
                    // LandXML lists a point as northing, easting, elevation, hence Y before X.
                    w.WriteString(F(p.Y) + " " + F(p.X) + " " + F(p.Z));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("Faces", Ns);
                foreach (TinIsoFace f in snapshot.Faces)
                    w.WriteElementString("F", Ns, (f.A + 1) + " " + (f.B + 1) + " " + (f.C + 1));
                // The five closing calls end Faces, Definition, Surface, Surfaces and LandXML, in
                // that order.
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return path;
        }

        /// <summary>
        /// The round-trip format keeps every digit, so reimported coordinates can match the
        /// snapshot; invariant culture keeps the decimal point a dot.
        /// </summary>
        private static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Engine 2: the LandXML file imported as a surface (Civil's LandXML import), frozen in a snapshot.</summary>
    internal static class TinLandXmlBakeEngine
    {
        public static bool TryBuild(Document document, TinIsoSnapshot source, string outputName, string landXmlPath, out ObjectId newId, out string error)
        {
            newId = ObjectId.Null;
            try
            {
                // Runs the import command with the file path as its argument. The surface it
                // creates takes its name from the file's Surface name attribute.
                document.Editor.Command("._AeccLandXmlInNoDialog", landXmlPath);
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    // Found by the output name, so the file must have been written with that same
                    // name.
                    newId = TinIsoBake.FindSurface(tr, outputName);
                    tr.Commit();
                }
                // When no surface of that name exists after the import, the run is reported as
                // failed.
                if (newId.IsNull) { error = "LandXML içe aktarımı yüzey oluşturmadı."; return false; }
                return TinIsoBake.FreezeAndVerify(document, newId, source, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Engine 3: one 3DFACE per triangle, taken into a new surface with their edges kept, then erased.</summary>
    internal static class Tin3DFaceBakeEngine
    {
        public static bool TryBuild(Document document, TinIsoSnapshot source, string outputName, out ObjectId newId, out string error)
        {
            newId = ObjectId.Null;
            try
            {
                Database db = document.Database;
                using (document.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The temporary faces go into the current space.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectIdCollection faces = new ObjectIdCollection();
                    foreach (TinIsoFace f in source.Faces)
                    {
                        Point3d c = source.Vertices[f.C];
                        // A 3DFACE has four corners. Repeating C makes it a triangle, and the
                        // false flag hides the fourth edge, which has no length.
                        Face face = new Face(source.Vertices[f.A], source.Vertices[f.B], c, c, true, true, true, false);
                        faces.Add(space.AppendEntity(face));
                        tr.AddNewlyCreatedDBObject(face, true);
                    }
                    // Created with the source surface's style.
                    newId = TinSurface.Create(outputName, source.StyleId);
                    TinSurface tin = (TinSurface)tr.GetObject(newId, OpenMode.ForWrite);
                    tin.DrawingObjectsDefinition.AddFrom3DFaces(faces, true, "");
                    tin.Rebuild();
                    // The temporary faces are erased in the same transaction after the rebuild,
                    // leaving only the surface.
                    foreach (ObjectId id in faces) tr.GetObject(id, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
                return TinIsoBake.FreezeAndVerify(document, newId, source, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
