/*
 * Estimates every supported control-point method and ranks them. For each method it copies the
 * pairs, fits the model, measures the fit with TransformQualityAnalyzer and adds leave-one-out
 * figures with CrossValidationEngine. It then scores the method by cross-validation RMS, or by fit
 * RMS when no leave-one-out prediction succeeded. Methods that throw, and exact interpolators
 * without cross-validation, are marked unsuccessful with the largest score.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.Quality;
namespace _valmeTia.DonusumModulu.Strategy{
 /// <summary>Tries each control-point method and ranks them by leave-one-out error (fit RMS where no cross-validation is possible); failures last.</summary>
 public sealed class TransformStrategySelector{
  /// <summary>
  /// This order is the order candidates are built in, and it decides ties in the final sort, since
  /// the LINQ ordering is stable.
  /// </summary>
  static readonly (TransformMethod m,string name)[] Methods={(TransformMethod.Similarity2D,"Helmert / Benzerlik 2B"),(TransformMethod.Affine2D,"Afin 2B"),(TransformMethod.Polynomial2,"2. Derece Polinom"),(TransformMethod.Polynomial3,"3. Derece Polinom"),(TransformMethod.TinPiecewiseAffine,"TIN / Parçalı Afin"),(TransformMethod.ThinPlateSpline,"Thin Plate Spline")};
  public IEnumerable<TransformationCandidate> Evaluate(List<ControlPointPair> pairs){
   var list=new List<TransformationCandidate>();
   foreach(var (m,name) in Methods){
    var c=new TransformationCandidate{Method=m,Name=name};
    try{
     // Fresh pair objects hold the residuals that Analyze writes, so the caller's pairs keep their
     // own residual values; Source and Target are shared references.
     var copy=pairs.Select(p=>new ControlPointPair{Name=p.Name,Source=p.Source,Target=p.Target,Weight=p.Weight,Enabled=p.Enabled}).ToList();
     c.Result=CrossValidationEngine.Estimate(m,copy);var q=TransformQualityAnalyzer.Analyze(copy,c.Result);CrossValidationEngine.Apply(m,copy,q);
     c.FitRms=q.Rms2D;c.CrossValidationRms=q.CrossValidationRms;c.MaxCrossValidationError=q.CrossValidationMax;c.CrossValidationCount=q.CrossValidationCount;
     bool exact=m==TransformMethod.TinPiecewiseAffine||m==TransformMethod.ThinPlateSpline;
     // TIN and thin-plate spline reproduce their control points, so their fit RMS says nothing;
     // without cross-validation they are not counted as successes.
     if(q.CrossValidationCount==0&&exact){c.Message="Çapraz doğrulama için yeterli nokta yok.";c.Score=double.MaxValue;}
     else{c.Success=true;c.Score=q.CrossValidationCount>0?q.CrossValidationRms:q.Rms2D;c.Message="Fit RMS "+Fmt(q.Rms2D)+" | CV RMS "+Fmt(q.CrossValidationRms)+" (n="+q.CrossValidationCount+")";}
    }catch(Exception ex){c.Message=ex.Message;c.Score=double.MaxValue;}
    list.Add(c);}
   // Successful candidates come first, then lower score is better.
   return list.OrderByDescending(c=>c.Success).ThenBy(c=>c.Score).ToList();
  }
  static string Fmt(double d)=>double.IsNaN(d)?"-":d.ToString("0.000")+" m";
 }
}
