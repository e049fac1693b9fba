/*
 * Prompts the user to select objects in the active drawing and lets only one entity type through,
 * then returns the ids of the chosen objects. A keyword picks a DXF type name, and that name
 * becomes a single-entry selection filter. The prompt runs on the editor of the active document.
 * When the prompt does not end with OK, the result is an empty collection rather than null, so
 * callers can loop over it directly.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices;
using AecDx = Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal class FilteringObjects
    {
        public static ObjectIdCollection FilterSelectionSet(Editor ed, string ents)
        {
            string filterValue;
            List<SelectionSet> selectionSetList = new List<SelectionSet>();
            Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            Autodesk.AutoCAD.EditorInput.Editor ed0 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            TypedValue[] filList = new TypedValue[1];

            // Keywords match exactly and case-sensitively, so "Surface" or "CIRCLE" reach the
            // default branch, while "surface" and "circle" are the accepted spellings.
            switch (ents)
            {
                case "CogoPoint": filterValue = "AECC_COGO_POINT"; break;
                case "surface": filterValue = "AeccDbSurface"; break;
                case "Alignment": filterValue = "AeccDbAlignment"; break;
                case "Profile": filterValue = "AECCdbPROFILE"; break;
                case "FeatureLine": filterValue = "AECCdbFEATURE_LINE"; break;
                case "Assembly": filterValue = "AECCdbASSEMBLY"; break;
                case "Subassembly": filterValue = "AECCdbSUBASSEMBLY"; break;
                case "Pipe": filterValue = "AeccDbPipe"; break;
                case "Corridor": filterValue = "AECCdbCORRIDOR"; break;
                case "Line": filterValue = "LINE"; break;
                case "circle": filterValue = "CIRCLE"; break;
                case "Point": filterValue = "POINT"; break;
                // LWPOLYLINE is the lightweight 2D polyline. POLYLINE, which "3DPolyLine" maps to,
                // is the DXF name shared by 3D polylines and old-style 2D polylines, so that
                // keyword admits both.
                case "Polyline": filterValue = "LWPOLYLINE"; break;
                case "3DPolyLine": filterValue = "POLYLINE"; break;
                case "TEXT": filterValue = "TEXT"; break;
                case "MTEXT": filterValue = "MTEXT"; break;
                case "HATCH": filterValue = "HATCH"; break;
                // Block references are stored as INSERT entities.
                case "BLOCK": filterValue = "INSERT"; break;
                default: filterValue = "NONE"; break;
            }

            // DXF group code 0 filters on the entity type name.
            filList.SetValue(new TypedValue(0, filterValue), 0);

            SelectionFilter filter = new SelectionFilter(filList);
            PromptSelectionResult result = ed0.GetSelection(filter);

            ObjectIdCollection objectIdCollection;

            // A cancelled prompt or an empty selection gives a status other than OK.
            if (result.Status == PromptStatus.OK)
            {
                objectIdCollection = new ObjectIdCollection(result.Value.GetObjectIds());
            }
            else
            {
                objectIdCollection = new ObjectIdCollection();
            }

            return objectIdCollection;
        }
    }
}
