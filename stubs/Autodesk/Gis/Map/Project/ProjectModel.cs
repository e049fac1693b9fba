// Stand-in for Map 3D's ProjectModel: a drawing's Map project; Projection is the drawing's coordinate-system
// code ("" when none is assigned). Assigning a code that the coordinate-system library lacks fails, as in Map.
using System;
using Autodesk.Map.IM.CoordinateSystem.Factory;

namespace Autodesk.Gis.Map.Project
{
    public class ProjectModel
    {
        private string _projection = "";

        public string Projection
        {
            get { return _projection; }
            set
            {
                string code = (value ?? "").Trim();
                if (code.Length > 0 && CoordinateSystemFactory.Find(code) == null)
                    throw new ArgumentException("Coordinate system '" + code + "' is not in the library.");
                _projection = code;
            }
        }
    }
}
