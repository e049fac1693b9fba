/*
 * For a BacaEditRow with a set BacaId, looks up its record through BacaTable. When the record has
 * a block reference, the block's current rotation is passed to
 * NetworkEditor.RotateManholeAndUpdateConnectedPipes along with the row's BacaId. A null row, a
 * null BacaId or a missing record returns quietly, and a null block id only writes a message.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using _valmeTia.EditSession;

namespace _valmeTia.Presentation
{
    internal static class BacaPresentationBuilder
    {
        public static void EnsureBacaPresentation(Database db, Transaction tr, RelationalTableManager mgr, BacaEditRow row)
        {
            // The editor is null when no document is active, and it is used only for the message
            // below.
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;

            if (row == null)
                return;

            if (row.BacaId.IsNull)
            {
                return;
            }

            string bacaId = DbHandleUtils.ToHandleString(row.BacaId);

            BacaRecord rec = BacaTable.GetRecordByBacaId(db, tr, mgr, row.BacaId);
            if (rec == null)
            {
                return;
            }

            int rowIndex = BacaTable.FindRowByBacaHandleString(db, tr, mgr, rec.BacaBlockHandle);

            if (rec.BacaBlockId.IsNull)
            {
                if (ed != null)
                    ed.WriteMessage("\nBacaBlockId NULL");
            }
            else
            {
                BlockReference br = tr.GetObject(rec.BacaBlockId, OpenMode.ForRead) as BlockReference;
                if (br == null)
                {
                    return;
                }

                // The rotation passed is the block reference's own current value, read within the
                // caller's transaction.
                NetworkEditor.RotateManholeAndUpdateConnectedPipes(
                    db, tr, mgr, row.BacaId, br.Rotation, true);
            }
        }
    }
}
