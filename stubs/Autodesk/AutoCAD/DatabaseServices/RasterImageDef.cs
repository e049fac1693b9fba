// Stand-in for AutoCAD's RasterImageDef: an image file referenced by the drawing (kept in the ACAD_IMAGE_DICT
// dictionary); Load reads the file's pixel size.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Load here only reads the image's pixel width and height through System.Drawing and keeps no
    /// image data, unlike AutoCAD, which loads the image into memory.
    /// </summary>
    public class RasterImageDef : DBObject
    {
        private const string DictionaryName = "ACAD_IMAGE_DICT";

        public string SourceFileName { get; set; } = "";
        public bool IsLoaded { get; private set; }
        public Vector2d Size { get; private set; }

        public void Load()
        {
            using (var image = System.Drawing.Image.FromFile(SourceFileName))
                Size = new Vector2d(image.Width, image.Height);
            IsLoaded = true;
        }

        public void Unload(bool modifyDatabase) => IsLoaded = false;

        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            return nod.Contains(DictionaryName) ? nod.GetAt(DictionaryName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForWrite);
            return nod.Contains(DictionaryName) ? nod.GetAt(DictionaryName) : nod.SetAt(DictionaryName, new DBDictionary());
        }
    }
}
