namespace _valmeTia
{
    /// <summary>
    /// Bacalar tablosu edit satırı.
    /// </summary>
    public sealed class BacaRowState
    {
        /// <summary>
        /// Edit-state row for one manhole; the nullable values are the inputs and outputs of the
        /// table rules.
        /// </summary>
        public int SiraNo { get; set; }
        public string HatAdi { get; set; }
        public string BacaAdi { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        // Kuralların üzerinde çalışacağı değerler
        public double? KapakKotu { get; set; }
        /// <summary>
        /// Shut relates the inlet and outlet inverts by Shut = inlet minus outlet; ApplyKotShutRule
        /// keeps the three in step.
        /// </summary>
        public double? AkarKotGiris { get; set; }
        public double? AkarKotCikis { get; set; }
        public double? Shut { get; set; }

        public double? GirisBoruCap { get; set; }
        public double? CikisBoruCap { get; set; }

        public double? GirisEğim { get; set; }
        public double? CikisEğim { get; set; }

        public double? ZeminKotu { get; set; }

        public string CikisBoruTipi { get; set; }
        public string BacaTuru { get; set; }

        /// <summary>
        /// Son hangi kot girildi? (Kural hesaplarında kullanılır)
        /// </summary>
        public KotEditField LastKotEdit { get; set; } = KotEditField.None;

        /// <summary>
        /// Son hangi eğim girildi?
        /// </summary>
        public SlopeEditField LastSlopeEdit { get; set; } = SlopeEditField.None;
    }
}
