/*
 * Reads two kinds of survey text files into in-memory models and checks the resulting horizontal
 * alignment. ReadKtb decodes the file and looks for a $ELEMENTS block first, then a $YATAY block.
 * From that block it builds a list of line, arc and spiral elements with chained stations, then
 * appends any $DUSEY vertical points. For $YATAY it first merges $GECIS transition lengths into
 * the intersection points, then solves each curve from three consecutive points. ReadKsp turns "1"
 * header lines and "0" point lines into cross-sections ordered by station and by offset, and
 * Validate walks the element list pairwise to report station, position, tangent and radius breaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace _valmeTia
{
    /// <summary>
    /// KTB/KSP/KSE okuma ve geometrik doğrulama çekirdeği.
    /// KTB: $ELEMENTS veya $YATAY bloğunu okur. Desteklenmeyen format sessizce alınmaz.
    /// KSP/KSE: 1 satırından başlayan kesit bloklarını okur; aynı km'de tekrar eden kesitlerde ilkini esas alır.
    /// </summary>
    internal static class KtbKspCivilParser
    {
        /// <summary>
        /// Shared tolerance for treating lengths, sweeps, radii and spiral parameters as zero;
        /// other checks in this class use their own larger tolerances in metres or radians.
        /// </summary>
        private const double Eps = 1e-10;
        /// <summary>
        /// Every parse and format goes through the invariant culture, so a period is the decimal
        /// separator whatever the machine locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads exactly one geometry block per file: $ELEMENTS wins even when $YATAY is also
        /// present, and a file with neither throws NotSupportedException. A null, blank or missing
        /// path raises FileNotFoundException before any bytes are read.
        /// </summary>
        public static KtbCivilModel ReadKtb(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("KTB dosyası bulunamadı.", path);

            var lines = ReadAllLinesSource(path);
            KtbCivilModel model = null;

            // FindBlock returns the first line that equals the header after trimming, ignoring
            // case, so a header followed by other text on the same line is not recognised.
            int elementsIndex = FindBlock(lines, "$ELEMENTS");
            if (elementsIndex >= 0)
            {
                model = ReadElementsKtb(path, lines, elementsIndex);
            }
            else
            {
                int yatayIndex = FindBlock(lines, "$YATAY");
                if (yatayIndex >= 0)
                    model = ReadYatayKtb(path, lines, yatayIndex);
            }

            if (model == null)
            {
                throw new NotSupportedException(
                    "KTB içinde desteklenen $ELEMENTS veya $YATAY bloğu bulunamadı.");
            }

            // $DUSEY PI kayıtları KTB yatay kurplarını değiştirmez; varsa ayrıca okunur.
            ReadOptionalVerticalPvis(lines, model.VerticalPvis);
            return model;
        }

        /// <summary>
        /// Builds sections in file order, then filters, deduplicates and sorts them, and only then
        /// numbers repeated codes, because CodeOccurrence must follow the final offset order.
        /// Throws if no section with at least two points remains.
        /// </summary>
        public static KspCivilModel ReadKsp(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("KSP/KSE dosyası bulunamadı.", path);

            var lines = ReadAllLinesSource(path);
            var model = new KspCivilModel { SourcePath = path };
            KspCivilSection current = null;

            for (int i = 0; i < lines.Length; i++)
            {
                // A null entry is treated as a blank line and skipped.
                string raw = lines[i] ?? string.Empty;
                string line = raw.Trim();
                // Lines starting with "@" and lines starting with "2" followed by a space are
                // skipped; a bare "2" falls through and matches neither record pattern below.
                if (line.Length == 0 || line.StartsWith("@", StringComparison.Ordinal) ||
                    line.StartsWith("2 ", StringComparison.Ordinal))
                {
                    continue;
                }

                var p = SplitWs(line);
                // A "1" record opens a new section whose station is the third token. An unreadable
                // station aborts the read with the 1-based line number, unlike an unreadable
                // point, which is only skipped.
                if (p.Length >= 3 && p[0] == "1")
                {
                    if (!TryInv(p[2], out double station))
                        throw new InvalidOperationException("KSP/KSE kesit kilometresi okunamadı (satır " + (i + 1) + ").");
                    current = new KspCivilSection { Station = station };
                    model.Sections.Add(current);
                    continue;
                }

                // A "0" record is a point with offset, elevation and code in tokens two to four.
                // Points before the first "1" record have no section and are dropped, as are
                // points whose offset or elevation does not parse.
                if (p.Length >= 4 && p[0] == "0" && current != null)
                {
                    if (!TryInv(p[1], out double offset) || !TryInv(p[2], out double elevation))
                        continue;

                    // A blank or fully invalid code falls back to "P" plus the position the point
                    // would take, e.g. with two points already kept the next one becomes "P3".
                    string code = MakeCodeToken(p[3], "P" + (current.Points.Count + 1).ToString(Inv));
                    // A point is a duplicate only when offset and elevation both match within 1e-8
                    // and the code matches ignoring case. The same location with a different code
                    // is kept as its own point.
                    bool duplicate = current.Points.Any(x =>
                        Math.Abs(x.Offset - offset) < 0.00000001 &&
                        Math.Abs(x.Elevation - elevation) < 0.00000001 &&
                        string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));

                    if (!duplicate)
                    {
                        // SourceOrder records the insertion index so that the later offset sort
                        // can keep file order among points at equal offsets.
                        current.Points.Add(new KspCivilPoint
                        {
                            Offset = offset,
                            Elevation = elevation,
                            Code = code,
                            SourceOrder = current.Points.Count
                        });
                    }
                }
            }

            // Aynı kilometrede olmayan gerçek enkesitleri ayrı ayrı korur.
            // Eğer bir dosyada tekrar eden kesitler varsa ilk kesiti esas alır.
            var sections = model.Sections
                .Where(x => x.Points.Count >= 2)
                .GroupBy(x => Math.Round(x.Station, 6))
                .Select(g => g.First())
                .OrderBy(x => x.Station)
                .ToList();
            // Sections with fewer than two points are gone, and stations that are equal after
            // rounding to six decimals keep only the earliest section in file order. Refilling the
            // existing list keeps the same list instance on the model.
            model.Sections.Clear();
            model.Sections.AddRange(sections);

            foreach (var section in model.Sections)
            {
                // Points run left to right by offset, and ties fall back to SourceOrder, so equal
                // offsets keep their read order even though List.Sort itself is not stable.
                section.Points.Sort((a, b) =>
                {
                    int c = a.Offset.CompareTo(b.Offset);
                    return c != 0 ? c : a.SourceOrder.CompareTo(b.SourceOrder);
                });

                // Her kodun kesit içindeki tekrar sırasını ata.
                var byCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Occurrence numbers follow the sorted order: codes EP, CL, EP from left to right
                // get 1, 1 and 2.
                foreach (var pt in section.Points)
                {
                    byCode.TryGetValue(pt.Code ?? string.Empty, out int n);
                    n++;
                    byCode[pt.Code ?? string.Empty] = n;
                    pt.CodeOccurrence = n;
                }
            }

            // This check runs after filtering, so a file whose sections all have a single point
            // also fails here.
            if (model.Sections.Count == 0)
                throw new InvalidOperationException("KSP/KSE dosyasında kullanılabilir enkesit bulunamadı.");

            return model;
        }


        #region KTB $ELEMENTS

        /// <summary>
        /// Reads records from the line after the header up to $SON or the end of the file, skipping
        /// blanks and other $-prefixed lines. Any unknown first token aborts the whole read.
        /// Elements are then ordered by stated start station and their end stations are reconciled
        /// with the next element.
        /// </summary>
        private static KtbCivilModel ReadElementsKtb(string path, string[] lines, int blockIndex)
        {
            var model = new KtbCivilModel { SourcePath = path, SourceFormat = "$ELEMENTS" };
            for (int i = blockIndex + 1; i < lines.Length; i++)
            {
                string trimmed = (lines[i] ?? string.Empty).Trim();
                if (trimmed.Equals("$SON", StringComparison.OrdinalIgnoreCase))
                    break;
                if (trimmed.Length == 0 || trimmed.StartsWith("$", StringComparison.Ordinal))
                    continue;

                var p = SplitWs(trimmed);
                if (p.Length == 0) continue;
                if (string.Equals(p[0], "LN", StringComparison.OrdinalIgnoreCase))
                    model.Elements.Add(ParseElementsLine(p, trimmed, i + 1));
                else if (string.Equals(p[0], "AR", StringComparison.OrdinalIgnoreCase))
                    model.Elements.Add(ParseElementsArc(p, trimmed, i + 1));
                else if (string.Equals(p[0], "SP", StringComparison.OrdinalIgnoreCase))
                    model.Elements.Add(ParseElementsSpiral(p, trimmed, i + 1));
                else
                    throw new NotSupportedException("$ELEMENTS içinde desteklenmeyen eleman türü var (satır " + (i + 1) + "): " + p[0]);
            }

            if (model.Elements.Count == 0)
                throw new InvalidOperationException("KTB $ELEMENTS bloğu boş.");

            // Sorting by stated start station lets records appear in any order in the file;
            // FinalizeStationsFromNextElement compares each element with its successor in this
            // order.
            model.Elements.Sort((a, b) => a.StartStation.CompareTo(b.StartStation));
            FinalizeStationsFromNextElement(model.Elements);
            model.StartStation = model.Elements[0].StartStation;
            model.EndStation = model.Elements[model.Elements.Count - 1].EndStation;
            return model;
        }

        /// <summary>
        /// LN record: start station, then start X Y and end X Y. Length is the straight distance,
        /// so the stated station fixes only the start; e.g. from (0,0) to (3,4) the length is 5 and
        /// the constant direction is atan2(4,3), about 0.927 rad.
        /// </summary>
        private static KtbCivilElement ParseElementsLine(string[] p, string raw, int lineNo)
        {
            if (p.Length < 6)
                throw new InvalidOperationException("KTB LN satırı eksik (satır " + lineNo + "): " + raw);
            double station = ParseRequired(p[1], lineNo, "LN başlangıç km");
            var a = new KtbPoint2(ParseRequired(p[2], lineNo, "LN X1"), ParseRequired(p[3], lineNo, "LN Y1"));
            var b = new KtbPoint2(ParseRequired(p[4], lineNo, "LN X2"), ParseRequired(p[5], lineNo, "LN Y2"));
            double len = a.DistanceTo(b);
            double dir = Math.Atan2(b.Y - a.Y, b.X - a.X);
            return new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Line,
                SourceLineNumber = lineNo,
                RawLine = raw,
                StartStation = station,
                EndStation = station + len,
                Length = len,
                StartPoint = a,
                EndPoint = b,
                StartDirection = NormalizeAngle(dir),
                EndDirection = NormalizeAngle(dir)
            };
        }

        /// <summary>
        /// AR record: station, radius, direction flag, start and end angles, centre X Y, start X Y
        /// and end X Y. A positive flag means clockwise, and the sign of the radius is discarded.
        /// </summary>
        private static KtbCivilElement ParseElementsArc(string[] p, string raw, int lineNo)
        {
            if (p.Length < 12)
                throw new InvalidOperationException("KTB AR satırı eksik (satır " + lineNo + "): " + raw);

            double station = ParseRequired(p[1], lineNo, "AR başlangıç km");
            double r = Math.Abs(ParseRequired(p[2], lineNo, "AR yarıçap"));
            double flag = ParseRequired(p[3], lineNo, "AR yön bayrağı");
            double a1 = ParseRequired(p[4], lineNo, "AR başlangıç açısı");
            double a2 = ParseRequired(p[5], lineNo, "AR bitiş açısı");
            var center = new KtbPoint2(ParseRequired(p[6], lineNo, "AR merkez X"), ParseRequired(p[7], lineNo, "AR merkez Y"));
            var start = new KtbPoint2(ParseRequired(p[8], lineNo, "AR başlangıç X"), ParseRequired(p[9], lineNo, "AR başlangıç Y"));
            var end = new KtbPoint2(ParseRequired(p[10], lineNo, "AR bitiş X"), ParseRequired(p[11], lineNo, "AR bitiş Y"));

            bool clockwise = flag > 0.0;
            // The sweep is measured in the travel direction and normalised into [0, 2π). For
            // example, counterclockwise travel from 0.2 to 0.7 rad gives 0.5, which with r = 100
            // is a length of 50. If the angle fields give a zero sweep, it is recomputed from the
            // centre, start and end points.
            double sweep = clockwise ? NormalizeAngle(a1 - a2) : NormalizeAngle(a2 - a1);
            if (sweep < Eps)
                sweep = ArcSweepFromPoints(center, start, end, clockwise);
            double len = r * sweep;
            double dir1 = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double dir2 = Math.Atan2(end.Y - center.Y, end.X - center.X);
            // Travel direction on a circle is the radial direction turned by +90° when
            // counterclockwise and −90° when clockwise, so both tangents come from the point
            // positions, not from the stated angles.
            double tangentOffset = clockwise ? -Math.PI / 2.0 : Math.PI / 2.0;

            return new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Arc,
                SourceLineNumber = lineNo,
                RawLine = raw,
                StartStation = station,
                EndStation = station + len,
                Length = len,
                StartPoint = start,
                EndPoint = end,
                CenterPoint = center,
                Radius = r,
                IsClockwise = clockwise,
                SourceStartAngle = a1,
                SourceEndAngle = a2,
                StartDirection = NormalizeAngle(dir1 + tangentOffset),
                EndDirection = NormalizeAngle(dir2 + tangentOffset)
            };
        }

        /// <summary>
        /// SP record: station, a spiral parameter, A², a curvature flag, a parameter-direction
        /// flag, a reference origin, a point fixing the base direction, and a second parameter.
        /// Both flags must be nonzero and A² must be positive. The signs of the parameters are
        /// discarded.
        /// </summary>
        private static KtbCivilElement ParseElementsSpiral(string[] p, string raw, int lineNo)
        {
            if (p.Length < 11)
                throw new InvalidOperationException("KTB SP satırı eksik (satır " + lineNo + "): " + raw);

            double station = ParseRequired(p[1], lineNo, "SP başlangıç km");
            double parameter = Math.Abs(ParseRequired(p[2], lineNo, "SP parametre"));
            double a2 = Math.Abs(ParseRequired(p[3], lineNo, "SP A²"));
            int flag1 = SignOf(ParseRequired(p[4], lineNo, "SP eğrilik bayrağı"));
            int flag2 = SignOf(ParseRequired(p[5], lineNo, "SP parametre yönü"));
            if (flag1 == 0 || flag2 == 0)
                throw new InvalidOperationException("KTB SP yön bayrakları sıfır olamaz (satır " + lineNo + ").");
            if (a2 <= Eps)
                throw new InvalidOperationException("KTB SP A² değeri sıfır olamaz (satır " + lineNo + ").");

            var origin = new KtbPoint2(ParseRequired(p[6], lineNo, "SP başlangıç referans X"), ParseRequired(p[7], lineNo, "SP başlangıç referans Y"));
            var directionPoint = new KtbPoint2(ParseRequired(p[8], lineNo, "SP doğrultu X"), ParseRequired(p[9], lineNo, "SP doğrultu Y"));
            double second = Math.Abs(ParseRequired(p[10], lineNo, "SP ikinci parametre"));

            // The curvature flag is inverted to get the side the spiral bends toward. A positive
            // direction flag runs from the second parameter to the first, a negative one the other
            // way; e.g. p[2] = 80, p[10] = 20 and flag2 = 1 give s1 = 20, s2 = 80 and a length of
            // 60.
            int curvatureSign = -flag1;
            double s1 = flag2 > 0 ? second : parameter;
            double s2 = flag2 > 0 ? parameter : second;
            double baseDirection = Math.Atan2(directionPoint.Y - origin.Y, directionPoint.X - origin.X);
            // Both ends lie on one clothoid with zero curvature at origin and initial tangent
            // toward directionPoint; positions are taken at arc lengths s1 and s2 along it.
            var start = ClothoidPoint(origin, baseDirection, curvatureSign, s1, a2);
            var end = ClothoidPoint(origin, baseDirection, curvatureSign, s2, a2);
            double startTangent = ClothoidRouteTangent(baseDirection, curvatureSign, flag2, s1, a2);
            double endTangent = ClothoidRouteTangent(baseDirection, curvatureSign, flag2, s2, a2);
            double len = Math.Abs(s2 - s1);
            // Radius at arc length s is A²/s, so an end at s = 0 gets infinite radius; with A² =
            // 8000, s = 40 gives 200.
            double r1 = RadiusFromClothoidParameter(a2, s1);
            double r2 = RadiusFromClothoidParameter(a2, s2);
            // Travelling against the parameter direction reverses the turning sense, so the
            // clockwise flag comes from the product of the curvature side and the direction flag,
            // with a negative product meaning clockwise.
            int turnSign = curvatureSign * flag2;

            return new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Spiral,
                SourceLineNumber = lineNo,
                RawLine = raw,
                StartStation = station,
                EndStation = station + len,
                Length = len,
                StartPoint = start,
                EndPoint = end,
                StartDirection = startTangent,
                EndDirection = endTangent,
                IsClockwise = turnSign < 0,
                A2 = a2,
                ParameterStart = s1,
                ParameterEnd = s2,
                StartRadius = r1,
                EndRadius = r2,
                BaseDirection = NormalizeAngle(baseDirection),
                CurvatureSign = curvatureSign,
                ParameterDirection = flag2,
                SpiralOrigin = origin,
                SpiralDirectionPoint = directionPoint
            };
        }

        #endregion

        #region KTB $YATAY

        /// <summary>
        /// Builds the alignment from a polyline of intersection points. The first and last points
        /// are plain ends, each interior point with a radius becomes entry spiral, arc and exit
        /// spiral, and straights fill the gaps. Stations run continuously from the $KM0 value, or
        /// from 0 if that value is missing or unreadable.
        /// </summary>
        private static KtbCivilModel ReadYatayKtb(string path, string[] lines, int yatayIndex)
        {
            var model = new KtbCivilModel { SourcePath = path, SourceFormat = "$YATAY" };

            int kmIndex = FindBlock(lines, "$KM0");
            double initialStation = 0.0;
            // The $KM0 value is read only from the line directly after its header.
            if (kmIndex >= 0 && kmIndex + 1 < lines.Length)
            {
                var text = (lines[kmIndex + 1] ?? string.Empty).Trim();
                if (TryInv(text, out double v)) initialStation = v;
            }

            var points = new List<YatayPoint>();
            for (int i = yatayIndex + 1; i < lines.Length; i++)
            {
                string trimmed = (lines[i] ?? string.Empty).Trim();
                if (trimmed.Equals("$SON", StringComparison.OrdinalIgnoreCase))
                    break;
                if (trimmed.Length == 0 || trimmed.StartsWith("$", StringComparison.Ordinal))
                    continue;

                // Ad, X, Y, R, Bs, Be, Bk, D, Spi, Spo
                var p = SplitWs(trimmed);
                // Each record needs ten tokens. Only the name, X, Y, R and the two spiral lengths
                // in tokens nine and ten are parsed; tokens five to eight are not read.
                if (p.Length < 10)
                    throw new InvalidOperationException("KTB $YATAY satırı okunamadı (satır " + (i + 1) + "): " + trimmed);
                if (!TryInv(p[1], out double x) || !TryInv(p[2], out double y) || !TryInv(p[3], out double r) ||
                    !TryInv(p[8], out double spi) || !TryInv(p[9], out double spo))
                {
                    throw new InvalidOperationException("KTB $YATAY sayısal değeri okunamadı (satır " + (i + 1) + ").");
                }

                // The radius sign is dropped and negative spiral lengths clamp to zero; the turn
                // direction is later taken from the polyline geometry, not from the radius sign.
                points.Add(new YatayPoint
                {
                    Name = p[0],
                    Point = new KtbPoint2(x, y),
                    Radius = Math.Abs(r),
                    SpiralIn = Math.Max(0.0, spi),
                    SpiralOut = Math.Max(0.0, spo)
                });
            }

            if (points.Count < 2)
                throw new InvalidOperationException("KTB $YATAY bloğunda en az iki yatay nokta olmalıdır.");

            model.YatayPointCount = points.Count;
            // The $GECIS merge must run before any curve is solved, because SolveYatayCurve reads
            // SpiralIn and SpiralOut from these same point objects.
            ApplyGecisData(lines, points, model);
            var curves = new Dictionary<int, CurveSolution>();
            // Only interior points can carry a curve, so a radius on the first or last point is
            // ignored. Points whose radius is at or below Eps become sharp corners joined by
            // straights.
            for (int i = 1; i < points.Count - 1; i++)
            {
                if (points[i].Radius <= Eps)
                    continue;
                curves[i] = SolveYatayCurve(points[i - 1], points[i], points[i + 1]);
            }

            double stationCursor = initialStation;
            var currentPoint = points[0].Point;
            // The 0-based header index plus 2 is the 1-based line of the first record, so
            // sourceLine + i matches point i's file line only when the records follow the header
            // on consecutive lines.
            int sourceLine = yatayIndex + 2;

            for (int i = 1; i < points.Count - 1; i++)
            {
                CurveSolution solution;
                if (!curves.TryGetValue(i, out solution))
                {
                    // Without a curve the straight runs to the intersection point itself, and the
                    // next segment starts there.
                    AddYatayLine(model.Elements, ref stationCursor, currentPoint, points[i].Point, sourceLine + i);
                    currentPoint = points[i].Point;
                    continue;
                }

                // Giriş teğeti üzerindeki düz parça.
                AddYatayLine(model.Elements, ref stationCursor, currentPoint, solution.TS, sourceLine + i);

                // Each piece is emitted only when longer than Eps, so a curve without spirals
                // yields just an arc and a spiral-to-spiral curve yields no arc. stationCursor
                // advances by each piece's length, keeping the chain continuous.
                if (solution.SpiralInLength > Eps)
                {
                    // The entry spiral starts with infinite radius on the straight and ends at R.
                    // Its end direction is the incoming bearing turned toward the curve by the
                    // spiral angle.
                    var spiralIn = MakeSolvedSpiral(
                        stationCursor,
                        solution.SpiralInLength,
                        solution.TS,
                        solution.SC,
                        double.PositiveInfinity,
                        points[i].Radius,
                        solution.TurnSign < 0,
                        solution.IncomingAngle,
                        solution.IncomingAngle + solution.TurnSign * solution.SpiralInTheta,
                        sourceLine + i);
                    model.Elements.Add(spiralIn);
                    stationCursor += spiralIn.Length;
                }

                if (solution.ArcLength > Eps)
                {
                    // The arc spans from incoming + θin to outgoing − θout in the turn sense, i.e.
                    // between the directions at the two spiral junctions.
                    var arc = MakeSolvedArc(
                        stationCursor,
                        solution.SC,
                        solution.CS,
                        solution.Center,
                        points[i].Radius,
                        solution.TurnSign < 0,
                        solution.IncomingAngle + solution.TurnSign * solution.SpiralInTheta,
                        solution.OutgoingAngle - solution.TurnSign * solution.SpiralOutTheta,
                        solution.ArcLength,
                        sourceLine + i);
                    model.Elements.Add(arc);
                    stationCursor += arc.Length;
                }

                if (solution.SpiralOutLength > Eps)
                {
                    // The exit spiral mirrors the entry spiral, going from radius R back to
                    // infinite and ending on the outgoing bearing.
                    var spiralOut = MakeSolvedSpiral(
                        stationCursor,
                        solution.SpiralOutLength,
                        solution.CS,
                        solution.ST,
                        points[i].Radius,
                        double.PositiveInfinity,
                        solution.TurnSign < 0,
                        solution.OutgoingAngle - solution.TurnSign * solution.SpiralOutTheta,
                        solution.OutgoingAngle,
                        sourceLine + i);
                    model.Elements.Add(spiralOut);
                    stationCursor += spiralOut.Length;
                }

                // The next straight starts where this curve rejoins the outgoing tangent.
                currentPoint = solution.ST;
            }

            // Closes the chain with a straight to the last polyline point; EndStation is wherever
            // the cursor stops.
            AddYatayLine(model.Elements, ref stationCursor, currentPoint, points[points.Count - 1].Point,
                sourceLine + points.Count);

            model.StartStation = initialStation;
            model.EndStation = stationCursor;
            return model;
        }

        // $GECIS bloğundaki kayıtlar adlarına göre sapma noktalarıyla eşleştirilir;
        // $YATAY içindeki Spi/Spo 0 ise $GECIS değeri geri dönüş olarak kullanılır.
        private static void ApplyGecisData(string[] lines, List<YatayPoint> points, KtbCivilModel model)
        {
            // The $GECIS block is optional; without it, $YATAY spiral lengths are used as read.
            int gecisIndex = FindBlock(lines, "$GECIS");
            if (gecisIndex < 0 || points == null || points.Count == 0) return;

            var gecis = new Dictionary<string, GecisValue>(StringComparer.OrdinalIgnoreCase);
            for (int i = gecisIndex + 1; i < lines.Length; i++)
            {
                string trimmed = (lines[i] ?? string.Empty).Trim();
                if (trimmed.Equals("$SON", StringComparison.OrdinalIgnoreCase)) break;
                if (trimmed.Length == 0 || trimmed.StartsWith("$", StringComparison.Ordinal)) continue;
                var p = SplitWs(trimmed);
                if (p.Length < 3) continue;

                // Non-numeric tokens after the name are skipped, so a record keeps working as long
                // as at least two numbers remain; e.g. "S3 0.45 60 80" gives entry 60 and exit 80.
                var nums = new List<double>();
                for (int j = 1; j < p.Length; j++)
                {
                    if (TryInv(p[j], out double v)) nums.Add(v);
                }

                // Son iki sayı giriş/çıkış geçiş uzunluklarıdır.
                if (nums.Count < 2) continue;
                double spi = Math.Abs(nums[nums.Count - 2]);
                double spo = Math.Abs(nums[nums.Count - 1]);

                // Aynı sapma noktası dosyada tekrar geçerse son kayıt geçerlidir.
                gecis[p[0]] = new GecisValue { SpiralIn = spi, SpiralOut = spo };
            }

            foreach (var pt in points)
            {
                if (!gecis.TryGetValue(pt.Name ?? string.Empty, out GecisValue fallback)) continue;

                // Each side is handled on its own. A $YATAY value at or below Eps is replaced by
                // the $GECIS value and counted as a fallback. Two positive values differing by
                // more than 1 mm count as a conflict with a warning, and the $YATAY value stays.
                // Names match ignoring case.
                if (pt.SpiralIn <= Eps && fallback.SpiralIn > Eps)
                {
                    pt.SpiralIn = fallback.SpiralIn;
                    model.GecisFallbackCount++;
                }
                else if (pt.SpiralIn > Eps && fallback.SpiralIn > Eps && Math.Abs(pt.SpiralIn - fallback.SpiralIn) > 0.001)
                {
                    model.GecisConflictCount++;
                    model.SourceWarnings.Add(pt.Name + " giriş geçişi farklı: $YATAY=" + pt.SpiralIn.ToString("0.###", Inv) +
                        " m, $GECIS=" + fallback.SpiralIn.ToString("0.###", Inv) + " m. $YATAY değeri kullanıldı.");
                }

                if (pt.SpiralOut <= Eps && fallback.SpiralOut > Eps)
                {
                    pt.SpiralOut = fallback.SpiralOut;
                    model.GecisFallbackCount++;
                }
                else if (pt.SpiralOut > Eps && fallback.SpiralOut > Eps && Math.Abs(pt.SpiralOut - fallback.SpiralOut) > 0.001)
                {
                    model.GecisConflictCount++;
                    model.SourceWarnings.Add(pt.Name + " çıkış geçişi farklı: $YATAY=" + pt.SpiralOut.ToString("0.###", Inv) +
                        " m, $GECIS=" + fallback.SpiralOut.ToString("0.###", Inv) + " m. $YATAY değeri kullanıldı.");
                }
            }
        }

        /// <summary>
        /// Reads the optional vertical block: each record needs a station and an elevation, and a
        /// third token is the curve length. Unreadable rows are skipped without error.
        /// </summary>
        private static void ReadOptionalVerticalPvis(string[] lines, List<KtbVerticalPviCivil> target)
        {
            int idx = FindBlock(lines, "$DUSEY");
            if (idx < 0) return;
            for (int i = idx + 1; i < lines.Length; i++)
            {
                string raw = (lines[i] ?? string.Empty).Trim();
                if (raw.Equals("$SON", StringComparison.OrdinalIgnoreCase)) break;
                if (raw.Length == 0 || raw.StartsWith("$", StringComparison.Ordinal)) continue;
                var p = SplitWs(raw);
                if (p.Length < 2) continue;
                if (!TryInv(p[0], out double station) || !TryInv(p[1], out double elevation)) continue;
                double len = 0.0;
                // When the length does not parse, TryInv leaves len at 0, and negative lengths
                // clamp to 0.
                if (p.Length >= 3) TryInv(p[2], out len);
                target.Add(new KtbVerticalPviCivil { Station = station, Elevation = elevation, CurveLength = Math.Max(0.0, len) });
            }
        }

        /// <summary>
        /// Appends a straight and advances the shared station cursor. Segments of 1e-7 or less are
        /// dropped, so coincident junction points do not create zero-length elements.
        /// </summary>
        private static void AddYatayLine(List<KtbCivilElement> target, ref double station,
            KtbPoint2 start, KtbPoint2 end, int sourceLine)
        {
            double len = start.DistanceTo(end);
            if (len <= 0.0000001) return;
            double dir = Math.Atan2(end.Y - start.Y, end.X - start.X);
            target.Add(new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Line,
                SourceLineNumber = sourceLine,
                RawLine = "$YATAY çözümü",
                StartStation = station,
                EndStation = station + len,
                Length = len,
                StartPoint = start,
                EndPoint = end,
                StartDirection = NormalizeAngle(dir),
                EndDirection = NormalizeAngle(dir)
            });
            station += len;
        }

        /// <summary>
        /// A² is R·L, using whichever end radius is finite; e.g. a 40 m entry spiral into R = 200
        /// gets A² = 8000. If neither radius is finite, A² is 0. Origin, parameters and base
        /// direction are left unset, unlike spirals read from $ELEMENTS.
        /// </summary>
        private static KtbCivilElement MakeSolvedSpiral(double station, double length,
            KtbPoint2 start, KtbPoint2 end, double startRadius, double endRadius,
            bool clockwise, double startDirection, double endDirection, int sourceLine)
        {
            double finiteRadius = IsFiniteRadius(startRadius) ? startRadius : endRadius;
            double a2 = IsFiniteRadius(finiteRadius) ? finiteRadius * length : 0.0;
            return new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Spiral,
                SourceLineNumber = sourceLine,
                RawLine = "$YATAY spiral çözümü",
                StartStation = station,
                EndStation = station + length,
                Length = length,
                StartPoint = start,
                EndPoint = end,
                StartRadius = startRadius,
                EndRadius = endRadius,
                A2 = a2,
                IsClockwise = clockwise,
                StartDirection = NormalizeAngle(startDirection),
                EndDirection = NormalizeAngle(endDirection)
            };
        }

        private static KtbCivilElement MakeSolvedArc(double station,
            KtbPoint2 start, KtbPoint2 end, KtbPoint2 center,
            double radius, bool clockwise, double startDirection, double endDirection,
            double length, int sourceLine)
        {
            return new KtbCivilElement
            {
                Kind = KtbCivilElementKind.Arc,
                SourceLineNumber = sourceLine,
                RawLine = "$YATAY arc çözümü",
                StartStation = station,
                EndStation = station + length,
                Length = length,
                StartPoint = start,
                EndPoint = end,
                CenterPoint = center,
                Radius = radius,
                IsClockwise = clockwise,
                StartDirection = NormalizeAngle(startDirection),
                EndDirection = NormalizeAngle(endDirection)
            };
        }

        /// <summary>
        /// Solves one curve at intersection B between straights A→B and B→C; a positive deflection,
        /// i.e. a counterclockwise turn, gives turn = +1. Each spiral of length L uses L/(2R) of
        /// the deflection and the arc takes the rest: a deflection of 0.5 rad with R = 200 and two
        /// 40 m spirals gives θ = 0.1 each and an arc of 200 × 0.3 = 60 m.
        /// </summary>
        private static CurveSolution SolveYatayCurve(YatayPoint prev, YatayPoint cur, YatayPoint next)
        {
            var A = prev.Point;
            var B = cur.Point;
            var C = next.Point;
            double dIn = Math.Atan2(B.Y - A.Y, B.X - A.X);
            double dOut = Math.Atan2(C.Y - B.Y, C.X - B.X);
            // SignedRadians puts the deflection into (−π, π], so bearings of 350° and 10° differ
            // by +20°, not −340°.
            double deflection = SignedRadians(dOut - dIn);
            if (Math.Abs(deflection) < Eps)
                throw new InvalidOperationException("KTB some " + cur.Name + " için yarıçap var ancak sapma açısı sıfır.");

            int turn = deflection > 0.0 ? 1 : -1;
            double r = cur.Radius;
            double la = cur.SpiralIn;
            double lb = cur.SpiralOut;
            double thetaA = la / (2.0 * r);
            double thetaB = lb / (2.0 * r);
            double transitionBearing = Math.Abs(deflection) - thetaA - thetaB;
            // A negative remainder no larger than 1e-8 is clamped to zero; anything more negative
            // means the spirals alone would turn further than the deflection.
            if (transitionBearing < -0.00000001)
                throw new InvalidOperationException("KTB some " + cur.Name + " için spiral boyları kurp sapma açısından büyük.");
            transitionBearing = Math.Max(0.0, transitionBearing);

            // Spiral end offsets in local coordinates; using A² = L·R makes the curvature reach
            // exactly 1/R at length L.
            var spiralIn = ClothoidEndFromLengthRadius(la, r);
            var spiralOut = ClothoidEndFromLengthRadius(lb, r);
            var unitIn = Unit(dIn);
            var unitOut = Unit(dOut);

            // The entry spiral end relative to TS is the local offset mirrored to the turn side
            // and rotated onto the incoming bearing. Adding R along the left normal of the bearing
            // at SC, signed by turn, gives the arc centre relative to TS.
            var inSpiralLocal = Rotate(new KtbPoint2(spiralIn.X, turn * spiralIn.Y), dIn);
            double inCenterBearing = dIn + turn * thetaA;
            var inCenter = Add(inSpiralLocal, Scale(LeftNormal(inCenterBearing), turn * r));

            // The exit spiral is built backwards from ST: rotated onto the reversed outgoing
            // bearing with the lateral sign flipped. This gives the CS offset and the centre
            // offset relative to ST.
            var outSpiralLocal = Rotate(new KtbPoint2(spiralOut.X, -turn * spiralOut.Y), dOut + Math.PI);
            double outCenterBearing = dOut - turn * thetaB;
            var outCenter = Add(outSpiralLocal, Scale(LeftNormal(outCenterBearing), turn * r));

            // Teğet uzunlukları: -unitIn*tIn - unitOut*tOut = outCenter - inCenter
            var a1 = -unitIn.X;
            var b1 = -unitIn.Y;
            var a2 = -unitOut.X;
            var b2 = -unitOut.Y;
            var rhs = Subtract(outCenter, inCenter);
            // Cramer's rule for the 2×2 system that places TS = B − tIn·unitIn and ST = B +
            // tOut·unitOut so that both centre offsets reach the same point. det equals sin(dOut −
            // dIn) and vanishes when the bearings are parallel or opposite.
            double det = a1 * b2 - a2 * b1;
            if (Math.Abs(det) < 0.000000000001)
                throw new InvalidOperationException("KTB some " + cur.Name + " teğetleri çözülemedi.");
            double tIn = (rhs.X * b2 - a2 * rhs.Y) / det;
            double tOut = (a1 * rhs.Y - rhs.X * b1) / det;
            // A negative tangent length beyond 1 mm would put TS past B or ST before B.
            if (tIn < -0.001 || tOut < -0.001)
                throw new InvalidOperationException("KTB some " + cur.Name + " için kurp teğet uzunluğu negatif hesaplandı.");

            // Key points in route order: TS on the incoming straight, SC and CS at the spiral-arc
            // junctions, ST on the outgoing straight.
            var ts = Subtract(B, Scale(unitIn, tIn));
            var sc = Add(ts, inSpiralLocal);
            var st = Add(B, Scale(unitOut, tOut));
            var cs = Add(st, outSpiralLocal);
            // The centre is recomputed from both junctions as a consistency check, and the two
            // results must agree within 3 mm.
            var c1 = Add(sc, Scale(LeftNormal(inCenterBearing), turn * r));
            var c2 = Add(cs, Scale(LeftNormal(outCenterBearing), turn * r));
            if (c1.DistanceTo(c2) > 0.003)
                throw new InvalidOperationException("KTB some " + cur.Name + " kurp merkezi tutarsız hesaplandı.");

            return new CurveSolution
            {
                TurnSign = turn,
                IncomingAngle = dIn,
                OutgoingAngle = dOut,
                SpiralInLength = la,
                SpiralOutLength = lb,
                SpiralInTheta = thetaA,
                SpiralOutTheta = thetaB,
                TS = ts,
                SC = sc,
                CS = cs,
                ST = st,
                Center = c1,
                ArcLength = r * transitionBearing
            };
        }

        /// <summary>
        /// Reconciles end stations after sorting. If start + length lands within 5 cm of the next
        /// element's stated start, the end snaps to that start, so small rounding in the source
        /// does not appear as a gap. Otherwise the computed end is kept and the gap is left for
        /// Validate to report. The last element always ends at start + length.
        /// </summary>
        private static void FinalizeStationsFromNextElement(List<KtbCivilElement> elements)
        {
            for (int i = 0; i < elements.Count - 1; i++)
            {
                double expected = elements[i].StartStation + elements[i].Length;
                double stated = elements[i + 1].StartStation;
                // Hata varsa istasyon zincirini parça uzunluklarına göre yürüt; doğrulama burada patlatmasın.
                if (Math.Abs(expected - stated) <= 0.05)
                    elements[i].EndStation = stated;
                else
                    elements[i].EndStation = expected;
            }
            var last = elements[elements.Count - 1];
            last.EndStation = last.StartStation + last.Length;
        }

        #endregion

        #region Validation and helpers

        /// <summary>
        /// Returns element counts by kind plus a list of issues, and an empty model yields a single
        /// error. Every element is checked for non-positive length. From the second element on,
        /// each is compared with its predecessor in list order for station gap, point gap, tangent
        /// jump and radius continuity, with 3 cm tolerances for distances. Maxima are recorded even
        /// when they are under tolerance.
        /// </summary>
        internal static KtbValidationReport Validate(KtbCivilModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var r = new KtbValidationReport();
            r.LineCount = model.Elements.Count(x => x.Kind == KtbCivilElementKind.Line);
            r.ArcCount = model.Elements.Count(x => x.Kind == KtbCivilElementKind.Arc);
            r.SpiralCount = model.Elements.Count(x => x.Kind == KtbCivilElementKind.Spiral);
            r.OvoidCount = model.Elements.Count(x => x.IsOvoid);

            if (model.Elements.Count == 0)
            {
                r.Issues.Add(new KtbValidationIssue { IsError = true, Message = "Yatay geometri elemanı yok." });
                return r;
            }

            for (int i = 0; i < model.Elements.Count; i++)
            {
                var e = model.Elements[i];
                if (e.Length <= 0.00000001)
                {
                    r.Issues.Add(new KtbValidationIssue
                    {
                        IsError = true,
                        Message = "Satır " + e.SourceLineNumber + ": sıfır/negatif uzunluklu eleman."
                    });
                }

                if (i == 0) continue;
                var p = model.Elements[i - 1];
                double stationGap = Math.Abs(p.EndStation - e.StartStation);
                double pointGap = p.EndPoint.DistanceTo(e.StartPoint);
                // SignedRadians stops a wrap at 2π from counting as a jump: an end direction of
                // 6.2822 followed by a start of 0 gives a gap of about 0.001 rad.
                double tangentGap = Math.Abs(SignedRadians(e.StartDirection - p.EndDirection));
                r.MaxStationGap = Math.Max(r.MaxStationGap, stationGap);
                r.MaxPointGap = Math.Max(r.MaxPointGap, pointGap);
                r.MaxTangentDifferenceRad = Math.Max(r.MaxTangentDifferenceRad, tangentGap);

                if (stationGap > 0.030)
                    r.Issues.Add(new KtbValidationIssue { IsError = true,
                        Message = FormatStation(e.StartStation) + " civarında KM zinciri kopuk. Fark=" + stationGap.ToString("0.0000", Inv) + " m." });
                if (pointGap > 0.030)
                    r.Issues.Add(new KtbValidationIssue { IsError = true,
                        Message = FormatStation(e.StartStation) + " civarında XY zinciri kopuk. Fark=" + pointGap.ToString("0.0000", Inv) + " m." });
                // Tangent jumps above 0.0005 rad are reported, and count as errors only above
                // 0.005 rad. The message is in gon (200/π gon per radian), so 0.001 rad shows as
                // 0.063662 gon.
                if (tangentGap > 0.0005)
                    r.Issues.Add(new KtbValidationIssue
                    {
                        IsError = tangentGap > 0.005,
                        Message = FormatStation(e.StartStation) + " civarında teğet farkı=" + (tangentGap * 200.0 / Math.PI).ToString("0.000000", Inv) + " gon."
                    });

                ValidateRadiusConnection(p, e, 0.030, r);
            }

            return r;
        }

        /// <summary>
        /// Lines count as infinite radius, so line to line passes. A finite radius on one side and
        /// infinite on the other is a curvature break, and two finite radii must match within the
        /// tolerance. A radius that is neither positive-finite nor infinite, such as 0 or NaN,
        /// skips the comparison.
        /// </summary>
        private static void ValidateRadiusConnection(KtbCivilElement prev, KtbCivilElement cur, double tolerance, KtbValidationReport r)
        {
            double p = EndConnectionRadius(prev);
            double c = StartConnectionRadius(cur);
            bool pInfinite = double.IsInfinity(p);
            bool cInfinite = double.IsInfinity(c);
            if (pInfinite && cInfinite) return;
            if (pInfinite != cInfinite)
            {
                r.Issues.Add(new KtbValidationIssue { IsError = true, Message = FormatStation(cur.StartStation) + " civarında eğrilik süreksizliği var." });
                return;
            }
            if (IsFiniteRadius(p) && IsFiniteRadius(c) && Math.Abs(p - c) > tolerance)
            {
                r.Issues.Add(new KtbValidationIssue
                {
                    IsError = true,
                    Message = FormatStation(cur.StartStation) + " civarında yarıçap süreksizliği var: " + p.ToString("0.###", Inv) + " -> " + c.ToString("0.###", Inv)
                });
            }
        }

        /// <summary>
        /// Spirals report their stored start radius, so a spiral leaving a straight must have an
        /// infinite StartRadius to pass the connection check.
        /// </summary>
        private static double StartConnectionRadius(KtbCivilElement e)
        {
            if (e.Kind == KtbCivilElementKind.Line) return double.PositiveInfinity;
            if (e.Kind == KtbCivilElementKind.Arc) return e.Radius;
            return e.StartRadius;
        }

        private static double EndConnectionRadius(KtbCivilElement e)
        {
            if (e.Kind == KtbCivilElementKind.Line) return double.PositiveInfinity;
            if (e.Kind == KtbCivilElementKind.Arc) return e.Radius;
            return e.EndRadius;
        }

        /// <summary>
        /// Formats as kilometres + metres with three decimals: 12345.678 becomes "12+345.678", and
        /// −250.5 becomes "-0+250.500", with the sign applied to the whole value.
        /// </summary>
        internal static string FormatStation(double station)
        {
            double abs = Math.Abs(station);
            int km = (int)Math.Floor(abs / 1000.0);
            double remainder = abs - km * 1000.0;
            return (station < 0.0 ? "-" : string.Empty) + km.ToString(Inv) + "+" + remainder.ToString("000.000", Inv);
        }

        /// <summary>
        /// Intersects the line through p1 along dir1 with the line through p2 along dir2 by solving
        /// p1 + t·d1 = p2 + u·d2 for t with Cramer's rule. For parallel directions it sets ok to
        /// false and returns the midpoint of p1 and p2.
        /// </summary>
        internal static KtbPoint2 IntersectTangents(KtbPoint2 p1, double dir1, KtbPoint2 p2, double dir2, out bool ok)
        {
            double a1 = Math.Cos(dir1), b1 = Math.Sin(dir1);
            double a2 = Math.Cos(dir2), b2 = Math.Sin(dir2);
            double det = a1 * (-b2) - (-a2) * b1;
            if (Math.Abs(det) < 1e-12)
            {
                ok = false;
                return new KtbPoint2((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
            }
            double rhsX = p2.X - p1.X;
            double rhsY = p2.Y - p1.Y;
            double t = (rhsX * (-b2) - (-a2) * rhsY) / det;
            ok = true;
            return new KtbPoint2(p1.X + t * a1, p1.Y + t * b1);
        }

        /// <summary>
        /// Point at arc length s on a clothoid with zero curvature at origin: canonical
        /// coordinates, mirrored by curvatureSign, rotated onto baseDirection and translated to
        /// origin.
        /// </summary>
        private static KtbPoint2 ClothoidPoint(KtbPoint2 origin, double baseDirection, int curvatureSign, double s, double a2)
        {
            var local = ClothoidCanonical(s, a2);
            local.Y *= curvatureSign;
            var v = Rotate(local, baseDirection);
            return Add(origin, v);
        }

        private static double ClothoidRouteTangent(double baseDirection, int curvatureSign, int parameterDirection, double s, double a2)
        {
            // The tangent angle of a clothoid at arc length s is s²/(2A²); e.g. s = 40 and A² =
            // 8000 give 0.1 rad. When the route runs against the parameter direction, the heading
            // is reversed by π.
            double theta = baseDirection + curvatureSign * (s * s) / (2.0 * a2);
            if (parameterDirection < 0) theta += Math.PI;
            return NormalizeAngle(theta);
        }

        /// <summary>
        /// Truncated power series for the clothoid in its own frame, where a2 is A² and the
        /// curvature is s/A², with four terms each for x and y. A non-positive s returns the
        /// origin.
        /// </summary>
        private static KtbPoint2 ClothoidCanonical(double s, double a2)
        {
            if (s <= Eps) return new KtbPoint2(0.0, 0.0);
            double s2 = s * s;
            double s3 = s2 * s;
            double s5 = s3 * s2;
            double s7 = s5 * s2;
            double s9 = s7 * s2;
            double s11 = s9 * s2;
            double s13 = s11 * s2;
            double s15 = s13 * s2;

            double a2s = a2 * a2;
            double a2c = a2s * a2;
            double a2q = a2s * a2s;
            double a2quint = a2q * a2;
            double a2hex = a2c * a2c;
            double a2sept = a2hex * a2;

            double x = s
                - (s5 / (40.0 * a2s))
                + (s9 / (3456.0 * a2q))
                - (s13 / (599040.0 * a2hex));
            double y = (s3 / (6.0 * a2))
                - (s7 / (336.0 * a2c))
                + (s11 / (42240.0 * a2quint))
                - (s15 / (9676800.0 * a2sept));
            return new KtbPoint2(x, y);
        }

        /// <summary>
        /// With A² = L·R the curvature at s = L is exactly 1/R, so the returned point is where the
        /// spiral meets radius R.
        /// </summary>
        private static KtbPoint2 ClothoidEndFromLengthRadius(double length, double radius)
        {
            if (length <= Eps) return new KtbPoint2(0.0, 0.0);
            double a2 = length * radius;
            return ClothoidCanonical(length, a2);
        }

        private static double RadiusFromClothoidParameter(double a2, double s)
        {
            if (Math.Abs(s) <= Eps) return double.PositiveInfinity;
            return a2 / Math.Abs(s);
        }

        /// <summary>
        /// Sweep in the travel direction, in [0, 2π); coincident start and end give 0, not a full
        /// circle.
        /// </summary>
        private static double ArcSweepFromPoints(KtbPoint2 center, KtbPoint2 start, KtbPoint2 end, bool clockwise)
        {
            double a1 = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double a2 = Math.Atan2(end.Y - center.Y, end.X - center.X);
            double sweep = NormalizeAngle(a2 - a1);
            if (clockwise)
                sweep = NormalizeAngle(a1 - a2);
            return sweep;
        }

        private static int SignOf(double value)
        {
            if (value > 0.0) return 1;
            if (value < 0.0) return -1;
            return 0;
        }

        /// <summary>
        /// Used for $ELEMENTS fields, where any unreadable number aborts the read and reports the
        /// field name and the 1-based line.
        /// </summary>
        private static double ParseRequired(string text, int lineNo, string fieldName)
        {
            if (!TryInv(text, out double value))
                throw new InvalidOperationException("KTB " + fieldName + " okunamadı (satır " + lineNo + "): " + text);
            return value;
        }

        // Önce katı UTF-8 denenir; BOM'lu ve BOM'suz UTF-8 dosyaları doğru okunur.
        // UTF-8 olarak çözülemeyen dosyalar Türkçe ANSI kod sayfasıyla okunur.
        private static string[] ReadAllLinesSource(string path)
        {
            // The strict decoder (second constructor argument true) throws
            // DecoderFallbackException on invalid byte sequences, which switches to the code-page
            // path. GetString keeps a leading BOM as U+FEFF, so it is removed by hand.
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                var utf8 = new UTF8Encoding(false, true);
                string content = utf8.GetString(bytes);
                if (content.Length > 0 && content[0] == '\uFEFF')
                    content = content.Substring(1);
                // "\r\n" is listed first so that a CRLF counts as one break. A trailing newline
                // yields a final empty line, which every reader skips as blank.
                return content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            }
            catch (DecoderFallbackException)
            {
                Encoding enc;
                // If code page 1254 is not available, as on .NET Core without a registered
                // encoding provider, GetEncoding throws and Encoding.Default is used instead.
                try { enc = Encoding.GetEncoding(1254); }
                catch { enc = Encoding.Default; }
                string content = enc.GetString(bytes);
                return content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            }
        }

        private static int FindBlock(string[] lines, string block)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string t = (lines[i] ?? string.Empty).Trim();
                if (string.Equals(t, block, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static string[] SplitWs(string line)
        {
            // A null separator array splits on any white space, so tabs and runs of spaces each
            // act as one separator.
            return (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool TryInv(string text, out double value)
        {
            // Tries invariant parsing first, then again with commas turned into periods, so "12,5"
            // reads as 12.5. NumberStyles.Float accepts signs, exponents and surrounding white
            // space, but no thousands separators.
            return double.TryParse(text, NumberStyles.Float, Inv, out value) ||
                   double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, Inv, out value);
        }

        private static string MakeCodeToken(string value, string fallback)
        {
            var raw = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            var sb = new StringBuilder();
            foreach (char ch in raw)
            {
                // Keeps letters, digits, '_', '-' and '.', replaces everything else with '_' and
                // trims underscores at both ends: "EP/1" becomes "EP_1", while "**" trims to
                // nothing and the fallback is used.
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }
            string t = sb.ToString().Trim('_');
            return t.Length == 0 ? fallback : t;
        }

        private static bool IsFiniteRadius(double value)
        {
            // Zero, negative values, NaN and infinity all count as not finite here, with 1e-8 as
            // the lower bound.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.00000001;
        }

        /// <summary>
        /// Maps into [0, 2π); for example, −0.1 becomes about 6.183.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            double p2 = Math.PI * 2.0;
            while (angle < 0.0) angle += p2;
            while (angle >= p2) angle -= p2;
            return angle;
        }

        /// <summary>
        /// Maps into (−π, π]; exactly −π becomes π.
        /// </summary>
        private static double SignedRadians(double angle)
        {
            while (angle <= -Math.PI) angle += Math.PI * 2.0;
            while (angle > Math.PI) angle -= Math.PI * 2.0;
            return angle;
        }

        private static KtbPoint2 Unit(double angle)
        {
            return new KtbPoint2(Math.Cos(angle), Math.Sin(angle));
        }

        /// <summary>
        /// The direction rotated 90° counterclockwise; scaled by turn = +1, this puts a centre to
        /// the left of travel.
        /// </summary>
        private static KtbPoint2 LeftNormal(double angle)
        {
            return new KtbPoint2(-Math.Sin(angle), Math.Cos(angle));
        }

        /// <summary>
        /// Counterclockwise rotation of a vector about the origin.
        /// </summary>
        private static KtbPoint2 Rotate(KtbPoint2 v, double angle)
        {
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            return new KtbPoint2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        private static KtbPoint2 Add(KtbPoint2 a, KtbPoint2 b)
        {
            return new KtbPoint2(a.X + b.X, a.Y + b.Y);
        }

        private static KtbPoint2 Subtract(KtbPoint2 a, KtbPoint2 b)
        {
            return new KtbPoint2(a.X - b.X, a.Y - b.Y);
        }

        private static KtbPoint2 Scale(KtbPoint2 a, double s)
        {
            return new KtbPoint2(a.X * s, a.Y * s);
        }

        /// <summary>
        /// One $YATAY record: Point is the intersection point, a Radius at or below Eps means no
        /// curve, and the spiral lengths may be filled in from $GECIS.
        /// </summary>
        private sealed class YatayPoint
        {
            public string Name;
            public KtbPoint2 Point;
            public double Radius;
            public double SpiralIn;
            public double SpiralOut;
        }


        /// <summary>
        /// Transition lengths from one $GECIS record, stored under its point name.
        /// </summary>
        private sealed class GecisValue
        {
            public double SpiralIn;
            public double SpiralOut;
        }

        /// <summary>
        /// Result of one curve solve, read only by ReadYatayKtb. TurnSign is +1 for a
        /// counterclockwise turn and −1 for a clockwise one. The angles are the straight bearings
        /// in radians, and the thetas are the angles turned within each spiral.
        /// </summary>
        private sealed class CurveSolution
        {
            public int TurnSign;
            public double IncomingAngle;
            public double OutgoingAngle;
            public double SpiralInLength;
            public double SpiralOutLength;
            public double SpiralInTheta;
            public double SpiralOutTheta;
            /// <summary>
            /// TS ends the incoming straight, SC is where the entry spiral meets the arc, CS is
            /// where the arc meets the exit spiral, and ST starts the outgoing straight.
            /// </summary>
            public KtbPoint2 TS;
            public KtbPoint2 SC;
            public KtbPoint2 CS;
            public KtbPoint2 ST;
            public KtbPoint2 Center;
            public double ArcLength;
        }


        #endregion
    }
}
