// Stand-in for AutoCAD's HostApplicationServices: the working database is the active drawing's.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>
        /// Looks for the file as given, beside the drawing and in the working folder; throws eFileNotFound when it is
        /// nowhere.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            var folders = new System.Collections.Generic.List<string> { "" , System.IO.Directory.GetCurrentDirectory() };
            if (database != null && !string.IsNullOrEmpty(database.Filename)) folders.Insert(1, System.IO.Path.GetDirectoryName(database.Filename));
            foreach (string folder in folders)
            {
                string path = folder.Length == 0 ? fileName : System.IO.Path.Combine(folder, fileName);
                if (System.IO.File.Exists(path)) return System.IO.Path.GetFullPath(path);
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + fileName);
        }
    }
}
