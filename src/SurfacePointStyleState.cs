/*
 * Plain holder of three symbol integers and three visibility flags, without any behavior.
 */
namespace _valmeTia
{
    internal class SurfacePointStyleState
    {
        public int DataSymbol;
        public int DerivedSymbol;
        public int NonDestructiveSymbol;

        public bool DataVisible;
        public bool DerivedVisible;
        public bool NonDestructiveVisible;
    }
}
