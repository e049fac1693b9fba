namespace _valmeTia
{
    public class TraversePoint
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Angle is in grads; every conversion in the engine divides by 200.
        /// </summary>
        public double Angle { get; set; } = 0;        // girilen açı (grad)
        public double Distance { get; set; } = 0;     // yatay mesafe (m)
        /// <summary>
        /// Filled by ComputeBearings as the raw, uncorrected running bearing.
        /// </summary>
        public double Bearing { get; set; } = 0;      // poligon türetim azimutu

        public double AngleCorrection { get; set; }   // Açı düzeltmesi

        public double CorrectedBearing { get; set; }  // Düzeltilmiş azimut


        // ΔX ve ΔY (Eastings/Northings farkı)
        public double DeltaX { get; set; } = 0;
        public double DeltaY { get; set; } = 0;

        // Düzeltmeler (Bowditch)
        public double CorrDX { get; set; } = 0;
        public double CorrDY { get; set; } = 0;


        public double AdjustedDX { get; set; }
        public double AdjustedDY { get; set; }

        // Son uygulanan koordinat
        public double X { get; set; } = 0;  // Doğu
        public double Y { get; set; } = 0;  // Kuzey

        // Kullanıcı tarafından grid üzerinden düzenlendi mi?
        public bool IsUserEditedDX { get; set; } = false;

        public bool IsUserEditedDY { get; set; } = false;

        public bool UseExternalBearing { get; set; } = false;

        // External’dan gelen semt (override)
        public double ExternalCorrectedBearing { get; set; }


        // Hata / error bayrağı
        public bool HasError { get; set; } = false;
        public string ErrorMsg { get; set; } = "";

        /// <summary>
        /// Called at the start of each run, because ErrorMsg only appends and would otherwise pile
        /// up across runs.
        /// </summary>
        public void ClearErrors()
        {
            HasError = false;
            ErrorMsg = "";
        }
    }
}
