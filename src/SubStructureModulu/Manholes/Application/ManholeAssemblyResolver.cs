/*
 * Resolves a manhole stack from an invert-based request into ordered components and classifies
 * each pipe connection against them. Resolve validates the request first. It builds the fixed
 * lower section upward from the lowest invert and pins the top to TopAnchorZ. The span in between
 * goes to a flexible body, with an optional fixed cover on top. ManholeConnectionResolver then
 * places each connection, and ManholeAssemblyValidator.ValidateResolved checks the stack. Either
 * validation stage throws InvalidOperationException with all errors joined by newlines. A
 * connection goes to the first component whose tolerance-widened elevation range contains its
 * invert. It is marked a drop when it lies above the lowest invert by more than the drop
 * tolerance.
 */
using System;
using System.Collections.Generic;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Application
{
    internal static class ManholeAssemblyResolver
    {
        internal static ResolvedManholeAssembly Resolve(ManholeAssemblyResolveRequest request)
        {
            ManholeAssemblyValidationResult requestValidation = ManholeAssemblyValidator.ValidateRequest(request);
            if (!requestValidation.IsValid)
                throw new InvalidOperationException(string.Join("\n", requestValidation.Errors.ToArray()));

            // Example: LowestInvertZ 100.00 and offset 0.15 give lowerBottomZ 99.85. A lower
            // height of 1.00 gives lowerTopZ 100.85.
            double lowerBottomZ = request.LowestInvertZ - request.InvertToLowerBottomOffset;
            double lowerTopZ = lowerBottomZ + request.LowerSectionHeight;

            // Tabandan ters çözüm yapılır; üstten aşağıya inilmez.
            // Üst taraf daima baca-üst/kapak kotuna sabitlenir.
            double dynamicMainTopZ = request.TopAnchorZ;
            // Example: TopAnchorZ 104.00 with a 0.25 m cover gives a body top of 103.75. Without a
            // cover, the body runs up to the anchor itself.
            double lowerCoverBottomZ = request.CoverEnabled ? (dynamicMainTopZ - request.CoverHeight) : dynamicMainTopZ;

            // The body absorbs whatever span remains. An anchor too low for the fixed parts gives
            // a body height that ValidateResolved rejects.
            double bodyBottomZ = lowerTopZ;
            double bodyTopZ = lowerCoverBottomZ;

            ResolvedManholeAssembly resolved = new ResolvedManholeAssembly();
            resolved.BlockName = request.BlockName;
            resolved.LowestInvertZ = request.LowestInvertZ;
            resolved.InvertToLowerBottomOffset = request.InvertToLowerBottomOffset;
            resolved.TopAnchorZ = request.TopAnchorZ;
            resolved.OriginalTopAnchorZ = request.OriginalTopAnchorZ;
            resolved.TopElevationSource = request.TopElevationSource;

            // Order values 0, 100 and 200 rank the components from bottom to top. The lower
            // section and cover keep fixed heights, and only the body stretches.
            resolved.Components.Add(new ResolvedManholeComponent
            {
                ComponentId = "LOWER",
                Name = "Alt Parça / Alt Hazne",
                Order = 0,
                Role = ManholeAssemblyComponentRole.LowerSection,
                HeightMode = ManholeAssemblyHeightMode.Fixed,
                BottomZ = lowerBottomZ,
                TopZ = lowerTopZ
            });

            resolved.Components.Add(new ResolvedManholeComponent
            {
                ComponentId = "BODY",
                Name = "Gövde",
                Order = 100,
                Role = ManholeAssemblyComponentRole.Body,
                HeightMode = ManholeAssemblyHeightMode.Flexible,
                BottomZ = bodyBottomZ,
                TopZ = bodyTopZ
            });

            if (request.CoverEnabled)
            {
                resolved.Components.Add(new ResolvedManholeComponent
                {
                    ComponentId = "COVER",
                    Name = "Kapak / Üst Geçiş",
                    Order = 200,
                    Role = ManholeAssemblyComponentRole.Cover,
                    HeightMode = ManholeAssemblyHeightMode.Fixed,
                    BottomZ = lowerCoverBottomZ,
                    TopZ = dynamicMainTopZ
                });
            }

            // The components added above are passed to the connection resolver through the
            // LowerSection, Body and Cover properties, so connections are classified against the
            // final elevations.
            resolved.Connections.AddRange(
                ManholeConnectionResolver.Resolve(
                    request.Connections,
                    resolved.LowerSection,
                    resolved.Body,
                    resolved.Cover,
                    resolved.LowestInvertZ,
                    request.ConnectionTolerance,
                    request.DropElevationTolerance));

            // The continuity and height checks run after the connections are added. A failure
            // throws, and no partial result is returned.
            ManholeAssemblyValidator.ValidateResolved(resolved);
            if (!resolved.Validation.IsValid)
                throw new InvalidOperationException(string.Join("\n", resolved.Validation.Errors.ToArray()));

            return resolved;
        }
    }

    /// <summary>
    /// Runs checks in two stages. ValidateRequest returns its errors, while ValidateResolved
    /// appends to the assembly's own Validation object.
    /// </summary>
    internal static class ManholeAssemblyValidator
    {
        /// <summary>
        /// Collects every problem instead of stopping at the first, except that a null request
        /// returns at once. Comparisons such as &lt; 0.0 are false for NaN, so NaN and infinity are
        /// tested explicitly. Heights must exceed 1e-9. The offset and both tolerances may be zero
        /// but not negative.
        /// </summary>
        internal static ManholeAssemblyValidationResult ValidateRequest(ManholeAssemblyResolveRequest request)
        {
            ManholeAssemblyValidationResult result = new ManholeAssemblyValidationResult();
            if (request == null)
            {
                result.Errors.Add("Assembly çözüm isteği boş.");
                return result;
            }
            if (double.IsNaN(request.LowestInvertZ) || double.IsInfinity(request.LowestInvertZ))
                result.Errors.Add("En düşük akar kotu geçersiz.");
            if (double.IsNaN(request.TopAnchorZ) || double.IsInfinity(request.TopAnchorZ))
                result.Errors.Add("Baca üst/kapak kotu geçersiz.");
            if (request.InvertToLowerBottomOffset < 0.0 || double.IsNaN(request.InvertToLowerBottomOffset) || double.IsInfinity(request.InvertToLowerBottomOffset))
                result.Errors.Add("Akar -> Alt Parça altı farkı negatif veya geçersiz olamaz.");
            if (request.LowerSectionHeight <= 0.000000001 || double.IsNaN(request.LowerSectionHeight) || double.IsInfinity(request.LowerSectionHeight))
                result.Errors.Add("Alt Parça yüksekliği 0'dan büyük olmalıdır.");
            // Cover height is checked only when the cover is enabled, so a disabled cover may
            // carry any height.
            if (request.CoverEnabled && (request.CoverHeight <= 0.000000001 || double.IsNaN(request.CoverHeight) || double.IsInfinity(request.CoverHeight)))
                result.Errors.Add("Kapak aktifken kapak yüksekliği 0'dan büyük olmalıdır.");
            if (request.ConnectionTolerance < 0.0 || double.IsNaN(request.ConnectionTolerance) || double.IsInfinity(request.ConnectionTolerance))
                result.Errors.Add("Bağlantı toleransı geçersiz.");
            if (request.DropElevationTolerance < 0.0 || double.IsNaN(request.DropElevationTolerance) || double.IsInfinity(request.DropElevationTolerance))
                result.Errors.Add("Şut kot farkı toleransı geçersiz.");
            return result;
        }

        /// <summary>
        /// Does nothing for a null assembly. A missing body or lower section is reported, while a
        /// missing cover is accepted.
        /// </summary>
        internal static void ValidateResolved(ResolvedManholeAssembly resolved)
        {
            if (resolved == null) return;
            ResolvedManholeComponent lower = resolved.LowerSection;
            ResolvedManholeComponent body = resolved.Body;
            ResolvedManholeComponent cover = resolved.Cover;

            if (lower == null) resolved.Validation.Errors.Add("Alt Parça çözümü yok.");
            if (body == null) resolved.Validation.Errors.Add("Gövde çözümü yok.");
            if (lower != null && lower.Height <= 0.000000001) resolved.Validation.Errors.Add("Alt Parça yüksekliği pozitif değil.");
            if (body != null && body.Height <= 0.000000001) resolved.Validation.Errors.Add("Gövde yüksekliği pozitif değil.");
            if (cover != null && cover.Height <= 0.000000001) resolved.Validation.Errors.Add("Kapak yüksekliği pozitif değil.");
            if (lower != null && body != null)
            {
                // Resolve sets these two elevations equal, so this catches breaks only beyond 1e-7
                // m. The gap is printed to six decimals in metres.
                double gap = Math.Abs(lower.TopZ - body.BottomZ);
                if (gap > 0.0000001) resolved.Validation.Errors.Add("Alt Parça üst kotu ile Gövde alt kotu süreksiz. Fark=" + gap.ToString("0.000000") + " m");
            }
            if (body != null && cover != null)
            {
                double gap = Math.Abs(body.TopZ - cover.BottomZ);
                if (gap > 0.0000001) resolved.Validation.Errors.Add("Gövde üst kotu ile Kapak alt kotu süreksiz. Fark=" + gap.ToString("0.000000") + " m");
            }
        }
    }

    internal static class ManholeConnectionResolver
    {
        /// <summary>
        /// Returns one entry for each usable input, in input order. Null items and items with a
        /// non-finite invert are skipped, so output indexes may not line up with input indexes.
        /// </summary>
        internal static List<ResolvedManholeConnection> Resolve(
            IList<ManholeAssemblyConnectionInput> connections,
            ResolvedManholeComponent lower,
            ResolvedManholeComponent body,
            ResolvedManholeComponent cover,
            double lowestInvertZ,
            double componentTolerance,
            double dropElevationTolerance)
        {
            List<ResolvedManholeConnection> resolved = new List<ResolvedManholeConnection>();
            if (connections == null) return resolved;

            // Negative tolerances are clamped to zero.
            double tol = Math.Max(0.0, componentTolerance);
            double dropTol = Math.Max(0.0, dropElevationTolerance);
            for (int i = 0; i < connections.Count; i++)
            {
                ManholeAssemblyConnectionInput item = connections[i];
                if (item == null || double.IsNaN(item.InvertZ) || double.IsInfinity(item.InvertZ))
                    continue;

                double z = item.InvertZ;
                ResolvedManholeConnection r = new ResolvedManholeConnection();
                r.ConnectionKey = item.ConnectionKey;
                r.InvertZ = z;
                r.Role = ManholeConnectionResolutionRole.Unresolved;
                r.ConnectionType = ManholeConnectionType.Normal;
                r.AssignmentMode = ManholeConnectionAssignmentMode.Automatic;
                r.RequiresCheck = true;
                // A non-finite lowest invert gives a delta of 0. Because dropTol is never
                // negative, such connections always come out Normal.
                r.DeltaToLowestInvert = double.IsNaN(lowestInvertZ) || double.IsInfinity(lowestInvertZ) ? 0.0 : z - lowestInvertZ;

                string componentText;
                // The test order decides overlaps. The lower section is inclusive at both ends and
                // tried first. Example: with tol 0.01 and lower top 100.85, an invert of 100.855
                // goes to the lower section even though it also falls inside the body range.
                if (lower != null && z >= lower.BottomZ - tol && z <= lower.TopZ + tol)
                {
                    r.Role = ManholeConnectionResolutionRole.LowerSection;
                    r.RequiresCheck = false;
                    componentText = "ALT PARÇA BAĞLANTISI";
                    ApplyBoundaryFlags(r, z, lower, tol);
                }
                else if (body != null && z > body.BottomZ - tol && z <= body.TopZ + tol)
                {
                    r.Role = ManholeConnectionResolutionRole.Body;
                    r.RequiresCheck = false;
                    componentText = "GÖVDE BAĞLANTISI";
                    ApplyBoundaryFlags(r, z, body, tol);
                }
                else if (cover != null && z > cover.BottomZ - tol && z <= cover.TopZ + tol)
                {
                    r.Role = ManholeConnectionResolutionRole.Cover;
                    r.RequiresCheck = false;
                    componentText = "KAPAK / ÜST GEÇİŞ BAĞLANTISI";
                    ApplyBoundaryFlags(r, z, cover, tol);
                }
                else
                {
                    // An unmatched connection keeps the Unresolved role and RequiresCheck true.
                    // Only inverts below the lower bottom minus tol get the first text. Everything
                    // else, and every case when there is no lower section, gets the top-limit
                    // text.
                    componentText = z < (lower == null ? double.MinValue : lower.BottomZ - tol)
                        ? "ALT PARÇA ALTINDA — KONTROL"
                        : "BACA ÜST SINIRI DIŞINDA — KONTROL";
                }

                r.ComponentMessage = componentText + BuildBoundaryText(r);
                // Example: lowest invert 100.00, invert 100.60 and dropTol 0.50 give ΔZ 0.60, so
                // the connection is a drop. A delta exactly equal to the tolerance stays Normal.
                if (r.DeltaToLowestInvert > dropTol)
                {
                    r.ConnectionType = ManholeConnectionType.Drop;
                    r.HydraulicMessage = "ŞUT (ΔZ=" + r.DeltaToLowestInvert.ToString("0.000") + " m)";
                }
                else
                {
                    r.ConnectionType = ManholeConnectionType.Normal;
                    r.HydraulicMessage = "NORMAL";
                }
                // The final message joins the component part, with any boundary suffix, to the
                // hydraulic part.
                r.Message = r.ComponentMessage + " | " + r.HydraulicMessage;
                resolved.Add(r);
            }
            return resolved;
        }

        /// <summary>
        /// Flags how close the invert lies to the matched component's ends. Both flags can be true
        /// when the component is no taller than twice the tolerance.
        /// </summary>
        private static void ApplyBoundaryFlags(ResolvedManholeConnection resolved, double z, ResolvedManholeComponent component, double tolerance)
        {
            if (resolved == null || component == null) return;
            resolved.IsAtComponentLowerBoundary = Math.Abs(z - component.BottomZ) <= tolerance;
            resolved.IsAtComponentUpperBoundary = Math.Abs(z - component.TopZ) <= tolerance;
        }

        /// <summary>
        /// Builds the suffix appended to ComponentMessage. Both-ends is checked first, then upper,
        /// then lower, and no flag gives an empty string.
        /// </summary>
        private static string BuildBoundaryText(ResolvedManholeConnection resolved)
        {
            if (resolved == null) return string.Empty;
            if (resolved.IsAtComponentUpperBoundary && resolved.IsAtComponentLowerBoundary) return " | ALT/ÜST SINIR";
            if (resolved.IsAtComponentUpperBoundary) return " | ÜST SINIR";
            if (resolved.IsAtComponentLowerBoundary) return " | ALT SINIR";
            return string.Empty;
        }
    }
}
