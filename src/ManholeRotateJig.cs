using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Baca bloğunu fareyle gerçek zamanlı olarak döndükçe güncelleyen
    /// jig. Block reference, ekleme noktası etrafında döndürülür.
    /// </summary>
    public class ManholeRotateJig : EntityJig
    {
        private readonly BlockReference _baca;
        private readonly Point3d _basePoint;
        private double _currentAngle;
        private readonly double _initialRotation;

        /// <summary>
        /// Nihai dönüş açısı (radyan)
        /// </summary>
        public double FinalAngle => _currentAngle;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baca">Döndürülecek baca block referansı</param>
        public ManholeRotateJig(BlockReference baca) : base(baca)
        {
            _baca = baca;
            _basePoint = baca.Position;
            // The rotation is captured before any sample changes it so that
            // RestoreOriginalRotation can undo the preview.
            _initialRotation = baca.Rotation;
            _currentAngle = _initialRotation;
        }

        /// <summary>
        /// Fare hareketlerini yakalayan örnekleyici (sampler)
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions opts = new JigPromptPointOptions(
                "\nBacayı döndürmek için fareyi hareket ettirin: ");
            opts.BasePoint = _basePoint;
            opts.UseBasePoint = true;

            PromptPointResult result = prompts.AcquirePoint(opts);

            // Any non-OK status, such as Escape, ends the jig as cancelled.
            if (result.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // Yeni açı hesabı (XY düzlemi üzerinden atan2)
            Vector2d vector = new Vector2d(
                result.Value.X - _basePoint.X,
                result.Value.Y - _basePoint.Y);

            // A cursor on the insertion point gives a zero vector, and Atan2(0, 0) returns 0,
            // which would snap the block to zero rotation; such samples are skipped instead.
            if (vector.Length < 1e-9)
                return SamplerStatus.NoChange;

            // The result is in radians within (-π, π]; a cursor at (base.X - 1, base.Y) gives π.
            double newAngle = Math.Atan2(vector.Y, vector.X);

            // Changes under 1e-6 rad return NoChange so the preview is not redrawn for tiny cursor
            // moves.
            if (Math.Abs(newAngle - _currentAngle) < 1e-6)
                return SamplerStatus.NoChange;

            _currentAngle = newAngle;
            return SamplerStatus.OK;
        }

        /// <summary>
        /// Seçili entity'nin güncellenmesi
        /// </summary>
        protected override bool Update()
        {
            // Only the rotation is set and the position is left unchanged, so the block turns
            // about its insertion point.
            _baca.Rotation = _currentAngle;
            return true;
        }

        /// <summary>
        /// Dönüşü orijinal haline döndürür
        /// </summary>
        public void RestoreOriginalRotation()
        {
            _baca.Rotation = _initialRotation;
        }
    }
}
