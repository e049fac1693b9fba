// Stand-in for Civil 3D's SurfaceExtractionSettingsType: extract in plan (2D polylines) or model (3D polylines).
namespace Autodesk.Civil
{
    public enum SurfaceExtractionSettingsType { Plan, Model }
}
