namespace _valmeTia
{
    /// <summary>A surface's slopes at a point of the section survey: along the alignment and across it (rise per metre).</summary>
    internal sealed class SurfaceSlopeResult
    {
        public double Cross { get; set; }
        public double Longitudinal { get; set; }
    }
}
