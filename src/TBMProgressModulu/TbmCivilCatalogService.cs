/*
 * Lists Civil 3D alignments, and the profiles and profile views of one alignment, as name and
 * handle pairs sorted by name. Each method opens objects read-only in its own transaction and
 * skips any id that does not open as the expected type. A method returns an empty list when there
 * is no active Civil document or the alignment handle resolves to a null id. Handles returned by
 * GetAlignments are the alignmentHandle input of the other two methods.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public static class TbmCivilCatalogService
    {
        /// <summary>
        /// Alignment ids come from the active Civil document but are opened through db's
        /// transaction, so db should be that document's database.
        /// </summary>
        public static List<TbmCivilObjectItem> GetAlignments(Database db)
        {
            List<TbmCivilObjectItem> list = new List<TbmCivilObjectItem>();
            CivilDocument civilDocument = CivilApplication.ActiveDocument;
            if (civilDocument == null)
                return list;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civilDocument.GetAlignmentIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Alignment alignment))
                        continue;

                    list.Add(new TbmCivilObjectItem
                    {
                        Name = alignment.Name,
                        Handle = alignment.Handle.ToString()
                    });
                }

                // Committing closes the read-only transaction normally; nothing was modified.
                tr.Commit();
            }

            // Plain string ordering, so for example "AL-10" sorts before "AL-2".
            return list.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// The handle is turned into an id by TbmProfilePlacementService.ResolveHandle; a null id,
        /// or an id that is not an alignment, gives an empty list.
        /// </summary>
        public static List<TbmCivilObjectItem> GetProfiles(Database db, string alignmentHandle)
        {
            List<TbmCivilObjectItem> list = new List<TbmCivilObjectItem>();
            ObjectId alignmentId = TbmProfilePlacementService.ResolveHandle(db, alignmentHandle);
            if (alignmentId.IsNull)
                return list;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Returning here disposes the transaction without committing, which is harmless
                // because nothing was opened for write.
                if (!(tr.GetObject(alignmentId, OpenMode.ForRead) is Alignment alignment))
                    return list;

                foreach (ObjectId id in alignment.GetProfileIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Profile profile))
                        continue;

                    list.Add(new TbmCivilObjectItem
                    {
                        Name = profile.Name,
                        Handle = profile.Handle.ToString()
                    });
                }

                tr.Commit();
            }

            return list.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Same flow as GetProfiles, but it walks the alignment's profile view ids instead of its
        /// profile ids.
        /// </summary>
        public static List<TbmCivilObjectItem> GetProfileViews(Database db, string alignmentHandle)
        {
            List<TbmCivilObjectItem> list = new List<TbmCivilObjectItem>();
            ObjectId alignmentId = TbmProfilePlacementService.ResolveHandle(db, alignmentHandle);
            if (alignmentId.IsNull)
                return list;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (!(tr.GetObject(alignmentId, OpenMode.ForRead) is Alignment alignment))
                    return list;

                foreach (ObjectId id in alignment.GetProfileViewIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is ProfileView profileView))
                        continue;

                    list.Add(new TbmCivilObjectItem
                    {
                        Name = profileView.Name,
                        Handle = profileView.Handle.ToString()
                    });
                }

                tr.Commit();
            }

            return list.OrderBy(x => x.Name).ToList();
        }
    }
}
