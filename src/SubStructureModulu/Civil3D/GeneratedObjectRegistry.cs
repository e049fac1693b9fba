/*
 * Writes and reads project tags as XData stored under one registered application name. A tag is
 * positional: application name, project Guid string, role as a 16-bit integer and generation as a
 * 32-bit integer, optionally followed by source kind, source handle and type id strings. Tag
 * registers the application if needed and then sets the entity's XData. TryReadTag reads the
 * values back by position and accepts both the four-value form and the seven-value form, so tags
 * from either Tag overload can be read.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Eklenti tarafından üretilen FeatureLine ve benzeri nesneleri ResultBuffer ile etiketler.
    /// Böylece aynı çizimin başka nesnelerine dokunmadan proje bazlı replace/undo mümkün olur.
    /// </summary>
    public static class GeneratedObjectRegistry
    {
        /// <summary>
        /// TryReadTag looks up XData only under this name, so entities tagged under any other name
        /// are not recognised.
        /// </summary>
        public const string RegAppName = "PELNEVIO_SUBSTRUCTURE";

        /// <summary>
        /// Writes the short four-value form, so a reader later sees empty SourceKind and
        /// SourceHandle and no type id.
        /// </summary>
        public static void Tag(Database db, Transaction tr, Entity entity, Guid projectId, GeneratedObjectRole role, int generation)
        {
            // Null arguments make the call do nothing, with no error and no tag written.
            if (db == null || tr == null || entity == null)
                return;

            // The application is registered before XData that names it is attached.
            EnsureRegApp(db, tr);

            // Role is narrowed to short and the project Guid is written in "D" form (hyphenated),
            // which Guid.TryParse reads back.
            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, projectId.ToString("D")),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)role),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, generation));
        }

        /// <summary>
        /// Null source strings are written as empty strings, and a missing type id as an empty
        /// string. Guid.TryParse then fails on that empty string, so ExcavationTypeId reads back as
        /// null.
        /// </summary>
        public static void Tag(
            Database db,
            Transaction tr,
            Entity entity,
            Guid projectId,
            _valmeTia.SubStructureModulu.Domain.GeneratedObjectRole role,
            int generation,
            string sourceKind,
            string sourceHandle,
            Guid? excavationTypeId)
        {
            if (db == null || tr == null || entity == null)
                return;

            EnsureRegApp(db, tr);

            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, projectId.ToString("D")),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)role),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, generation),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sourceKind ?? string.Empty),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sourceHandle ?? string.Empty),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, excavationTypeId.HasValue ? excavationTypeId.Value.ToString("D") : string.Empty));
        }

        public static bool TryReadTag(Entity entity, out GeneratedObjectTagData tag)
        {
            tag = null;
            if (entity == null)
                return false;

            ResultBuffer rb = entity.GetXDataForApplication(RegAppName);
            if (rb == null)
                return false;

            TypedValue[] vals = rb.AsArray();
            // Fewer than four values do not make a tag.
            if (vals == null || vals.Length < 4)
                return false;

            Guid projectId;
            // The project value must parse as a Guid; otherwise the entity is treated as untagged.
            if (vals[1].Value == null || !Guid.TryParse(vals[1].Value.ToString(), out projectId))
                return false;

            // Convert.ToInt32 can throw on unexpected values. The catch turns that into a false
            // return with tag set to null.
            try
            {
                tag = new GeneratedObjectTagData
                {
                    ProjectId = projectId,
                    Role = (GeneratedObjectRole)Convert.ToInt32(vals[2].Value),
                    Generation = Convert.ToInt32(vals[3].Value)
                };

                // Optional values are read only when present. With the four-value form, SourceKind
                // and SourceHandle keep their empty-string defaults.
                if (vals.Length > 4 && vals[4].Value != null)
                    tag.SourceKind = vals[4].Value.ToString();

                if (vals.Length > 5 && vals[5].Value != null)
                    tag.SourceHandle = vals[5].Value.ToString();

                if (vals.Length > 6 && vals[6].Value != null)
                {
                    Guid typeId;
                    if (Guid.TryParse(vals[6].Value.ToString(), out typeId))
                        tag.ExcavationTypeId = typeId;
                }

                return true;
            }
            catch
            {
                tag = null;
                return false;
            }
        }

        /// <summary>
        /// Compares only the project id, so any role or source counts as owned.
        /// </summary>
        public static bool IsOwnedBy(Entity entity, Guid projectId)
        {
            GeneratedObjectTagData tag;
            return TryReadTag(entity, out tag) && tag.ProjectId == projectId;
        }

        /// <summary>
        /// The table is opened for read and upgraded to write only when the name is missing. If the
        /// table cannot be opened, nothing is registered.
        /// </summary>
        private static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (rat == null || rat.Has(RegAppName))
                return;

            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord { Name = RegAppName };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
