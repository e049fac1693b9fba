/*
 * Holds a fitted transformer with its method, named parameters and notes, plus the exception
 * raised for points outside a transformer's valid area.
 */
using System; using System.Collections.Generic;
namespace _valmeTia.DonusumModulu.Core{
 /// <summary>
 /// Parameters is get-only and starts empty, so engines fill it by key.
 /// </summary>
 public sealed class TransformResult{ public TransformMethod Method{get;set;} public IPointTransformer Transformer{get;set;} public Dictionary<string,double> Parameters{get;} = new Dictionary<string,double>(); public string Notes{get;set;}}
 public sealed class TransformOutOfDomainException:Exception{public TransformOutOfDomainException(string message):base(message){}}
}
