// Stand-in for AutoCAD's Xrecord: a ResultBuffer stored in a dictionary.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }
}
