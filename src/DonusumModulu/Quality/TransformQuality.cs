/*
 * Measures how well an estimated transformation fits its control points and checks the figures
 * against fixed limits. Analyze transforms each enabled source point, writes the residuals onto
 * the pair and fills a report. CrossValidationEngine.Apply then adds leave-one-out figures to that
 * same report, re-estimating through Estimate with one pair held out.
 * BohhbuyTransformationValidator turns the finished report into pass, fail or unknown items.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.Engines;
namespace _valmeTia.DonusumModulu.Quality{
 /// <summary>
 /// NaN is the default for every statistic, meaning "not computed"; the validator turns NaN into an
 /// unknown result.
 /// </summary>
 public sealed class TransformQualityReport{public int PointCount{get;set;} public int ResidualCount{get;set;} public double Rms2D{get;set;}=double.NaN; public double Sigma0{get;set;}=double.NaN; public double MaxResidual2D{get;set;}=double.NaN; public string MaxResidualPoint{get;set;} public double CrossValidationRms{get;set;}=double.NaN; public double CrossValidationMax{get;set;}=double.NaN; public int CrossValidationCount{get;set;}}
 /// <summary>Residuals (target − transformed source) of the enabled pairs, written back to the pairs, and their statistics.</summary>
 public static class TransformQualityAnalyzer{
  public static TransformQualityReport Analyze(List<ControlPointPair> pairs,TransformResult result){
   var q=new TransformQualityReport();double sum=0;
   // PointCount counts every enabled pair, including those whose transform fails below;
   // ResidualCount counts only those with residuals.
   foreach(var p in pairs.Where(x=>x.Enabled)){q.PointCount++;
    // A point outside the transformer's domain gets NaN residuals and is left out of the sums.
    CoordinatePoint t;try{t=result.Transformer.Transform(p.Source);}catch(TransformOutOfDomainException){p.ResidualE=p.ResidualN=p.Residual2D=double.NaN;continue;}
    p.ResidualE=p.Target.Easting-t.Easting;p.ResidualN=p.Target.Northing-t.Northing;p.Residual2D=Math.Sqrt(p.ResidualE*p.ResidualE+p.ResidualN*p.ResidualN);
    // The first residual seeds the maximum through the NaN check, so MaxResidualPoint names the
    // worst pair.
    q.ResidualCount++;sum+=p.Residual2D*p.Residual2D;if(double.IsNaN(q.MaxResidual2D)||p.Residual2D>q.MaxResidual2D){q.MaxResidual2D=p.Residual2D;q.MaxResidualPoint=p.Name;}}
   // With no residuals the report keeps its NaN statistics.
   if(q.ResidualCount==0)return q;
   // RMS of the 2D residual lengths: residuals of 0.03 and 0.04 m give √((0.0009+0.0016)/2) ≈
   // 0.035 m.
   q.Rms2D=Math.Sqrt(sum/q.ResidualCount);
   // Each residual point gives two observations. Example: affine with 5 pairs gives f = 10 − 6 = 4
   // and σ0 = √(sum/4).
   int u=Unknowns(result.Method);int f=2*q.ResidualCount-u;
   // Exact interpolators (TIN, TPS) and systems without redundancy have no σ0.
   if(u>0&&f>0)q.Sigma0=Math.Sqrt(sum/f);
   return q;
  }
  /// <summary>
  /// The polynomial counts are both axes together: 6 and 10 terms per axis give 12 and 20. Methods
  /// that return 0 get no σ0.
  /// </summary>
  static int Unknowns(TransformMethod m){switch(m){case TransformMethod.Similarity2D:return 4;case TransformMethod.Affine2D:return 6;case TransformMethod.Polynomial2:return 12;case TransformMethod.Polynomial3:return 20;default:return 0;}}
 }
 /// <summary>Estimation by method, and leave-one-out cross-validation: each enabled pair is predicted by the model of the others.</summary>
 public static class CrossValidationEngine{
  /// <summary>
  /// Maps a method to a fresh engine; methods without a case throw NotSupportedException.
  /// </summary>
  public static TransformResult Estimate(TransformMethod method,List<ControlPointPair> pairs){
   switch(method){
    case TransformMethod.Similarity2D:return new Similarity2DEngine().Estimate(pairs);
    case TransformMethod.Affine2D:return new Affine2DEngine().Estimate(pairs);
    case TransformMethod.TinPiecewiseAffine:return new TinPiecewiseAffineEngine().Estimate(pairs);
    case TransformMethod.ThinPlateSpline:return new ThinPlateSplineEngine().Estimate(pairs);
    case TransformMethod.Polynomial2:return new Polynomial2DEngine(2).Estimate(pairs);
    case TransformMethod.Polynomial3:return new Polynomial2DEngine(3).Estimate(pairs);
    default:throw new NotSupportedException(method+" kontrol noktalarıyla kestirilemez.");}
  }
  public static void Apply(TransformMethod method,List<ControlPointPair> pairs,TransformQualityReport report){
   var enabled=pairs.Where(p=>p.Enabled).ToList();double sum=0,max=double.NaN;int n=0;
   foreach(var left in enabled){
    // The held-out pair is excluded by reference, so two pairs with equal values are still treated
    // as different points.
    var rest=enabled.Where(p=>!ReferenceEquals(p,left)).ToList();
    // The held-out pair's error is the 2D distance between its target and the prediction from a
    // model fitted without it.
    try{var t=Estimate(method,rest).Transformer.Transform(left.Source);double de=left.Target.Easting-t.Easting,dn=left.Target.Northing-t.Northing,d=Math.Sqrt(de*de+dn*dn);sum+=d*d;n++;if(double.IsNaN(max)||d>max)max=d;}
    catch(InvalidOperationException){}catch(TransformOutOfDomainException){}}
   report.CrossValidationCount=n;report.CrossValidationRms=n>0?Math.Sqrt(sum/n):double.NaN;report.CrossValidationMax=max;
  }
 }
 /// <summary>
 /// Passed is null when the checked value is NaN, i.e. it could not be computed.
 /// </summary>
 public sealed class BohhbuyCheckItem{public bool? Passed{get;set;} public string Name{get;set;} public string Value{get;set;} public string Limit{get;set;}}
 /// <summary>Pre-check of a control-point transformation against the regulation's limits (Passed is null where the value cannot be computed).</summary>
 public static class BohhbuyTransformationValidator{
  /// <summary>
  /// The limits are in metres and are compared with "less than or equal".
  /// </summary>
  public const int MinimumPoints=3;public const double MaxResidualLimit=0.10;public const double RmsLimit=0.07;
  public static IEnumerable<BohhbuyCheckItem> Check(TransformQualityReport q){
   // The point-count check always has a result, because PointCount is always computed.
   yield return new BohhbuyCheckItem{Name="Ortak nokta sayısı",Value=q.PointCount.ToString(),Limit="≥ "+MinimumPoints,Passed=q.PointCount>=MinimumPoints};
   yield return Item("Maksimum artık",q.MaxResidual2D,MaxResidualLimit);
   yield return Item("Karesel ortalama artık",q.Rms2D,RmsLimit);
   // The leave-one-out maximum is held to the same limit as the maximum fit residual.
   yield return Item("Çapraz doğrulama maks.",q.CrossValidationMax,MaxResidualLimit);
  }
  /// <summary>
  /// Values print with three decimals and limits with two; a NaN value prints as "-" with Passed
  /// left null.
  /// </summary>
  static BohhbuyCheckItem Item(string name,double v,double limit)=>new BohhbuyCheckItem{Name=name,Value=double.IsNaN(v)?"-":v.ToString("0.000")+" m",Limit="≤ "+limit.ToString("0.00")+" m",Passed=double.IsNaN(v)?(bool?)null:v<=limit};
 }
}
