// Stand-in for Civil 3D's point group: a named query over the drawing's COGO points.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class PointGroup : DBObject
    {
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public ObjectId PointStyleId { get; set; }
        public ObjectId PointLabelStyleId { get; set; }
        public bool IsApplyingPointStyleOverride { get; set; }
        public bool IsApplyingPointLabelStyleOverride { get; set; }
        public bool IsAllPointsGroup { get; internal set; }
        public PointGroupQuery GetQuery() => _query;
        private PointGroupQuery _query = new StandardPointGroupQuery();

        public void SetQuery(PointGroupQuery query) => _query = query ?? new StandardPointGroupQuery();
        /// <summary>
        /// Does nothing, because membership is recomputed from the query on every read. Civil 3D
        /// keeps a stored membership that stays out of date until Update runs.
        /// </summary>
        public void Update() { }
        public string CustomClassificationName { get; private set; } = "";
        public void UseCustomClassification(string classificationName) => CustomClassificationName = classificationName ?? "";

        private IEnumerable<CogoPoint> Members()
        {
            var points = new CogoPointCollection(Database);
            foreach (ObjectId id in points)
            {
                var p = (CogoPoint)id.GetObject(OpenMode.ForRead);
                if (IsAllPointsGroup || _query.Matches(p)) yield return p;
            }
        }

        public uint[] GetPointNumbers() => Members().Select(p => p.PointNumber).OrderBy(n => n).ToArray();
        public bool ContainsPoint(uint pointNumber) => Members().Any(p => p.PointNumber == pointNumber);
        public int PointsCount => Members().Count();
    }
}
