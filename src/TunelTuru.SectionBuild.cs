/*
 * Turns a set of COGO point ids into tunnel cross-section drawings. NoktaListeleyici does the
 * whole job inside one document lock and one transaction kept in the strCOGO field, so the helpers
 * it calls (lofter, distB, BuildActualSections, CalculateSectionAreas and others) all work on the
 * same open objects, and nothing drawn is kept unless the run reaches the Commit after the
 * base-point loop. Results pass between steps through form fields filled in a fixed order:
 * per-point lists (UDist, UCogos, UOff), per-station lists (ortKMs, ortZs, intrVal,
 * regB.intervals), per-transition lists, and the frame and label lists read by the table and
 * drawing-set steps. After Commit, the preview cache is built in its own transaction, then the
 * summary table and the drawing-set capture run. LoadSectionBlock makes sure a block named in the
 * section grid is defined before a station is measured, copying it in from a DWG when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// Tünel kesitlerini bulunan alignment'a göre lofting yöntemi ile çizmek
    public partial class TunelTuru : System.Windows.Forms.Form
    {
        /// <summary>
        /// Builds tunnel cross-sections from the given COGO points. Each point is projected to a
        /// station and offset, either on the selected alignment or, in vertical mode, as height and
        /// X distance from verticalOrjin. The points are sorted and grouped into stations, and each
        /// station is matched to a section row in dataGridView2. Section blocks, frames and grids
        /// are then placed at each picked base point, transitions are lofted, areas are checked,
        /// and the summary table and drawing sets are written.
        /// </summary>
        private void NoktaListeleyici(ObjectIdCollection oidCol)
        {
            // The three locals start at their default values and are filled field by field as the
            // run goes on. current and regB, together with sorted and sy, are later passed by ref
            // to BuildActualSections, so that call can change fields that this method reads again
            // afterwards.
            CogoContext current = default(CogoContext);
            IntervalData regB = default(IntervalData);
            SectionState sy = default(SectionState);

            // Cached previews from an earlier run are dropped first, so a run that stops early
            // never leaves previews of a different point set behind.
            ClearSectionPreviewCache();
            DeleteStoredSectionPreviewCache();

            setPrezisyons();
            setColors();
            // yesYake records whether the point now in the loop was projected and decides whether
            // it is appended to the lists. anyProjected becomes true once a single point succeeds
            // and gates all grouping and drawing. Both start false, so a run where every
            // projection fails skips placement entirely.
            bool yesYake = false;
            bool anyProjected = false;

            // Without a block name nothing can be drawn, so the whole run is skipped and only the
            // message at the end is written.
            if (blckName != null && blckName != String.Empty)
            {
                // The lock is held for the rest of the method, including the preview, table and
                // drawing-set steps after Commit. ApplyGridLayoutWithinCurrentLock near the end
                // relies on it still being held.
                using (AcadDoc.LockDocument())
                {
                    // Any return inside this using disposes tr without Commit, which aborts the
                    // transaction and discards every object created in it, including new COGO
                    // points, frames, texts and grid lines.
                    using (var tr = AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        // strCOGO is shared with the helper methods (lofter, distB, bwd and
                        // others), so every object they open belongs to this one transaction. It
                        // must stay set until the Commit near the end.
                        strCOGO = tr;

                        // current.alignment stays null in vertical mode, and every later test of
                        // current.alignment then picks the vertical branch.
                        current.alignment = null;
                        Profile profil = null;
                        // In alignment mode both list boxes must have a selection. Their
                        // SelectedIndex is used directly as an index into the id collections.
                        if (vertical == false)
                        {
                            // The ids are fetched fresh from the document and indexed by
                            // SelectedIndex, so listBox1 and listBox2 must list alignments and
                            // profiles in the same order that GetAlignmentIds and GetProfileIds
                            // return them.
                            current.alignment = strCOGO.GetObject(CivDoc.GetAlignmentIds()[listBox1.SelectedIndex], OpenMode.ForWrite) as Alignment;
                            // In alignment mode this profile supplies ortZs through ElevationAt
                            // for each group station. Its name is also read before Commit for the
                            // drawing-set capture.
                            profil = strCOGO.GetObject(current.alignment.GetProfileIds()[listBox2.SelectedIndex], OpenMode.ForWrite) as Profile;

                        }
                        else
                        {
                            // In vertical mode a profile is opened only when listBox2 has more
                            // than one selected item; with one or none, profil stays null.
                            // Vertical ortZs values do not read the profile, so here it is used
                            // only for its name after the run.
                            if (vertical == true & listBox2.SelectedItems.Count > 1)
                            {
                                // The related alignment is only a route to its profile ids. It is
                                // not stored in current, so the vertical branches below still
                                // apply.
                                Alignment relatedAlignment = strCOGO.GetObject(CivDoc.GetAlignmentIds()[listBox1.SelectedIndex], OpenMode.ForRead) as Alignment;
                                profil = strCOGO.GetObject(relatedAlignment.GetProfileIds()[listBox2.SelectedIndex], OpenMode.ForWrite) as Profile;
                            }
                        }

                        // In vertical mode the first row starts at -7000 and the last filled row
                        // ends at 10000. Stations measured as elevation differences then fall
                        // inside the table's range. The trailing new row is skipped because it
                        // holds no data.
                        if (vertical == true)
                        {
                            // The grid is edited in place, so the values written here stay visible
                            // in the form after the run and are read back into sap and zap below.
                            if (dataGridView2.Rows.Count > 0)
                            {
                                dataGridView2[0, 0].Value = -7000;

                                // index is the last row, which is normally the new-row placeholder
                                // when the grid lets users add rows. The end value is written only
                                // if that row holds real data.
                                int index = dataGridView2.Rows.Count - 1;
                                if (!dataGridView2.Rows[index].IsNewRow)
                                {
                                    dataGridView2.Rows[index].Cells[1].Value = 10000;
                                }
                            }

                        }

                        if (current.alignment != null)
                        {
                            // checkBox1 turns the slope handling in TunelSlope on. For a
                            // centerline alignment the side comes from the radio buttons. Any
                            // other alignment type always uses the right inside shoulder slope.
                            if (checkBox1.Checked == true)
                            {
                                // dvrVAR and seCST are static fields of TunelSlope, so the values
                                // set here outlive this method and are seen by any later code that
                                // reads them.
                                TunelSlope.dvrVAR = true;

                                if (current.alignment.AlignmentType == AlignmentType.Centerline)
                                {
                                    // When neither radio button is checked, seCST is not assigned
                                    // here and keeps whatever value it already held.
                                    if (radioButton1.Checked == true)
                                    {
                                        TunelSlope.seCST = SuperelevationCrossSegmentType.LeftOutShoulderCrossSlope;
                                    }
                                    else if (radioButton2.Checked == true)
                                    {
                                        TunelSlope.seCST = SuperelevationCrossSegmentType.RightInShoulderCrossSlope;
                                    }
                                }
                                else
                                {
                                    TunelSlope.seCST = SuperelevationCrossSegmentType.RightInShoulderCrossSlope;
                                }


                            }
                            else
                            {
                                TunelSlope.dvrVAR = false;
                            }
                        }
                        else
                        {
                            // With no alignment the slope option is always off, whatever checkBox1
                            // says.
                            TunelSlope.dvrVAR = false;
                        }


                        // sta and offset are filled by ref from StationOffset in alignment mode
                        // and computed directly from coordinates in vertical mode.
                        double sta;
                        double offset;
                        foreach (ObjectId point in oidCol)
                        {
                            // Each id in oidCol is opened through the shared transaction, so the
                            // point stays open until the run commits or aborts.
                            current.cogo = strCOGO.GetObject(point, OpenMode.ForWrite) as CogoPoint;
                            // Both values are reset to NaN for each point, so a failed projection
                            // cannot reuse the previous point's station.
                            sta = double.NaN;
                            // Without this reset a point whose projection throws before
                            // StationOffset writes its ref arguments would see the previous
                            // point's values.
                            offset = double.NaN;
                            // The try covers only the projection. Exceptions other than
                            // CivilException are not caught here and leave the method through the
                            // outer usings, which aborts the transaction.
                            try
                            {
                                if (vertical == false & current.alignment != null)
                                {
                                    // StationOffset throws CivilException for a point it cannot
                                    // project onto the alignment. The catch below then skips that
                                    // point, and no list entry is added for it.
                                    current.alignment.StationOffset(current.cogo.Location.X, current.cogo.Location.Y, ref sta, ref offset);
                                    // Adding the offset after StationOffset means a throwing
                                    // projection adds nothing, which keeps UOff the same length as
                                    // the lists filled below.
                                    UOff.Add(offset);
                                }
                                else
                                {
                                    // In vertical mode the "station" is the height above the
                                    // origin and the offset is the horizontal X distance from it.
                                    // A point at Z 112.5 with origin Z 100 gets station 12.5.
                                    sta = current.cogo.Location.Z - verticalOrjin.Z;
                                    // With origin X 20 and a point at X 17.5 the offset is -2.5,
                                    // so in the section view the point later lands 2.5 left of its
                                    // section centre.
                                    offset = current.cogo.Location.X - verticalOrjin.X;
                                    UOff.Add(offset);
                                }


                                // yesYake is set on success here and cleared in the catch, so for
                                // each point it reflects only that point's projection.
                                yesYake = true;
                                anyProjected = true;
                            }
                            catch (Autodesk.Civil.CivilException) { yesYake = false; ed.WriteMessage($"\n {txt37} \n"); }
                            // Only projected points are appended. UDist, UCogos, UNumber, UNum and
                            // UOff therefore stay parallel, one entry per accepted point.
                            if (yesYake == true)
                            {
                                // The test repeats the projection branch's condition, so each
                                // point is stored with the same kind of distance it was projected
                                // with.
                                if (vertical == false && current.alignment != null)
                                {
                                    // Distances are stored relative to the alignment start.
                                    // Station 1250 on an alignment starting at 1000 gives 250.
                                    // DistCenterline adds the start back later.
                                    UDist.Add((sta) - current.alignment.StartingStation);
                                    // UCogos keeps the point id, UNumber the raw point number and
                                    // UNum its text form. All three are appended together with
                                    // UDist, so one index addresses one point in each of them.
                                    UCogos.Add(current.cogo.Id);
                                    UNumber.Add(current.cogo.PointNumber);
                                    // The point number is converted to UInt32 and then to text for
                                    // the number labels.
                                    UNum.Add(Convert.ToUInt32(current.cogo.PointNumber).ToString());
                                }
                                else
                                {
                                    // In vertical mode the stored distance is the same height
                                    // above the origin that was put into sta.
                                    UDist.Add((current.cogo.Location.Z) - verticalOrjin.Z);
                                    UCogos.Add(current.cogo.Id);
                                    UNumber.Add(current.cogo.PointNumber);
                                    UNum.Add(Convert.ToUInt32(current.cogo.PointNumber).ToString());

                                }

                            }
                        }

                        // anyProjected is set once any point was projected, and this block
                        // depends on it.
                        if (anyProjected == true)
                        {
                            // sorted collects the point data in ascending distance order: cogId
                            // and cogOf are filled right after sorting, and cogMtch, the group of
                            // each point, once grouping is done.
                            CogoMatchData sorted = default(CogoMatchData);
                            List<double> distCog = new List<double>();
                            sorted.cogOf = new List<double>();
                            sorted.cogMtch = new List<int>();
                            sorted.cogId = new List<ObjectId>();
                            // distCog and cogrdObjId are the working copies that get sorted; the
                            // lists they are copied from are used afterwards to look up each
                            // point's offset.
                            List<ObjectId> cogrdObjId = new List<ObjectId>();
                            // The distances and ids are copied, so sorting leaves UDist and UCogos
                            // in their original order.
                            for (int i = 0; i < UDist.Count; i++)
                            {
                                distCog.Add(UDist[i]);
                                cogrdObjId.Add(UCogos[i]);
                            }
                            // distCog2 and cogrdObjId2 are only swap temporaries. anyProjected
                            // guarantees at least one entry has been appended, so index 0 exists
                            // for the seed value.
                            double distCog2 = 0;
                            ObjectId cogrdObjId2 = cogrdObjId[0];
                            // Exchange sort by ascending distance. Each id is swapped together
                            // with its distance, so cogrdObjId[k] always belongs to distCog[k].
                            // For example, 5, 2, 9 becomes 2, 5, 9 with the ids following.
                            for (int b = 0; b <= distCog.Count - 1; ++b)
                            {
                                for (int c = b + 1; c < distCog.Count; ++c)
                                {
                                    if (distCog[b] > distCog[c])
                                    {
                                        distCog2 = distCog[b];
                                        distCog[b] = distCog[c];
                                        distCog[c] = distCog2;
                                        cogrdObjId2 = cogrdObjId[b];
                                        cogrdObjId[b] = cogrdObjId[c];
                                        cogrdObjId[c] = cogrdObjId2;
                                    }
                                }
                            }


                            // The sorted ids are mapped back to their original position to fetch
                            // the matching offset. sorted.cogId and sorted.cogOf end up in the
                            // same order as distCog. IndexOf returns the first match, which
                            // assumes each point id appears once.
                            foreach (ObjectId b in cogrdObjId)
                            {
                                // The id found equals b itself. The lookup exists to find b's
                                // position in UCogos, and UOff at that same position is the
                                // point's offset, which is appended next.
                                sorted.cogId.Add(UCogos[UCogos.IndexOf(b)]);
                                sorted.cogOf.Add(UOff[UCogos.IndexOf(b)]);
                            }

                            double DistCenterline = 0;


                            // This base is added to the group mean distances to give absolute
                            // values. In alignment mode that is a station, and in vertical mode an
                            // elevation.
                            if (vertical == false && current.alignment != null)
                            {
                                // In alignment mode UDist values were stored relative to
                                // StartingStation, so adding it back gives absolute stations.
                                // Start 1000 and a group mean of 250 give station 1250.
                                DistCenterline = current.alignment.StartingStation;
                            }
                            else
                            {
                                // In vertical mode UDist values are heights above the origin, so
                                // adding the origin Z gives absolute elevations.
                                DistCenterline = verticalOrjin.Z;
                            }


                            // requestedLengthInterval is the grouping interval typed in textBox1.
                            // It is parsed invariantly with a comma accepted as the decimal sign,
                            // so 0,5 and 0.5 both read as 0.5.
                            double requestedLengthInterval;
                            // A non-numeric interval ends the run quietly, before any prompt or
                            // drawing.
                            if (!double.TryParse(textBox1.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out requestedLengthInterval))
                            {
                                return;
                            }

                            List<List<int>> groupedIndexes = null;
                            // Grouping is repeated until no issues remain. Cancel restores the
                            // form and stops. Redistribute ends the loop only if it clears every
                            // issue; otherwise it regroups with the same interval. A suggested or
                            // custom tolerance replaces the interval and is written back to
                            // textBox1, so the next run starts from it.
                            while (true)
                            {
                                // BuildStationGroups returns lists of indexes into the sorted
                                // distCog, and each list becomes one station. Every pass of this
                                // loop starts again from distCog, so earlier grouping attempts
                                // leave nothing behind.
                                groupedIndexes = BuildStationGroups(distCog, requestedLengthInterval);
                                // The base is passed with the groups and the sorted distances. An
                                // empty issue list means the grouping is accepted as it is and the
                                // loop ends at once.
                                List<GroupingIssueInfo> groupingIssues = FindGroupingIssues(groupedIndexes, distCog, DistCenterline);
                                if (groupingIssues.Count == 0)
                                {
                                    break;
                                }

                                // The suggestion is computed from the current interval and the
                                // issues found, and offered in the dialog together with a custom
                                // value returned through customTolerance.
                                double suggestedTolerance = SuggestGroupingTolerance(requestedLengthInterval, groupingIssues);
                                double customTolerance;
                                GroupingResolution resolution = ShowGroupingToleranceDialog(
                                    requestedLengthInterval,
                                    suggestedTolerance,
                                    groupingIssues,
                                    out customTolerance);

                                // Nothing has been drawn yet, so cancelling here leaves the
                                // drawing untouched; returning aborts an empty transaction.
                                if (resolution == GroupingResolution.Cancel)
                                {
                                    // The form is shown and brought to the top again so the user
                                    // can change the input and start a new run.
                                    Show();
                                    TopMost = true;
                                    return;
                                }
                                else if (resolution == GroupingResolution.Redistribute)
                                {
                                    // If the redistributed groups still have issues, the next pass
                                    // calls BuildStationGroups again with the same interval, which
                                    // replaces the redistributed result, so the dialog appears
                                    // again.
                                    groupedIndexes = RedistributeSmallGroups(groupedIndexes, distCog);
                                    List<GroupingIssueInfo> remainingIssues = FindGroupingIssues(groupedIndexes, distCog, DistCenterline);
                                    if (remainingIssues.Count == 0)
                                    {
                                        break;
                                    }
                                }
                                else if (resolution == GroupingResolution.UseSuggested || resolution == GroupingResolution.UseCustom)
                                {
                                    // Both choices take the value from customTolerance, so for
                                    // UseSuggested the dialog has to return the suggestion through
                                    // that out value.
                                    requestedLengthInterval = customTolerance;
                                    // ToString uses the current culture and may write a comma, as
                                    // in 0,75. The parse at the start of each run replaces commas
                                    // with points, so the value reads back as 0.75.
                                    textBox1.Text = requestedLengthInterval.ToString("0.###");
                                }
                            }

                            // Stale station data is cleared before the new groups fill it.
                            sorted.cogMtch.Clear();
                            // ortKMs is refilled in group order, so station k of the drawing is
                            // group k.
                            ortKMs.Clear();
                            // One slot per sorted point. Slots start at 0 and are overwritten for
                            // every point that appears in some group.
                            int[] pointGroupLookup = new int[distCog.Count];
                            for (int groupIndex = 0; groupIndex < groupedIndexes.Count; groupIndex++)
                            {
                                // groupDistanceTotal sums the sorted distances of one group so the
                                // mean can be taken after the inner loop.
                                double groupDistanceTotal = 0;
                                // Index order inside a group is normalised, so the lookup and the
                                // mean below do not depend on how the grouping helpers ordered the
                                // indexes.
                                groupedIndexes[groupIndex].Sort();
                                foreach (int pointIndex in groupedIndexes[groupIndex])
                                {
                                    // pointGroupLookup maps each sorted point index to its group.
                                    // Every sorted point is expected to be in exactly one group; a
                                    // point in no group would keep the default 0.
                                    pointGroupLookup[pointIndex] = groupIndex;
                                    // The distances summed are relative ones, so the base is added
                                    // only once, to the mean.
                                    groupDistanceTotal += distCog[pointIndex];
                                }

                                // The group station is the base plus the mean distance. For
                                // distances 10.0, 10.2 and 10.4 with base 1000, it is 1010.2.
                                ortKMs.Add(DistCenterline + (groupDistanceTotal / groupedIndexes[groupIndex].Count));
                            }

                            // cogMtch is parallel to sorted.cogId and gives the station group of
                            // each point.
                            for (int i = 0; i < distCog.Count; i++)
                            {
                                sorted.cogMtch.Add(pointGroupLookup[i]);
                            }

                            // One shared description per station group, indexed like ortKMs.
                            List<string> groupedDescriptions = BuildSectionCommonDescriptions(strCOGO, sorted.cogId, sorted.cogMtch, ortKMs.Count);


                            // sap and zap are rebuilt from the grid on every run, so edits to the
                            // section rows take effect the next time.
                            List<double> sap = new List<double>();
                            List<double> zap = new List<double>();

                            sap.Clear();
                            zap.Clear();
                            // sap holds the start and zap the end of each section row.
                            // KMformatRemover turns the formatted text into a plain number before
                            // conversion. The first row is read on its own because it has no
                            // previous row to compare with.
                            sap.Add(Convert.ToDouble(KMformatRemover(dataGridView2[0, 0].Value.ToString())));
                            zap.Add(Convert.ToDouble(KMformatRemover(dataGridView2[1, 0].Value.ToString())));


                            // The last grid row is the new-row placeholder and is not read. sap
                            // and zap therefore have Rows.Count - 1 entries.
                            for (int i = 1; i < dataGridView2.Rows.Count - 1; i++)
                            {
                                // Row i of the grid becomes sap[i] and zap[i], so list indexes and
                                // grid row indexes agree, which the matching loop and the block
                                // lookups rely on.
                                sap.Add(Convert.ToDouble(KMformatRemover(dataGridView2[0, i].Value.ToString())));
                                zap.Add(Convert.ToDouble(KMformatRemover(dataGridView2[1, i].Value.ToString())));
                            }


                            iota();

                            // An ArgumentException anywhere in placement, lofting or area work,
                            // including an ArgumentOutOfRangeException from a list index, is
                            // caught at the end and only written out. Execution then goes on to
                            // the Commit, so what was drawn before it is kept.
                            try
                            {


                                // ortZs is parallel to ortKMs. In alignment mode it holds the
                                // profile elevation at each group station. In vertical mode the
                                // origin Z is taken back off, which gives the mean height again.
                                ortZs.Clear();
                                // regB.count is counted up once per station below and is not read
                                // again in this method.
                                regB.count = 1;
                                foreach (double i in ortKMs)
                                {
                                    if (vertical == false && current.alignment != null)
                                    {
                                        // profil is set whenever this branch is taken, because
                                        // alignment mode opened it from listBox2. The value passed
                                        // is the absolute station of the group.
                                        ortZs.Add(profil.ElevationAt((i)));
                                    }
                                    else
                                    {
                                        // ortKMs[i] is the origin Z plus the group's mean height,
                                        // so subtracting the origin Z gives that mean height;
                                        // 112.5 with origin 100 gives 12.5.
                                        ortZs.Add(i - verticalOrjin.Z);
                                    }

                                    // regB.count ends at the number of stations plus one, because
                                    // it starts at 1.
                                    regB.count++;
                                }




                                // These lists are declared once and cleared at the start of each
                                // pick. nat, nas, nai, naj, nak and naf get one entry per
                                // transition; nav alone gets one entry per station.
                                List<int> nat = new List<int>();
                                List<int> nas = new List<int>();
                                List<double> nai = new List<double>();
                                List<double> naj = new List<double>();
                                List<double> nak = new List<double>();
                                List<double> naf = new List<double>();
                                List<int> nav = new List<int>();

                                // intrVal gets one entry per station. A value j >= 0 means the
                                // station lies inside row j. A value -j means it lies in the gap
                                // between the end of row j-1 and the start of row j, which is a
                                // transition to be lofted. ortLoft starts with one extra 0, so it
                                // is one longer than intrVal.
                                intrVal.Clear();
                                // ortLoft is a form field. After its leading 0 it gets exactly one
                                // value for each station that matches a row or gap.
                                ortLoft.Clear();
                                ortLoft.Add(0);
                                // Later loops index intrVal by station. Every station must
                                // therefore fall in some row or gap, or the lists get out of step.
                                for (int i = 0; i < ortKMs.Count; i++)
                                {
                                    // j runs over the same rows that were read into sap and zap,
                                    // so sap[j] and zap[j] are always in range.
                                    for (int j = 0; j < dataGridView2.Rows.Count - 1; j++)
                                    {
                                        // Row 0 has no previous row, so only the inside test is
                                        // possible for it.
                                        if (j == 0)
                                        {
                                            // Stations are rounded to prz decimals before
                                            // comparison, so a value just past a boundary through
                                            // floating error still matches. Row 0 can only give a
                                            // plain section, since -0 equals 0.
                                            if (sap[j] <= Math.Round(ortKMs[i], prz) && Math.Round(ortKMs[i], prz) <= zap[j])
                                            {
                                                // The first matching row wins and the break ends the
                                                // search, so a station on a shared boundary between
                                                // two rows goes to the earlier row.
                                                intrVal.Add(j);
                                                ortLoft.Add(0);
                                                break;
                                            }



                                        }
                                        else
                                        {
                                            // When row j starts exactly where row j-1 ends, there
                                            // is no gap and only the inside test applies.
                                            if (sap[j] == zap[j - 1])
                                            {
                                                if (sap[j] <= Math.Round(ortKMs[i], prz) && Math.Round(ortKMs[i], prz) <= zap[j])
                                                {
                                                    intrVal.Add(j);
                                                    ortLoft.Add(0);
                                                    break;
                                                }
                                            }
                                            else if (sap[j] != zap[j - 1])
                                            {
                                                // Gap test. For row 0 ending at 100 and row 1
                                                // starting at 120, station 110 gives intrVal -1 and
                                                // loft length 20. For the last station the loft
                                                // length is 0.
                                                if (zap[j - 1] <= Math.Round(ortKMs[i], prz) && Math.Round(ortKMs[i], prz) <= sap[j])
                                                {
                                                    // The sign of this code is what later steps use to
                                                    // tell a transition from a plain section: placement,
                                                    // lofting, the frame pass and distB all branch on
                                                    // it.
                                                    intrVal.Add(-j);
                                                    // There is no following station to loft towards from
                                                    // the last one, so its loft length is 0.
                                                    if ((i + 1) < ortKMs.Count)
                                                    {
                                                        // The loft length is the full gap between the two
                                                        // rows, not the distance from the station to either
                                                        // row.
                                                        ortLoft.Add(sap[j] - zap[j - 1]);
                                                    }
                                                    else
                                                    {
                                                        ortLoft.Add(0);
                                                    }

                                                    break;
                                                }
                                                else if (sap[j] <= Math.Round(ortKMs[i], prz) && Math.Round(ortKMs[i], prz) <= zap[j])
                                                {
                                                    // The station is not in the gap before row j but
                                                    // inside row j, so it is a plain section of that
                                                    // row.
                                                    intrVal.Add(j);
                                                    ortLoft.Add(0);
                                                    break;
                                                }
                                            }
                                        }



                                    }

                                }

                                // txt38 is the prompt text shown for every base-point pick.
                                string commandMetni = txt38;

                                // The form is hidden so the user can pick in the drawing. Every
                                // path that stops early calls Show again.
                                TopMost = false; this.Hide();
                                // Base3d is reset before the first pick and replaced by each
                                // accepted pick inside the loop.
                                regB.Base3d = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0);
                                // blockerLocation is reassigned to each station's insertion point
                                // during placement; nextBlockLocation and blockerEkoLocation stay
                                // at the origin and are used only for measuring blocks.
                                Point3d blockerLocation = new Point3d(0, 0, 0);
                                Point3d nextBlockLocation = new Point3d(0, 0, 0);
                                Point3d blockerEkoLocation = new Point3d(0, 0, 0);
                                // intervals is created and seeded once before the first pick;
                                // after that each placed station appends one more offset.
                                regB.intervals = new List<double>();
                                // New COGO points for the section views are added to this
                                // collection of the active Civil document.
                                CogoPointCollection pointz = CivilApplication.ActiveDocument.CogoPoints;
                                // AllowNone lets Enter end the loop. Each accepted pick draws a
                                // full set of sections at that base point.
                                PromptPointOptions Ab0 = new PromptPointOptions("\n" + commandMetni + "\n"); //"Tünel Taban Merkez Noktası Seçin:"
                                Ab0.AllowNone = true;
                                // With arbitrary input off, typed text is not accepted as an
                                // answer; only a point or Enter ends the prompt.
                                Ab0.AllowArbitraryInput = false;
                                // The form is hidden while this prompt waits, so the user can pick
                                // in the drawing.
                                PromptPointResult AB1 = ed.GetPoint(Ab0);
                                regB.intervals.Clear();
                                // intervals[0] = 0, so the first section sits exactly at the
                                // picked base point. intervals[i] is the X offset of station i.
                                regB.intervals.Add(0);
                                // The name "ekoneo" stops placement entirely.
                                while (AB1.Status == PromptStatus.OK && blckName != "ekoneo")
                                {

                                    // Each pick's work is wrapped so a CivilException or
                                    // ObjectDisposedException is written out and the next pick is
                                    // still asked for. blckName is overwritten with each station's
                                    // block name inside this loop, so the loop condition also
                                    // tests the last placed block's name.
                                    try
                                    {
                                        // Z is set to 0 so every section lies in the XY plane,
                                        // whatever the elevation of the pick.
                                        regB.Base3d = new Point3d(AB1.Value.X, AB1.Value.Y, 0);

                                        // All three start as the run's block name and are replaced
                                        // per station with the previous (B), current (A) and next
                                        // (C) section blocks.
                                        string AlignmentA = blckName; string AlignmentC = blckName; string AlignmentB = blckName;


                                        // The table is opened for read; blocks that
                                        // LoadSectionBlock copies in afterwards are still found in
                                        // it by name.
                                        BlockTable blocktable = (BlockTable)strCOGO.GetObject(db.BlockTableId, OpenMode.ForRead);

                                        // These widths are overwritten station by station. The
                                        // values left by the last station are reused by the
                                        // transition grid pass after lofting.
                                        double curWidth = 0;
                                        double nextWidth = 0;
                                        double prevWidth = 0;
                                        // These fields are read with the current culture.
                                        // Non-numeric input throws FormatException, which none of
                                        // the catches below handle.
                                        double gridGap = Convert.ToDouble(textBox2.Text);
                                        // The margins are added around each block's extents to
                                        // form its frame, and the grid steps below set the spacing
                                        // of the secondary grid lines.
                                        double rightMargin = Convert.ToDouble(textBox3.Text);
                                        double leftMargin = Convert.ToDouble(textBox4.Text);
                                        double topMargin = Convert.ToDouble(textBox6.Text);
                                        double bottomMargin = Convert.ToDouble(textBox5.Text);
                                        double gridStepX = Convert.ToDouble(textBox12.Text);
                                        double gridStepY = Convert.ToDouble(textBox13.Text);
                                        // The frame bounds are first taken from the measuring
                                        // reference, then replaced by those of the placed
                                        // reference.
                                        double frameLeft = 0, frameRight = 0, frameTop = 0, frameBottom = 0;
                                        double prevLeft = 0, prevRight = 0;
                                        double nextLeft = 0, nextRight = 0;
                                        // adj restarts at 0 for each pick and grows by one spacing
                                        // per station.
                                        double adj = 0;

                                        // nnn numbers the transitions of this pick from 0. It is
                                        // incremented together with the appends to nat and the
                                        // other per-transition lists, so it equals the position of
                                        // each transition in them.
                                        int nnn = 0;
                                        nat.Clear();
                                        nas.Clear();
                                        nai.Clear();
                                        naj.Clear();
                                        nak.Clear();
                                        naf.Clear();
                                        nav.Clear();
                                        // Stations are visited in ortKMs order, which is group
                                        // order, and every list filled here is indexed the same
                                        // way.
                                        for (int i = 0; i < ortKMs.Count; i++)
                                        {
                                            // Plain section: the block comes from column 2 of its
                                            // row. AlignmentB and AlignmentC get the neighbouring
                                            // stations' blocks, using the absolute row index, so
                                            // transitions are looked up too.
                                            if (intrVal[i] >= 0)
                                            {
                                                // nav gets 0 for a plain section and the running
                                                // transition number for a transition, so it has one
                                                // entry per station.
                                                nav.Add(0);
                                                // The code is non-negative here, so Math.Abs changes
                                                // nothing and the row index is the station's own
                                                // row.
                                                blckName = dataGridView2[2, Convert.ToInt32(Math.Abs(intrVal[i]))].Value.ToString();
                                                if (i == 0)
                                                {
                                                    AlignmentB = blckName;
                                                }
                                                else
                                                {
                                                    // For a neighbour that is a transition, Math.Abs
                                                    // turns its code -j into j, the row after its gap.
                                                    AlignmentB = dataGridView2[2, Convert.ToInt32(Math.Abs(intrVal[i - 1]))].Value.ToString();
                                                }

                                                // The last station has no next station, so its next
                                                // block is its own.
                                                if (i < ortKMs.Count - 1)
                                                {
                                                    AlignmentC = dataGridView2[2, Convert.ToInt32(Math.Abs(intrVal[i + 1]))].Value.ToString();
                                                }
                                                else
                                                {
                                                    AlignmentC = blckName;
                                                }

                                                // ester, loftedNameA and loftedNameB each get one
                                                // entry per station in both branches. lofter later
                                                // reads ester at a transition's own station index.
                                                ester.Add(0);
                                                loftedNameA.Add(blckName);
                                                // An empty second name makes the drawing-set
                                                // description of a plain section just its block
                                                // name.
                                                loftedNameB.Add("");
                                            }
                                            else if (intrVal[i] < 0)
                                            {
                                                // Transition: kur is the row before the gap. When
                                                // the previous station was also a transition, its
                                                // stored value is -j, so one is subtracted to reach
                                                // the same previous row.
                                                int kur = 0;
                                                // A transition at the first station has no previous
                                                // station, so row 0 is taken as the row before it.
                                                if (i == 0)
                                                {
                                                    kur = Convert.ToInt32(Math.Abs(0));
                                                }
                                                else
                                                {
                                                    if (Convert.ToInt32(intrVal[i - 1]) < 0)
                                                    {
                                                        // A previous station with code -3 gives kur 2, and a
                                                        // previous station inside row 2 also gives kur 2, so
                                                        // two transitions in a row share the same starting
                                                        // row.
                                                        kur = Convert.ToInt32(Math.Abs(intrVal[i - 1]) - 1);
                                                    }
                                                    else
                                                    {
                                                        kur = Convert.ToInt32(Math.Abs(intrVal[i - 1]));
                                                    }
                                                }


                                                // qwj is the row after the gap, whose start closes
                                                // the transition.
                                                int qwj = Convert.ToInt32(Math.Abs(intrVal[i]));

                                                // These lists hold one entry per transition, in
                                                // station order. The lofter loop below reads them by
                                                // transition number. nat stores the station before
                                                // the transition.
                                                nat.Add(i - 1);
                                                // sira records the station index of each transition.
                                                sira.Add(Convert.ToInt32(i));
                                                // rowA[i] - 1 and rowB[i] - 1 are used as grid row
                                                // indexes throughout, so rowA and rowB are read as
                                                // 1-based row numbers per station.
                                                nas.Add(rowB[i] - 1);
                                                // The loft runs from the end of row kur (nai) to the
                                                // start of row qwj (naj). nak is the transition's
                                                // own station.
                                                nai.Add(Convert.ToDouble(KMformatRemover(dataGridView2[1, kur].Value.ToString())));
                                                naj.Add(Convert.ToDouble(KMformatRemover(dataGridView2[0, qwj].Value.ToString())));
                                                // nak holds the transition's own absolute station,
                                                // the group mean, which can lie anywhere inside the
                                                // gap.
                                                nak.Add(ortKMs[i]);
                                                // naf keeps the negative code itself for lofter.
                                                naf.Add(intrVal[i]);

                                                // For transitions nav holds a running transition
                                                // number; plain sections get 0. distB later reads
                                                // nav by station.
                                                nav.Add(nnn);
                                                // For a transition, ester holds a grid row index
                                                // taken from rowA instead of 0.
                                                ester.Add(rowA[i] - 1);
                                                nnn++;
                                                // When the previous station lies in the row just
                                                // before the gap, kur + 1 equals qwj, so the block
                                                // is that of the row after the gap.
                                                blckName = dataGridView2[2, kur + 1].Value.ToString();
                                                if (i == 0)
                                                {
                                                    AlignmentB = blckName;
                                                }
                                                else
                                                {
                                                    AlignmentB = dataGridView2[2, rowA[i] - 1].Value.ToString();
                                                }

                                                if (i < ortKMs.Count - 1)
                                                {
                                                    AlignmentC = dataGridView2[2, rowB[i] - 1].Value.ToString();
                                                }
                                                else
                                                {
                                                    AlignmentC = blckName;
                                                }

                                                // For transitions the two names are the blocks on
                                                // either side of the loft, as chosen from rowA and
                                                // rowB just above.
                                                loftedNameA.Add(AlignmentB);
                                                loftedNameB.Add(AlignmentC);
                                            }

                                            // These two overwrite the names chosen above from rowA
                                            // and rowB. The block measured and inserted is
                                            // therefore always taken from rowA.
                                            AlignmentA = dataGridView2[2, rowA[i] - 1].Value.ToString();
                                            AlignmentC = dataGridView2[2, rowB[i] - 1].Value.ToString();

                                            // oneSide and otherSide become the top-right and
                                            // bottom-left corners of the placed frame once its
                                            // bounds are known; they stay at the origin if the
                                            // frame has none.
                                            Point3d oneSide = new Point3d(0, 0, 0);
                                            Point3d otherSide = new Point3d(0, 0, 0);

                                            // Left and right reaches are distances from an
                                            // insertion point to a block's left and right extent,
                                            // so they do not depend on where the measuring
                                            // reference sits.
                                            double prevXL = 0, prevXR = 0;
                                            double curXL = 0, curXR = 0;
                                            double nextXL = 0, nextXR = 0;
                                            double prevCenterX = 0, prevCenterY = 0;
                                            // dirA is the frame scale factor. It stays 1 unless
                                            // this station is a transition whose previous block is
                                            // wider than its next block.
                                            double dirA = 1;

                                            // The three blocks are measured with throwaway
                                            // references at fixed reference points, before
                                            // anything is inserted. Left reach is insertion X
                                            // minus MinPoint.X, and right reach is width minus
                                            // left reach. The references are disposed without
                                            // being added to the drawing.
                                            if (!LoadSectionBlock(blocktable, AlignmentB) || !LoadSectionBlock(blocktable, AlignmentA) || !LoadSectionBlock(blocktable, AlignmentC))
                                            {
                                                // LoadSectionBlock has already written which block
                                                // was not found. Returning here disposes the
                                                // transaction without Commit, so nothing from this
                                                // run is kept and no further pick is asked for.
                                                return;
                                            }

                                            // The previous block is measured at
                                            // blockerEkoLocation, which never moves from the
                                            // origin, so prevLeft and prevRight are
                                            // origin-relative values.
                                            using (BlockReference Ekrnk = new BlockReference(blockerEkoLocation, blocktable[AlignmentB]))
                                            {
                                                var allEkrnk = Ekrnk.Bounds;
                                                // A block without geometry has no bounds. Then
                                                // prevWidth, prevLeft and prevRight keep what the
                                                // last station left, prevXL, prevXR and prevCenterX
                                                // stay 0, and nothing is added to douXL and the
                                                // related lists.
                                                if (allEkrnk.HasValue)
                                                {
                                                    Extents3d ek1 = allEkrnk.Value;
                                                    prevWidth = ek1.MaxPoint.X - ek1.MinPoint.X;

                                                    // The expression reduces to MinPoint.X - leftMargin:
                                                    // with the origin as insertion point, MinPoint.X -6
                                                    // and a left margin of 2 it gives -8.
                                                    prevLeft = blockerEkoLocation.X - (blockerEkoLocation.X - ek1.MinPoint.X) - leftMargin;
                                                    // Likewise prevRight reduces to MaxPoint.X +
                                                    // rightMargin.
                                                    prevRight = blockerEkoLocation.X + (ek1.MaxPoint.X - blockerEkoLocation.X) + rightMargin;

                                                    // With MinPoint.X -6 and a width of 14, prevXL is 6
                                                    // and prevXR is 8.
                                                    prevXL = blockerEkoLocation.X - ek1.MinPoint.X;
                                                    prevXR = prevWidth - prevXL;
                                                    // The up and down reaches are measured the same way
                                                    // in Y: extents from Y -3 to 9 about an insertion Y
                                                    // of 0 give 9 up and 3 down.
                                                    double prevYU = ek1.MaxPoint.Y - blockerEkoLocation.Y;
                                                    double prevYD = blockerEkoLocation.Y - ek1.MinPoint.Y;

                                                    // When all three blocks have bounds, each station
                                                    // adds three entries to each of these lists in the
                                                    // order previous, current, next, so station i's
                                                    // current block sits at index 3i + 1.
                                                    douXL.Add(prevXL);
                                                    douXR.Add(prevXR);
                                                    douYU.Add(prevYU);
                                                    douYD.Add(prevYD);

                                                    // This is the offset of the previous block's
                                                    // bounding-box centre from its insertion point.
                                                    // Transition frames are shifted by it.
                                                    prevCenterX = (ek1.MaxPoint.X + ek1.MinPoint.X) * 0.5 - blockerEkoLocation.X;
                                                    // A block whose extents are centred on its insertion
                                                    // point gives 0 for both; one drawn from X 0 to 10
                                                    // about its insertion point gives a prevCenterX of
                                                    // 5.
                                                    prevCenterY = (ek1.MaxPoint.Y + ek1.MinPoint.Y) * 0.5 - blockerEkoLocation.Y;
                                                }
                                            }

                                            // At station 0 blockerLocation is the origin; later it
                                            // still holds the previous station's insertion point.
                                            // Only differences are taken from this reference
                                            // (width, reaches and frameRight - frameLeft), so its
                                            // position does not change adj, and frameTop and
                                            // frameBottom are replaced by the second measurement
                                            // below.
                                            using (BlockReference Dashboard1a = new BlockReference(blockerLocation, blocktable[AlignmentA]))
                                            {
                                                var all1a = Dashboard1a.Bounds;
                                                if (all1a.HasValue)
                                                {
                                                    Extents3d ext1a = all1a.Value;
                                                    curWidth = ext1a.MaxPoint.X - ext1a.MinPoint.X;
                                                    frameLeft = blockerLocation.X - (blockerLocation.X - ext1a.MinPoint.X) - leftMargin;
                                                    frameRight = blockerLocation.X + (ext1a.MaxPoint.X - blockerLocation.X) + rightMargin;
                                                    frameTop = blockerLocation.Y + (ext1a.MaxPoint.Y - blockerLocation.Y) + topMargin;
                                                    frameBottom = blockerLocation.Y - (blockerLocation.Y - ext1a.MinPoint.Y) - bottomMargin;

                                                    curXL = blockerLocation.X - ext1a.MinPoint.X;
                                                    curXR = curWidth - curXL;
                                                    double curYU = ext1a.MaxPoint.Y - blockerLocation.Y;
                                                    double curYD = blockerLocation.Y - ext1a.MinPoint.Y;

                                                    // The current block's reaches are recorded between
                                                    // those of the previous and next blocks.
                                                    douXL.Add(curXL);
                                                    douXR.Add(curXR);
                                                    douYU.Add(curYU);
                                                    douYD.Add(curYD);
                                                }
                                            }

                                            using (BlockReference Dashboard1 = new BlockReference(nextBlockLocation, blocktable[AlignmentC]))
                                            {
                                                var all1 = Dashboard1.Bounds;
                                                if (all1.HasValue)
                                                {
                                                    Extents3d ext1 = all1.Value;
                                                    nextWidth = ext1.MaxPoint.X - ext1.MinPoint.X;
                                                    // nextLeft and nextRight feed only the half framed
                                                    // width used in the else branch further down.
                                                    nextLeft = nextBlockLocation.X - (nextBlockLocation.X - ext1.MinPoint.X) - leftMargin;
                                                    nextRight = nextBlockLocation.X + (ext1.MaxPoint.X - nextBlockLocation.X) + rightMargin;

                                                    nextXL = nextBlockLocation.X - ext1.MinPoint.X;
                                                    nextXR = nextWidth - nextXL;
                                                    double nextYU = ext1.MaxPoint.Y - nextBlockLocation.Y;
                                                    double nextYD = nextBlockLocation.Y - ext1.MinPoint.Y;

                                                    // The next block's reaches close the three entries
                                                    // this station adds.
                                                    douXL.Add(nextXL);
                                                    douXR.Add(nextXR);
                                                    douYU.Add(nextYU);
                                                    douYD.Add(nextYD);
                                                }
                                            }

                                            // adj accumulates the X offset to the next section. It
                                            // adds right reach, margins, the gap, the next
                                            // section's left reach and half the framed width. With
                                            // reach 5, margins 2 and 2, gap 10, next reach 4 and
                                            // frame width 18: 5+2+10+2+4+9 = 32.
                                            if (intrVal[i] >= 0)
                                            {
                                                adj = adj + curXR + rightMargin + gridGap + leftMargin + nextXL + Math.Abs((frameRight - frameLeft) * 0.5);
                                                dirA = 1;
                                            }
                                            else if (intrVal[i] < 0)
                                            {
                                                // When the previous block is wider, the frame is
                                                // enlarged by the width ratio. Frame widths of
                                                // 12+2+2 = 16 and 8+2+2 = 12 give dirA = 16/12 ≈
                                                // 1.333. The last interval is also recomputed from
                                                // the one before it.
                                                if (prevWidth > nextWidth)
                                                {
                                                    // For a station after the first, the last entry of
                                                    // intervals is the one appended for this station at
                                                    // the end of the previous station. It is rebuilt
                                                    // from the entry before it using the previous
                                                    // block's reaches, margins, half framed width and
                                                    // the gap; the final term is multiplied by 0 and
                                                    // adds nothing.
                                                    regB.intervals[regB.intervals.Count - 1] = regB.intervals[regB.intervals.Count - 2] + prevXR + rightMargin + Math.Abs((prevRight - prevLeft) * 0.5) + gridGap + leftMargin + prevXL + (curWidth * 0.5 - prevXL) * 0;
                                                    // adj then grows by the previous block's spacing
                                                    // plus half the width difference between previous
                                                    // and current block, minus the previous block's
                                                    // centre offset, so the next station clears the
                                                    // enlarged frame.
                                                    adj = adj + prevXR + rightMargin + gridGap + leftMargin + nextXL + Math.Abs((prevRight - prevLeft) * 0.5) + (prevWidth - curWidth) * 0.5 - prevCenterX;
                                                    dirA = (prevWidth + rightMargin + leftMargin) / (curWidth + rightMargin + leftMargin);
                                                }
                                                else
                                                {
                                                    // When the next block is at least as wide, the
                                                    // spacing uses the next block's reaches and half its
                                                    // framed width, and the frame keeps its size.
                                                    adj = adj + nextXR + rightMargin + gridGap + leftMargin + nextXL + Math.Abs((nextRight - nextLeft) * 0.5);
                                                    dirA = 1;
                                                }

                                            }


                                            // The entry appended is the X offset of the following
                                            // station, so after the last station the final entry
                                            // belongs to no station.
                                            regB.intervals.Add(adj);

                                            // blockerLocation is the insertion point of station i,
                                            // offset along X from the base.
                                            blockerLocation = new Point3d(regB.Base3d.X + regB.intervals[i], regB.Base3d.Y, regB.Base3d.Z);

                                            // A block missing from the drawing is loaded from the
                                            // DWG of the same name on the support path. If it
                                            // cannot be found, the method returns inside the
                                            // transaction without Commit. Disposing the
                                            // transaction then rolls back everything drawn in this
                                            // run.
                                            if (!blocktable.Has(AlignmentA))
                                            {
                                                // Read the DWG into a side database
                                                try
                                                {
                                                    // FindFile searches the host's support paths for the
                                                    // DWG and throws when it finds none; the catch below
                                                    // then reports the name.
                                                    string path = HostApplicationServices.Current.FindFile(AlignmentA + ".dwg", db, FindFileHint.Default);
                                                    // The side database is created without a default
                                                    // drawing and is disposed as soon as its content has
                                                    // been copied.
                                                    using (Database blkDb = new Database(false, true))
                                                    {
                                                        // The file is opened read-only with sharing allowed.
                                                        // db.Insert then copies the whole drawing in as a
                                                        // block definition named AlignmentA, and passing
                                                        // true leaves the side database usable until it is
                                                        // disposed.
                                                        blkDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");

                                                        // Add the block to the destination db
                                                        db.Insert(AlignmentA, blkDb, true);
                                                    }
                                                }
                                                catch
                                                {
                                                    // txt39 and txt40 surround the missing block's name
                                                    // in the message.
                                                    ed.WriteMessage($"\n{txt39} '{AlignmentA}' {txt40}");
                                                    return;
                                                }
                                            }

                                            // The bounds are measured again at the real insertion
                                            // point. The frame is the block extent plus the
                                            // margins on each side.
                                            using (BlockReference sectionBlock = new BlockReference(blockerLocation, blocktable[AlignmentA]))
                                            {
                                                // The placed reference is measured at its real
                                                // insertion point before any rotation is set, so the
                                                // frame follows the unrotated block.
                                                var alln = sectionBlock.Bounds;
                                                if (alln.HasValue)
                                                {
                                                    Extents3d ext5 = alln.Value;
                                                    // curWidth now holds the placed block's width; the
                                                    // last station's value is reused by the transition
                                                    // grid pass.
                                                    curWidth = ext5.MaxPoint.X - ext5.MinPoint.X;

                                                    // frameLeft reduces to MinPoint.X - leftMargin and
                                                    // frameTop to MaxPoint.Y + topMargin, now in drawing
                                                    // coordinates.
                                                    frameLeft = blockerLocation.X - (blockerLocation.X - ext5.MinPoint.X) - leftMargin;
                                                    frameRight = blockerLocation.X + (ext5.MaxPoint.X - blockerLocation.X) + rightMargin;
                                                    frameTop = blockerLocation.Y + (ext5.MaxPoint.Y - blockerLocation.Y) + topMargin;
                                                    frameBottom = blockerLocation.Y - (blockerLocation.Y - ext5.MinPoint.Y) - bottomMargin;

                                                    // orijins gets an entry only when the block has
                                                    // bounds. Later code reads orijins[i] by station
                                                    // index.
                                                    orijins.Add(blockerLocation);
                                                }
                                                // The frame outline runs counter-clockwise from the
                                                // top-right corner.
                                                Point3dCollection buildingPoints = new Point3dCollection();
                                                // Closed rectangle: the fifth point repeats the
                                                // first.
                                                buildingPoints.Add(new Point3d(frameRight, frameTop, 0));
                                                buildingPoints.Add(new Point3d(frameLeft, frameTop, 0));
                                                buildingPoints.Add(new Point3d(frameLeft, frameBottom, 0));
                                                buildingPoints.Add(new Point3d(frameRight, frameBottom, 0));
                                                buildingPoints.Add(new Point3d(frameRight, frameTop, 0));

                                                // The side panel shares the frame's right edge, so
                                                // both outlines meet along one line.
                                                Point3dCollection buildingPoints2 = new Point3dCollection();
                                                // Side panel to the right of the frame, half the
                                                // frame's width wide, where the info labels are
                                                // written.
                                                buildingPoints2.Add(new Point3d(frameRight, frameTop, 0));
                                                buildingPoints2.Add(new Point3d(frameRight + (frameRight - frameLeft) * 0.5, frameTop, 0));
                                                buildingPoints2.Add(new Point3d(frameRight + (frameRight - frameLeft) * 0.5, frameBottom, 0));
                                                buildingPoints2.Add(new Point3d(frameRight, frameBottom, 0));
                                                buildingPoints2.Add(new Point3d(frameRight, frameTop, 0));

                                                // Frames and labels go into the current space,
                                                // whichever space is active when the run starts.
                                                BlockTableRecord btr = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                // The Polyline3d is made open; the repeated fifth
                                                // point closes the outline.
                                                Polyline3d acPoly3Dx = new Polyline3d(Poly3dType.SimplePoly, buildingPoints, false);
                                                acPoly3Dx.Color = cerceveRenk;
                                                // The frame is scaled by dirA about the insertion
                                                // point. dirA is 1 for plain sections, so only
                                                // transitions grow.
                                                acPoly3Dx.TransformBy(Matrix3d.Scaling(dirA, new Point3d(blockerLocation.X, blockerLocation.Y, 0)));

                                                // Only transition frames are moved, after scaling,
                                                // so a transition's frame and its side panel shift
                                                // by the same X.
                                                if (intrVal[i] < 0)
                                                {
                                                    double ebgx10 = 50;
                                                    double ebgx11 = 50;
                                                    // The same value is stored in both lists, one pair
                                                    // per transition.
                                                    ortSAPup.Add(ebgx10);
                                                    ortSAPdown.Add(ebgx11);
                                                    // Transition frames are moved in X by the previous
                                                    // block's centre offset. The Y part is multiplied by
                                                    // 0, so only X moves.
                                                    Vector3d orr = new Point3d(0, 0, 0).GetVectorTo(new Point3d(prevCenterX, ebgx10 * 0, 0));
                                                    acPoly3Dx.TransformBy(Matrix3d.Displacement(orr));
                                                }

                                                // The bounds are taken after scaling and, for
                                                // transitions, after the move, so oneSide and
                                                // otherSide describe the frame as drawn.
                                                var pdExt5 = acPoly3Dx.Bounds;
                                                if (pdExt5.HasValue)
                                                {
                                                    Extents3d x5 = pdExt5.Value;
                                                    oneSide = x5.MaxPoint;
                                                    otherSide = x5.MinPoint;

                                                    // tempPrevR and tempPrevL gain one entry per station
                                                    // whose frame has bounds; the frame pass reads them
                                                    // by station index.
                                                    tempPrevR.Add(x5.MaxPoint);
                                                    tempPrevL.Add(x5.MinPoint);
                                                }

                                                // length2 is the frame width after scaling. It
                                                // drives the text scale below.
                                                double length2 = oneSide.X - otherSide.X;
                                                // scmFctr starts at 1 and is then set from the frame
                                                // width before any label is sized.
                                                double scmFctr = 1;

                                                //Dikey (beyaz) grid çizgilerini oluştur
                                                Point3dCollection coloPoints = new Point3dCollection();
                                                // coloPoints holds the main horizontal line and
                                                // coloPoints2 the main vertical line of this
                                                // section's grid.
                                                Point3dCollection coloPoints2 = new Point3dCollection();
                                                // For plain sections the horizontal line runs the
                                                // full frame width at the insertion height.
                                                if (intrVal[i] >= 0)
                                                {
                                                    // The main horizontal grid line crosses the frame at
                                                    // the insertion height. The vertical line below is
                                                    // its counterpart through the insertion X.
                                                    coloPoints.Add(new Point3d(otherSide.X, blockerLocation.Y, 0));
                                                    coloPoints.Add(new Point3d(oneSide.X, blockerLocation.Y, 0));
                                                }
                                                else if (intrVal[i] < 0)
                                                {
                                                    // The Y offset is multiplied by 0, so a transition's
                                                    // line is also at the insertion height. It is only
                                                    // stored here, since transition grids are drawn in
                                                    // the frame pass after lofting.
                                                    coloPoints.Add(new Point3d(otherSide.X, blockerLocation.Y + prevCenterY * 0.5 * (0), 0));
                                                    coloPoints.Add(new Point3d(oneSide.X, blockerLocation.Y + prevCenterY * 0.5 * (0), 0));
                                                }

                                                if (intrVal[i] >= 0)
                                                {
                                                    // The vertical line runs the full frame height at
                                                    // the insertion X.
                                                    coloPoints2.Add(new Point3d(blockerLocation.X, otherSide.Y, 0));
                                                    coloPoints2.Add(new Point3d(blockerLocation.X, oneSide.Y, 0));
                                                }
                                                else if (intrVal[i] < 0)
                                                {
                                                    // As above, the X offset is multiplied by 0.
                                                    coloPoints2.Add(new Point3d(blockerLocation.X + prevCenterX * (0), otherSide.Y, 0));
                                                    coloPoints2.Add(new Point3d(blockerLocation.X + prevCenterX * (0), oneSide.Y, 0));
                                                }

                                                // Text heights scale with frame width over the value
                                                // in textBox14. A 40-wide frame with 20 entered
                                                // gives scmFctr 2, doubling every label.
                                                scmFctr = length2 / Convert.ToDouble(textBox14.Text);

                                                btr.AppendEntity(acPoly3Dx);
                                                strCOGO.AddNewlyCreatedDBObject(acPoly3Dx, true);
                                                // cerceve3d1 and cerceve3d2 get one id per station.
                                                // The frame pass and the drawing-set capture read
                                                // them by station index.
                                                cerceve3d1.Add(acPoly3Dx.Id);

                                                // The side panel is scaled by dirA about the
                                                // insertion point, like the frame, so the two stay
                                                // flush.
                                                Polyline3d acPoly3Dx3 = new Polyline3d(Poly3dType.SimplePoly, buildingPoints2, false);
                                                acPoly3Dx3.Color = cerceveRenk;
                                                acPoly3Dx3.TransformBy(Matrix3d.Scaling(dirA, blockerLocation));

                                                // The panel is moved by the same X as the frame; its
                                                // Y part is multiplied by 0.
                                                if (intrVal[i] < 0)
                                                {
                                                    Point3d og = new Point3d(0, 0, 0);
                                                    Vector3d orr2 = og.GetVectorTo(new Point3d(prevCenterX, prevCenterY * 0, 0));
                                                    acPoly3Dx3.TransformBy(Matrix3d.Displacement(orr2));
                                                }

                                                btr.AppendEntity(acPoly3Dx3);
                                                strCOGO.AddNewlyCreatedDBObject(acPoly3Dx3, true);
                                                // cerceve3d2 is filled in step with cerceve3d1, one
                                                // side panel per frame, so both lists share station
                                                // indexes.
                                                cerceve3d2.Add(acPoly3Dx3.Id);

                                                // Plain section: the reference is rotated to the
                                                // alignment direction, added to the drawing, and the
                                                // LWPOLYLINEs of both its own and the next block's
                                                // definitions are copied at its position into
                                                // EcPolCol1 and EcPolCol2.
                                                if (intrVal[i] >= 0)
                                                {
                                                    // For plain sections the rotation is set before the
                                                    // reference is added to the drawing, for transitions
                                                    // after; in both cases within the same transaction.
                                                    if (vertical == false && current.alignment != null)
                                                    {
                                                        // TunelSlope.rotation is asked for the angle at the
                                                        // group's absolute station.
                                                        sectionBlock.Rotation = TunelSlope.rotation(current.alignment.ObjectId, ortKMs[i]);
                                                    }
                                                    else
                                                    {
                                                        sectionBlock.Rotation = 0;
                                                    }

                                                    BlockTableRecord btrb = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    btrb.AppendEntity(sectionBlock);
                                                    strCOGO.AddNewlyCreatedDBObject(sectionBlock, true);
                                                    // boid and boidLoc receive every reference placed,
                                                    // plain or transition, in station order.
                                                    boid.Add(sectionBlock.Id);
                                                    boidLoc.Add(sectionBlock.Position);
                                                    // btrx is the definition of this station's block and
                                                    // btry the definition of the block taken from rowB.
                                                    BlockTableRecord btrx = (BlockTableRecord)strCOGO.GetObject(blocktable[AlignmentA], OpenMode.ForWrite);
                                                    BlockTableRecord btry = (BlockTableRecord)strCOGO.GetObject(blocktable[AlignmentC], OpenMode.ForWrite);

                                                    // Only LWPOLYLINE entities of the definition are
                                                    // copied; other entity types in the block are left
                                                    // out.
                                                    foreach (ObjectId sign2inObj2 in btrx)
                                                    {
                                                        if (sign2inObj2.ObjectClass.DxfName == "LWPOLYLINE")
                                                        {
                                                            Polyline pllx = strCOGO.GetObject(sign2inObj2, OpenMode.ForWrite) as Polyline;
                                                            // The copy is displaced by the insertion position
                                                            // only; the block's rotation is not applied to the
                                                            // copied polylines.
                                                            EcPolCol1.Add((Polyline)(pllx.GetTransformedCopy(Matrix3d.Displacement(sectionBlock.Position.GetAsVector()))));

                                                            // Each copy is appended to the current space as well
                                                            // as kept in EcPolCol1, so the outlines appear in
                                                            // the drawing as separate polylines over the block
                                                            // reference.
                                                            btrb.AppendEntity(EcPolCol1[EcPolCol1.Count - 1]);
                                                            strCOGO.AddNewlyCreatedDBObject(EcPolCol1[EcPolCol1.Count - 1], true);
                                                        }
                                                    }

                                                    // The outlines of the rowB block are copied to the
                                                    // same position into EcPolCol2, so at this station
                                                    // the two outlines overlap.
                                                    foreach (ObjectId sign2inObj2 in btry)
                                                    {
                                                        if (sign2inObj2.ObjectClass.DxfName == "LWPOLYLINE")
                                                        {
                                                            Polyline pllx = strCOGO.GetObject(sign2inObj2, OpenMode.ForWrite) as Polyline;
                                                            EcPolCol2.Add((Polyline)(pllx.GetTransformedCopy(Matrix3d.Displacement(sectionBlock.Position.GetAsVector()))));

                                                            btrb.AppendEntity(EcPolCol2[EcPolCol2.Count - 1]);
                                                            strCOGO.AddNewlyCreatedDBObject(EcPolCol2[EcPolCol2.Count - 1], true);
                                                        }
                                                    }
                                                }
                                                else if (intrVal[i] < 0)
                                                {
                                                    // A transition's reference is appended so its id and
                                                    // position can be recorded and its outlines copied;
                                                    // it is erased below, leaving only the copied
                                                    // outlines.
                                                    BlockTableRecord btrb = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    btrb.AppendEntity(sectionBlock);
                                                    strCOGO.AddNewlyCreatedDBObject(sectionBlock, true);

                                                    if (vertical == false && current.alignment != null)
                                                    {
                                                        sectionBlock.Rotation = TunelSlope.rotation(current.alignment.ObjectId, ortKMs[i]);
                                                    }
                                                    else
                                                    {
                                                        sectionBlock.Rotation = 0;
                                                    }

                                                    // The id is recorded before the erase, so boid also
                                                    // lists erased transition references.
                                                    boid.Add(sectionBlock.Id);
                                                    boidLoc.Add(sectionBlock.Position);
                                                    BlockTableRecord btrx = (BlockTableRecord)strCOGO.GetObject(blocktable[AlignmentA], OpenMode.ForWrite);
                                                    BlockTableRecord btry = (BlockTableRecord)strCOGO.GetObject(blocktable[AlignmentC], OpenMode.ForWrite);

                                                    foreach (ObjectId sign2inObj2 in btrx)
                                                    {
                                                        if (sign2inObj2.ObjectClass.DxfName == "LWPOLYLINE")
                                                        {
                                                            Polyline pllx = strCOGO.GetObject(sign2inObj2, OpenMode.ForWrite) as Polyline;
                                                            EcPolCol1.Add((Polyline)(pllx.GetTransformedCopy(Matrix3d.Displacement(sectionBlock.Position.GetAsVector()))));

                                                            btrb.AppendEntity(EcPolCol1[EcPolCol1.Count - 1]);
                                                            strCOGO.AddNewlyCreatedDBObject(EcPolCol1[EcPolCol1.Count - 1], true);
                                                        }
                                                    }
                                                    foreach (ObjectId sign2inObj2 in btry)
                                                    {
                                                        if (sign2inObj2.ObjectClass.DxfName == "LWPOLYLINE")
                                                        {
                                                            Polyline pllx = strCOGO.GetObject(sign2inObj2, OpenMode.ForWrite) as Polyline;
                                                            EcPolCol2.Add((Polyline)(pllx.GetTransformedCopy(Matrix3d.Displacement(sectionBlock.Position.GetAsVector()))));
                                                            btrb.AppendEntity(EcPolCol2[EcPolCol2.Count - 1]);
                                                            strCOGO.AddNewlyCreatedDBObject(EcPolCol2[EcPolCol2.Count - 1], true);
                                                        }
                                                    }
                                                    // The reference is fetched again by id for write and
                                                    // erased inside the transaction.
                                                    BlockReference ovdr = (BlockReference)strCOGO.GetObject(sectionBlock.Id, OpenMode.ForWrite);
                                                    ovdr.Erase();
                                                }

                                                // The info labels and grid of plain sections are
                                                // drawn here. Those of transitions are drawn in the
                                                // frame pass after lofting.
                                                if (intrVal[i] >= 0)
                                                {
                                                    // SetDatabaseDefaults gives each text the database's
                                                    // current defaults before height, colour and
                                                    // position are set.
                                                    DBText AlignmentATEXT = new DBText();
                                                    AlignmentATEXT.SetDatabaseDefaults();
                                                    // With textBox18 at 0.15 and scmFctr 2 the text is
                                                    // 0.3 high.
                                                    AlignmentATEXT.Height = Convert.ToDouble(textBox18.Text) * scmFctr;
                                                    if (vertical == false)
                                                    {
                                                        AlignmentATEXT.TextString = $"{txt41} {alignmentName}";
                                                    }
                                                    else
                                                    {
                                                        // In vertical mode with no listBox1 selection the
                                                        // string stays empty, and the empty text is still
                                                        // added.
                                                        if (listBox1.SelectedItems.Count > 0)
                                                        {
                                                            AlignmentATEXT.TextString = $"Related {txt41}: {alignmentName}";
                                                        }
                                                    }
                                                    // Labels stack downward from the frame's top-right
                                                    // corner in scmFctr units, 2, 2.5, 3.25, 4 and 4.75
                                                    // below it. Rows 7, 8 and 9 are kept for the table
                                                    // header points.
                                                    AlignmentATEXT.Position = new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 2 * scmFctr, 0);
                                                    AlignmentATEXT.Color = bilgiRenk;
                                                    btr.AppendEntity(AlignmentATEXT);
                                                    strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT, true);

                                                    DeverEditoru kmConv = new DeverEditoru();
                                                    DBText alignKM = new DBText();
                                                    alignKM.SetDatabaseDefaults();
                                                    alignKM.Height = Convert.ToDouble(textBox18.Text) * scmFctr;
                                                    alignKM.Color = bilgiRenk;
                                                    if (vertical == false)
                                                    {
                                                        // kmName formats the absolute station value with
                                                        // kmPrz decimals.
                                                        alignKM.TextString = $"{txt42} {kmConv.kmName(ortKMs[i].ToString(), kmPrz)}";
                                                    }
                                                    else
                                                    {
                                                        // In vertical mode ortKMs[i] is the origin Z plus
                                                        // the group's mean height, an absolute elevation.
                                                        alignKM.TextString = "Base Elevation: " + Math.Round(ortKMs[i], kotPrz).ToString();
                                                    }

                                                    alignKM.Position = new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 3.25 * scmFctr, 0);
                                                    btr.AppendEntity(alignKM);
                                                    strCOGO.AddNewlyCreatedDBObject(alignKM, true);
                                                    kmConv = null;

                                                    DBText alignZ = new DBText();
                                                    alignZ.SetDatabaseDefaults();
                                                    alignZ.Height = Convert.ToDouble(textBox18.Text) * scmFctr;

                                                    if (vertical == false)
                                                    {
                                                        // ortZs[i] is the profile elevation at the station,
                                                        // rounded to kotPrz decimals.
                                                        alignZ.TextString = $"{txt43} {Math.Round(ortZs[i], kotPrz).ToString()}";
                                                    }
                                                    else
                                                    {
                                                        // In vertical mode this label is filled only when
                                                        // exactly one listBox2 item is selected; it then
                                                        // shows the origin's Z.
                                                        if (listBox2.SelectedItems.Count == 1)
                                                        {
                                                            alignZ.TextString = "Related Profile Elevation: " + Math.Round(verticalOrjin.Z, kotPrz).ToString();
                                                        }
                                                    }
                                                    alignZ.Position = new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 4.75 * scmFctr, 0);
                                                    alignZ.Color = bilgiRenk;
                                                    btr.AppendEntity(alignZ);
                                                    strCOGO.AddNewlyCreatedDBObject(alignZ, true);

                                                    // srt1, tempP1A–tempP3A and hght are parallel. The
                                                    // table step looks up a station's label points
                                                    // through srt1.IndexOf.
                                                    srt1.Add(ortKMs[i]);
                                                    // These three points sit 7, 8 and 9 scmFctr units
                                                    // below the frame top, below the labels written
                                                    // here, and become the summary table's header
                                                    // points.
                                                    tempP1A.Add(new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 7 * scmFctr, 0));
                                                    tempP2A.Add(new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 8 * scmFctr, 0));
                                                    tempP3A.Add(new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 9 * scmFctr, 0));
                                                    // hght keeps the info text height of this section so
                                                    // the table can write its rows at the same size.
                                                    hght.Add(Convert.ToDouble(textBox18.Text) * scmFctr);

                                                    DBText AlignmentATEXT2 = new DBText();
                                                    AlignmentATEXT2.SetDatabaseDefaults();
                                                    AlignmentATEXT2.Height = Convert.ToDouble(textBox18.Text) * scmFctr;
                                                    // sectionBlock.Name is the name of the block placed
                                                    // at this station.
                                                    AlignmentATEXT2.TextString = $"{txt61} {sectionBlock.Name}, {textBox17.Text}";
                                                    AlignmentATEXT2.Color = bilgiRenk;
                                                    AlignmentATEXT2.Position = new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 2.5 * scmFctr, 0);
                                                    btr.AppendEntity(AlignmentATEXT2);
                                                    strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT2, true);

                                                    // The description label is optional and guarded by
                                                    // index, so a shorter description list only drops
                                                    // the label.
                                                    if (checkBox6.Checked
                                                        && groupedDescriptions != null
                                                        && i < groupedDescriptions.Count
                                                        && !string.IsNullOrWhiteSpace(groupedDescriptions[i]))
                                                    {
                                                        DBText AlignmentATEXT3 = new DBText();
                                                        AlignmentATEXT3.SetDatabaseDefaults();
                                                        AlignmentATEXT3.Height = Convert.ToDouble(textBox18.Text) * scmFctr;
                                                        AlignmentATEXT3.Color = bilgiRenk;
                                                        AlignmentATEXT3.TextString = "Açıklama: " + groupedDescriptions[i];
                                                        AlignmentATEXT3.Position = new Point3d(oneSide.X + 1 * scmFctr, oneSide.Y - 4 * scmFctr, 0);
                                                        btr.AppendEntity(AlignmentATEXT3);
                                                        strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT3, true);
                                                    }

                                                    // Main grid lines use anaGridRenk and secondary
                                                    // lines digerGridRenk; labels use bilgiRenk.
                                                    BlockTableRecord btra = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    Polyline3d acPoly3Dx1 = new Polyline3d(Poly3dType.SimplePoly, coloPoints, false);
                                                    acPoly3Dx1.Color = anaGridRenk;
                                                    btra.AppendEntity(acPoly3Dx1);
                                                    strCOGO.AddNewlyCreatedDBObject(acPoly3Dx1, true);

                                                    DBText ortX = new DBText();
                                                    btra = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                                                    ortX.SetDatabaseDefaults();
                                                    // Grid labels take their height from textBox19 and
                                                    // info labels from textBox18; both scale with
                                                    // scmFctr.
                                                    ortX.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                    ortX.Color = bilgiRenk;
                                                    // The zero label sits at the left end of the
                                                    // horizontal line and, further down, at the bottom
                                                    // end of the vertical line.
                                                    ortX.TextString = "0";
                                                    ortX.Position = new Point3d(coloPoints[0].X, coloPoints[0].Y, 0);
                                                    btra.AppendEntity(ortX);
                                                    strCOGO.AddNewlyCreatedDBObject(ortX, true);

                                                    BlockTableRecord btraa = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    Polyline3d acPoly3Dx1a = new Polyline3d(Poly3dType.SimplePoly, coloPoints2, false);
                                                    acPoly3Dx1a.Color = anaGridRenk;
                                                    btraa.AppendEntity(acPoly3Dx1a);
                                                    strCOGO.AddNewlyCreatedDBObject(acPoly3Dx1a, true);

                                                    DBText ortX22 = new DBText();
                                                    btra = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                                                    ortX22.SetDatabaseDefaults();
                                                    ortX22.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                    ortX22.Color = bilgiRenk;
                                                    ortX22.TextString = "0";
                                                    ortX22.Position = new Point3d(coloPoints2[0].X, coloPoints2[0].Y, 0);
                                                    // π/2 rotates this label to run along the vertical
                                                    // line.
                                                    ortX22.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                    btra.AppendEntity(ortX22);
                                                    strCOGO.AddNewlyCreatedDBObject(ortX22, true);

                                                    // DİKEY ÇİZGİ BAŞLANGIÇ
                                                    double zDim = (frameTop - blockerLocation.Y) * dirA;
                                                    // Counts the grid lines that fit above the main
                                                    // line. A span exactly divisible by the step drops
                                                    // one line, so none falls on the frame edge. Span 10
                                                    // with step 2.5 gives 4 then 3; span 11 gives 4.
                                                    double Xdivdr = (zDim - zDim % gridStepY) / gridStepY;
                                                    // For a positive span, zDim - zDim % step is a whole
                                                    // multiple of step, which this exact test relies on.
                                                    // A negative span gives a count of 0 or less and no
                                                    // line; a step of 0 makes % return NaN, and a NaN
                                                    // count draws no line either.
                                                    if (zDim == Xdivdr * gridStepY)
                                                    {
                                                        Xdivdr = Xdivdr - 1;
                                                    }

                                                    // The same count is taken for the span below the
                                                    // insertion height.
                                                    double zDim2 = (blockerLocation.Y - frameBottom) * dirA;
                                                    double Xdivdr2 = (zDim2 - zDim2 % gridStepY) / gridStepY;
                                                    if (zDim2 == Xdivdr2 * gridStepY)
                                                    {
                                                        Xdivdr2 = Xdivdr2 - 1;
                                                    }

                                                    // YATAY ÇİZGİ BAŞLANGIÇ
                                                    double zDim3 = (frameRight - blockerLocation.X) * dirA;
                                                    // Across the frame, the span right of the insertion
                                                    // X counts vertical lines with gridStepX.
                                                    double Xdivdr3 = (zDim3 - zDim3 % gridStepX) / gridStepX;
                                                    if (zDim3 == Xdivdr3 * gridStepX)
                                                    {
                                                        Xdivdr3 = Xdivdr3 - 1;
                                                    }

                                                    // And the span left of the insertion X, with the
                                                    // same rule.
                                                    double zDim4 = (blockerLocation.X - frameLeft) * dirA;
                                                    double Xdivdr4 = (zDim4 - zDim4 % gridStepX) / gridStepX;
                                                    if (zDim4 == Xdivdr4 * gridStepX)
                                                    {
                                                        Xdivdr4 = Xdivdr4 - 1;
                                                    }

                                                    // p1k and p2k are the two ends of each grid line;
                                                    // p1k also places its label.
                                                    Point3d p1k = new Point3d(0, 0, 0);
                                                    Point3d p2k = new Point3d(0, 0, 0);
                                                    Point3dCollection gridPoints = new Point3dCollection();
                                                    // heuPoly gathers the ids of every secondary grid
                                                    // line of this section, across all four directions.
                                                    ObjectIdCollection heuPoly = new ObjectIdCollection();
                                                    List<Autodesk.AutoCAD.DatabaseServices.Entity> insPoly = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();
                                                    List<BlockTableRecord> btrZ = new List<BlockTableRecord>();
                                                    List<BlockTableRecord> grdT1 = new List<BlockTableRecord>();
                                                    // Slot 0 holds null so the lists can be indexed by
                                                    // the 1-based line number ba.
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Clear();
                                                    grdT1.Add(null);

                                                    // ba is 1-based, and line ba lies ba steps above the
                                                    // main horizontal line. The count comes from the
                                                    // floor formula, so it is a whole number.
                                                    for (int ba = 1; ba <= Xdivdr; ++ba)
                                                    {
                                                        gridPoints.Clear();
                                                        // Each line spans the same X as the main line, from
                                                        // the frame's left edge to its right edge.
                                                        p1k = new Point3d(coloPoints[0].X, coloPoints[0].Y + gridStepY * ba, 0);
                                                        p2k = new Point3d(coloPoints[1].X, coloPoints[1].Y + gridStepY * ba, 0);
                                                        gridPoints.Add(p1k);
                                                        gridPoints.Add(p2k);
                                                        // Each line gets its own btrZ entry, the current
                                                        // space opened again for write, so the draw-order
                                                        // pass below has one entry per line.
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, gridPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        // The id exists right after AppendEntity, so it can
                                                        // be collected before the object is registered with
                                                        // the transaction.
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX3 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        ortX3.SetDatabaseDefaults();
                                                        ortX3.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                        ortX3.Color = bilgiRenk;
                                                        // The Y lines are labelled in multiples of textBox13
                                                        // (the Y step), the step they are spaced by.
                                                        ortX3.TextString = (ba * Convert.ToDouble(textBox13.Text)).ToString();
                                                        // The label starts at the line's left end.
                                                        ortX3.Position = new Point3d(p1k.X, p1k.Y, 0);
                                                        grdT1[ba].AppendEntity(ortX3);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX3, true);
                                                    }

                                                    // Each time, every grid line collected so far in
                                                    // heuPoly goes to the bottom of the draw order, so
                                                    // section geometry and labels draw over the grid.
                                                    // The record is opened ForWrite again for each line,
                                                    // and DowngradeOpen is needed before its draw order
                                                    // table is opened.
                                                    for (int ba = 1; ba <= Xdivdr; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        // MoveToBottom gets the whole of heuPoly each time,
                                                        // so after the last call every grid line drawn so
                                                        // far sits below the other entities of the space.
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    // The per-direction lists are reset with a new null
                                                    // slot 0. heuPoly is kept, so it keeps collecting
                                                    // lines from all four directions.
                                                    btrZ.Clear();
                                                    insPoly.Clear();
                                                    grdT1.Clear();
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Add(null);

                                                    // Lines below the main horizontal line; their labels
                                                    // get a "- " prefix.
                                                    for (int ba = 1; ba <= Xdivdr2; ++ba)
                                                    {
                                                        gridPoints.Clear();
                                                        p1k = new Point3d(coloPoints[0].X, coloPoints[0].Y - gridStepY * ba, 0);
                                                        p2k = new Point3d(coloPoints[1].X, coloPoints[1].Y - gridStepY * ba, 0);
                                                        gridPoints.Add(p1k);
                                                        gridPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, gridPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX66 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        ortX66.SetDatabaseDefaults();
                                                        ortX66.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                        ortX66.Color = bilgiRenk;
                                                        // With a Y step of 2.5 the labels read "- 2.5", "-
                                                        // 5" and so on, formatted with the current culture.
                                                        ortX66.TextString = "- " + (ba * Convert.ToDouble(textBox13.Text)).ToString();
                                                        ortX66.Position = new Point3d(p1k.X + 1 * scmFctr * 0, p1k.Y, 0);
                                                        grdT1[ba].AppendEntity(ortX66);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX66, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr2; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    btrZ.Clear();
                                                    insPoly.Clear();
                                                    grdT1.Clear();
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Add(null);

                                                    // Vertical grid lines right of the insertion X,
                                                    // spaced by gridStepX; their labels are rotated like
                                                    // the main vertical label.
                                                    for (int ba = 1; ba <= Xdivdr3; ++ba)
                                                    {
                                                        gridPoints.Clear();
                                                        p1k = new Point3d(coloPoints2[0].X + gridStepX * ba, coloPoints2[0].Y, 0);
                                                        p2k = new Point3d(coloPoints2[1].X + gridStepX * ba, coloPoints2[1].Y, 0);
                                                        gridPoints.Add(p1k);
                                                        gridPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, gridPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX6 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        ortX6.SetDatabaseDefaults();
                                                        ortX6.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                        ortX6.Color = bilgiRenk;
                                                        // The label value is ba times the X step read again
                                                        // from textBox12, the same box gridStepX came from.
                                                        ortX6.TextString = (ba * Convert.ToDouble(textBox12.Text)).ToString();
                                                        ortX6.Position = new Point3d(p1k.X + 1 * scmFctr * 0, p1k.Y, 0);
                                                        ortX6.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                        grdT1[ba].AppendEntity(ortX6);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX6, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr3; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    btrZ.Clear();
                                                    insPoly.Clear();
                                                    grdT1.Clear();
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Add(null);

                                                    // Vertical lines left of the insertion X, labelled
                                                    // with a "- " prefix.
                                                    for (int ba = 1; ba <= Xdivdr4; ++ba)
                                                    {
                                                        gridPoints.Clear();
                                                        p1k = new Point3d(coloPoints2[0].X - gridStepX * ba, coloPoints2[0].Y, 0);
                                                        p2k = new Point3d(coloPoints2[1].X - gridStepX * ba, coloPoints2[1].Y, 0);
                                                        gridPoints.Add(p1k);
                                                        gridPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, gridPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX6 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        ortX6.SetDatabaseDefaults();
                                                        ortX6.Height = Convert.ToDouble(textBox19.Text) * scmFctr;
                                                        ortX6.Color = bilgiRenk;
                                                        ortX6.TextString = "- " + (ba * Convert.ToDouble(textBox12.Text)).ToString();
                                                        ortX6.Position = new Point3d(p1k.X + 1 * scmFctr * 0, p1k.Y, 0);
                                                        ortX6.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                        grdT1[ba].AppendEntity(ortX6);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX6, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr4; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }
                                                }
                                            }
                                        }

                                        // Each collected transition is lofted only after all
                                        // stations are placed, because it uses section data
                                        // gathered for both neighbours. The alignment id is passed
                                        // only in alignment mode.
                                        for (int i = 0; i < nat.Count; i++)
                                        {
                                            // The same alignment-mode test as in the rest of the
                                            // method picks which id is passed.
                                            if (vertical == false && current.alignment != null)
                                            {
                                                // nat[i] is the station before the transition, so
                                                // ester[nat[i] + 1] is ester at the transition's own
                                                // station. The transition number i matches the nav
                                                // value stored for that station.
                                                lofter(nat[i], nas[i], nai[i], naj[i], nak[i], naf[i], i, ester[nat[i] + 1], 1, algnmentID);
                                            }
                                            else
                                            {
                                                // In vertical mode ObjectId.Null is passed in place
                                                // of an alignment id.
                                                lofter(nat[i], nas[i], nai[i], naj[i], nak[i], naf[i], i, ester[nat[i] + 1], 1, ObjectId.Null);
                                            }
                                        }


                                        // frame3d is reused for each transition's temporary frame.
                                        Point3dCollection frame3d = new Point3dCollection();
                                        // frameBlocks and framePolylines gain one entry per
                                        // transition, so index j addresses this transition's
                                        // entries.
                                        List<BlockTableRecord> frameBlocks = new List<BlockTableRecord>();
                                        List<Polyline3d> framePolylines = new List<Polyline3d>();

                                        // i walks stations and j walks transitions only. LoUP and
                                        // LoDOWN are indexed by j, while the tempPrev lists,
                                        // cerceve3d and orijins are indexed by i.
                                        for (int i = 0, j = 0; i < ortKMs.Count; i++)
                                        {
                                            // Plain sections were finished in the placement loop,
                                            // so only transitions are handled here and j counts
                                            // them.
                                            if (intrVal[i] >= 0)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                // A temporary frame is built from the stored X
                                                // extents and the loft's vertical extents plus
                                                // margins. It only supplies a centre height and is
                                                // erased right away.
                                                frame3d.Clear();
                                                // The temporary frame keeps the placed frame's X
                                                // extent from tempPrevL and tempPrevR and takes its
                                                // height from the lofted top and bottom plus the
                                                // margins.
                                                frame3d.Add(new Point3d(tempPrevL[i].X, LoUP[j].Y + topMargin, 0));
                                                frame3d.Add(new Point3d(tempPrevR[i].X, LoUP[j].Y + topMargin, 0));
                                                frame3d.Add(new Point3d(tempPrevR[i].X, LoDOWN[j].Y - bottomMargin, 0));
                                                frame3d.Add(new Point3d(tempPrevL[i].X, LoDOWN[j].Y - bottomMargin, 0));
                                                frame3d.Add(new Point3d(tempPrevL[i].X, LoUP[j].Y + topMargin, 0));

                                                frameBlocks.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                framePolylines.Add(new Polyline3d(Poly3dType.SimplePoly, frame3d, false));
                                                framePolylines[j].ColorIndex = 6;
                                                frameBlocks[j].AppendEntity(framePolylines[j]);
                                                strCOGO.AddNewlyCreatedDBObject(framePolylines[j], true);

                                                // rr1 and rr2 are this station's frame and side
                                                // panel from the placement loop.
                                                Polyline3d rr1 = strCOGO.GetObject(cerceve3d1[i], OpenMode.ForWrite) as Polyline3d;
                                                Polyline3d rr2 = strCOGO.GetObject(cerceve3d2[i], OpenMode.ForWrite) as Polyline3d;

                                                var x1 = rr1.Bounds;
                                                // Both frames of the transition are shifted
                                                // vertically so their centre meets the centre of the
                                                // lofted extent. X does not change.
                                                Point3d o = new Point3d(0, (x1.Value.MaxPoint.Y + x1.Value.MinPoint.Y) / 2, 0);

                                                // x1 now holds the temporary frame's bounds, and the
                                                // shift runs from the placed frame's centre height
                                                // to this one's. A frame centred at Y 5 and a
                                                // temporary frame centred at 8 move up by 3.
                                                x1 = framePolylines[j].Bounds;
                                                Vector3d orz2 = o.GetVectorTo(new Point3d(0, (x1.Value.MaxPoint.Y + x1.Value.MinPoint.Y) / 2, 0));

                                                rr1.TransformBy(Matrix3d.Displacement(orz2));
                                                // The side panel gets the same shift, so it stays
                                                // beside the frame.
                                                rr2.TransformBy(Matrix3d.Displacement(orz2));
                                                // The temporary frame was added only to get its
                                                // bounds and is erased within the same transaction.
                                                framePolylines[j].Erase();

                                                if (intrVal[i] < 0)
                                                {
                                                    //EKO ÇİZGİLERİNİ ÇİZ
                                                    Point3dCollection chartPoints = new Point3dCollection();
                                                    Point3dCollection chartPoints2 = new Point3dCollection();

                                                    // The bounds are read again after the shift, so the
                                                    // grid below fits the frame as it now stands.
                                                    x1 = rr1.Bounds;
                                                    Extents3d xx = x1.Value;
                                                    // orijins[i] is the station's insertion point, so
                                                    // the main horizontal line crosses the shifted frame
                                                    // at the insertion height and the vertical line at
                                                    // the insertion X.
                                                    chartPoints.Add(new Point3d(xx.MinPoint.X, orijins[i].Y, 0));
                                                    chartPoints.Add(new Point3d(xx.MaxPoint.X, orijins[i].Y, 0));
                                                    chartPoints2.Add(new Point3d(orijins[i].X, xx.MinPoint.Y, 0));
                                                    chartPoints2.Add(new Point3d(orijins[i].X, xx.MaxPoint.Y, 0));

                                                    // faras plays the role of dirA for the transition
                                                    // grid. It repeats the ratio test with prevWidth and
                                                    // nextWidth as left by the last station in the
                                                    // placement loop.
                                                    double faras = 1;
                                                    // The frame was moved only in Y, so dist2 equals the
                                                    // width that scmFctr was computed from.
                                                    double dist2 = xx.MaxPoint.X - xx.MinPoint.X;
                                                    // textBox14 is read with the current culture; with
                                                    // 40 and a 60-wide frame posit is 1.5.
                                                    double scaleInput = Convert.ToDouble(textBox14.Text);
                                                    // posit is the same text scale as scmFctr, measured
                                                    // from the shifted frame. A scale near zero falls
                                                    // back to 1 instead of dividing by zero.
                                                    double posit = Math.Abs(scaleInput) > 1e-12 ? dist2 / scaleInput : 1;

                                                    BlockTableRecord qqr = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    Polyline3d gyr = new Polyline3d(Poly3dType.SimplePoly, chartPoints, false);
                                                    gyr.Color = anaGridRenk;
                                                    qqr.AppendEntity(gyr);
                                                    strCOGO.AddNewlyCreatedDBObject(gyr, true);
                                                    DBText ortX1 = new DBText();
                                                    qqr = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                                                    ortX1.SetDatabaseDefaults();
                                                    // Transition labels are scaled by posit where plain
                                                    // ones use scmFctr.
                                                    ortX1.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                    ortX1.Color = bilgiRenk;
                                                    ortX1.TextString = "0";
                                                    ortX1.Position = new Point3d(chartPoints[0].X, chartPoints[0].Y, 0);
                                                    qqr.AppendEntity(ortX1);
                                                    strCOGO.AddNewlyCreatedDBObject(ortX1, true);

                                                    BlockTableRecord qqr2 = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    Polyline3d gyr2 = new Polyline3d(Poly3dType.SimplePoly, chartPoints2, false);
                                                    gyr2.Color = anaGridRenk;
                                                    qqr2.AppendEntity(gyr2);
                                                    strCOGO.AddNewlyCreatedDBObject(gyr2, true);
                                                    DBText ortX12 = new DBText();
                                                    qqr = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                                                    ortX12.SetDatabaseDefaults();
                                                    ortX12.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                    ortX12.Color = bilgiRenk;
                                                    ortX12.TextString = "0";
                                                    ortX12.Position = new Point3d(chartPoints2[0].X, chartPoints2[0].Y, 0);
                                                    ortX12.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                    qqr.AppendEntity(ortX12);
                                                    strCOGO.AddNewlyCreatedDBObject(ortX12, true);
                                                    // faras is set after the zero labels, so it changes
                                                    // only the grid-line counts below.
                                                    if (prevWidth > nextWidth)
                                                    {
                                                        faras = (prevWidth + rightMargin + leftMargin) / (curWidth + rightMargin + leftMargin);
                                                    }
                                                    else
                                                    {
                                                        faras = 1;
                                                    }

                                                    // DİKEY ÇİZGİ BAŞLANGIÇ
                                                    double zDim = (xx.MaxPoint.Y - orijins[i].Y) * faras;
                                                    // The counts use the same floor-and-drop rule as the
                                                    // plain-section grid, on spans of the shifted frame
                                                    // scaled by faras.
                                                    double Xdivdr = (zDim - zDim % gridStepY) / gridStepY;
                                                    if (zDim == Xdivdr * gridStepY)
                                                    {
                                                        Xdivdr = Xdivdr - 1;
                                                    }

                                                    double zDim2 = (orijins[i].Y - xx.MinPoint.Y) * faras;
                                                    double Xdivdr2 = (zDim2 - zDim2 % gridStepY) / gridStepY;
                                                    if (zDim2 == Xdivdr2 * gridStepY)
                                                    {
                                                        Xdivdr2 = Xdivdr2 - 1;
                                                    }

                                                    // YATAY ÇİZGİ BAŞLANGIÇ
                                                    double zDim3 = (xx.MaxPoint.X - orijins[i].X) * faras;
                                                    double Xdivdr3 = (zDim3 - zDim3 % gridStepX) / gridStepX;
                                                    if (zDim3 == Xdivdr3 * gridStepX)
                                                    {
                                                        Xdivdr3 = Xdivdr3 - 1;
                                                    }

                                                    double zDim4 = (orijins[i].X - xx.MinPoint.X) * faras;
                                                    double Xdivdr4 = (zDim4 - zDim4 % gridStepX) / gridStepX;
                                                    if (zDim4 == Xdivdr4 * gridStepX)
                                                    {
                                                        Xdivdr4 = Xdivdr4 - 1;
                                                    }

                                                    //Gride WIDTH EKLER

                                                    Point3d p1k = new Point3d(0, 0, 0);
                                                    Point3d p2k = new Point3d(0, 0, 0);
                                                    // coloPoints here is a new local collection for the
                                                    // secondary lines of this transition grid.
                                                    Point3dCollection coloPoints = new Point3dCollection();
                                                    ObjectIdCollection heuPoly = new ObjectIdCollection();
                                                    List<Autodesk.AutoCAD.DatabaseServices.Entity> insPoly = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();
                                                    List<BlockTableRecord> btrZ = new List<BlockTableRecord>();
                                                    List<BlockTableRecord> grdT1 = new List<BlockTableRecord>();
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Clear();
                                                    grdT1.Add(null);


                                                    // Lines above the main horizontal line of the
                                                    // transition grid, labelled in Y steps.
                                                    for (int ba = 1; ba <= Xdivdr; ++ba)
                                                    {
                                                        coloPoints.Clear();

                                                        p1k = new Point3d(chartPoints[0].X, chartPoints[0].Y + gridStepY * ba, 0);
                                                        p2k = new Point3d(chartPoints[1].X, chartPoints[1].Y + gridStepY * ba, 0);
                                                        coloPoints.Add(p1k);
                                                        coloPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, coloPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX3 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));

                                                        ortX3.SetDatabaseDefaults();
                                                        ortX3.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                        ortX3.Color = bilgiRenk;
                                                        ortX3.TextString = (ba * Convert.ToDouble(textBox13.Text)).ToString();
                                                        ortX3.Position = new Point3d(p1k.X, p1k.Y, 0);
                                                        grdT1[ba].AppendEntity(ortX3);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX3, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    btrZ.Clear();
                                                    insPoly.Clear();
                                                    grdT1.Clear();

                                                    btrZ.Add(null);
                                                    insPoly.Add(null);
                                                    grdT1.Add(null);

                                                    // Lines below it, with "- " labels.
                                                    for (int ba = 1; ba <= Xdivdr2; ++ba)
                                                    {
                                                        coloPoints.Clear();
                                                        p1k = new Point3d(chartPoints[0].X, chartPoints[0].Y - gridStepY * ba, 0);
                                                        p2k = new Point3d(chartPoints[1].X, chartPoints[1].Y - gridStepY * ba, 0);
                                                        coloPoints.Add(p1k);
                                                        coloPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, coloPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX3 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        ortX3.SetDatabaseDefaults();
                                                        ortX3.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                        ortX3.Color = bilgiRenk;
                                                        ortX3.TextString = "- " + (ba * Convert.ToDouble(textBox13.Text)).ToString();
                                                        ortX3.Position = new Point3d(p1k.X + 0, p1k.Y, 0);
                                                        grdT1[ba].AppendEntity(ortX3);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX3, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr2; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    // grdT1 is not reset before the last two directions,
                                                    // so grdT1[ba] picks an earlier entry; every entry
                                                    // above slot 0 is the current space record, so the
                                                    // labels still go into the current space.
                                                    btrZ.Clear();
                                                    insPoly.Clear();

                                                    btrZ.Add(null);
                                                    insPoly.Add(null);

                                                    // Vertical lines right of the insertion X, spaced by
                                                    // gridStepX.
                                                    for (int ba = 1; ba <= Xdivdr3; ++ba)
                                                    {
                                                        coloPoints.Clear();
                                                        p1k = new Point3d(chartPoints2[0].X + gridStepX * ba, chartPoints2[0].Y, 0);
                                                        p2k = new Point3d(chartPoints2[1].X + gridStepX * ba, chartPoints2[1].Y, 0);
                                                        coloPoints.Add(p1k);
                                                        coloPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, coloPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX3 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));

                                                        ortX3.SetDatabaseDefaults();
                                                        ortX3.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                        ortX3.Color = bilgiRenk;
                                                        ortX3.TextString = (ba * Convert.ToDouble(textBox12.Text)).ToString();
                                                        ortX3.Position = new Point3d(p1k.X + 0, p1k.Y, 0);
                                                        ortX3.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                        grdT1[ba].AppendEntity(ortX3);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX3, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr3; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    btrZ.Clear();
                                                    insPoly.Clear();
                                                    btrZ.Add(null);
                                                    insPoly.Add(null);

                                                    // Vertical lines left of the insertion X, with "- "
                                                    // labels.
                                                    for (int ba = 1; ba <= Xdivdr4; ++ba)
                                                    {
                                                        coloPoints.Clear();
                                                        p1k = new Point3d(chartPoints2[0].X - gridStepX * ba, chartPoints2[0].Y, 0);
                                                        p2k = new Point3d(chartPoints2[1].X - gridStepX * ba, chartPoints2[1].Y, 0);
                                                        coloPoints.Add(p1k);
                                                        coloPoints.Add(p2k);
                                                        btrZ.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                                                        insPoly.Add(new Polyline3d(Poly3dType.SimplePoly, coloPoints, false));
                                                        insPoly[ba].Color = digerGridRenk;
                                                        btrZ[ba].AppendEntity(insPoly[ba]);
                                                        heuPoly.Add(insPoly[ba].Id);
                                                        strCOGO.AddNewlyCreatedDBObject(insPoly[ba], true);

                                                        DBText ortX3 = new DBText();
                                                        grdT1.Add((BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));

                                                        ortX3.SetDatabaseDefaults();
                                                        ortX3.Height = Convert.ToDouble(textBox19.Text) * posit;
                                                        ortX3.Color = bilgiRenk;
                                                        ortX3.TextString = "- " + (ba * Convert.ToDouble(textBox12.Text)).ToString();
                                                        ortX3.Position = new Point3d(p1k.X + 0, p1k.Y, 0);
                                                        ortX3.Rotation = Convert.ToDouble(Math.Round(3.14159265359, 6)) / 2;
                                                        grdT1[ba].AppendEntity(ortX3);
                                                        strCOGO.AddNewlyCreatedDBObject(ortX3, true);
                                                    }

                                                    for (int ba = 1; ba <= Xdivdr4; ++ba)
                                                    {
                                                        btrZ[ba].DowngradeOpen();
                                                        DrawOrderTable doot = (DrawOrderTable)strCOGO.GetObject(btrZ[ba].DrawOrderTableId, OpenMode.ForWrite);
                                                        doot.MoveToBottom(heuPoly);
                                                    }

                                                    //Gride WIDTH BİTİŞ

                                                    x1 = rr1.Bounds;
                                                    // frameMax is the shifted frame's top-right corner;
                                                    // the transition labels hang from it the way plain
                                                    // labels hang from oneSide.
                                                    Point3d frameMax = x1.Value.MaxPoint;

                                                    BlockTableRecord btrText = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                    DBText AlignmentATEXT = new DBText();
                                                    AlignmentATEXT.SetDatabaseDefaults();
                                                    AlignmentATEXT.Height = Convert.ToDouble(textBox18.Text) * posit;
                                                    AlignmentATEXT.Color = bilgiRenk;
                                                    if (vertical == false)
                                                    {
                                                        AlignmentATEXT.TextString = $"{txt41}: {alignmentName}";
                                                    }
                                                    else
                                                    {
                                                        // As for plain sections, the text stays empty in
                                                        // vertical mode when listBox1 has no selection.
                                                        if (listBox1.SelectedItems.Count > 0)
                                                        {
                                                            AlignmentATEXT.TextString = $"Related {txt41}: {alignmentName}";
                                                        }
                                                    }
                                                    AlignmentATEXT.Position = new Point3d(frameMax.X + 1 * posit, frameMax.Y - 2 * posit, 0);
                                                    btrText.AppendEntity(AlignmentATEXT);
                                                    strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT, true);

                                                    DeverEditoru kmConv = new DeverEditoru();
                                                    DBText alignKM = new DBText();
                                                    alignKM.SetDatabaseDefaults();
                                                    alignKM.Height = Convert.ToDouble(textBox18.Text) * posit;
                                                    alignKM.Color = bilgiRenk;
                                                    if (vertical == false)
                                                    {
                                                        // Transition labels always format the station with 3
                                                        // decimals, while plain sections use kmPrz.
                                                        alignKM.TextString = $"{txt42} {kmConv.kmName(ortKMs[i].ToString(), 3)}";
                                                    }
                                                    else
                                                    {
                                                        // In vertical mode this label is filled only when
                                                        // listBox2 has a selection.
                                                        if (listBox2.SelectedItems.Count > 0)
                                                        {
                                                            alignKM.TextString = $"Related Profile: {txt42} {kmConv.kmName(ortKMs[i].ToString(), 3)}";
                                                        }
                                                    }
                                                    alignKM.Position = new Point3d(frameMax.X + 1 * posit, frameMax.Y - 3.25 * posit, 0);
                                                    btrText.AppendEntity(alignKM);
                                                    strCOGO.AddNewlyCreatedDBObject(alignKM, true);
                                                    kmConv = null;

                                                    DBText alignZ = new DBText();
                                                    alignZ.SetDatabaseDefaults();
                                                    alignZ.Height = Convert.ToDouble(textBox18.Text) * posit;
                                                    alignZ.Color = bilgiRenk;
                                                    if (vertical == false)
                                                    {
                                                        alignZ.TextString = $"{txt43} {Math.Round(ortZs[i], kotPrz).ToString()}";
                                                    }
                                                    else
                                                    {
                                                        // In vertical mode ortZs[i] is the group's mean
                                                        // height above the origin, while the plain-section
                                                        // label in this mode shows ortKMs[i], the absolute
                                                        // elevation.
                                                        alignZ.TextString = "Base Elevation: " + Math.Round(ortZs[i], kotPrz).ToString();
                                                    }
                                                    alignZ.Position = new Point3d(frameMax.X + 1 * posit, frameMax.Y - 4.75 * posit, 0);
                                                    btrText.AppendEntity(alignZ);
                                                    strCOGO.AddNewlyCreatedDBObject(alignZ, true);

                                                    // Transition stations reach srt1 after all plain
                                                    // stations of the pick, so srt1 is not in station
                                                    // order; the table step finds each station through
                                                    // IndexOf.
                                                    srt1.Add(ortKMs[i]);
                                                    tempP1A.Add(new Point3d(frameMax.X + 1 * posit, frameMax.Y - 7 * posit, 0));
                                                    tempP2A.Add(new Point3d(frameMax.X + 1 * posit, frameMax.Y - 8 * posit, 0));
                                                    tempP3A.Add(new Point3d(frameMax.X + 1 * posit, frameMax.Y - 9 * posit, 0));
                                                    hght.Add(Convert.ToDouble(textBox18.Text) * posit);

                                                    DBText AlignmentATEXT2 = new DBText();
                                                    AlignmentATEXT2.SetDatabaseDefaults();
                                                    AlignmentATEXT2.Height = Convert.ToDouble(textBox18.Text) * posit;
                                                    // The transition label names both end blocks of the
                                                    // loft.
                                                    AlignmentATEXT2.TextString = $"{txt61} {loftedNameA[i]} - {loftedNameB[i]} {txt62}, {textBox17.Text}";
                                                    AlignmentATEXT2.Color = bilgiRenk;
                                                    AlignmentATEXT2.Position = new Point3d(frameMax.X + 1 * posit, frameMax.Y - 2.5 * posit, 0);
                                                    btrText.AppendEntity(AlignmentATEXT2);
                                                    strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT2, true);

                                                    // The same optional description label as for plain
                                                    // sections, 4 posit units below the frame top.
                                                    if (checkBox6.Checked
                                                        && groupedDescriptions != null
                                                        && i < groupedDescriptions.Count
                                                        && !string.IsNullOrWhiteSpace(groupedDescriptions[i]))
                                                    {
                                                        DBText AlignmentATEXT3 = new DBText();
                                                        AlignmentATEXT3.SetDatabaseDefaults();
                                                        AlignmentATEXT3.Height = Convert.ToDouble(textBox18.Text) * posit;
                                                        AlignmentATEXT3.Color = bilgiRenk;
                                                        AlignmentATEXT3.TextString = "Açıklama: " + groupedDescriptions[i];
                                                        AlignmentATEXT3.Position = new Point3d(frameMax.X + 1 * posit, frameMax.Y - 4 * posit, 0);
                                                        btrText.AppendEntity(AlignmentATEXT3);
                                                        strCOGO.AddNewlyCreatedDBObject(AlignmentATEXT3, true);
                                                    }
                                                }

                                                // j advances only after a transition, so it always
                                                // equals the number of transitions handled so far.
                                                j++;
                                            }
                                        }

                                        // These per-group lists are emptied before each pick's
                                        // points are placed, so distB starts from clean lists.
                                        fenike.Clear();
                                        teneke.Clear();
                                        emenike.Clear();
                                        atkinson.Clear();
                                        farkOrj.Clear();
                                        Ller.Clear();
                                        Baslar.Clear();
                                        Yonler.Clear();
                                        // One list per station group in each collection. The count
                                        // is the last sorted point's group number plus 1.
                                        for (int allgrids = 0; allgrids < (sorted.cogMtch[sorted.cogMtch.Count - 1] + 1); allgrids++)
                                        {
                                            // Each group gets its own new lists rather than a
                                            // shared one.
                                            List<double> testList = new List<double>();
                                            List<double> testList2 = new List<double>();
                                            List<double> testList3 = new List<double>();
                                            List<double> testList4 = new List<double>();
                                            List<double> testList5 = new List<double>();
                                            List<double> testList6 = new List<double>();
                                            List<double> testList7 = new List<double>();
                                            List<double> testList8 = new List<double>();


                                            fenike.Add(testList);
                                            teneke.Add(testList2);
                                            emenike.Add(testList3);
                                            atkinson.Add(testList4);
                                            farkOrj.Add(testList5);
                                            Ller.Add(testList6);
                                            Baslar.Add(testList7);
                                            Yonler.Add(testList8);
                                        }

                                        // pls[0] is an empty polyline whose id is passed to every
                                        // distB call.
                                        Polyline o1 = new Polyline();
                                        pls.Add(o1);
                                        // sy.regB is set once to the current space record, opened
                                        // for write, before the points are placed.
                                        sy.regB = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                        // distB may set these while the points are placed. They
                                        // are reset first, so a flag from an earlier pick does not
                                        // block this one.
                                        _regionInvalidInputDetected = false;
                                        _regionInvalidInputContext = string.Empty;
                                        sy.loc = new Point3d(0, 0, 0);
                                        // Points are visited in ascending distance, so each
                                        // group's points come one after another.
                                        for (int pointIndex = 0; pointIndex < sorted.cogId.Count; pointIndex++)
                                        {
                                            // The grid angle follows the alignment direction at
                                            // the group station. In vertical mode it is always 0.
                                            double allgridAng = 0;
                                            if (vertical == false)
                                            {
                                                // In alignment mode current.alignment is always set,
                                                // so its id is available; the angle is taken at the
                                                // station of the point's group.
                                                allgridAng = TunelSlope.rotation(current.alignment.ObjectId, ortKMs[sorted.cogMtch[pointIndex]]);
                                            }
                                            else
                                            {
                                                allgridAng = 0;
                                            }

                                            // The surveyed point is reopened to read its elevation
                                            // or Y.
                                            current.cogo = strCOGO.GetObject(sorted.cogId[pointIndex], OpenMode.ForWrite) as CogoPoint;
                                            if (vertical == false)
                                            {
                                                // Point position in the section view: base X plus
                                                // the section offset plus the point's offset, and
                                                // base Y plus the point's height above the station
                                                // elevation. A point at Z 105.3 on a station at
                                                // elevation 100 with offset -2 lands 2 left and 5.3
                                                // up from the section origin.
                                                double xlocSect = regB.Base3d.X + regB.intervals[sorted.cogMtch[pointIndex]] + sorted.cogOf[pointIndex];
                                                double ylocSect = regB.Base3d.Y;
                                                // sorted.cogMtch[pointIndex] is the point's group,
                                                // which is also its station index into
                                                // regB.intervals and ortZs.
                                                sy.loc = new Point3d(xlocSect, ylocSect + (current.cogo.Location.Z - ortZs[sorted.cogMtch[pointIndex]]), regB.Base3d.Z);
                                            }
                                            else
                                            {
                                                // X is built the same way as in alignment mode, here
                                                // from the offset to the origin X.
                                                double xlocSect = regB.Base3d.X + regB.intervals[sorted.cogMtch[pointIndex]] + sorted.cogOf[pointIndex];
                                                double ylocSect = regB.Base3d.Y;
                                                // In vertical mode the height comes from the point's
                                                // Y distance to the origin. The ortZs term is
                                                // multiplied by 0.
                                                sy.loc = new Point3d(xlocSect, ylocSect + (current.cogo.Location.Y - verticalOrjin.Y + ortZs[sorted.cogMtch[pointIndex]] * 0), regB.Base3d.Z);
                                            }

                                            // A new COGO point is made at the section-view
                                            // position. The surveyed point itself does not move.
                                            pointz.Add(sy.loc, false);

                                            // The flag passed to distB is 1 when this is the last
                                            // point of its group: the next point is in another
                                            // group, or there is no next point. Sorting by
                                            // distance keeps each group's points next to each
                                            // other.
                                            if (pointIndex != sorted.cogId.Count - 1)
                                            {
                                                // With groups 0, 0, 1 the flags passed are 0, 1, 1.
                                                if (sorted.cogMtch[pointIndex] != sorted.cogMtch[pointIndex + 1])
                                                {
                                                    // distB receives the group index, the placed
                                                    // position, the group's intrVal code, its nav value,
                                                    // the last-of-group flag, pls[0]'s id and the grid
                                                    // angle.
                                                    distB(sorted.cogMtch[pointIndex], sy.loc, intrVal[sorted.cogMtch[pointIndex]], nav[sorted.cogMtch[pointIndex]], 1, pls[0].Id, allgridAng);
                                                }
                                                else
                                                {
                                                    distB(sorted.cogMtch[pointIndex], sy.loc, intrVal[sorted.cogMtch[pointIndex]], nav[sorted.cogMtch[pointIndex]], 0, pls[0].Id, allgridAng);
                                                }
                                            }
                                            else
                                            {
                                                distB(sorted.cogMtch[pointIndex], sy.loc, intrVal[sorted.cogMtch[pointIndex]], nav[sorted.cogMtch[pointIndex]], 1, pls[0].Id, allgridAng);
                                            }
                                        }

                                        // The failure flag is cleared before the region build so a
                                        // value from an earlier pick does not carry over.
                                        sy.actualRegionBuildFailed = false;
                                        // The region build (bwd) runs only when checkBox4 is off
                                        // and no invalid input was flagged while placing points.
                                        if (!checkBox4.Checked && !_regionInvalidInputDetected)
                                        {
                                            // By-ref passing lets BuildActualSections update
                                            // fields that are read right after, among them
                                            // sy.actualRegionBuildFailed.
                                            BuildActualSections(ref current, ref sorted, ref regB, ref sy); //kroki
                                        }

                                        // This check also runs when checkBox4 skipped the build,
                                        // if distB flagged invalid input.
                                        if (sy.actualRegionBuildFailed || _regionInvalidInputDetected)
                                        {
                                            // textBox1 is read again, since the grouping dialog
                                            // may have changed it earlier in this run.
                                            double currentTolerance;
                                            // Commas are read as decimal points and parsed
                                            // invariantly, so "0,5" and "0.5" both give 0.5.
                                            // Unreadable text falls back to 0.5.
                                            if (!double.TryParse(textBox1.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out currentTolerance))
                                            {
                                                currentTolerance = 0.5;
                                            }

                                            // The proposal is the next tenth above the current
                                            // value: 0.5 gives 0.6, 0.55 gives 0.6. The 1e-6 keeps
                                            // a value such as 0.3, whose tenfold comes out just
                                            // under 3, from rounding down to 0.3 again.
                                            double proposedTolerance = (Math.Floor(currentTolerance * 10 + 1e-6) + 1) / 10;
                                            // The message shows the current value, the optional
                                            // _regionInvalidInputContext detail and what each of
                                            // the three buttons does.
                                            string toleranceMessage = "Mevcut " + currentTolerance.ToString("0.###") + " m örnekleme/gruplama toleransı ile en az bir kesit geçerli kapalı alan oluşturamadı.\r\n\r\n"
                                                + (string.IsNullOrEmpty(_regionInvalidInputContext) ? string.Empty : "Kontrol: " + _regionInvalidInputContext + "\r\n\r\n")
                                                + "Evet: önerilen " + proposedTolerance.ToString("0.###") + " m değerini forma uygula.\r\nHayır: mevcut değeri koru; noktaları/ayarı kullanıcı olarak düzenle.\r\nİptal: işlemi sonlandır.";
                                            // The answer only decides whether the proposal is
                                            // written; Yes, No and Cancel all end the run below.
                                            DialogResult toleranceAnswer = MessageBox.Show(toleranceMessage, "Örnekleme Aralığı Uygun Değil", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                                            if (toleranceAnswer == DialogResult.Yes)
                                            {
                                                // Only Yes writes and saves the new value. Every
                                                // answer then shows the form and stops without
                                                // Commit, so nothing drawn in this run is kept.
                                                textBox1.Text = proposedTolerance.ToString("0.###", CultureInfo.InvariantCulture);
                                                SaveTunnelDwgSettings();
                                            }

                                            Show();
                                            TopMost = true;
                                            ed.WriteMessage("\nTünel kontrolü Region güvenlik kontrolünde durduruldu. Tolerans ayarı uygulanıp işlem yeniden başlatılabilir.\n");
                                            // Returning here also skips the remaining base-point
                                            // picks and every step after Commit.
                                            return;
                                        }

                                        // sy.vec2 is reset to a zero vector before the
                                        // mode-specific work.
                                        sy.vec2 = new Vector3d(0, 0, 0);
                                        // Mode 3 does no area work. It gathers the LWPOLYLINEs
                                        // from the definitions of the placed blocks and hands the
                                        // blocks to ProduceBlock.
                                        if (runerButton == 3)
                                        {
                                            // In mode 3 the placed references' definitions are
                                            // opened for write and their LWPOLYLINEs collected
                                            // into slpP before ProduceBlock runs.
                                            ProduceBlock produceBlock = new ProduceBlock();
                                            foreach (ObjectId blockRefId in boid)
                                            {
                                                BlockReference placedBlock = (BlockReference)strCOGO.GetObject(blockRefId, OpenMode.ForRead);
                                                BlockTableRecord placedDefinition = (BlockTableRecord)strCOGO.GetObject(placedBlock.BlockTableRecord, OpenMode.ForWrite);
                                                foreach (ObjectId entityId in placedDefinition)
                                                {
                                                    if (entityId.ObjectClass.DxfName == "LWPOLYLINE")
                                                    {
                                                        Polyline slopePolyline = (Polyline)strCOGO.GetObject(entityId, OpenMode.ForWrite);
                                                        slpP.Add(slopePolyline);
                                                    }
                                                }
                                            }
                                            // InsertOutlinesAsBlocks receives plAlim together with
                                            // the positions and ids of every reference placed.
                                            produceBlock.InsertOutlinesAsBlocks(plAlim, boidLoc, boid);
                                        }

                                        // The area difference is computed only when every region
                                        // was built.
                                        if (runerButton != 3 && !sy.actualRegionBuildFailed)
                                        {
                                            // CalculateSectionAreas also gets sy by ref.
                                            CalculateSectionAreas(ref sy);
                                        }
                                        else if (runerButton != 3 & sy.actualRegionBuildFailed)
                                        {
                                            ed.WriteMessage("\nBazı ölçü kesitleri geçerli kapalı alan oluşturamadığı için alan farkı hesabı yapılmadı. Yukarıdaki KM uyarılarını kontrol edin.\n");
                                        }
                                    }
                                    catch (Autodesk.Civil.CivilException e) { ed.WriteMessage($"\n{txt44} {e.Message}\n"); }
                                    catch (ObjectDisposedException e) { ed.WriteMessage($"\n{txt45} {e.Message}\n"); }

                                    // Another base point is asked for. An error in one pick is
                                    // written out and the loop goes on.
                                    AB1 = ed.GetPoint(Ab0);

                                }
                            }
                            catch (System.ArgumentException e)
                            {
                                // After this message execution goes on to Commit, so the part of
                                // the run drawn before the exception stays in the drawing.
                                ed.WriteMessage($"\n{e.Message}\n");
                            }

                        }

                        // The names are read before Commit, while the objects are still open in
                        // the transaction.
                        string selectedAlignmentName = current.alignment == null ? string.Empty : current.alignment.Name;
                        // Both names fall back to empty text when nothing was opened; in vertical
                        // mode current.alignment is null, so the alignment name is always empty
                        // there.
                        string selectedProfileName = profil == null ? string.Empty : profil.Name;
                        // Everything drawn is committed here. The preview and drawing-set steps
                        // below open their own transactions and must see these objects.
                        strCOGO.Commit();

                        // The preview cache is rebuilt only when regions were built, and saved
                        // only when it holds entries.
                        if (runerButton != 3 && !checkBox4.Checked && !_regionInvalidInputDetected)
                        {
                            // The preview cache is built in a new transaction after Commit, so it
                            // reads the committed section objects.
                            using (Transaction previewTr = AcadDoc.Database.TransactionManager.StartTransaction())
                            {
                                BuildSectionPreviewCache(previewTr);
                                previewTr.Commit();
                            }

                            // An empty cache is not saved; the stored cache was already deleted at
                            // the start of the run.
                            if (_sectionPreviewCache.Count > 0)
                            {
                                SaveSectionPreviewCache();
                            }
                        }

                        // The summary table is made in the area modes only; mode 3 reopens the
                        // form instead.
                        if (runerButton != 3)
                        {
                            if (blckName != "ekoneo")
                            {
                                CutFillVolumeTable tableT2 = new CutFillVolumeTable();

                                // Label points are reordered into ortKMs order through srt1. A
                                // station that appears twice maps to its first entry.
                                for (int i = 0; i < Math.Min(srt1.Count, ortKMs.Count); i++)
                                {
                                    // srt1 values were copied from ortKMs, so exact double
                                    // equality finds them, and AntetP, AntetP2, AntetP3 and Hght
                                    // end up in station order.
                                    AntetP.Add(tempP1A[srt1.IndexOf(ortKMs[i])]);
                                    AntetP2.Add(tempP2A[srt1.IndexOf(ortKMs[i])]);
                                    AntetP3.Add(tempP3A[srt1.IndexOf(ortKMs[i])]);
                                    Hght.Add(hght[srt1.IndexOf(ortKMs[i])]);
                                }

                                // The table receives the same precisions and colours used for the
                                // labels in the drawing.
                                tableT2.km = kmPrz;
                                tableT2.aln = arPrz;
                                tableT2.kot = kotPrz;
                                tableT2.hcm = hcmPrz;
                                tableT2.bilgiRenk = bilgiRenk;
                                tableT2.outARenk = outARenk;
                                tableT2.inARenk = inARenk;
                                // With checkBox4 on the region build was skipped, and the table is
                                // not created either.
                                if (!checkBox4.Checked)
                                {
                                    tableT2.CreateTable(ortKMs, actA, outA, inA, AntetP, AntetP2, AntetP3, Hght, desA);
                                }
                            }
                        }
                        else
                        {
                            // TunelTuru_FormOpened runs only in mode 3, after Commit.
                            TunelTuru_FormOpened();
                        }

                        // The drawing sets are recorded only when there is a frame for every
                        // station, since cerceve3d1 and cerceve3d2 are read by station index.
                        if (runerButton != 3 && ortKMs != null && ortKMs.Count > 0 && cerceve3d1 != null && cerceve3d1.Count >= ortKMs.Count)
                        {
                            try
                            {
                                // One description per station, built from loftedNameA and
                                // loftedNameB at the same index.
                                List<string> sectionLoftedDescriptions = new List<string>();
                                for (int descriptionIndex = 0; descriptionIndex < ortKMs.Count; descriptionIndex++)
                                {
                                    string loftedSectionDescription = string.Empty;
                                    // The description is the first block name, plus " -> " and the
                                    // second when a different second name exists. "A" and "B" give
                                    // "A -> B"; "A" and "a" give "A".
                                    if (descriptionIndex < loftedNameA.Count)
                                    {
                                        // A null name counts as empty.
                                        loftedSectionDescription = loftedNameA[descriptionIndex] ?? string.Empty;
                                    }

                                    if (descriptionIndex < loftedNameB.Count &&
                                        !string.IsNullOrWhiteSpace(loftedNameB[descriptionIndex]) &&
                                        !string.Equals(loftedSectionDescription, loftedNameB[descriptionIndex], StringComparison.OrdinalIgnoreCase))
                                    {
                                        // When the first name is blank only the second is used.
                                        loftedSectionDescription = string.IsNullOrWhiteSpace(loftedSectionDescription)
                                            ? loftedNameB[descriptionIndex]
                                            : loftedSectionDescription + " -> " + loftedNameB[descriptionIndex];
                                    }

                                    sectionLoftedDescriptions.Add(loftedSectionDescription);
                                }

                                double gridLabelHeight;
                                // Each size is parsed invariantly with a comma accepted.
                                // Unreadable or non-positive values fall back to a default. The
                                // gap alone may be 0.
                                if (!double.TryParse(textBox14.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gridLabelHeight) || gridLabelHeight <= 0)
                                {
                                    gridLabelHeight = 40.0;
                                }

                                double sectionLabelHeight;
                                // The same rule applies to each label size: invariant parse, comma
                                // accepted, fallback when the value is unreadable or not positive.
                                if (!double.TryParse(textBox10.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out sectionLabelHeight) || sectionLabelHeight <= 0)
                                {
                                    sectionLabelHeight = 0.25;
                                }

                                double infoLabelHeight;
                                if (!double.TryParse(textBox18.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out infoLabelHeight) || infoLabelHeight <= 0)
                                {
                                    infoLabelHeight = 0.15;
                                }

                                double gridTextHeight;
                                if (!double.TryParse(textBox19.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gridTextHeight) || gridTextHeight <= 0)
                                {
                                    gridTextHeight = 0.25;
                                }

                                double gridGapValue;
                                // A gap of 0 is accepted; only a negative or unreadable value
                                // falls back.
                                if (!double.TryParse(textBox2.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gridGapValue) || gridGapValue < 0)
                                {
                                    gridGapValue = 10.0;
                                }

                                // There is always at least one column. A row count of 0 is passed
                                // on as it is.
                                int sectionColumnCount = Math.Max(1, Convert.ToInt32(numericUpDownColumns.Value));
                                // NumericUpDown values are decimals, and Convert.ToInt32 rounds
                                // them to whole numbers.
                                int sectionRowCount = Math.Max(0, Convert.ToInt32(numericUpDownRows.Value));

                                // The capture gets the stations, both frame id lists, the
                                // descriptions, the names read before Commit, the label sizes, the
                                // grid layout and the outside and inside area region ids.
                                TunelKesitCizimKaydi.CaptureResult sectionDrawingCapture = TunelKesitCizimKaydi.CaptureCurrentDrawingSets(
                                    AcadDoc,
                                    ortKMs,
                                    cerceve3d1,
                                    cerceve3d2,
                                    sectionLoftedDescriptions,
                                    selectedAlignmentName,
                                    selectedProfileName,
                                    gridLabelHeight,
                                    sectionLabelHeight,
                                    infoLabelHeight,
                                    gridTextHeight,
                                    sectionColumnCount,
                                    sectionRowCount,
                                    gridGapValue,
                                    outsideAreaRegionIds,
                                    insideAreaRegionIds,
                                    ed);

                                // A null result or one with no run ids leaves the sections laid
                                // out as drawn.
                                if (sectionDrawingCapture != null && sectionDrawingCapture.RunIds.Count > 0)
                                {
                                    // The grid layout is applied to each recorded run under the
                                    // document lock still held here.
                                    foreach (string sectionRunId in sectionDrawingCapture.RunIds)
                                    {
                                        TunelKesitCizimKaydi.ApplyGridLayoutWithinCurrentLock(
                                            AcadDoc,
                                            sectionRunId,
                                            sectionColumnCount,
                                            sectionRowCount,
                                            gridGapValue,
                                            ed);
                                    }
                                }
                            }
                            catch (Exception captureEx)
                            {
                                // The capture runs after Commit, so a failure here only loses the
                                // drawing-set record; the drawn sections stay.
                                ed.WriteMessage($"\nTünel kesit çizim kayıt defteri oluşturulamadı: {captureEx.Message}\n");
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached only when blckName is null or empty; no lock or transaction is taken.
                ed.WriteMessage($"\n{txt46} \n");
            }
        }

        /// <summary>
        /// Returns true when the named block is defined in blocktable, first copying it in from a
        /// DWG of the same name found on the support path if needed. Any failure while finding,
        /// reading or inserting the file is caught, the name is written out with txt39 and txt40,
        /// and false is returned; NoktaListeleyici then ends the run without Commit.
        /// </summary>
        private bool LoadSectionBlock(BlockTable blocktable, string blockName)
        {
            // A block already defined is used as it is; its file is not read again.
            if (blocktable.Has(blockName))
            {
                return true;
            }

            try
            {
                // FindFile throws when no DWG of that name is on the search path, which the catch
                // turns into a false result.
                string path = HostApplicationServices.Current.FindFile(blockName + ".dwg", db, FindFileHint.Default);
                using (Database blkDb = new Database(false, true))
                {
                    // The file is opened read-only with sharing, so a copy open elsewhere can
                    // still be read.
                    blkDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                    // Insert adds the drawing as a block definition named blockName; the true
                    // argument leaves the side database intact until the using disposes it.
                    db.Insert(blockName, blkDb, true);
                }
            }
            catch
            {
                // Every failure in the load ends here, whatever its cause.
                ed.WriteMessage($"\n{txt39} '{blockName}' {txt40}");
                return false;
            }

            return true;
        }
    }
}
