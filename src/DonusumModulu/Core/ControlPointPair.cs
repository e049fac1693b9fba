/*
 * Pairs a source point with its target point for fitting, and carries a weight and an enabled
 * flag.
 */
namespace _valmeTia.DonusumModulu.Core{
 /// <summary>
 /// The residual properties are plain storage and are not computed by this class.
 /// </summary>
 public sealed class ControlPointPair{public string Name{get;set;} public CoordinatePoint Source{get;set;} public CoordinatePoint Target{get;set;} public double Weight{get;set;}=1.0; public bool Enabled{get;set;}=true; public double ResidualE{get;set;} public double ResidualN{get;set;} public double Residual2D{get;set;}}
}
