/*
 * Turns one line's ProfileData into model-space lines, labels and a closed frame inside the
 * caller's transaction. Bounds are gathered from pipes and nodes first, because the datum, the
 * manhole tops and the frame height all depend on them. The local At helper then maps each
 * chainage and elevation pair to drawing coordinates. The static VerticalExaggeration and
 * TextScale settings apply to every call.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Draws a line's longitudinal profile with its lower left corner at the origin: chainage to the right, elevation up
    /// (scaled by VerticalExaggeration, measured from the lowest invert rounded down to gridY), pipe inverts and crowns,
    /// manhole walls from floor to cover, a frame, and grid ticks every gridX metres.
    /// </summary>
    public static class ProfileDrawer
    {
        /// <summary>
        /// Shared by all calls; at 10, one metre of elevation is drawn 10 units tall.
        /// </summary>
        public static double VerticalExaggeration = 10.0;
        public static double TextScale = 1.0;

        public static void DrawProfile(Database db, Transaction tr, ProfileData data, Point2d origin, double gridY, double gridX, bool extendManholes)
        {
            // Nothing is drawn without pipes, even if the data has nodes.
            if (data == null || data.Pipes.Count == 0) return;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            double minZ = double.MaxValue, maxZ = double.MinValue, maxCh = 0;
            // Diameters are in millimetres, so a 300 pipe adds 0.3 m from invert to crown.
            foreach (var p in data.Pipes) { minZ = Math.Min(minZ, Math.Min(p.StartInvertZ, p.EndInvertZ)); maxZ = Math.Max(maxZ, Math.Max(p.StartInvertZ, p.EndInvertZ) + p.Diameter / 1000.0); maxCh = Math.Max(maxCh, p.EndChainage); }
            // A NaN cover is skipped here, so it cannot turn maxZ into NaN.
            foreach (var n in data.Nodes) { if (!double.IsNaN(n.CoverZ)) maxZ = Math.Max(maxZ, n.CoverZ); maxCh = Math.Max(maxCh, n.Chainage); }
            double step = gridY > 0 ? gridY : 1.0;
            // For minZ 102.37 and gridY 2, floor(51.185)*2 gives 102, so the lowest invert sits
            // 0.37 m, or 3.7 units at 10x, above the frame bottom.
            double datum = Math.Floor(minZ / step) * step;
            Point3d At(double ch, double z) => new Point3d(origin.X + ch, origin.Y + (z - datum) * VerticalExaggeration, 0);
            void Add(Entity e) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }

            foreach (var p in data.Pipes)
            {
                double d = p.Diameter / 1000.0;
                Add(new Line(At(p.StartChainage, p.StartInvertZ), At(p.EndChainage, p.EndInvertZ)));
                Add(new Line(At(p.StartChainage, p.StartInvertZ + d), At(p.EndChainage, p.EndInvertZ + d)));
            }
            foreach (var n in data.Nodes)
            {
                // The wall starts at the invert minus TabanKotFark; a NaN invert falls back to the
                // datum line.
                double floor = double.IsNaN(n.InvertZ) ? datum : n.InvertZ - n.TabanKotFark;
                double top = double.IsNaN(n.CoverZ) ? maxZ : n.CoverZ;
                // With extendManholes set, every wall reaches the highest elevation found, so all
                // walls end at the same height.
                if (extendManholes) top = Math.Max(top, maxZ);
                Add(new Line(At(n.Chainage, floor), At(n.Chainage, top)));
                Add(new MText { Contents = n.Name ?? "", Location = At(n.Chainage, top) + new Vector3d(0, 1.0 * TextScale, 0), TextHeight = 0.5 * TextScale, Attachment = AttachmentPoint.BottomCenter });
            }
            // The frame top rounds maxZ up to the next grid step: for maxZ 108.4, step 2 and datum
            // 102, this gives (110-102)*10 = 80 units.
            double top0 = (Math.Ceiling(maxZ / step) * step - datum) * VerticalExaggeration;
            var frame = new Polyline();
            Point2d[] corners = { origin, new Point2d(origin.X + maxCh, origin.Y), new Point2d(origin.X + maxCh, origin.Y + top0), new Point2d(origin.X, origin.Y + top0) };
            for (int i = 0; i < corners.Length; i++) frame.AddVertexAt(i, corners[i], 0, 0, 0);
            frame.Closed = true;
            Add(frame);
            double gx = gridX > 0 ? gridX : 10.0;
            // Ticks start at chainage 0, and the 1e-9 tolerance keeps the last tick when maxCh is
            // an exact multiple of gx; each tick hangs 0.5*TextScale below the frame.
            for (double ch = 0; ch <= maxCh + 1e-9; ch += gx)
                Add(new Line(new Point3d(origin.X + ch, origin.Y, 0), new Point3d(origin.X + ch, origin.Y - 0.5 * TextScale, 0)));
        }
    }
}
