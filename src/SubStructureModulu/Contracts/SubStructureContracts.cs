/*
 * Data carriers for building excavation surfaces, computing their volumes and storing projects
 * together with the objects generated for them. They hold values only; the collection properties
 * start empty and non-null.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Contracts
{
    public sealed class ExcavationBuildRequest
    {
        public Database Database { get; set; }
        public ObjectId TerrainSurfaceId { get; set; }
        public ExcavationProject Project { get; set; }
        public InfrastructureNetworkSnapshot Network { get; set; }
        public bool PreviewOnly { get; set; }
    }

    public sealed class ExcavationBuildOutput
    {
        public Guid ProjectId { get; set; }
        public string ExcavationSurfaceHandle { get; set; }
        /// <summary>
        /// Holds handles of several surfaces alongside the single ExcavationSurfaceHandle.
        /// </summary>
        public List<string> ExcavationSurfaceHandles { get; set; } = new List<string>();
        public GeneratedObjectSet Generated { get; set; } = new GeneratedObjectSet();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class ExcavationVolumeRequest
    {
        public Database Database { get; set; }
        public ObjectId TerrainSurfaceId { get; set; }
        public ObjectId ExcavationSurfaceId { get; set; }
        /// <summary>
        /// Holds several surface ids alongside the single ExcavationSurfaceId.
        /// </summary>
        public List<ObjectId> ExcavationSurfaceIds { get; set; } = new List<ObjectId>();
        public ExcavationProject Project { get; set; }
        public InfrastructureNetworkSnapshot Network { get; set; }
    }

    public sealed class SubStructureStoredModel
    {
        /// <summary>
        /// Defaults to 0 here, while ExcavationFormationTypeStore starts at 1.
        /// </summary>
        public int SchemaVersion { get; set; }
        public List<ExcavationProject> Projects { get; set; } = new List<ExcavationProject>();
        public List<GeneratedObjectSet> GeneratedObjectSets { get; set; } = new List<GeneratedObjectSet>();
    }
}
