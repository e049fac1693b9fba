/*
 * Declares the point-transform contracts and the enums that pick a method, apply mode, scope and
 * rotation convention. ILinear2DTransformer extends IPointTransformer, so any linear transformer
 * can also be used through the general Transform call.
 */
namespace _valmeTia.DonusumModulu.Core
{
    public interface IPointTransformer
    {
        string Name { get; }
        bool IsLinear2D { get; }
        CoordinatePoint Transform(CoordinatePoint point);
    }

    /// <summary>
    /// Adds six double coefficients that can be read directly, beyond the per-point Transform
    /// inherited from IPointTransformer.
    /// </summary>
    public interface ILinear2DTransformer : IPointTransformer
    {
        double M00 { get; }
        double M01 { get; }
        double M10 { get; }
        double M11 { get; }
        double Tx { get; }
        double Ty { get; }
    }

    public enum RotationConvention
    {
        PositionVector,
        CoordinateFrame
    }

    public enum TransformApplyMode
    {
        InPlace,
        Copy
    }

    public enum TransformMethod
    {
        Similarity2D,
        Affine2D,
        TinPiecewiseAffine,
        ThinPlateSpline,
        Polynomial2,
        Polynomial3,
        Adersheet,
        ProjectionPipeline,
        Helmert3D7,
        MolodenskyBadekas,
        GridShift,
        KinematicHelmert
    }

    public enum TransformScope
    {
        SelectedObjects,
        ModelSpace
    }
}
