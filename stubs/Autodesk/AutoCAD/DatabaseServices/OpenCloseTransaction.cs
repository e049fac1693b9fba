// Stand-in for AutoCAD's OpenCloseTransaction: here the same as a Transaction (objects are changed in place).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
