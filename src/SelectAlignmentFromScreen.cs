/*
 * Prompts the user to pick one Civil 3D alignment and returns its ObjectId. The document, editor
 * and database are captured when the object is built. Each call locks the document and runs the
 * prompt inside a transaction, which is committed whether or not a pick succeeds.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    class SelectAlignmentFromScreen
    {
        CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// This editor belongs to whichever drawing was active at construction, so later calls
        /// still prompt in that drawing.
        /// </summary>
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;
        Transaction str;

        ObjectId sampleLineGroupId = ObjectId.Null;
        /// <summary>
        /// This value is kept between calls and never reset. A cancelled pick therefore returns the
        /// previous alignment, or ObjectId.Null if none was picked.
        /// </summary>
        public ObjectId alignmentId = ObjectId.Null;
        public ObjectId SelectAlignmentFromDrawing()
        {
            using (AcadDoc.LockDocument())
            using (str = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                //# Sadece Güzergah Seçmek İçin #
                try
                {
                    var entityOptions = new PromptEntityOptions("\nBir güzergah seçiniz:\n");
                    // AutoCAD requires the reject message to be set before AddAllowedClass.
                    // Passing true allows only the Alignment class itself.
                    entityOptions.SetRejectMessage("\nSadece güzergah seçebilirsiniz!\n");
                    entityOptions.AddAllowedClass(typeof(Alignment), true);

                    PromptEntityResult entityResult = ed.GetEntity(entityOptions);

                    if (entityResult.Status == PromptStatus.OK)
                    {
                        alignmentId = entityResult.ObjectId;
                    }
                    else
                    {
                        ed.WriteMessage("\nGüzergah seçimi iptal edildi.\n");
                    }
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nHata oluştu: " + ex.Message + "\n");
                }

                str.Commit();
            }
            return alignmentId;
        }
    }
}
