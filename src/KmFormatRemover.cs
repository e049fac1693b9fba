namespace _valmeTia
{
    /// <summary>Chainage text without its "+" (e.g. "1+234.5" → "1234.5"), as TunelTuru.KMformatRemover; Km holds the text to convert.</summary>
    internal class KmFormatRemover
    {
        public string Km { get; set; }
        public string KMformatRemover(string km) => TunelTuru.KMformatRemover(km);
    }
}
