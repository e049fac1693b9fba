using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    class BlockProducer
    {
        /// <summary>
        /// Asks for the block's name; the block always gets one new, empty polyline.
        /// </summary>
        [CommandMethod("ekohito")]
        public void CreatingABlock()
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            PromptResult name = Application.DocumentManager.MdiActiveDocument.Editor.GetString("\nBlock name: ");
            if (name.Status != PromptStatus.OK) return;
            string Name = name.StringResult;

            // Nothing is written when the name already exists; the commit then only closes the
            // read.
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                // Open the Blocks table for read
                BlockTable blockTable = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                // Check if the block with the specified name already exists
                if (blockTable.Has(Name) == false)
                {
                    // Create a new block table record
                    using (BlockTableRecord blockTableRecord = new BlockTableRecord())
                    {
                        blockTableRecord.Name = Name;
                        // Origin at zero means block geometry is placed relative to the world
                        // origin when inserted.
                        blockTableRecord.Origin = new Point3d(0, 0, 0); // Set the block origin as needed

                        // Add entities to the block, for example, a polyline
                        using (Polyline polyline = new Polyline())
                        {
                            // Add the polyline to the block table record
                            blockTableRecord.AppendEntity(polyline);

                            // Upgrade the block table to write
                            blockTable.UpgradeOpen();

                            // Add the new block table record to the block table
                            blockTable.Add(blockTableRecord);
                            // The record must be added to the block table before being registered
                            // with the transaction, and the table must already be open for write
                            // from the upgrade above.
                            transaction.AddNewlyCreatedDBObject(blockTableRecord, true);
                        }
                    }
                }
                // Commit the transaction
                transaction.Commit();
            }
        }
    }

}
