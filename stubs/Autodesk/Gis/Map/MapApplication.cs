// Stand-in for Map 3D's MapApplication: the Map session, one project (ProjectModel) per open drawing.
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Gis.Map.Project;

namespace Autodesk.Gis.Map
{
    public class MapApplication
    {
        private readonly Dictionary<Document, ProjectModel> _projects = new Dictionary<Document, ProjectModel>();

        /// <summary>The project of the active drawing (null with no drawing open).</summary>
        public ProjectModel ActiveProject
        {
            get
            {
                var doc = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                ProjectModel p;
                if (!_projects.TryGetValue(doc, out p)) _projects[doc] = p = new ProjectModel();
                return p;
            }
        }
    }
}
