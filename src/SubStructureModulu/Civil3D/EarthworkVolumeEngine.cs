/*
 * Works out cut and fill volumes between a terrain surface and one or more excavation surfaces,
 * then adds the volumes taken up by pipes and manholes, materials and backfill. For each
 * excavation surface it creates a temporary TIN volume surface against the terrain, adds that
 * surface's absolute cut and fill to the totals, and erases it. The occupied-volume read shares
 * the same transaction, and the transaction is committed once at the end. Materials and backfill
 * are computed only after that commit, and only when the project settings ask for them.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.SubStructureModulu.Application;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Civil 3D TIN VolumeSurface API'sini gerçek hacim motoru olarak kullanan sade facade.
    /// Bu sınıf UI penceresinden bağımsız çalışır; komut/pencere dosyalarına bağımlılık taşımaz.
    /// </summary>
    public sealed class EarthworkVolumeEngine : IEarthworkVolumeEngine
    {
        public EarthworkResult Calculate(ExcavationVolumeRequest request)
        {
            // A null request, database or terrain id is rejected before any transaction opens, so
            // nothing is created in the drawing.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (request.Database == null)
                throw new ArgumentNullException(nameof(request.Database));

            if (request.TerrainSurfaceId.IsNull)
                throw new InvalidOperationException("Arazi yüzeyi yok.");

            // Without a project the result carries Guid.Empty, and every settings-driven step
            // below is skipped.
            var result = new EarthworkResult
            {
                ProjectId = request.Project == null
                    ? Guid.Empty
                    : request.Project.Id
            };

            // The ids are copied into a local list so the request's own collection is left
            // unchanged; a null collection counts as empty.
            var excavationSurfaceIds = new System.Collections.Generic.List<ObjectId>();
            if (request.ExcavationSurfaceIds != null)
                excavationSurfaceIds.AddRange(request.ExcavationSurfaceIds);

            // The single id is used only when the list gave nothing. For example, an empty list
            // plus a set ExcavationSurfaceId gives one surface, while a non-empty list means the
            // single id is ignored.
            if (excavationSurfaceIds.Count == 0 &&
                !request.ExcavationSurfaceId.IsNull)
                excavationSurfaceIds.Add(request.ExcavationSurfaceId);

            // Null entries in the list still count here but are skipped in the loop, so a list
            // holding only null ids passes this check and returns zero volumes.
            if (excavationSurfaceIds.Count == 0)
                throw new InvalidOperationException("Kazı yüzeyi bulunamadı.");

            using (Transaction tr = request.Database.TransactionManager.StartTransaction())
            {
                // The counter starts at 1, so the first name ends in "001". Skipped null ids do
                // not advance it.
                int tempSurfaceIndex = 1;

                foreach (ObjectId excavationSurfaceId in excavationSurfaceIds)
                {
                    if (excavationSurfaceId.IsNull) continue;

                    try
                    {
                        // The counter keeps names distinct within one call, and the time suffix
                        // separates calls. For example, the second surface at 14:03:07.250 gives
                        // "PELNEVIO_ALTYAPI_KUBAJ_002_140307250".
                        string tempName =
                            "PELNEVIO_ALTYAPI_KUBAJ_" +
                            tempSurfaceIndex++.ToString(
                                "000",
                                System.Globalization.CultureInfo.InvariantCulture) +
                            "_" +
                            DateTime.Now.ToString(
                                "HHmmssfff",
                                System.Globalization.CultureInfo.InvariantCulture);

                        // The terrain id is passed as the base surface and the excavation id as
                        // the comparison surface.
                        ObjectId tempSurfaceId =
                            TinVolumeSurface.Create(
                                tempName,
                                request.TerrainSurfaceId,
                                excavationSurfaceId);

                        TinVolumeSurface temp =
                            tr.GetObject(
                                tempSurfaceId,
                                OpenMode.ForWrite,
                                false) as TinVolumeSurface;

                        // An object that does not open as a TinVolumeSurface adds nothing to the
                        // totals.
                        if (temp == null)
                        {
                            continue;
                        }

                        // Math.Abs keeps each contribution non-negative before summing. For
                        // example, two surfaces with cut 120 and 80 give CutVolumeM3 = 200.
                        result.CutVolumeM3 += Math.Abs(
                            temp.GetVolumeProperties().UnadjustedCutVolume);
                        result.FillVolumeM3 += Math.Abs(
                            temp.GetVolumeProperties().UnadjustedFillVolume);

                        // The surface is erased inside the same transaction, so the commit does
                        // not leave it in the drawing.
                        temp.Erase();
                    }
                    catch (Exception ex)
                    {
                        // A failure on one surface is recorded as a warning and the loop goes on.
                        // That surface's volume is simply missing from the totals.
                        result.Warnings.Add(
                            "Bir kazı yüzeyinin kübajı hesaplanamadı: " +
                            ex.Message);
                    }
                }

                // The read uses the transaction that is still open, so it runs before the commit.
                InfrastructureOccupiedVolumeResult occupied = InfrastructureOccupiedVolumeReader.Read(
                    request.Database,
                    tr,
                    request.Network,
                    request.Project);

                result.PipeOccupiedVolumeM3 = occupied.PipeVolumeM3;
                result.ManholeOccupiedVolumeM3 = occupied.ManholeVolumeM3;

                // This warning appears only when the settings asked for pipe solids and none were
                // used. With a null project, no warning is added.
                if (!occupied.PipeSolidUsed &&
                    request.Project != null &&
                    request.Project.Settings.UsePipeSolidsWhenAvailable)
                    result.Warnings.Add("Boru solidleri bulunamadı; boru hacmi çap ve 3B uzunluktan analitik hesaplandı.");

                if (!occupied.ManholeSolidUsed &&
                    request.Project != null &&
                    request.Project.Settings.UseManholeSolidsWhenAvailable)
                    result.Warnings.Add("Baca solidleri bulunamadı; baca hacmi block footprint ve yükseklikten analitik hesaplandı.");

                tr.Commit();
            }

            MaterialVolumeCalculator materialCalculator = new MaterialVolumeCalculator();
            // When this setting is off, Materials keeps whatever value EarthworkResult starts
            // with.
            if (request.Project != null && request.Project.Settings.CalculateMaterials)
                result.Materials = materialCalculator.Calculate(request.Network, request.Project);

            BackfillVolumeCalculator backfillCalculator =
                new BackfillVolumeCalculator();

            // Backfill reads the filled-in result, so it must run after the cut, fill and occupied
            // volumes are set.
            if (request.Project != null &&
                request.Project.Settings.CalculateBackfill)
                result.BackfillVolumeM3 =
                    backfillCalculator.CalculateGeneralBackfill(result);

            return result;
        }
    }
}
