// Stand-in for AutoCAD's JigPromptPointOptions.
namespace Autodesk.AutoCAD.EditorInput
{
    public class JigPromptPointOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
        public Geometry.Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
}
