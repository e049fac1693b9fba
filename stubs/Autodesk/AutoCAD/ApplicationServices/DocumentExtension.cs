// Stand-in for AutoCAD's DocumentExtension: the COM document object behind a Document. There is no COM here; the
// Document itself stands for it.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class DocumentExtension
    {
        public static object GetAcadDocument(this Document doc) => doc;
    }
}
