/*
 * Holds one row of a transfer list: a selection flag, a kind, a drawing ObjectId and three text
 * fields, which the constructor sets to empty strings rather than null.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal sealed class GoogleDriveTransferItem
    {
        public bool Selected { get; set; }
        public GoogleDriveTransferKind Kind { get; set; }
        public ObjectId ObjectId { get; set; }
        public string Name { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }

        public GoogleDriveTransferItem()
        {
            Name = string.Empty;
            Info1 = string.Empty;
            Info2 = string.Empty;
        }
    }
}
