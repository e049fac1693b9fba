namespace _valmeTia
{
    using System.Drawing;

    public static class ImageHelper
    {
        /// <summary>
        /// Invalid image bytes make Image.FromStream throw ArgumentException.
        /// </summary>
        public static Image Load(byte[] data)
        {
            // The stream must stay open for the lifetime of the image.
            var ms = new System.IO.MemoryStream(data);
            return Image.FromStream(ms);
        }
    }
}
