/*
 * Defines the service contracts of the substructure excavation flow. A snapshot provider builds
 * the network from a Database, and strategies turn that network plus a project into common
 * regions. A resolver gives each pipe's trench section, and a backend builds generated output or
 * removes it per project id.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Contracts
{
    public interface ICommonExcavationStrategy
    {
        /// <summary>
        /// Exposes the CommonExcavationMode a strategy handles, which lets a caller match
        /// strategies to that enum.
        /// </summary>
        CommonExcavationMode Mode { get; }
        IReadOnlyList<CommonExcavationRegion> BuildRegions(InfrastructureNetworkSnapshot network, ExcavationProject project);
    }

    public interface IEarthworkVolumeEngine
    {
        EarthworkResult Calculate(ExcavationVolumeRequest request);
    }

    public interface IExcavationSurfaceBackend
    {
        ExcavationBuildOutput Build(ExcavationBuildRequest request);
        void RemoveGenerated(Database database, Guid projectId);
    }

    public interface IInfrastructureSnapshotProvider
    {
        InfrastructureNetworkSnapshot Build(Database database);
    }

    public interface ISelectedSurfaceProvider
    {
        ObjectId GetSelectedSurfaceId();
        string GetSelectedSurfaceName();
    }

    public interface ISubStructureProjectRepository
    {
        SubStructureStoredModel Load(Database database);
        void Save(Database database, SubStructureStoredModel model);
    }

    public interface ITrenchSectionResolver
    {
        TrenchSectionDefinition Resolve(InfrastructurePipeSnapshot pipe, ExcavationProject project);
    }
}
