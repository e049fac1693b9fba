/*
 * Exposes the owner's currently selected earthwork surface through ISelectedSurfaceProvider,
 * returning ObjectId.Null or an empty name when no owner was passed in.
 */
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Contracts;

namespace _valmeTia.SubStructureModulu.Integration
{
    public sealed class SelectedSurfaceProvider : ISelectedSurfaceProvider
    {
        private readonly SubStructures _owner;
        public SelectedSurfaceProvider(SubStructures owner){_owner=owner;}
        public ObjectId GetSelectedSurfaceId() { return _owner == null ? ObjectId.Null : _owner.GetSelectedEarthworkSurfaceId(); }
        public string GetSelectedSurfaceName() { return _owner == null ? string.Empty : _owner.GetSelectedEarthworkSurfaceName(); }
    }
}
