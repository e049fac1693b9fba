/*
 * Serves embedded PNG images as byte arrays, with each property reading its manifest resource
 * again on every access.
 */
using System.IO;

namespace _valmeTia.Properties
{
    /// <summary>
    /// The plug-in's images, embedded from Properties/Resources/*.png (blank placeholders: the art is not in
    /// the repository).
    /// </summary>
    internal static class Resources
    {
        private static byte[] Load(string name)
        {
            // The resource name is the fixed prefix plus the image name plus ".png". A name with
            // no matching resource gives a null stream, and the CopyTo call below then throws.
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("valmeTia.Properties.Resources." + name + ".png"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Each read of a property loads the resource again and returns a new array, so repeated
        /// use of an image repeats the load.
        /// </summary>
        internal static byte[] Main_Menu_50 => Load("Main_Menu_50");
        internal static byte[] Main_PointEditor_32 => Load("Main_PointEditor_32");
        internal static byte[] Main_SurfaceVolume_32 => Load("Main_SurfaceVolume_32");
        internal static byte[] Main_RouteEditor_32 => Load("Main_RouteEditor_32");
        internal static byte[] Main_Superelevation_32 => Load("Main_Superelevation_32");
        internal static byte[] Main_ProfileEditor_32 => Load("Main_ProfileEditor_32");
        internal static byte[] Main_SectionEditor_32 => Load("Main_SectionEditor_32");
        internal static byte[] Main_CalculationTools_32 => Load("Main_CalculationTools_32");
        internal static byte[] WorldIcon_32 => Load("WorldIcon_32");
        internal static byte[] Main_TunnelCheck_50 => Load("Main_TunnelCheck_50");
        internal static byte[] Main_CorridorTools_130 => Load("Main_CorridorTools_130");
        internal static byte[] Ikon_SubStructures90 => Load("Ikon_SubStructures90");
        internal static byte[] RasatIkon_95 => Load("RasatIkon_95");
        internal static byte[] EditTinSurface_100 => Load("EditTinSurface_100");
    }
}
