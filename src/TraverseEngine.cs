/*
 * Computes a traverse between two known coordinate points, with bearings in grads (400 to a
 * circle). The pipeline accumulates measured angles into raw and corrected bearings and turns the
 * corrected bearings into ΔX/ΔY legs. It then measures linear misclosure against the known run,
 * runs checks that flag points and append to Logs, spreads the misclosure over the legs by length,
 * and chains the adjusted legs into X/Y coordinates. State passes through the shared Points list
 * and the Fx, Fy and AngleMisclosure properties, so each step relies on the earlier ones having
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    public class TraverseEngine
    {
        /// <summary>
        /// Ordered stations: each entry carries the angle and distance of one leg and receives its
        /// computed bearings, deltas and coordinates.
        /// </summary>
        public List<TraversePoint> Points = new List<TraversePoint>();

        /// <summary>
        /// Bearings in grads. ComputeBearings accumulates from StartBearing and compares its final
        /// corrected bearing with EndBearing.
        /// </summary>
        public double StartBearing { get; set; } = 0;
        public double EndBearing { get; set; } = 0;

        /// <summary>
        /// Written only by ComputeMisclosure; a positive Fx means the summed ΔX overshoots the
        /// known east run.
        /// </summary>
        public double Fx { get; private set; }
        public double Fy { get; private set; }
        /// <summary>
        /// Example: Fx = 0.03 and Fy = 0.04 give 0.05.
        /// </summary>
        public double ClosureError => Math.Sqrt(Fx * Fx + Fy * Fy);

        /// <summary>
        /// The final corrected bearing minus EndBearing, folded into [0, 400), so a small negative
        /// error shows up just under 400.
        /// </summary>
        public double AngleMisclosure { get; private set; }
        public List<string> Logs = new List<string>();

        // -----------------------------------------------------
        // ORCHESTRATOR
        // -----------------------------------------------------

        public void ComputeAll(double startX, double startY, double endX, double endY)
        {
            // The order matters: ComputeDeltas needs CorrectedBearing, ComputeMisclosure needs the
            // deltas, CheckAngleTolerance needs AngleMisclosure, and ApplyCorrections needs the
            // adjusted deltas from AdjustBowditch.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            ed.WriteMessage($"\nGelenler: startX: {startX}, startY: {startY}, endX: {endX}, endY: {endY}\n");

            // A null or empty list throws before any state is changed.
            if (Points == null || Points.Count == 0) throw new Exception("Poligon noktası yok!");

            // ErrorMsg is built with +=, so flags and messages are reset first; otherwise they
            // would pile up across runs.
            foreach (var p in Points)
                p.ClearErrors();

            Logs.Clear();

            ValidateInput();

            ComputeBearings();             // Ham ve düzeltilmiş semt hesabı
            ComputeDeltas();               // ΔX ΔY 

            ComputeMisclosure(endX - startX, endY - startY);           // Fx Fy f

            CheckFBConsistency();          // Semt devam mı
            CheckAngleTolerance();         // f_β sınırı
            ClassifyClosure();             // Kapanış sınıfı
            DetectSuspiciousPoints();      // Hata analizi

            AdjustBowditch(startX,startY,endX,endY);
            ApplyCorrections(startX, startY);      // X Y güncelle

            DumpSummary();                 // Debug listesi
        }

        /// <summary>
        /// Runs the same sequence as ComputeAll, step for step.
        /// </summary>
        public void ComputePart1(double startX, double startY, double endX, double endY)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            ed.WriteMessage($"\nGelenler: startX: {startX}, startY: {startY}, endX: {endX}, endY: {endY}\n");

            if (Points == null || Points.Count == 0) throw new Exception("Poligon noktası yok!");

            foreach (var p in Points)
                p.ClearErrors();

            Logs.Clear();

            ValidateInput();

            ComputeBearings();             // Ham ve düzeltilmiş semt hesabı
            ComputeDeltas();               // ΔX ΔY 

            ComputeMisclosure(endX - startX, endY - startY);           // Fx Fy f

            CheckFBConsistency();          // Semt devam mı
            CheckAngleTolerance();         // f_β sınırı
            ClassifyClosure();             // Kapanış sınıfı
            DetectSuspiciousPoints();      // Hata analizi

            AdjustBowditch(startX, startY, endX, endY);
            ApplyCorrections(startX, startY);      // X Y güncelle

            DumpSummary();                 // Debug listesi
        }

        // -----------------------------------------------------
        // BEARING HESAP (Corrected için)
        // -----------------------------------------------------
        public void ComputeBearings()
        {
            // Both accumulators start at StartBearing. The raw one adds only the measured angle,
            // while the corrected one adds the angle plus AngleCorrection. After each addition a
            // total in [200, 600) loses 200, a total below 200 gains 200, and a total of 600 or
            // more loses 600.
            double rawAngle = StartBearing;
            double corrAngle = StartBearing;

            foreach (var p in Points)
            {
                // --- RAW (düzeltilmemiş) semt ---
                rawAngle += p.Angle;

                // Worked cases: 100 + 150 = 250 becomes 50, 50 + 120 = 170 becomes 370, and 370 +
                // 300 = 670 becomes 70.
                if (rawAngle >= 200 && rawAngle < 600)
                {
                    rawAngle -= 200;
                    // Totals of 600 and above are handled by the later branch.
                    if (rawAngle > 400) rawAngle -= 400;
                }
                else if (rawAngle < 200)
                {
                    rawAngle += 200;
                }
                else if (rawAngle >= 600)
                {
                    rawAngle -= 600;
                }
                // The uncorrected value is read later by the NaN test in ComputeDeltas, by
                // CheckFBConsistency and by ApplyAngleCorrection.
                p.Bearing = rawAngle;


                // --- CORRECTED semt ---
                double corrected = p.Angle + p.AngleCorrection;
                corrAngle += corrected;

                if (corrAngle >= 200 && corrAngle < 600)
                {
                    corrAngle -= 200;
                    if (corrAngle > 400) corrAngle -= 400;
                }
                else if (corrAngle < 200)
                {
                    corrAngle += 200;
                }
                else if (corrAngle >= 600)
                {
                    corrAngle -= 600;
                }

                p.CorrectedBearing = corrAngle;
            }

            // Example: a final corrected bearing of 0.001 against an EndBearing of 399.999 gives
            // -399.998, which normalizes to 0.002.
            AngleMisclosure = Normalize(corrAngle - EndBearing);
        }



        /// <summary>
        /// Converts each CorrectedBearing from grads to radians with π/200 and splits the distance
        /// into components. A bearing of 100 grad gives ΔX equal to the distance and ΔY of about
        /// zero.
        /// </summary>
        public void ComputeDeltas()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            int i = 0;
            foreach (var p in Points)
            {
                // The NaN test reads the raw Bearing. A skipped point keeps whatever deltas it
                // already held, and the logged index i counts only points that were computed.
                if (double.IsNaN(p.Bearing))
                {
                    p.HasError = true;
                    p.ErrorMsg += "Bearing NaN; ";
                    continue;
                }

                double bearingUsed = p.CorrectedBearing;

                // Artık BEARING grad cinsinden
                double rad = bearingUsed * Math.PI / 200.0;

                // ΔX = d * sin(bearing)
                // ΔY = d * cos(bearing)
                p.DeltaX = p.Distance * Math.Sin(rad);
                p.DeltaY = p.Distance * Math.Cos(rad);

                ed.WriteMessage(
                    $"\n[{i}] {p.Name} | BearingUsed={bearingUsed:F6} | Dist={p.Distance:F3} | Rad={rad:F6}");
                ed.WriteMessage($"\n     → ΔX={p.DeltaX:F4} ΔY={p.DeltaY:F4}");

                i++;
            }
        }

        // -----------------------------------------------------
        // MISCLOSURE HESAP
        // -----------------------------------------------------
        public void ComputeMisclosure(double runX, double runY)
        {
            // Fx and Fy are the sums of the deltas minus the known run (end - start).
            Fx = Points.Sum(p => p.DeltaX) - runX;
            // Example: deltas summing to ΔX = 100.03 against a run of 100.00 give Fx = 0.03.
            Fy = Points.Sum(p => p.DeltaY) - runY;

            Logs.Add($"Fx={Fx} Fy={Fy} f={ClosureError}");
        }

        /// <summary>
        /// Spreads -Fx and -Fy over the legs by each leg's share of the total distance. Needs
        /// ComputeDeltas and ComputeMisclosure to have run first.
        /// </summary>
        public void AdjustBowditchDELETE()
        {
            double totalDist = Points.Sum(p => p.Distance);

            foreach (var p in Points)
            {
                double ratio = p.Distance / totalDist;

                double corrDX = -Fx * ratio;
                double corrDY = -Fy * ratio;

                p.CorrDX = corrDX;
                p.CorrDY = corrDY;

                p.AdjustedDX = p.DeltaX + corrDX;
                p.AdjustedDY = p.DeltaY + corrDY;
            }
        }


        /// <summary>
        /// Works from the endpoint coordinates directly: recomputes each leg's ΔX/ΔY from
        /// CorrectedBearing, sums these and the distances, and spreads (known run minus summed
        /// deltas) over the legs in proportion to distance. It never reads Fx or Fy. With the same
        /// bearings, its unit error equals -Fx divided by the total distance.
        /// </summary>
        public void AdjustBowditch(double startX, double startY, double endX, double endY)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            ed.WriteMessage("\n--- ADJUST BOWDITCH BAŞLADI ---");

            int i = 0;

            // Toplamlar
            double totalDX = 0, totalDY = 0, totalDist = 0;

            double teorikkX = endX - startX;
            double teorikkY = endY - startY;

            ed.WriteMessage("\nteorikFarkX: " + teorikkX.ToString() + "\n");
            ed.WriteMessage("\nteorikFarkY: " + teorikkY.ToString() + "\n");

            foreach (var p in Points)
            {
                double B = p.CorrectedBearing;
                double radB = B * Math.PI / 200;

                double addedDX = p.Distance * Math.Sin(radB);
                double addedDY = p.Distance * Math.Cos(radB);

                ed.WriteMessage("\ntotalDX: " + totalDX.ToString() + "\n");
                ed.WriteMessage("\ntotalDY: " + totalDY.ToString() + "\n");

                totalDX += addedDX;
                totalDY += addedDY;

                totalDist += p.Distance;
            }

            ed.WriteMessage("\nteorikFarkX - totalDX: " + (teorikkX - totalDX).ToString() + "\n");
            ed.WriteMessage("\nteorikFarkY - totalDY: " + (teorikkY - totalDY).ToString() + "\n");

            // Example: a run of 100.00, summed ΔX of 100.03 and total distance of 300 give -0.0001
            // per unit of distance, so a 120 leg gets CorrDX = -0.012. A zero total makes the
            // double division yield infinity or NaN rather than throw.
            double unitErrorX = (teorikkX - totalDX) / totalDist;
            double unitErrorY = (teorikkY - totalDY) / totalDist;
            ed.WriteMessage("\nbirimKapanmaX: " + unitErrorX.ToString() + "\n");
            ed.WriteMessage("\nbirimKapanmaY: " + unitErrorY.ToString() + "\n");
            ed.WriteMessage("\ntotalDist: " + totalDist.ToString() + "\n");
            
            ed.WriteMessage("\n----------------------------------\n");

            foreach (var p in Points)
            {
                double B = p.CorrectedBearing;
                double radB = B * Math.PI / 200;

                double dX = p.Distance * Math.Sin(radB);
                double dY = p.Distance * Math.Cos(radB);

                ed.WriteMessage("\np.Distance: " + p.Distance.ToString() + "\n");
                // Orantı
                p.CorrDX = p.Distance * unitErrorX; 
                // The corrections over all legs add up to the known run minus the summed deltas,
                // so the adjusted legs add up to the run, up to rounding.
                p.CorrDY = p.Distance * unitErrorY;

                // Final
                p.AdjustedDX = dX + p.CorrDX;
                p.AdjustedDY = dY + p.CorrDY;

                ed.WriteMessage(
                    $"\n[{i}] {p.Name} | " +
                    $"Bearing={p.Bearing:F6} | " +
                    $"Corr={p.AngleCorrection:F6} | " +
                    $"Corrected={B:F6}");

                ed.WriteMessage(
                    $"\n     Dist={p.Distance:F3} | Rad={radB:F6}");

                // Prints the DeltaX/DeltaY stored by ComputeDeltas, not the dX/dY computed in this
                // loop.
                ed.WriteMessage(
                    $"\n     ΔX={p.DeltaX:F4} ΔY={p.DeltaY:F4}");

                ed.WriteMessage(
                    $"\n     CorrDX={p.CorrDX:F4} CorrDY={p.CorrDY:F4}");

                ed.WriteMessage(
                    $"\n     AdjustedDX={p.AdjustedDX:F4} AdjustedDY={p.AdjustedDY:F4}");

                i++;
            }
        }




        /// <summary>
        /// Chains the adjusted deltas from the start point, so each point's X/Y is the end of its
        /// own leg. Start (1000, 2000) plus a first leg of (10, -5) puts the first point at (1010,
        /// 1995).
        /// </summary>
        public void ApplyCorrections(double startX, double startY)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            double currX = startX;
            double currY = startY;

            ed.WriteMessage("\n--- APPLY CORRECTIONS BAŞLADI ---");
            ed.WriteMessage($"\nStart X: {startX:F3}  Start Y: {startY:F3}");

            int index = 0;

            foreach (var p in Points)
            {
                currX += p.AdjustedDX;
                currY += p.AdjustedDY;

                p.X = currX;
                p.Y = currY;

                ed.WriteMessage(
                    $"\n[{index}] {p.Name} | " +
                    $"dX={p.AdjustedDX:F4} dY={p.AdjustedDY:F4} → X={p.X:F3} Y={p.Y:F3}");

                index++;
            }

            ed.WriteMessage("\n--- APPLY CORRECTIONS BİTTİ ---\n");
        }



        // AUX

        private double Normalize(double angle)
        {
            while (angle >= 400) angle -= 400;
            while (angle < 0) angle += 400;
            // Any finite input ends in [0, 400) after whole turns are removed; NaN fails both loop
            // tests and is returned unchanged.
            return angle;
        }

        /// <summary>
        /// Marks points with a zero or negative distance or a NaN angle; the run carries on
        /// afterwards.
        /// </summary>
        public void ValidateInput()
        {
            for (int i = 0; i < Points.Count; i++)
            {
                TraversePoint p = Points[i];
                if (p.Distance <= 0)
                {
                    p.HasError = true;
                    p.ErrorMsg += "Mesafe 0; ";
                }

                if (double.IsNaN(p.Angle))
                {
                    p.HasError = true;
                    p.ErrorMsg += "Açı NaN; ";
                }
            }
        }


        /// <summary>
        /// Expects each bearing to be the previous one plus the next measured angle plus 200, and
        /// flags a station whose next bearing is off by more than 0.02 grad.
        /// </summary>
        public void CheckFBConsistency()
        {
            // Compares neighbouring pairs, so a single point is never checked, and any flag goes
            // on the earlier point of the pair. The difference is taken the short way round:
            // 399.99 against 0.005 gives 399.985, reduced to 0.015, which is within tolerance.
            for (int i = 0; i < Points.Count - 1; i++)
            {
                double nextEstimated = Normalize(Points[i].Bearing + Points[i + 1].Angle + 200);
                double actual = Points[i + 1].Bearing;

                double diff = Math.Abs(nextEstimated - actual);
                if (diff > 200) diff = 400 - diff;

                if (diff > 0.02)  // 0.02 grad tolerans
                {
                    Points[i].HasError = true;
                    Points[i].ErrorMsg += "Semt kopuk; ";
                    Logs.Add($"⚠ Semt kırık @ {i} diff={diff}");
                }
            }
        }

        public void CheckAngleTolerance()
        {
            int n = Points.Count;
            double total = Points.Sum(p => p.Distance);

            // Evaluates as (150 / total) · (n - 1) · √n + 0.0001. Four points over a total of 400
            // give 0.375 · 3 · 2 + 0.0001 = 2.2501.
            double fBetaLimit = 0.0001 + 150 / (total) * (n - 1) * Math.Sqrt(n);

            Logs.Add($"Fβ limit = {fBetaLimit}");
            // AngleMisclosure is kept in [0,400), so its distance to 0 is taken the short way round.
            if (Math.Min(AngleMisclosure, 400 - AngleMisclosure) > fBetaLimit)
                Logs.Add($"❌ Açı hatası sınır dışı!");
            else Logs.Add("✅ Açı hatası uygun");
        }

        public void ClassifyClosure()
        {
            double total = Points.Sum(p => p.Distance);
            // Relative closure, banded at 1/10000, 1/5000 and 1/2000: f = 0.05 over 300 gives
            // about 0.000167, which falls in the second band.
            double ratio = ClosureError / total;

            if (ratio < 0.0001) Logs.Add("🔥 Mükemmel kapanış");
            else if (ratio < 0.0002) Logs.Add("👍 İyi kapanış");
            else if (ratio < 0.0005) Logs.Add("⚠ Orta kapanış");
            else Logs.Add("❌ Kötü kapanış");
        }

        /// <summary>
        /// Flags legs shorter than 0.01, measured from the stored deltas, and points whose CorrDX
        /// or CorrDY exceeds 0.05 in absolute value, using whatever corrections the points hold
        /// when called.
        /// </summary>
        public void DetectSuspiciousPoints()
        {
            foreach (var p in Points)
            {
                double delta = Math.Sqrt(p.DeltaX * p.DeltaX + p.DeltaY * p.DeltaY);

                if (delta < 0.01)
                {
                    p.HasError = true;
                    p.ErrorMsg += "Çok küçük kenar; ";
                }

                if (Math.Abs(p.CorrDX) > 0.05 || Math.Abs(p.CorrDY) > 0.05)
                {
                    p.HasError = true;
                    p.ErrorMsg += "Büyük düzeltme; ";
                }
            }
        }

        /// <summary>
        /// Appended after the check messages, so the summary forms the last block of Logs.
        /// </summary>
        public void DumpSummary()
        {
            Logs.Add("----- ÖZET -----");
            Logs.Add($"Nokta sayısı: {Points.Count}");
            Logs.Add($"Fx={Fx}");
            Logs.Add($"Fy={Fy}");
            Logs.Add($"f={ClosureError}");
            Logs.Add($"Açı hatası={AngleMisclosure}");
        }

        /// <summary>
        /// Inclusive: a closure error exactly equal to the tolerance passes.
        /// </summary>
        public bool CheckTolerance(double tolerance)
        {
            return ClosureError <= tolerance;
        }

        /// <summary>
        /// Formats the current values to four decimals without recomputing them.
        /// </summary>
        public string GetReport()
        {
            return $"Fx = {Fx:F4}\n" +
                   $"Fy = {Fy:F4}\n" +
                   $"f = {ClosureError:F4}\n" +
                   $"Açı Hatası = {AngleMisclosure:F4}";
        }

        //grid operations
        public void ApplyAngleCorrection()
        {
            // Adds AngleCorrection to each raw Bearing on its own, not as a running sum, and
            // overwrites CorrectedBearing and both the correction and adjusted deltas. X and Y
            // stay stale until ApplyCorrections runs again.
            foreach (var p in Points)
            {
                // 1) Semtleri düzelt
                double corrected = p.Bearing + p.AngleCorrection;
                corrected = Normalize(corrected);
                p.CorrectedBearing = corrected;

                // 2) ΔX, ΔY yeniden hesapla
                double rad = corrected * Math.PI / 200;

                double dx = p.Distance * Math.Sin(rad);
                double dy = p.Distance * Math.Cos(rad);

                // The change from the stored deltas to those produced by the corrected bearing.
                p.CorrDX = dx - p.DeltaX;
                p.CorrDY = dy - p.DeltaY;

                // The adjusted delta comes to dx, since CorrDX is dx-DeltaX.
                p.AdjustedDX = p.DeltaX + p.CorrDX;
                p.AdjustedDY = p.DeltaY + p.CorrDY;
            }
        }
    }
}
