// Stand-in for Civil 3D's CogoPointCollection: the drawing's COGO points (those in model space), numbered uniquely.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal CogoPointCollection(Database db) { _db = db; }

        private List<CogoPoint> Points()
        {
            var list = new List<CogoPoint>();
            foreach (ObjectId id in ModelSpace(false)) if (id.GetObject(OpenMode.ForRead) is CogoPoint p) list.Add(p);
            return list;
        }

        private BlockTableRecord ModelSpace(bool write)
        {
            var bt = (BlockTable)_db.BlockTableId.GetObject(OpenMode.ForRead);
            return (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(write ? OpenMode.ForWrite : OpenMode.ForRead);
        }

        public int Count => Points().Count;

        private uint NextNumber()
        {
            uint max = 0;
            foreach (var p in Points()) if (p.PointNumber > max) max = p.PointNumber;
            return max + 1;
        }

        public ObjectId Add(Point3d location, bool useNextPointNumber) => Add(location, "", useNextPointNumber);
        public ObjectId Add(Point3d location, string description, bool useNextPointNumber)
            => Add(location, description, useNextPointNumber, false, false);
        /// <summary>
        /// The useNextPointNumber flag is ignored here: each new point takes the highest number in
        /// model space plus one. Description keys are never matched or applied, whatever the two
        /// key flags say, whereas Civil 3D applies the drawing's description key sets when those
        /// flags are true.
        /// </summary>
        public ObjectId Add(Point3d location, string description, bool useNextPointNumber, bool useDescriptionKeys, bool applyDescriptionKeys)
        {
            var p = new CogoPoint { PointNumber = NextNumber(), RawDescription = description ?? "" };
            p.SetLocation(location);
            var id = ModelSpace(true).AppendEntity(p);
            _db.TransactionManager.AddNewlyCreatedDBObject(p, true);
            return id;
        }
        public ObjectIdCollection Add(Point3dCollection locations, bool useNextPointNumber) => Add(locations, "", useNextPointNumber, false, false);
        public ObjectIdCollection Add(Point3dCollection locations, string description, bool useNextPointNumber, bool useDescriptionKeys, bool applyDescriptionKeys)
        {
            var ids = new ObjectIdCollection();
            foreach (var l in locations) ids.Add(Add(l, description, useNextPointNumber));
            return ids;
        }

        public void Remove(ObjectId id) => id.GetObject(OpenMode.ForWrite).Erase();
        public void Remove(uint pointNumber) => Remove(GetPointByPointNumber(pointNumber));

        public bool Contains(uint pointNumber) => Points().Exists(p => p.PointNumber == pointNumber);
        public bool Contains(ObjectId id) => Points().Exists(p => p.ObjectId == id);

        public ObjectId GetPointByPointNumber(uint pointNumber)
        {
            var p = Points().Find(x => x.PointNumber == pointNumber);
            if (p == null) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound);
            return p.ObjectId;
        }

        /// <summary>Gives a point another number; a number in use is refused.</summary>
        public void SetPointNumber(ObjectId id, uint newNumber)
        {
            if (Contains(newNumber)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey);
            ((CogoPoint)id.GetObject(OpenMode.ForWrite)).PointNumber = newNumber;
        }

        public IEnumerator<ObjectId> GetEnumerator() { foreach (var p in Points()) yield return p.ObjectId; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
