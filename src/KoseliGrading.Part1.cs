/*
 * Holds two plain data records: a surface's ObjectId paired with its name, and a named, ordered
 * group of object ids with a root feature line and an optional total surface. Both return their
 * name from ToString.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal sealed class KoseliGradingSurfaceItem
    {
        /// <summary>
        /// The name is stored unchecked, so a null name makes ToString return null.
        /// </summary>
        public KoseliGradingSurfaceItem(ObjectId id, string name)
        {
            Id = id;
            Name = name;
        }

        public ObjectId Id { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class KoseliGradingGroupRecord
    {
        public string GroupId = string.Empty;
        public string Name = string.Empty;
        public int Order = 0;
        public ObjectId RootFeatureLineId = ObjectId.Null;
        /// <summary>
        /// Starts as an empty list, so a new record has no members rather than null.
        /// </summary>
        public List<ObjectId> MemberIds = new List<ObjectId>();
        public ObjectId TotalSurfaceId = ObjectId.Null;
        public string TotalSurfaceName = string.Empty;

        public override string ToString()
        {
            return Name;
        }
    }
}
