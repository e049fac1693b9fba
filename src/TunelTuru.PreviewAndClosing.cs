/*
 * Part of the TunelTuru form: one button opens a modeless preview of drawn tunnel sections,
 * filling the shared _sectionPreviewCache from fallback sources in a fixed order. Another button
 * hides the form and runs a COGO-point pipeline: pick points, group them by station along a picked
 * alignment, create sample lines against all surfaces, read section break points, draw 3D
 * polylines through them, measure perpendicular distances and create new COGO points at the
 * projected ends. Closing either only hides the form or hands its traveller values to a new
 * AnaForm, depending on tnlTrigger.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Drawing;

using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;


using Autodesk.AutoCAD.Colors;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;
namespace _valmeTia
{
    public partial class TunelTuru : System.Windows.Forms.Form
    {
        #region buttonEvents
        private void button22_Click(object sender, EventArgs e)
        {
            // The drawing registry is tried first, and the stored cache is loaded only when that
            // read fails and the cache is still empty, so existing cache entries are never
            // overwritten here.
            if (!TryLoadSectionPreviewFromDrawingRegistry() && _sectionPreviewCache.Count == 0)
                LoadSectionPreviewCacheFromStorage();

            // Last fallback: rebuild the cache from the objects in the DWG.
            if (_sectionPreviewCache.Count == 0)
                TryRebuildSectionPreviewCacheFromDwg();

            if (_sectionPreviewCache.Count == 0)
            {
                // The stored run only feeds the message below, so any exception from LoadLatest is
                // swallowed and reported as not found.
                TunelKesitCizimKaydi.StoredRun storedRun = null;
                try { storedRun = TunelKesitCizimKaydi.LoadLatest(db); } catch { storedRun = null; }
                // The hint shows the registry section count and the sizes of slpA, slpB and
                // ortKMs, with a null list counted as 0.
                string hint = "\r\n\r\n" +
                              "Çizim kayıt defteri: " + (storedRun == null ? "bulunamadı" : storedRun.Sections.Count + " kesit kayıtlı") + ".\r\n" +
                              "Eski Region belleği: Tasarım=" + (slpA == null ? 0 : slpA.Count) + ", Ölçü=" + (slpB == null ? 0 : slpB.Count) + ", KM=" + (ortKMs == null ? 0 : ortKMs.Count) + ".";
                MessageBox.Show("Önizlenecek çizilmiş kesit objesi bulunamadı." + hint + "\r\n\r\n" +
                    "V3.7 preview normal AutoCAD kesit objelerini DWG kayıt defterindeki handle'lardan okur.",
                    "Kesit Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only one preview window is kept, so an open one is closed first and the new one
            // shows the current cache; errors from Close are ignored.
            if (_sectionPreviewForm != null && !_sectionPreviewForm.IsDisposed)
            {
                try { _sectionPreviewForm.Close(); } catch { }
                _sectionPreviewForm = null;
            }

            // The two callbacks let changes made in the preview, section colours and grid text
            // height, be applied by this form.
            _sectionPreviewForm = new TunelKesitPreviewForm(_sectionPreviewCache, ApplySectionColorsFromAntet, ApplyGridTextHeightFromPreview);
            // Clearing the field on close keeps the next click from trying to close a window that
            // is already gone.
            _sectionPreviewForm.FormClosed += (a, b) => { _sectionPreviewForm = null; };
            _sectionPreviewForm.Show(this);
        }

        private void button21_Click(object sender, EventArgs e)
        {
            Point3dCollection col = new Point3dCollection();
            ObjectIdCollection oidCol = new ObjectIdCollection();
            CoordinatesFromAlignmentKmOffset coordinatesFromAlignmentKmOffset = new CoordinatesFromAlignmentKmOffset();
            List<double> AvgGrpStation = new List<double>();
            SelectCOGOs cogos = new SelectCOGOs();
            cogos.selectedCOGOids = objectCogopIds;
            cogos.selectedToListPoint3d = point3DList;
            cogos.collectionPoint3d = col;
            cogos.objectIdCollectionPoint3d = oidCol;
            // The form is hidden while the user picks in the drawing; the finally block shows it
            // again on every exit, including the early return and any exception.
            this.TopMost = false;
            this.Hide();
            try
            {
            var (cogoids, cogoNumbers, pt3ds, col2, otherOidCol) = cogos.GetSelectedCogoPointIds(objectCogopIds, objectCogoNumbers);
            // With no selected points there is nothing to group.
            if (otherOidCol.Count == 0) { this.Show(); return; }
            SortingGrouppingCogos sortingGrouppingCogos = new SortingGrouppingCogos();

            GetAllSurfaceIDs getAllSurfaceIDs = new GetAllSurfaceIDs();
            List<ObjectId> surfaceIDs = new List<ObjectId>();
            getAllSurfaceIDs.surfaceObjectIds = objectSurfaceIds;
            surfaceIDs = getAllSurfaceIDs.getAllSurfaceIDs();//collectsurfaceids

            SampleLineAtPoint sampleLineAtPoint = new SampleLineAtPoint();
            SelectAlignmentFromScreen selectAlignmentFromScreen = new SelectAlignmentFromScreen();

            ObjectId buttonalignid = selectAlignmentFromScreen.SelectAlignmentFromDrawing();
            sampleLineAtPoint.alignmentID = buttonalignid;

            // The grouping tolerance accepts a comma or a point as decimal separator: "0,5"
            // becomes "0.5" and parses invariantly as 0.5. Non-numeric text throws, which ends the
            // pipeline after the form is shown again.
            sortingGrouppingCogos.grouppingToleranceDistance = Convert.ToDouble(textBox1.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            sortingGrouppingCogos.oidCol = otherOidCol;
            sortingGrouppingCogos.alignmentID = buttonalignid;
            sortingGrouppingCogos.AverageGroupStations = AvgGrpStation;
            var (kmGroups, objectIds) = sortingGrouppingCogos.sortAndGroupCogos(Convert.ToDouble(textBox1.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), otherOidCol, buttonalignid);
            //ObjectIds returns list of list of cogo ids within each group by the order of stations minimum to maximum.

            var (projectedSectionLineStart, pt3dlistInAlignmentStationOrder) = coordinatesFromAlignmentKmOffset.GetCoordinatesFromAlignmentIDKmOnAlignment(buttonalignid, kmGroups);
            // Sample lines are created at the station-ordered points against every surface ID
            // collected above; the returned ID is used as the sample line group below.
            ObjectId selectedSampleLineId = sampleLineAtPoint.CreateSampleLineAt3dPoints(buttonalignid, false, pt3dlistInAlignmentStationOrder, surfaceIDs);

            #region calculations
            coordinatesFromSections coordinatesFromSections = new coordinatesFromSections();
            coordinatesFromSections.sampleLineGroupId = selectedSampleLineId;
            coordinatesFromSections.alignmentId = buttonalignid;
            coordinatesFromSections.pt3dVertexesOnSurfaceSectionLine = pt3dVertexesOnSurfaceSectionLine;

            // Break points come back as one list per section with one point per surface.
            var getbrkPoints = coordinatesFromSections.sectionBreakPointsFromSections(selectedSampleLineId, buttonalignid);
            //returns list of (list of pt3d one element per surface) for section breaks

            #region Draw3d polylines through section points for each section line to ensure accuracy on section cuts.Trying to keep cogot as they are not cors on all sections.
            draw3Dpoly d3dpoly = new draw3Dpoly();
            List<ObjectId> list3dpoly = new List<ObjectId>();
            d3dpoly.listPoly3dID = list3dpoly;
            d3dpoly.listOfListsOfPoint3d = getbrkPoints;// getbrkPoints is list of lists of pt3d one element per surface
            // The returned polyline IDs become the section lines the COGO groups are measured
            // against.
            var sectionPolylines3d = d3dpoly.draw3dPolyFrom_ListOfListPoint3d(getbrkPoints);
            #endregion
            #region Distance checker per section from Planar Surfaces.Draw project points. 
            PerpendicularDistanceToSection perpendicularDistanceToSection = new PerpendicularDistanceToSection();

            perpendicularDistanceToSection.ListOfListOfCogoID = objectIds;
            perpendicularDistanceToSection.listPoly3dID = sectionPolylines3d;
            List<Point3d> pstart = new List<Point3d>();
            List<Point3d> pend = new List<Point3d>();
            perpendicularDistanceToSection.ProjectedStartPoint = pstart;
            perpendicularDistanceToSection.ProjectedEndPoint = pend;

            // Returns distances per group, projected start and end points and the station of each
            // measured point.
            var (lstlstdbl, startpointscoll, endpointscoll, stations) = perpendicularDistanceToSection.perDistanceListListObjectIDtoSurfaceSection(objectIds, sectionPolylines3d, buttonalignid, false, true, 0.000002, 3);
            // Start points come first, then end points, so the point list has both halves in that
            // order.
            var vertex3DS = startpointscoll.Concat(endpointscoll).ToList();
            // The descriptions are built to line up with that order: with three stations the
            // merged list is [MinValue, MinValue, MinValue, s1, s2, s3], marking the start points
            // with MinValue and giving each end point its station.
            List<double> double_addwith = new List<double>(new double[stations.Count]);
            for (int i = 0; i < double_addwith.Count; i++)
            {
                double_addwith[i] = Double.MinValue;
            }
            var double_Mergresult = double_addwith.Concat(stations).ToList();

            ProduceCogoPoints produceCogoPoints = new ProduceCogoPoints();
            produceCogoPoints.point3dList = endpointscoll;
            // The elevation list is passed empty.
            List<double> elevationmore = new List<double>();
            produceCogoPoints.produceCogosFromPoint3dListFactoryDoubleDescription(vertex3DS, elevationmore, double_Mergresult);
            #endregion

            #endregion
            }
            finally
            {
                this.Show();
            }
        }
        #endregion
        #region Form Controllers
        private void TunelTuru_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When tnlTrigger is 1 the close is cancelled and the form only hides, so this
            // instance stays alive and can be shown again.
            if (tnlTrigger == 1)
            {
                e.Cancel = true;
                this.Hide();

            }
            else
            {
                // Otherwise the close goes ahead and a new AnaForm receives traveller8 as
                // traveller0 plus travelleR1 to travelleR4, shown modeless through AutoCAD;
                // dropping the local reference does not close it.
                this.Hide();
                AnaForm anaForm = new AnaForm();
                anaForm.traveller0 = traveller8;
                anaForm.travelleR1 = travelleR1;
                anaForm.travelleR2 = travelleR2;
                anaForm.travelleR3 = travelleR3;
                anaForm.travelleR4 = travelleR4;
                Acap.ShowModelessDialog(null, anaForm, false);
                anaForm = null;
            }

        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Releases the designer's components container before the base form disposes its own
            // resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
