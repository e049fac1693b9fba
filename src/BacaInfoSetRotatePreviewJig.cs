/*
 * A drag preview that lets the user swing a circle around a fixed base point with the cursor and
 * keeps the chosen rotation angle. Each cursor sample in Sampler is turned into a plan-view
 * direction from the base point, and then into a counterclockwise angle about Z measured from the
 * starting base-to-circle direction. WorldDraw then rotates the starting circle center by that
 * stored angle and draws the circle plus a line from its near edge to the base point. FinalAngle
 * reads that same field, so it stays 0 if no sample ever changed it.
 */
using System;
using System.Windows.Controls;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    public class BacaInfoSetRotatePreviewJig : DrawJig
    {
        private readonly Point3d _bacaPos;           // Baca block insertion point
        private readonly Point3d _initialCircleCenter; // Kapak circle center (tasarim zamani)
        private readonly double _circleRadius;       // Kapak circle radius
        /// <summary>
        /// Reference direction for angle zero: a cursor lying along this ray from the base point
        /// gives a rotation of 0.
        /// </summary>
        private readonly Vector3d _initialDir;       // Baca->CircleCenter yonu (bu nokta ilk angle = 0 sayilir)

        private double _currentAngle;                // son hesaplanan rot acisi (radian)

        public double FinalAngle => _currentAngle;

        public BacaInfoSetRotatePreviewJig(
            Point3d bacaPos,
            Point3d initialCircleCenter,
            double circleRadius)
        {
            _bacaPos = bacaPos;
            _initialCircleCenter = initialCircleCenter;
            _circleRadius = circleRadius;

            var v = _initialCircleCenter - _bacaPos;
            // A circle centered on the base point has no direction, so the X axis is used to avoid
            // normalizing a zero vector.
            if (v.Length < 1e-9) v = Vector3d.XAxis;
            _initialDir = v.GetNormal();

            _currentAngle = 0.0;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opt = new JigPromptPointOptions(
                "\n[BACA-ROT] Fare ile bilgi seti yönünü belirleyin:");
            opt.BasePoint = _bacaPos;
            opt.UseBasePoint = true;

            PromptPointResult res = prompts.AcquirePoint(opt);
            if (res.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            Point3d p = res.Value;

            // Z is dropped so the angle is a plan rotation even when the picked point has
            // elevation.
            var dir2 = new Vector2d(p.X - _bacaPos.X, p.Y - _bacaPos.Y);
            // With the cursor on the base point there is no direction, so the previous angle is
            // kept.
            if (dir2.Length < 1e-9)
                return SamplerStatus.NoChange;

            var newDir = new Vector3d(dir2.X, dir2.Y, 0.0).GetNormal();

            // AngleTo: initialDir -> newDir, CCW pozitif
            double angle = _initialDir.GetAngleTo(newDir, Vector3d.ZAxis);

            // Changes under 1e-6 radians report NoChange, which avoids a redraw for cursor jitter.
            if (Math.Abs(angle - _currentAngle) < 1e-6)
                return SamplerStatus.NoChange;

            _currentAngle = angle;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            WorldGeometry geom = draw.Geometry;
            if (geom == null) return true;

            // current orientation of circle: rotate initial around Baca center
            var m = Matrix3d.Rotation(_currentAngle, Vector3d.ZAxis, _bacaPos);
            // Example: base at origin, initial center (10,0), angle π/2 gives the center (0,10).
            Point3d center = _initialCircleCenter.TransformBy(m);

            // draw rotated circle
            geom.Circle(center, _circleRadius, Vector3d.ZAxis);

            // Circle centerundan Baca merkezine yonelen line cizimi
            var center2BacaDir = (_bacaPos - center);
            // Guards the case where the rotated center falls on the base point, as in the
            // constructor.
            if (center2BacaDir.Length < 1e-9)
                center2BacaDir = Vector3d.XAxis;
            center2BacaDir = center2BacaDir.GetNormal();

            // Çizgi circle kenarından başlayıp Baca merkezinde biter.
            var p1 = center + center2BacaDir * _circleRadius;
            var p2 = _bacaPos;

            geom.WorldLine(p1, p2);     // Jig önizleme çizgisi

            return true;
        }
    }
}
