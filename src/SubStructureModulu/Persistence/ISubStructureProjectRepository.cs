/*
 * Stores the whole substructure model as XML in the drawing's named objects dictionary, under a
 * module dictionary holding a single Xrecord. Save upgrades the model, serializes it behind a
 * prefix marker and splits the text into text entries of at most 240 characters. Load joins those
 * entries back in order, checks the prefix, deserializes the XML and runs the same schema upgrade.
 * On load, a missing dictionary, a missing record, a missing prefix or a deserialization error
 * yields a fresh version-4 model instead of an exception. The migrator fills null collections and
 * applies per-version defaults step by step up to version 4, then normalizes manhole types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Persistence
{
    public sealed class SubStructureProjectRepository : ISubStructureProjectRepository
    {
        private const string PayloadPrefix = "XML1:";
        private const string ModuleDictionaryKey = "1E1_SUBSTRUCTURE_MODEL";
        private const string ModelKey = "MODEL";
        private const int MaxXRecordStringLength = 240;

        /// <summary>
        /// Opens and commits its own read transaction; use the other overload when a transaction is
        /// already open.
        /// </summary>
        public SubStructureStoredModel Load(Database database)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var model = Load(database, tr);
                tr.Commit();
                return model;
            }
        }

        public SubStructureStoredModel Load(Database database, Transaction tr)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (tr == null) throw new ArgumentNullException(nameof(tr));

            var root = tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            // A drawing with no module dictionary counts as an empty model rather than an error.
            if (root == null || !root.Contains(ModuleDictionaryKey)) return NewModel();

            var moduleDictionary = tr.GetObject(root.GetAt(ModuleDictionaryKey), OpenMode.ForRead) as DBDictionary;
            if (moduleDictionary == null || !moduleDictionary.Contains(ModelKey)) return NewModel();

            var record = tr.GetObject(moduleDictionary.GetAt(ModelKey), OpenMode.ForRead) as Xrecord;
            if (record == null || record.Data == null) return NewModel();

            var sb = new System.Text.StringBuilder();
            // Entries are joined in stored order, which reverses the chunking done in Save; null
            // values are skipped.
            foreach (TypedValue tv in record.Data)
                if (tv.Value != null) sb.Append(tv.Value.ToString());

            string payload = sb.ToString();
            if (string.IsNullOrWhiteSpace(payload)) return NewModel();

            try
            {
                // Text without the prefix is not parsed and is replaced by a new model.
                if (!payload.StartsWith(PayloadPrefix, StringComparison.Ordinal)) return NewModel();
                string xml = payload.Substring(PayloadPrefix.Length);
                using (var reader = new StringReader(xml))
                {
                    var model = Serializer.Deserialize(reader) as SubStructureStoredModel;
                    return SubStructureSchemaMigrator.Upgrade(model);
                }
            }
            catch
            {
                // Errors from deserialization or upgrade end here, and the caller gets a new
                // model, the same result as an empty drawing.
                return NewModel();
            }
        }

        public void Save(Database database, SubStructureStoredModel model)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            // Upgrading before serializing means the written XML has non-null collections and the
            // current schema version. A null model is saved as an empty one.
            model = SubStructureSchemaMigrator.Upgrade(model);
            string payload;
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, model);
                payload = PayloadPrefix + writer.ToString();
            }

            using (var tr = database.TransactionManager.StartTransaction())
            {
                // The root is opened for write because the module dictionary may have to be added
                // to it.
                var root = tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (root == null) throw new InvalidOperationException("NamedObjectsDictionary açılamadı.");

                DBDictionary moduleDictionary;
                if (!root.Contains(ModuleDictionaryKey))
                {
                    moduleDictionary = new DBDictionary();
                    root.SetAt(ModuleDictionaryKey, moduleDictionary);
                    // Newly created objects are registered with the transaction after SetAt so
                    // they are committed with it.
                    tr.AddNewlyCreatedDBObject(moduleDictionary, true);
                }
                else
                {
                    moduleDictionary = tr.GetObject(root.GetAt(ModuleDictionaryKey), OpenMode.ForWrite) as DBDictionary;
                }

                if (moduleDictionary == null) throw new InvalidOperationException("SubStructure veri sözlüğü açılamadı.");

                Xrecord record;
                if (!moduleDictionary.Contains(ModelKey))
                {
                    record = new Xrecord();
                    moduleDictionary.SetAt(ModelKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                else
                {
                    record = tr.GetObject(moduleDictionary.GetAt(ModelKey), OpenMode.ForWrite) as Xrecord;
                }

                if (record == null) throw new InvalidOperationException("SubStructure model kaydı açılamadı.");

                var values = new List<TypedValue>();
                // Splits the payload into chunks of at most 240 characters, each stored as one
                // text entry. For example, a 500-character payload gives chunks of 240, 240 and
                // 20.
                for (int i = 0; i < payload.Length; i += MaxXRecordStringLength)
                {
                    int len = Math.Min(MaxXRecordStringLength, payload.Length - i);
                    values.Add(new TypedValue((int)DxfCode.Text, payload.Substring(i, len)));
                }
                if (values.Count == 0) values.Add(new TypedValue((int)DxfCode.Text, "{}"));

                // Assigning Data replaces the previous payload entirely, so no leftover chunks
                // from a longer earlier save remain.
                record.Data = new ResultBuffer(values.ToArray());
                tr.Commit();
            }
        }

        /// <summary>
        /// Version 4 is the highest version the migrator produces, so a fresh model needs no
        /// upgrade steps.
        /// </summary>
        private static SubStructureStoredModel NewModel() { return new SubStructureStoredModel { SchemaVersion = 4 }; }
        /// <summary>
        /// A single cached serializer for the model type is shared by Load and Save.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SubStructureStoredModel));
    }

    /// <summary>
    /// Upgrades the model in place, and each step runs only when the stored version is below its
    /// target. A version-1 model goes through all three steps in order, while a version-3 model
    /// gets only the version-4 step.
    /// </summary>
    public static class SubStructureSchemaMigrator
    {
        public static SubStructureStoredModel Upgrade(SubStructureStoredModel model)
        {
            if (model == null) model = new SubStructureStoredModel();
            if (model.Projects == null) model.Projects = new List<ExcavationProject>();
            if (model.GeneratedObjectSets == null) model.GeneratedObjectSets = new List<GeneratedObjectSet>();

            // Zero or negative versions are treated as version 1, so such models receive every
            // upgrade step.
            if (model.SchemaVersion <= 0) model.SchemaVersion = 1;
            if (model.SchemaVersion < 2)
            {
                if (model.Projects != null)
                {
                    foreach (var project in model.Projects)
                    {
                        if (project == null) continue;
                        if (project.Settings == null) project.Settings = new ExcavationSettings();
                        // The version-2 step turns both flags on for every project, overwriting
                        // stored values. It sets each epsilon to 0.01 only where the stored value
                        // is not positive.
                        project.Settings.UseIntegratedExcavationSurface = true;
                        project.Settings.MergeContinuousPipeRuns = true;
                        if (project.Settings.ManholeStepPlanEpsilon <= 0.0) project.Settings.ManholeStepPlanEpsilon = 0.01;
                        if (project.Settings.ManholeStepElevationEpsilon <= 0.0) project.Settings.ManholeStepElevationEpsilon = 0.01;
                        project.Settings.Normalize();
                    }
                }
                model.SchemaVersion = 2;
            }

            if (model.SchemaVersion < 3)
            {
                if (model.Projects != null)
                {
                    foreach (var project in model.Projects)
                    {
                        if (project == null) continue;
                        if (project.ManholeDefinitions == null) project.ManholeDefinitions = new List<ManholeExcavationDefinition>();
                        foreach (var manhole in project.ManholeDefinitions)
                        {
                            if (manhole == null) continue;
                            if (manhole.BottomBoundaryLocal == null) manhole.BottomBoundaryLocal = new List<InfraPoint3>();
                            // With fewer than three boundary points there is no footprint polygon,
                            // so the source fields are reset and marked undefined. The points
                            // themselves are kept.
                            if (manhole.BottomBoundaryLocal.Count < 3)
                            {
                                manhole.FootprintSource = "UNDEFINED_V3";
                                manhole.SourcePolylineIndex = -1;
                                manhole.SourceBoundaryArea = 0.0;
                                manhole.WorkingClearance = 0.0;
                            }
                        }
                    }
                }
                model.SchemaVersion = 3;
            }

            if (model.SchemaVersion < 4)
            {
                if (model.Projects != null)
                {
                    foreach (ExcavationProject project in model.Projects)
                    {
                        if (project == null) continue;
                        if (project.ManholeTypes == null) project.ManholeTypes = new List<ManholeTypeDefinition>();
                    }
                }
                model.SchemaVersion = 4;
            }

            // This pass runs on every upgrade, not only for old versions, so each load and save
            // normalizes every non-null manhole type.
            if (model.Projects != null)
            {
                foreach (ExcavationProject project in model.Projects)
                {
                    if (project == null) continue;
                    if (project.ManholeTypes == null) project.ManholeTypes = new List<ManholeTypeDefinition>();
                    foreach (ManholeTypeDefinition type in project.ManholeTypes)
                        if (type != null) type.Normalize();
                }
            }
            model.SchemaVersion = 4;

            return model;
        }
    }
}
