/*
 * Finds the ObjectId of a TIN surface by name in the active Civil document. Every surface id is
 * visited and opened for read; ones that are not TinSurface are passed over by the cast. An empty
 * name, no surfaces or no match return ObjectId.Null.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    // bu sınıf bir tin name veriliyor, Object IDsi tutuluyor.
    // bundan sonra profil view içine yerleştirmede kullanılacak object 
    class getSurfaceIdFromName
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
            Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        Transaction str;

        public ObjectId GetSurfaceIdFromSurfaceName(string surfaceName)
        {
            ObjectId surfaceTargetID = ObjectId.Null; // sürekli object bulunamadı hatasına girildiğinde, takılma diger adımlara kaçıyor
            using (AcadDoc.LockDocument())
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    if (surfaceName != string.Empty)
                    {
                        if (CivDoc.GetSurfaceIds().Count > 0)
                        {
                            try
                            {
                                foreach (ObjectId surfaceId in CivDoc.GetSurfaceIds())
                                {
                                    TinSurface surface = str.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                                    // Every surface is checked, so if two TIN surfaces share the
                                    // name, the later one in the collection wins. With surfaces
                                    // "EG" and "FG" and the name "FG", FG's id is returned.
                                    if (surface != null && surface.Name == surfaceName)
                                    {
                                        surfaceTargetID = surfaceId;
                                    }
                                }
                            }
                            catch (System.InvalidOperationException e)
                            {
                                // An InvalidOperationException ends the scan early. The message
                                // goes to the editor, and any id found before it is still
                                // returned.
                                ed.WriteMessage("\n" + e + "\n");
                            }
                        }
                    }
                    str.Commit();
                }
            return surfaceTargetID;
        }



    }
}
