/*
 * Declares a four-member enum whose default value, 0, is Top.
 */
namespace _valmeTia.DataModels
{
    public enum PipeElevationMode
    {
        Top,
        Invert,
        Bottom,
        Axis
    }
}
