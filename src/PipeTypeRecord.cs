namespace _valmeTia
{
    /// <summary>One row of the TBORU_TÜRLERİ table.</summary>
    public class PipeTypeRecord
    {
        /// <summary>
        /// Plain data holder; none of these properties is checked or filled here.
        /// </summary>
        public int SiraNo { get; set; }
        public string BlockName { get; set; }
        public double Diameter { get; set; }
        public string Material { get; set; }
        public string Description { get; set; }
    }
}
