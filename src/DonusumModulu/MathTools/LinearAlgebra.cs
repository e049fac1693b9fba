/*
 * Solves the dense linear systems behind the transformation engines. WeightedLeastSquares forms
 * the normal equations AᵀWA·x = AᵀWl and hands them to Solve. Solve eliminates on copies of its
 * inputs, so the caller's arrays are left unchanged.
 */
using System;
namespace _valmeTia.DonusumModulu.MathTools{
 /// <summary>Dense solvers for the transformation engines: Gaussian elimination with partial pivoting, and weighted least squares through the normal equations.</summary>
 public static class LinearAlgebra{
  public static double[] Solve(double[,] A,double[] b){
   int n=b.Length;if(A.GetLength(0)!=n||A.GetLength(1)!=n)throw new ArgumentException("Kare olmayan sistem.");
   // scale is the largest absolute entry of A, used to make the singularity test relative to the
   // size of the matrix.
   var m=(double[,])A.Clone();var x=(double[])b.Clone();double scale=0;foreach(double v in A)scale=Math.Max(scale,Math.Abs(v));
   for(int c=0;c<n;c++){int p=c;for(int r=c+1;r<n;r++)if(Math.Abs(m[r,c])>Math.Abs(m[p,c]))p=r;
    // A pivot no larger than 1e-13 times the scale counts as zero; the 1e-300 floor keeps an
    // all-zero matrix failing here instead of dividing by zero.
    if(Math.Abs(m[p,c])<=1e-13*Math.Max(scale,1e-300))throw new InvalidOperationException("Denklem sistemi tekil: ortak nokta geometrisi yetersiz.");
    if(p!=c){for(int k=0;k<n;k++){double t=m[c,k];m[c,k]=m[p,k];m[p,k]=t;}double tb=x[c];x[c]=x[p];x[p]=tb;}
    // Rows below the pivot are reduced; a zero factor skips the row since nothing would change.
    for(int r=c+1;r<n;r++){double f=m[r,c]/m[c,c];if(f==0)continue;for(int k=c;k<n;k++)m[r,k]-=f*m[c,k];x[r]-=f*x[c];}}
   // Back substitution runs from the last row upward, so x[k] for k > r is already solved when row
   // r is reached.
   for(int r=n-1;r>=0;r--){double s=x[r];for(int k=r+1;k<n;k++)s-=m[r,k]*x[k];x[r]=s/m[r,r];}
   return x;
  }
  public static double[] WeightedLeastSquares(double[,] A,double[] l,double[] w){
   int rows=A.GetLength(0),u=A.GetLength(1);if(rows<u)throw new InvalidOperationException("Bilinmeyen sayısı kadar denklem yok.");
   var N=new double[u,u];var n=new double[u];
   // A null weight array means unit weights. Zero design entries are skipped because they add
   // nothing to N or n, which helps the sparse affine rows.
   for(int i=0;i<rows;i++){double wi=w==null?1:w[i];for(int a=0;a<u;a++){if(A[i,a]==0)continue;n[a]+=A[i,a]*wi*l[i];for(int b=0;b<u;b++)N[a,b]+=A[i,a]*wi*A[i,b];}}
   return Solve(N,n);
  }
 }
}
