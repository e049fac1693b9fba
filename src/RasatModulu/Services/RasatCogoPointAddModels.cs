using System.Collections.Generic;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// AutoCAD/Civil COGO noktası oluşturmak için hazır veri modeli.
    /// Bu sınıf AutoCAD'e dokunmaz; sadece içeri aktarılacak veri paketidir.
    /// </summary>
    public sealed class RasatCogoPointInput
    {
        /// <summary>
        /// COGO nokta adı.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// COGO noktasının açıklama/code alanına yazılacak metin.
        /// Örnek: MOL;FS
        /// </summary>
        public string RawDescription { get; set; }

        /// <summary>
        /// Civil/COGO kuzey koordinatı.
        /// Rasat programındaki X KOORDİNATI genelde bu alana gider.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Civil/COGO doğu koordinatı.
        /// Rasat programındaki Y KOORDİNATI genelde bu alana gider.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Z/Kot değeri.
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// COGO nokta etiket standardı.
        /// </summary>
        public RasatCogoLabelKind LabelKind { get; set; }

        /// <summary>
        /// LabelKind defaults to Fixed, and the coordinates default to 0.
        /// </summary>
        public RasatCogoPointInput()
        {
            Name = "";
            RawDescription = "";
            LabelKind = RasatCogoLabelKind.Fixed;
        }
    }

    /// <summary>
    /// Ekleme sonuç detayları.
    /// </summary>
    public sealed class RasatCogoPointAddResult
    {
        /// <summary>
        /// Each point is counted in one of the outcome counters. The description lists give the
        /// detail behind the conflict and duplicate counts.
        /// </summary>
        public int AddedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int ExistingCount { get; set; }
        public int StyledExistingCount { get; set; }
        public int ConflictCount { get; set; }
        public int InvalidCount { get; set; }
        public int DuplicateInputCount { get; set; }
        public int ExistingDuplicateEntityCount { get; set; }
        public bool LabelStyleCreated { get; set; }

        public List<string> ConflictDescriptions { get; private set; }
        public List<string> DuplicateInputDescriptions { get; private set; }
        public List<string> ExistingDuplicateDescriptions { get; private set; }

        public RasatCogoPointAddResult()
        {
            ConflictDescriptions = new List<string>();
            DuplicateInputDescriptions = new List<string>();
            ExistingDuplicateDescriptions = new List<string>();
        }
    }

    /// <summary>
    /// Ekleme yaparken kullanıcıdan alınacak kontrol seçenekleri.
    /// </summary>
    public sealed class RasatCogoPointAddOptions
    {
        /// <summary>
        /// Aynı ada + aynı koordinata sahip nokta bulunursa açıklama/kodu güncellesin mi?
        /// </summary>
        public bool UpdateExistingCoordinates { get; set; }

        /// <summary>
        /// İki farklı koordinatın aynı sayılacağı gerçek metre toleransı.
        /// Varsayılan 0.001 m = 1 mm.
        /// </summary>
        public double CoordinateToleranceMetre { get; set; }

        /// <summary>
        /// Defaults: existing points are not updated, and coordinates within 0.001 m count as the
        /// same position. For example, 100.0004 and 100.0000 are treated as equal.
        /// </summary>
        public RasatCogoPointAddOptions()
        {
            UpdateExistingCoordinates = false;
            CoordinateToleranceMetre = 0.001;
        }
    }
}
