// Stand-in for Civil 3D's Surface: a surface is its list of operations (its definition); Rebuild replays them into
// a triangle network (TinModel) that answers elevations, contours, borders and volumes.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Surface : Entity
    {
        private TinModel _model;

        protected Surface()
        {
            Operations = new SurfaceOperationCollection(this);
            BoundariesDefinition = new SurfaceDefinitionBoundaries(this);
        }

        public SurfaceOperationCollection Operations { get; private set; }
        private SurfaceAnalysis _analysis = new SurfaceAnalysis();
        public SurfaceAnalysis Analysis { get { _analysis.Owner = this; return _analysis; } private set => _analysis = value; }
        public SurfaceDefinitionBoundaries BoundariesDefinition { get; private set; }

        /// <summary>A copy with its own definition (the operations are shared values, the list is its own).</summary>
        public override object Clone()
        {
            var c = (Surface)base.Clone();
            c.Operations = new SurfaceOperationCollection(c);
            foreach (var op in Operations) c.Operations.Append(op.Copy());
            c.BoundariesDefinition = new SurfaceDefinitionBoundaries(c);
            c.Analysis = new SurfaceAnalysis();
            c.Analysis.SetElevationData(Analysis.GetElevationData());
            c._model = null;
            c.AfterClone();
            return c;
        }

        /// <summary>An aborted transaction puts the definition back as it was when the surface was opened for write.</summary>
        internal override Action SaveState()
        {
            var ops = new List<SurfaceOperation>(Operations);
            return () => { Operations.Reset(ops); Changed(); };
        }

        /// <summary>Gives a clone its own editing helpers.</summary>
        internal virtual void AfterClone() { }
        public bool IsOutOfDate { get; internal set; }
        public bool Lock { get; set; }
        public virtual bool IsVolumeSurface => false;
        public bool HasSnapshot { get { foreach (var op in Operations) if (op is SurfaceOperationCreateSnapshot) return true; return false; } }

        /// <summary>The current triangle network (rebuilt when the definition changed).</summary>
        internal TinModel Model { get { if (_model == null || IsOutOfDate) Rebuild(); return _model; } }

        /// <summary>Adds an operation to the definition and rebuilds, as Civil 3D does with automatic rebuild on.</summary>
        internal T Append<T>(T op) where T : SurfaceOperation
        {
            if (Lock) throw new InvalidOperationException("The surface is locked.");
            Operations.Append(op);
            Rebuild();
            return op;
        }

        internal void Changed() { IsOutOfDate = true; }

        public virtual void Rebuild()
        {
            var r = new SurfaceRebuild();
            BeginRebuild(r);
            foreach (var op in Operations) if (op.Enabled) op.Apply(r);
            _model = r.Finish();
            IsOutOfDate = false;
        }

        /// <summary>Where a rebuild starts; a volume surface starts from its two surfaces.</summary>
        internal virtual void BeginRebuild(SurfaceRebuild r) { }

        public void CreateSnapshot()
        {
            RemoveSnapshot();
            Rebuild();
            Operations.Append(new SurfaceOperationCreateSnapshot(_model.Copy()));
        }

        public void RebuildSnapshot()
        {
            var ops = new List<SurfaceOperation>(Operations);
            int at = ops.FindIndex(o => o is SurfaceOperationCreateSnapshot);
            if (at < 0) throw new InvalidOperationException("The surface has no snapshot.");
            var r = new SurfaceRebuild();
            BeginRebuild(r);
            for (int i = 0; i < at; i++) if (ops[i].Enabled) ops[i].Apply(r);
            ((SurfaceOperationCreateSnapshot)ops[at]).Frozen = r.Finish();
            Rebuild();
        }

        public void RemoveSnapshot()
        {
            for (int i = Operations.Count - 1; i >= 0; i--) if (Operations[i] is SurfaceOperationCreateSnapshot) Operations.RemoveAt(i);
        }

        public GeneralSurfaceProperties GetGeneralProperties()
        {
            var m = Model;
            var used = new HashSet<int>();
            int tris = 0;
            for (int t = 0; t < m.Triangles.Count; t++)
                if (m.States[t] == TinModel.Visible) { tris++; foreach (int v in m.Triangles[t]) used.Add(v); }
            double min = double.NaN, max = double.NaN, sum = 0;
            foreach (int v in used)
            {
                double z = m.Points[v].Z;
                if (!(z >= min)) min = z;
                if (!(z <= max)) max = z;
                sum += z;
            }
            return new GeneralSurfaceProperties(used.Count, tris, min, max, used.Count == 0 ? double.NaN : sum / used.Count);
        }

        public double FindElevationAtXY(double x, double y)
        {
            double z;
            if (Model.Find(x, y, out z) < 0) throw new PointNotOnEntityException("The point (" + x + "," + y + ") is not on the surface " + Name + ".");
            return z;
        }

        /// <summary>Contour polylines at the elevation, added to model space.</summary>
        public ObjectIdCollection ExtractContoursAt(double elevation)
        {
            var ids = new ObjectIdCollection();
            foreach (var chain in Model.Contours(elevation)) ids.Add(AddToSpace(Flat(chain, elevation)));
            return ids;
        }

        /// <summary>The border (and hole edges) of the visible triangles: polylines in plan, 3D polylines in model.</summary>
        public ObjectIdCollection ExtractBorder(SurfaceExtractionSettingsType settings)
        {
            var ids = new ObjectIdCollection();
            foreach (var chain in Model.Border())
            {
                Autodesk.AutoCAD.DatabaseServices.Entity e;
                if (settings == SurfaceExtractionSettingsType.Plan) e = Flat(chain, 0);
                else
                {
                    var p3 = new Polyline3d();
                    AddToSpace(p3);
                    bool closed = chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) < 1e-9;
                    for (int i = 0; i < chain.Count - (closed ? 1 : 0); i++) p3.AppendVertex(new PolylineVertex3d(chain[i]));
                    p3.Closed = closed;
                    ids.Add(p3.ObjectId);
                    continue;
                }
                ids.Add(AddToSpace(e));
            }
            return ids;
        }

        private static Polyline Flat(List<Point3d> chain, double elevation)
        {
            var pl = new Polyline { Elevation = elevation };
            bool closed = chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) < 1e-9;
            for (int i = 0; i < chain.Count - (closed ? 1 : 0); i++) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(chain[i].X, chain[i].Y), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        internal ObjectId AddToSpace(Autodesk.AutoCAD.DatabaseServices.Entity e)
        {
            var db = Database ?? HostApplicationServices.WorkingDatabase;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            e.CopyLayerFrom(this);
            return ms.AppendEntity(e);
        }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            var m = Model;
            for (int t = 0; t < m.Triangles.Count; t++)
                if (m.States[t] == TinModel.Visible) foreach (int v in m.Triangles[t]) yield return m.Points[v];
        }

        /// <summary>The name for a new surface: Civil 3D's Create refuses a name that a surface of the drawing has.</summary>
        internal static string Untaken(Database db, string name)
        {
            foreach (ObjectId other in Autodesk.Civil.ApplicationServices.CivilApplication.GetCivilDocument(db).GetSurfaceIds())
                if (!other.IsErased && ((Surface)other.GetObject(OpenMode.ForRead)).Name == name) throw new ArgumentException("The surface name " + name + " already exists.");
            return name;
        }

        /// <summary>Creates a surface in model space of the database.</summary>
        internal static ObjectId AddNew(Database db, Surface s, string name, ObjectId styleId)
        {
            s.Name = name;
            // Without a style the drawing's first surface style is taken, as Civil 3D takes its default.
            s.StyleId = styleId.IsNull ? Autodesk.Civil.ApplicationServices.CivilApplication.GetCivilDocument(db).Styles.SurfaceStyles[0] : styleId;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(s);
            s.Rebuild();
            return id;
        }
    }
}
