// Stand-in for Civil 3D's CivilException: the error Civil objects throw for a request they cannot serve.
namespace Autodesk.Civil
{
    public class CivilException : System.Exception
    {
        public CivilException(string message) : base(message) { }
    }
}
