/*
 * Declares an internal SettingAlignment class in the Autodesk.Civil.Settings namespace, with only
 * an empty public constructor.
 */
namespace Autodesk.Civil.Settings
{
    internal class SettingAlignment
    {
        public SettingAlignment()
        {
        }
    }
    
}
