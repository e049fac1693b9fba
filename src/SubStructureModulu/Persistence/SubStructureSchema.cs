/*
 * Constant record names, the current version number and the text chunk size for the stored
 * substructure model.
 */
namespace _valmeTia.SubStructureModulu.Persistence
{
    public static class SubStructureSchema
    {
        public const string RootDictionary = "1E1_SUBSTRUCTURE_MODEL";
        public const string ModelRecord = "MODEL";
        public const int CurrentVersion = 4;
        public const int TextChunkSize = 240;
    }
}
