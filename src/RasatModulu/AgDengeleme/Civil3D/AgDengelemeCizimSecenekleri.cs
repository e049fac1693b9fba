/*
 * Holds the switches and scale values for drawing an adjustment result. There is no constructor,
 * so every flag starts false and every scale, text height and radius starts at 0 until the form
 * sets them.
 */
namespace _valmeTia.RasatModulu.AgDengeleme.Civil3D
{
    /// <summary>What the adjustment drawing holds and at which scales; filled by AgDengelemeCizimSecenekleriFormu.</summary>
    public sealed class AgDengelemeCizimSecenekleri
    {
        public bool DengeliNoktalariCiz { get; set; }
        public bool NoktaAdlariniYaz { get; set; }
        public bool DuzeltmeVektorleriniCiz { get; set; }
        public bool DuzeltmeOkBasiCiz { get; set; }
        public bool HataElipsleriniCiz { get; set; }
        public bool AgBaglantilariniCiz { get; set; }
        public bool YalnizSupheliBaglantilar { get; set; }
        public bool EskiKanavayiTemizle { get; set; }
        public double ElipsOlcegi { get; set; }
        public double VektorOlcegi { get; set; }
        public double YaziYuksekligi { get; set; }
        public double NoktaIsaretYaricapi { get; set; }
    }
}
