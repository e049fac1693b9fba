// Stand-in for AutoCAD's Xrecord: a ResultBuffer stored in a dictionary.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Xrecord : DBObject
    {
        private ResultBuffer _data;
        /// <summary>Values are kept in their group code's type, as a saved drawing gives them back.</summary>
        public ResultBuffer Data
        {
            get => _data;
            set => _data = value == null ? null : new ResultBuffer(System.Array.ConvertAll(value.AsArray(), v => v.Stored()));
        }
    }
}
