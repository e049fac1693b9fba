/*
 * Stores one method's fit and cross-validation outcome together with its score; it holds values
 * and computes none of them.
 */
namespace _valmeTia.DonusumModulu.Core{
 public sealed class TransformationCandidate{public TransformMethod Method{get;set;} public string Name{get;set;} public bool Success{get;set;} public double FitRms{get;set;} public double CrossValidationRms{get;set;} public double MaxCrossValidationError{get;set;} public int CrossValidationCount{get;set;} public double Score{get;set;} public string Message{get;set;} public TransformResult Result{get;set;}}
}
