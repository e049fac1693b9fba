// Stand-in for AutoCAD's ErrorStatus: the values the plug-in names.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet, InvalidInput, KeyNotFound, DuplicateKey, NullObjectId, WasErased, NotApplicable,
        InvalidIndex, OutOfRange, NotOpenForWrite, WrongObjectType, DuplicateRecordName, InvalidKey, NullPtr,
        DegenerateGeometry, UserBreak, NoDocument, NotInDatabase, InvalidObjectId, OutOfMemory, FileNotFound
    }
}
