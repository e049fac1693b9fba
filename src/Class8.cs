/*
 * Declares two empty internal classes with no members.
 */
namespace _valmeTia
{
    internal class Class8
    {
    }
    internal class Class9
    {
    }
}
