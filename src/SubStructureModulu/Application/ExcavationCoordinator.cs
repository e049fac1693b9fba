/*
 * Runs excavation work on an AutoCAD drawing database. It loads or creates the newest project from
 * a repository store, generates excavation surfaces through a backend, and computes earthwork
 * volumes against the terrain surface currently selected. Each method reloads the store and saves
 * the whole store back, so the store is the shared state. Generate must run before
 * CalculateVolumes, because volumes come from the generated object set that Generate records for
 * the project.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    public sealed class ExcavationCoordinator
    {
        private readonly IInfrastructureSnapshotProvider _snapshotProvider;
        private readonly ISelectedSurfaceProvider _surfaceProvider;
        private readonly ISubStructureProjectRepository _repository;
        private readonly IExcavationSurfaceBackend _backend;

        /// <summary>
        /// All four dependencies are required, and a null one throws ArgumentNullException at
        /// construction.
        /// </summary>
        public ExcavationCoordinator(IInfrastructureSnapshotProvider snapshotProvider, ISelectedSurfaceProvider surfaceProvider, ISubStructureProjectRepository repository, IExcavationSurfaceBackend backend)
        {
            _snapshotProvider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
            _surfaceProvider = surfaceProvider ?? throw new ArgumentNullException(nameof(surfaceProvider));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        }
        public InfrastructureNetworkSnapshot BuildSnapshot(Database db) => _snapshotProvider.Build(db);
        /// <summary>
        /// Returns the project with the latest UpdatedUtc. When the store has none, a new project
        /// is added and saved at once, so the next load finds it.
        /// </summary>
        public ExcavationProject LoadOrCreateProject(Database db)
        {
            var store = _repository.Load(db);
            var project = store.Projects.OrderByDescending(x => x.UpdatedUtc).FirstOrDefault();
            if (project == null) { project = new ExcavationProject(); store.Projects.Add(project); _repository.Save(db, store); }
            return project;
        }
        public void SaveProject(Database db, ExcavationProject project)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            // Stamping the time first makes this project the newest, so LoadOrCreateProject
            // returns it next.
            project.UpdatedUtc = DateTime.UtcNow;
            // When no surface is selected, the stored terrain handle keeps its earlier value
            // instead of being cleared.
            var sel = _surfaceProvider.GetSelectedSurfaceId(); if (!sel.IsNull) project.TerrainSurfaceHandle = DbHandleUtils.ToHandleString(sel);
            // The project is upserted by Id. An existing entry is replaced, and otherwise the
            // project is appended.
            var store = _repository.Load(db); var idx = store.Projects.FindIndex(x => x.Id == project.Id);
            if (idx >= 0) store.Projects[idx] = project; else store.Projects.Add(project);
            _repository.Save(db, store);
        }
        public EarthworkResult CalculateVolumes(Database db, ExcavationProject project, InfrastructureNetworkSnapshot network = null)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (project == null) throw new ArgumentNullException(nameof(project));
            var terrainId = _surfaceProvider.GetSelectedSurfaceId();
            if (terrainId.IsNull) throw new System.InvalidOperationException("Hacim hesabı için hedef arazi yüzeyi seçilmedi.");
            // The network is optional, and a fresh snapshot is built when the caller passes none.
            if (network == null) network = _snapshotProvider.Build(db);
            var store = _repository.Load(db);
            // Takes the set with the highest Generation for this project. Generate removes older
            // sets, so there is normally just one.
            var generatedSet = store.GeneratedObjectSets
                .Where(x => x.ProjectId == project.Id)
                .OrderByDescending(x => x.Generation)
                .FirstOrDefault();

            if (generatedSet == null)
                throw new System.InvalidOperationException("Önce kazı yüzeylerini üretin.");

            // Handles that no longer resolve, for example erased objects, give null ids and are
            // dropped. If none remain, the call throws.
            var excavationSurfaceIds = generatedSet.Objects
                .Where(x => x.Role == GeneratedObjectRole.ExcavationSurface)
                .Select(x => DbHandleUtils.FromHandleString(db, x.Handle))
                .Where(x => !x.IsNull)
                .ToList();

            if (excavationSurfaceIds.Count == 0)
                throw new System.InvalidOperationException("Üretilmiş kazı yüzeyi bulunamadı.");

            // The volume engine is created here on each call, not injected like the backend.
            var engine = new _valmeTia.SubStructureModulu.Civil3D.EarthworkVolumeEngine();
            return engine.Calculate(new ExcavationVolumeRequest
            {
                Database = db,
                TerrainSurfaceId = terrainId,
                ExcavationSurfaceIds = excavationSurfaceIds,
                Project = project,
                Network = network
            });
        }

        /// <summary>
        /// Throws when no terrain surface is selected or the snapshot has no pipes. Settings are
        /// normalized before the backend sees them.
        /// </summary>
        public ExcavationBuildOutput Generate(Database db, ExcavationProject project, bool previewOnly)
        {
            if (db == null) throw new ArgumentNullException(nameof(db)); if (project == null) throw new ArgumentNullException(nameof(project));
            var terrainId = _surfaceProvider.GetSelectedSurfaceId();
            if (terrainId.IsNull) throw new InvalidOperationException("Referans yüzeyler bölümünden hedef yüzeyi seçin. Birden fazla yüzey varsa listede ayrıca tıklayarak aktif yüzeyi belirtin.");
            var snapshot = _snapshotProvider.Build(db);
            if (snapshot.Pipes.Count == 0) throw new InvalidOperationException("Kazı üretilecek kayıtlı boru bulunamadı.");
            project.Settings.Normalize(); project.TerrainSurfaceHandle = DbHandleUtils.ToHandleString(terrainId);
            var output = _backend.Build(new ExcavationBuildRequest { Database = db, TerrainSurfaceId = terrainId, Project = project, Network = snapshot, PreviewOnly = previewOnly });
            project.UpdatedUtc = DateTime.UtcNow;
            var store = _repository.Load(db);
            var pidx = store.Projects.FindIndex(x => x.Id == project.Id); if (pidx >= 0) store.Projects[pidx] = project; else store.Projects.Add(project);
            // The new output replaces every earlier generated set for this project, even when
            // previewOnly is true. The project and its sets are saved together in one Save.
            store.GeneratedObjectSets.RemoveAll(x => x.ProjectId == project.Id); store.GeneratedObjectSets.Add(output.Generated); _repository.Save(db, store);
            return output;
        }
    }
}
