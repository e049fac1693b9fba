/*
 * Builds the excavation-bottom strip under one pipe. It samples the straight plan line between the
 * pipe's physical endpoints at even steps and offsets each sample left and right by the widths of
 * the section's excavation-bottom polyline. Each sample's height is the interpolated pipe Z plus
 * the lowest local Z of that polyline. The samples then yield per-sample cross-links, one left and
 * one right bottom breakline, and a four-corner footprint. ResolveMetrics throws
 * InvalidOperationException when no usable excavation-bottom element exists or it does not
 * straddle X=0.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    public sealed class PipeFormationStripBuilder
    {
        public PipeFormationStrip Build(
            InfrastructurePipeSnapshot pipe,
            TrenchSectionDefinition section,
            ExcavationSettings settings)
        {
            if (pipe == null) throw new ArgumentNullException(nameof(pipe));
            if (section == null) throw new ArgumentNullException(nameof(section));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // A pipe with zero plan length returns a strip holding only handles, before the
            // section is checked, so it never throws from ResolveMetrics.
            double stripLength = pipe.Length2D;
            if (stripLength <= 1e-9)
                return new PipeFormationStrip { PipeHandle = pipe.PipeHandle, HatHandle = pipe.HatHandle };

            SectionMetrics metrics = ResolveMetrics(section, settings);

            double pipeDiameter = pipe.Diameter;
            // XData bazı durumlarda diameter metre yerine milimetre (örn 600) gelebiliyor.
            // Kesit genişliği için metereye normalize et.
            if (pipeDiameter > 10.0)
                pipeDiameter = pipeDiameter / 1000.0;
            // After the millimetre check, 600 becomes 0.6 while 0.3 is kept; negative diameters
            // become 0.
            if (pipeDiameter < 0) pipeDiameter = 0;

            // Teknik modda kesit kotu boru eksenine kilitlenir; taban bu referansın belirli aşağısındadır.
            double invertToAxis = section.ReferenceMode == TrenchSectionReferenceMode.PipeAxis
                ? pipeDiameter * 0.5
                : 0.0;

            double dx = pipe.PhysicalEnd.X - pipe.PhysicalStart.X;
            double dy = pipe.PhysicalEnd.Y - pipe.PhysicalStart.Y;
            double len2d = Math.Sqrt(dx * dx + dy * dy);
            if (len2d <= 1e-9) return new PipeFormationStrip { PipeHandle = pipe.PipeHandle, HatHandle = pipe.HatHandle };

            double ux = dx / len2d;
            double uy = dy / len2d;
            // The left normal is the direction turned 90° counterclockwise. A pipe heading along
            // +X gives n = (0, 1), so left widths go toward +Y and right widths toward -Y.
            double nx = -uy;
            double ny = ux;

            // The interval is floored at 0.05 and at least two samples are taken. For example,
            // length 10 with interval 2 gives 6 samples at 0, 2, …, 10. Length 10 with interval 3
            // gives 5 samples spaced 2.5 apart, since spacing is length/(count-1).
            int sampleCount = Math.Max(2, (int)Math.Ceiling(stripLength / Math.Max(0.05, settings.SamplingInterval)) + 1);
            var strip = new PipeFormationStrip
            {
                PipeHandle = pipe.PipeHandle,
                HatHandle = pipe.HatHandle,
                StartVertexIndex = pipe.StartVertexIndex,
                EndVertexIndex = pipe.EndVertexIndex,
                EstimatedHalfWidth = Math.Max(metrics.LeftWidth, metrics.RightWidth),
            };

            for (int i = 0; i < sampleCount; i++)
            {
                // t runs from 0 to 1 inclusive, so the first and last samples sit exactly on the
                // pipe endpoints.
                double t = (double)i / (sampleCount - 1);
                double station = stripLength * t;
                double cx = Lerp(pipe.PhysicalStart.X, pipe.PhysicalEnd.X, t);
                double cy = Lerp(pipe.PhysicalStart.Y, pipe.PhysicalEnd.Y, t);
                double zHat = Lerp(pipe.PhysicalStart.Z, pipe.PhysicalEnd.Z, t);

                // For example, pipe Z 100 in axis mode with diameter 0.6 and a lowest local Z of
                // -0.9 gives a bottom at 99.4.
                var groundZBottom = zHat + invertToAxis + metrics.BottomLocalZ;

                var sample = new FormationSectionSample
                {
                    Station = station,
                    Center = new InfraPoint3(cx, cy, groundZBottom),
                    LeftBottom = new InfraPoint3(cx + nx * metrics.LeftWidth, cy + ny * metrics.LeftWidth, groundZBottom),
                    RightBottom = new InfraPoint3(cx - nx * metrics.RightWidth, cy - ny * metrics.RightWidth, groundZBottom),
                };
                strip.Samples.Add(sample);
            }

            if (strip.Samples.Count < 2)
                return strip;

            // Breakline 1: sol taban
            var leftBreak = new FormationPrimitive
            {
                Role = FormationPrimitiveRole.PipeLeftBottom,
                SourceHandle = pipe.PipeHandle,
                Closed = false
            };

            // Breakline 2: sağ taban
            var rightBreak = new FormationPrimitive
            {
                Role = FormationPrimitiveRole.PipeRightBottom,
                SourceHandle = pipe.PipeHandle,
                Closed = false
            };

            // Çapraz temas bağları (sol-sağ) üçgen ağ için yardımcı.
            foreach (var sample in strip.Samples)
            {
                leftBreak.Points.Add(sample.LeftBottom);
                rightBreak.Points.Add(sample.RightBottom);

                // One two-point cross-link is added per sample, and the long breaklines are
                // appended only after the loop, so Breaklines lists all cross-links first, then
                // left, then right.
                strip.Breaklines.Add(new FormationPrimitive
                {
                    Role = FormationPrimitiveRole.PipeCrossLink,
                    SourceHandle = pipe.PipeHandle,
                    Closed = false,
                    Points = new List<InfraPoint3> { sample.LeftBottom, sample.RightBottom },
                });
            }

            strip.Breaklines.Add(leftBreak);
            strip.Breaklines.Add(rightBreak);

            // Taban kapsamını da referans olarak üret.
            var footprint = new FormationFootprint
            {
                Role = FormationPrimitiveRole.PipeLeftBottom,
                SourceHandle = pipe.PipeHandle
            };

            // The corners are ordered first-left, last-left, last-right, first-right, so the
            // boundary walks around the strip without crossing itself.
            var first = strip.Samples[0];
            var last = strip.Samples[strip.Samples.Count - 1];
            footprint.Boundary.Add(first.LeftBottom);
            footprint.Boundary.Add(last.LeftBottom);
            footprint.Boundary.Add(last.RightBottom);
            footprint.Boundary.Add(first.RightBottom);
            strip.Footprint = footprint;

            return strip;
        }

        /// <summary>
        /// Uses the first excavation-bottom element that has at least two points. Widths come from
        /// its X extent and the bottom from its lowest Z; for example, points (-0.6, -1.0) and
        /// (0.8, -1.2) give left 0.6, right 0.8 and bottom -1.2.
        /// </summary>
        private static SectionMetrics ResolveMetrics(TrenchSectionDefinition section, ExcavationSettings settings)
        {
            TrenchSectionElement trenchBottomElement = null;
            if (section.Elements != null)
            {
                foreach (var element in section.Elements)
                {
                    if (element == null) continue;
                    if (element.Role != TrenchSectionElementRole.ExcavationBottom) continue;
                    if (element.LocalPoints == null || element.LocalPoints.Count < 2) continue;
                    trenchBottomElement = element;
                    break;
                }
            }

            if (trenchBottomElement == null)
            {
                throw new InvalidOperationException("Kazı tipkesitinde kullanıcı tanımlı 'Kazı Tabanı' polyline'ı bulunamadı.");
            }

            var pts = trenchBottomElement.LocalPoints;
            double minX = pts[0].X;
            double maxX = pts[0].X;
            double minZ = pts[0].Z;
            for (int i = 1; i < pts.Count; i++)
            {
                var pt = pts[i];
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Z < minZ) minZ = pt.Z;
            }

            // The polyline must reach more than 1e-6 past X=0 on both sides, since X=0 is where
            // the pipe line is placed.
            if (minX >= -1e-6 || maxX <= 1e-6)
            {
                throw new InvalidOperationException("Kazı Tabanı polyline'ı block origininin (X=0) hem solunu hem sağını kapsamalıdır.");
            }

            // Widths are floored at 0.001 so neither side of the strip collapses to zero.
            return new SectionMetrics
            {
                LeftWidth = Math.Max(0.001, -minX),
                RightWidth = Math.Max(0.001, maxX),
                BottomLocalZ = minZ,
            };
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private sealed class SectionMetrics
        {
            public double LeftWidth;
            public double RightWidth;
            public double BottomLocalZ;
        }
    }
}
