/*
 * Computes displacement between two coordinate sets, averages accepted readings from a single
 * series, and summarises numeric results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Analysis
{
public static class MonitoringMath
{
    /// <summary>
    /// Each axis is current minus zero, times 1000; for example, X of 5.0000 to 5.0012 gives 1.2.
    /// </summary>
    public static Coordinates Difference(Coordinates zero, Coordinates current) => new Coordinates((current.X - zero.X) * 1000, (current.Y - zero.Y) * 1000, (current.Z - zero.Z) * 1000);

    public static Coordinates Average(IEnumerable<ReadingRecord> selection)
    {
        var values = selection.ToArray();
        if (values.Length == 0) throw new ArgumentException("En az bir kabul edilmiş okuma seçin.");
        // All readings must share one SeriesId, and each Id and EpochId may appear only once.
        if (values.Select(r => r.SeriesId).Distinct().Count() != 1) throw new ArgumentException("Farklı hedef/istasyon serileri birlikte ortalanamaz.");
        if (values.Select(r => r.Id).Distinct().Count() != values.Length || values.Select(r => r.EpochId).Distinct().Count() != values.Length) throw new ArgumentException("Aynı dönem birden fazla kez seçilemez.");
        return new Coordinates(values.Average(r => r.Position.X), values.Average(r => r.Position.Y), values.Average(r => r.Position.Z));
    }

    public static StatisticsResult Statistics(IEnumerable<double> values)
    {
        var all=values.ToArray(); if(all.Length==0||all.Any(v=>double.IsNaN(v)||double.IsInfinity(v))) throw new ArgumentException("Geçerli sonuç bulunmuyor."); double mean=0,m2=0; int i=0;
        // This is a running (Welford) update of mean and squared deviations; for 2 and 4, the mean
        // becomes 3 and m2 becomes 2.
        foreach(var v in all){i++;var d=v-mean;mean+=d/i;m2+=d*(v-mean);}
        // With a single value, the sample deviation is null. Math.Max stops rounding from passing
        // a negative value to Sqrt.
        return new StatisticsResult{Count=i,Minimum=all.Min(),Maximum=all.Max(),Mean=mean,SampleDeviation=i>1?Math.Sqrt(Math.Max(0,m2/(i-1))):(double?)null};
    }
}
}
