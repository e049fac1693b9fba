// Stand-in for Civil 3D's CivilDocument: the Civil objects of one drawing are found in its model space.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public class CivilDocument
    {
        internal CivilDocument(Database db) { Database = db; }
        internal Database Database { get; }

        /// <summary>The surfaces of the drawing (TIN and volume surfaces).</summary>
        public ObjectIdCollection GetSurfaceIds() => IdsOf<Autodesk.Civil.DatabaseServices.Surface>();
        /// <summary>The feature lines that belong to no site (the stand-in has no sites: all of them).</summary>
        public ObjectIdCollection GetSitelessFeatureLineIds() => IdsOf<Autodesk.Civil.DatabaseServices.FeatureLine>();
        public DatabaseServices.CogoPointCollection CogoPoints => new DatabaseServices.CogoPointCollection(Database);
        public DatabaseServices.Styles.StylesRoot Styles => new DatabaseServices.Styles.StylesRoot(Database);
        public DatabaseServices.UDPClassificationCollection PointUDPClassifications { get; } = new DatabaseServices.UDPClassificationCollection();
        public DatabaseServices.PointGroupCollection PointGroups => new DatabaseServices.PointGroupCollection(Database);
        public ObjectIdCollection GetAllPointIds() => IdsOf<Autodesk.Civil.DatabaseServices.CogoPoint>();
        public ObjectIdCollection GetAlignmentIds() => IdsOf<Autodesk.Civil.DatabaseServices.Alignment>();
        public DatabaseServices.CorridorCollection CorridorCollection => new DatabaseServices.CorridorCollection(this);

        /// <summary>The ids of model-space objects of type T, in handle order.</summary>
        internal ObjectIdCollection IdsOf<T>() where T : DBObject
        {
            var ids = new ObjectIdCollection();
            var bt = (BlockTable)Database.BlockTableId.GetObject(OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead))
                if (id.GetObject(OpenMode.ForRead) is T) ids.Add(id);
            return ids;
        }
    }
}
