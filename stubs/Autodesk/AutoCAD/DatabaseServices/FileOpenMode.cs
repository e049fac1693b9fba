// Stand-in for AutoCAD's FileOpenMode: how Database.ReadDwgFile opens the file.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
}
