/*
 * Applies a point transformer to drawing entities, either the user's selection or everything in
 * model space, moving them in place or transforming clones appended to model space. Execute locks
 * the document and runs all ids through one transaction. Each entity is recorded as transformed,
 * skipped or failed in a TransformExecutionReport, and an exception on one entity is logged
 * without stopping the loop. A linear transformer becomes one affine matrix applied to any entity
 * type. Other transformers are handled per entity type by moving that type's defining points, and
 * unsupported types are skipped with a message.
 */
using System;
using System.Collections.Generic;
using _valmeTia.DonusumModulu.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Civil = Autodesk.Civil.DatabaseServices;
namespace _valmeTia.DonusumModulu.Civil3D
{
    /// <summary>
    /// For every processed id exactly one of the three counters is incremented, so their sum equals
    /// the id count. Messages collects skip reasons and exception texts, each tagged with an entity
    /// handle.
    /// </summary>
    public sealed class TransformExecutionReport
    {
        public int Transformed{get;set;}
        public int Skipped{get;set;}
        public int Failed{get;set;}
        public List<string> Messages{get;} = new List<string>();
    }
    public sealed class Civil3DTransformService
    {
        public TransformExecutionReport Execute(IPointTransformer transformer,TransformScope scope,TransformApplyMode mode)
        {
            Document doc=Application.DocumentManager.MdiActiveDocument;
            if(doc==null)throw new InvalidOperationException("Aktif çizim yok.");
            // A cancelled or empty selection yields an empty array, so Execute returns an empty
            // report without locking the document.
            ObjectId[] ids=scope==TransformScope.SelectedObjects?Select(doc.Editor):GetModelSpaceIds(doc.Database);
            var report=new TransformExecutionReport();
            if(ids==null||ids.Length==0)return report;
            using(doc.LockDocument())
            using(Transaction tr=doc.Database.TransactionManager.StartTransaction())
            {
                // Model space is opened for write because Copy mode appends clones to it.
                var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database),OpenMode.ForWrite);
                foreach(ObjectId id in ids)
                {
                    try
                    {
                        var ent=tr.GetObject(id,OpenMode.ForRead,false) as Entity;
                        if(ent==null){report.Skipped++;continue;}
                        Entity operate=ent;
                        if(mode==TransformApplyMode.Copy)
                        {
                            // COGO points are never cloned. They are counted as skipped, with the
                            // handle in a message.
                            if(ent is Civil.CogoPoint){report.Skipped++;report.Messages.Add("COGO Point kopyalama nokta numarası çakışması nedeniyle atlandı: "+id.Handle);continue;}
                            // The clone is appended and registered with the transaction before it
                            // is transformed, so only the copy moves and the source entity is left
                            // unchanged.
                            operate=ent.Clone() as Entity;
                            if(operate==null){report.Skipped++;continue;}
                            ms.AppendEntity(operate);
                            tr.AddNewlyCreatedDBObject(operate,true);
                        }
                        else ent.UpgradeOpen();
                        // In move mode the original was upgraded to write just above. A false
                        // return from TransformEntity counts as skipped, not failed.
                        if(TransformEntity(operate,transformer,tr,report))report.Transformed++;else report.Skipped++;
                    }
                    catch(Exception ex){report.Failed++;report.Messages.Add(id.Handle+": "+ex.Message);}
                }
                // The commit runs even when some entities failed, so every successful change is
                // kept.
                tr.Commit();
            }
            doc.Editor.Regen();
            return report;
        }
        static ObjectId[] Select(Editor ed)
        {
            var opt=new PromptSelectionOptions{MessageForAdding="\nDönüştürülecek objeleri seçiniz: "};
            PromptSelectionResult r=ed.GetSelection(opt);
            return r.Status==PromptStatus.OK?r.Value.GetObjectIds():new ObjectId[0];
        }
        static ObjectId[] GetModelSpaceIds(Database db)
        {
            var list=new List<ObjectId>();
            using(OpenCloseTransaction tr=db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
                foreach(ObjectId id in ms)list.Add(id);
            }
            return list.ToArray();
        }
        static bool TransformEntity(Entity e,IPointTransformer t,Transaction tr,TransformExecutionReport report)
        {
            ILinear2DTransformer linear=t as ILinear2DTransformer;
            if(linear!=null)
            {
                // The matrix is row-major [M00 M01 0 Tx; M10 M11 0 Ty; 0 0 1 0; 0 0 0 1], which
                // leaves Z unchanged. For example, M00=M11=1, M01=M10=0 and Tx=100 shifts every
                // entity 100 units in X. This branch handles every entity type, including circles
                // and surfaces.
                var m=new Matrix3d(new[]{linear.M00,linear.M01,0,linear.Tx,linear.M10,linear.M11,0,linear.Ty,0,0,1,0,0,0,0,1});
                e.TransformBy(m);return true;
            }
            if(e is DBPoint p){p.Position=P3(t.Transform(CP(p.Position)));return true;}
            if(e is Line l){l.StartPoint=P3(t.Transform(CP(l.StartPoint)));l.EndPoint=P3(t.Transform(CP(l.EndPoint)));return true;}
            // Vertices are written back as 2D points, so any elevation returned by the transformer
            // is dropped for lightweight polylines.
            if(e is Polyline pl){for(int i=0;i<pl.NumberOfVertices;i++){var q=pl.GetPoint3dAt(i);var r=t.Transform(CP(q));pl.SetPointAt(i,new Point2d(r.Easting,r.Northing));}return true;}
            if(e is Polyline3d p3)
            {
                // Each 3D polyline vertex is a separate object and must be opened for write in the
                // same transaction.
                foreach(ObjectId id in p3)
                {
                    var v=(PolylineVertex3d)tr.GetObject(id,OpenMode.ForWrite);
                    v.Position=P3(t.Transform(CP(v.Position)));
                }
                return true;
            }
            // The alignment point is moved only for non-default alignment, because that is the
            // only case where it is used.
            if(e is DBText dt){dt.Position=P3(t.Transform(CP(dt.Position)));if(!dt.IsDefaultAlignment)dt.AlignmentPoint=P3(t.Transform(CP(dt.AlignmentPoint)));return true;}
            if(e is MText mt){mt.Location=P3(t.Transform(CP(mt.Location)));return true;}
            // COGO points are transformed from their own easting, northing and elevation
            // properties, so the elevation result is applied too.
            if(e is Civil.CogoPoint cp){var q=t.Transform(new CoordinatePoint(cp.Easting,cp.Northing,cp.Elevation));cp.Easting=q.Easting;cp.Northing=q.Northing;cp.Elevation=q.Elevation;return true;}
            if(e is Circle c)
            {
                var center=t.Transform(CP(c.Center));
                var right=t.Transform(new CoordinatePoint(c.Center.X+c.Radius,c.Center.Y,c.Center.Z));
                var top=t.Transform(new CoordinatePoint(c.Center.X,c.Center.Y+c.Radius,c.Center.Z));
                double r1=Dist(center,right),r2=Dist(center,top);
                // A circle is kept only if the transformed X and Y radii agree to a relative 1e-5.
                // For example, r1=10.0 and r2=10.00005 differ by 5e-5, which is within 1e-4, so
                // the circle gets the mean radius 10.000025.
                if(Math.Abs(r1-r2)>Math.Max(r1,r2)*0.00001)
                {report.Messages.Add("Circle doğrusal olmayan/anizotropik dönüşümde elipse dönüşeceği için atlandı: "+e.Handle);return false;}
                c.Center=P3(center);c.Radius=(r1+r2)/2.0;return true;
            }
            if(e is Civil.TinSurface)
            {report.Messages.Add("TIN Surface doğrusal olmayan dönüşümde kaynak bütünlüğünü korumak için atlandı: "+e.Handle);return false;}
            // Every entity type not matched above is skipped with its type name in the message.
            report.Messages.Add(e.GetType().Name+" doğrusal olmayan dönüşümde henüz desteklenmiyor: "+e.Handle);return false;
        }
        static CoordinatePoint CP(Point3d p){return new CoordinatePoint(p.X,p.Y,p.Z);}
        static Point3d P3(CoordinatePoint p){return new Point3d(p.Easting,p.Northing,p.Elevation);}
        /// <summary>
        /// The distance is horizontal only, so elevation changes do not affect the circle radius.
        /// </summary>
        static double Dist(CoordinatePoint a,CoordinatePoint b){double x=a.Easting-b.Easting,y=a.Northing-b.Northing;return Math.Sqrt(x*x+y*y);}
    }
}
