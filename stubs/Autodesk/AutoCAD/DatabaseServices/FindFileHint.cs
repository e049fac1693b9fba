// Stand-in for AutoCAD's FindFileHint: what kind of file HostApplicationServices.FindFile looks for.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint { Default, FontFile, CompiledShapeFile, TrueTypeFontFile, EmbeddedImageFile, XRefDrawing, PatternFile, ArxApplication, FontMapFile, UnderlayFile, DataLinkFile, PhotometricWebFile, MaterialMapFile }
}
