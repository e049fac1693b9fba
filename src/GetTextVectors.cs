/*
 * Copies selected entities into model space, runs a text-explode command on the copies, then
 * colours whatever that command created. EXPVECS clones the selection, makes the clones the
 * implied selection, hooks ObjectAppended and queues TXTEXP followed by TXTFIX. The handler
 * records every entity appended meanwhile in _entIds. TXTFIX unhooks the handler and sets those
 * entities to colour index 1. The two commands share _entIds and the handler through this object,
 * so TXTFIX only finds entities when EXPVECS ran first on it.
 */
using System;
using System.Data;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace _valmeTia
{
    class GetTextVectors
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
           Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
            Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public Transaction str;
        public Transaction strX;

        private ObjectIdCollection _entIds;

        [CommandMethod("EXPVECS")]
        public void ExplodeToVectors()
        {
            // SELECT ENTITIES
            _entIds = new ObjectIdCollection();
            var options = new PromptSelectionOptions();
            options.MessageForAdding = "Select text objects to explode";
            var result = ed.GetSelection(options);

            if (result.Status != PromptStatus.OK)
                return;

            var selectionSet = result.Value;
            var ids = selectionSet.GetObjectIds();

            // LOOP ENTITIES, GET NAME vs
            var space = SymbolUtilityServices.GetBlockModelSpaceId(db);
            // Echoes each selected id to the command line.
            for (var i = 0; i < ids.Length; i++)
            {
                yaz(ids[i].ToString());
            }



            // COPY ENTITIES, MAP, GET NEW IDS, SELECT NEW ENTITIES
            var map = new IdMapping();
            // Clones go into model space whatever the current space is; the IdMapping links each
            // source id to its clone.
            db.DeepCloneObjects(
                new ObjectIdCollection(ids),
                space,
                map,
                false);

            // map[id].Value is the clone's id, so newIds keeps the order of ids.
            var newIds =
                ids
                .Select(id => map[id].Value)
                .ToArray();

            // Making the clones the implied selection lets the queued commands act on them. The
            // ObjectAppended hook is attached only after cloning, so the clones themselves are not
            // recorded in _entIds.
            ed.SetImpliedSelection(newIds);

            var doc = AcadDoc.GetAcadDocument();
            var adoc = doc.GetType();

            // COMMAND 2:  COLLECT ENTITIES APPENDED BY THE EXPLODE
            db.ObjectAppended += ObjectAppended;


            // COMMAND 3
            AcadDoc.SendStringToExecute("TXTEXP\n" + "TXTFIX\n", false, false, false);
        }
        private void yaz(string s)
        {
            ed.WriteMessage("\n" + s + "\n");
        }

        [CommandMethod("TXTFIX", CommandFlags.NoHistory)]
        public void FixText()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database localDb = doc.Database;
            Editor localEd = doc.Editor;

            // UNREGISTER THE ObjectAppended EVENT SO THAT THIS
            // COMMAND DOES NOT CHANGE THE COLOR

            localDb.ObjectAppended -= ObjectAppended;

            // STOP IF NO ENTITIES FOUND
            if (_entIds == null || _entIds.Count == 0)
            {
                localEd.WriteMessage("\nCould not find any entities created by TXTEXP.");
                return;
            }

            // OPEN EACH ENTITY AND CHANGE ITS COLOR
            // (REDUCED EXCEPTION HANDLING FOR CODE CLARITY)
            using (AcadDoc.LockDocument())
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId entityId in _entIds)
                    {
                        // Entities appended during the explode may be erased again before TXTFIX
                        // runs, and opening an erased id for write would throw.
                        if (entityId.IsErased)
                            continue;

                        // CHANGE COLOR
                        Entity entity =
                            (Entity)str.GetObject(entityId, OpenMode.ForWrite);
                        // Colour index 1 is red in the AutoCAD colour index.
                        entity.ColorIndex = 1;
                    }
                    str.Commit();
                }


        }
        /// <summary>
        /// Only entities are recorded; other objects appended to the database are ignored. _entIds
        /// is created by EXPVECS before this handler is attached.
        /// </summary>
        private void ObjectAppended(object sender, ObjectEventArgs e)
        {
            if (e.DBObject is Entity)
            {
                _entIds.Add(e.DBObject.ObjectId);
            }
        }


    }
}
