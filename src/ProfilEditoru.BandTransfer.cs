/*
 * Copies Civil 3D profile view band style settings from one profile view to other profile views.
 * ProfileViewDataBandStilleriniOku reads a view's top bands, then its bottom bands, into one info
 * record per band. Only bands whose style is a profile data, horizontal geometry or vertical
 * geometry band style get a record. Each record holds band sizes converted to millimetres and the
 * text height, color, font and width factor taken from label style text components and their MText
 * contents. ProfileBandOzellikleriniAktar reads the source once, picks the targets and passes each
 * target to TekProfileVieweBandOzellikleriniAktar, which pairs bands and components and writes the
 * values back. Every read or write opens its own document lock and transaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Color = System.Drawing.Color;
using Label = System.Windows.Forms.Label;
using LineWeight = Autodesk.AutoCAD.DatabaseServices.LineWeight;
using ListBox = System.Windows.Forms.ListBox;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using TabControl = System.Windows.Forms.TabControl;
using TabPage = System.Windows.Forms.TabPage;
using TextBox = System.Windows.Forms.TextBox;
using Image = System.Drawing.Image;
using Math = System.Math;
namespace _valmeTia
{
    public partial class ProfilEditoru : Form { private List<ProfileDataBandStyleInfo> ProfileViewDataBandStilleriniOku(Document doc, ObjectId profileViewId) { List<ProfileDataBandStyleInfo> result = new List<ProfileDataBandStyleInfo>(); using (doc.LockDocument()) { using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction()) { ProfileView view = tr.GetObject(profileViewId, OpenMode.ForRead, false) as ProfileView; if (view == null) throw new InvalidOperationException("Seçilen Profile View açılamadı."); BandSatirlariniEkle(tr, doc.Database, view.Bands.GetTopBandItems(), "Üst", result); BandSatirlariniEkle(tr, doc.Database, view.Bands.GetBottomBandItems(), "Alt", result); tr.Commit(); } } return result; } private void BandSatirlariniEkle(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database database, ProfileViewBandItemCollection items, string locationText, List<ProfileDataBandStyleInfo> result) { if (items == null || result == null) return; for (int i = 0; i < items.Count; i++) { ProfileViewBandItem item = items[i]; if (item == null) continue; ObjectId styleId = item.BandStyleId; if (styleId.IsNull || !styleId.IsValid) continue; BandStyle style = tr.GetObject(styleId, OpenMode.ForRead, false) as BandStyle; if (style == null) continue; bool bandStyleDestekleniyor = style is ProfileDataBandStyle || style is HorizontalGeometryBandStyle || style is VerticalGeometryBandStyle; if (!bandStyleDestekleniyor) continue; ProfileDataBandStyleInfo info = new ProfileDataBandStyleInfo(); info.Id = styleId; info.Name = style.Name; info.BandType = style.BandType; info.Location = item.Location; info.LocationText = locationText; info.BandIndex = i; info.BandHeight = DrawingUnitToMillimeter(database, style.BandHeight); info.TextBoxWidth = DrawingUnitToMillimeter(database, style.TextBoxWidth); info.OffsetFromBand = DrawingUnitToMillimeter(database, style.OffsetFromBand); info.TitleTextHeight = DrawingUnitToMillimeter(database, style.TextHeight); double oneriTextHeight; Color oneriColor; string oneriFontFamily; if (KritikEtiketOrnekAyariniOku(tr, style.TitleTextLabelStyleId, out oneriTextHeight, out oneriColor, out oneriFontFamily)) { if (oneriTextHeight > 0.000000001) info.TitleTextHeight = DrawingUnitToMillimeter(database, oneriTextHeight); } info.FontFamilyName = ""; info.CriticalTextHeight = Math.Max(0.01, info.TitleTextHeight); info.CriticalTextColor = Color.Yellow; info.RowComponentColor = Color.White; info.RowColorIsUniform = false; info.RowColorChanged = false; BandinTumComponentleriniEkle(tr, style, info); if (info.Components.Count > 0) { Color ilk = info.Components[0].ComponentColor; bool hepsiAyni = true; foreach (BandComponentContentInfo item2 in info.Components) { if (item2.ComponentColor.ToArgb() != ilk.ToArgb()) { hepsiAyni = false; break; } } info.RowComponentColor = ilk; info.RowColorIsUniform = hepsiAyni; } info.TitleWidthFactor = 1.0; info.TitleWidthFactorChanged = false; info.RowWidthFactor = 1.0; info.RowWidthFactorChanged = false; bool rowWidthBulundu = false; foreach (BandComponentContentInfo component in info.Components) { if (component == null) continue; if (component.ComponentId == info.TitleTextComponentId) { info.TitleWidthFactor = ContentWidthFactorOku(component.Contents); } else if (!rowWidthBulundu) { info.RowWidthFactor = ContentWidthFactorOku(component.Contents); rowWidthBulundu = true; } } ObjectId labelStyleId = IlkGecerliKritikEtiketStiliniAl(style); double textHeight; Color color; string fontFamilyName; if (KritikEtiketOrnekAyariniOku(tr, labelStyleId, out textHeight, out color, out fontFamilyName)) { if (textHeight > 0.000000001) info.CriticalTextHeight = DrawingUnitToMillimeter(database, textHeight); info.CriticalTextColor = color; if (!string.IsNullOrWhiteSpace(fontFamilyName)) info.FontFamilyName = fontFamilyName; } result.Add(info); } }
        /// <summary>
        /// Adds the style id of each band item to the set, skipping null or invalid ids. Because
        /// the set is a HashSet, a style used by several bands is stored once. Null collection or
        /// set arguments make the call a no-op.
        /// </summary>
        private void BandStyleIdleriniTopla(ProfileViewBandItemCollection items, HashSet<ObjectId> styleIds) { if (items == null || styleIds == null) return; for (int i = 0; i < items.Count; i++) { ObjectId id = items[i].BandStyleId; if (!id.IsNull && id.IsValid) styleIds.Add(id); } }
        /// <summary>
        /// Picks the label style used for the "critical" text sample by checking candidates in a
        /// fixed priority order and returning the first non-null, valid id. For a profile data
        /// band, the major increment label style wins over minor increment, then HGP, VGP, station
        /// equation and incremental distance. Geometry bands use their own ordered lists. A style
        /// of any other type, or one with no usable ids, returns ObjectId.Null, which the reader
        /// below rejects.
        /// </summary>
        private ObjectId IlkGecerliKritikEtiketStiliniAl(BandStyle style) { List<ObjectId> ids = new List<ObjectId>(); ProfileDataBandStyle profile = style as ProfileDataBandStyle; if (profile != null) { ids.Add(profile.MajorIncrementLabelStyleId); ids.Add(profile.MinorIncrementLabelStyleId); ids.Add(profile.HGPLabelStyleId); ids.Add(profile.VGPLabelStyleId); ids.Add(profile.StationEquationLabelStyleId); ids.Add(profile.IncrementalDistanceLabelStyleId); } HorizontalGeometryBandStyle hor = style as HorizontalGeometryBandStyle; if (hor != null) { ids.Add(hor.TangentLabelStyleId); ids.Add(hor.CurveLabelStyleId); ids.Add(hor.SpiralLabelStyleId); ids.Add(hor.PointOfIntersectionLabelStyleId); } VerticalGeometryBandStyle ver = style as VerticalGeometryBandStyle; if (ver != null) { ids.Add(ver.UphillTangentLabelStyleId); ids.Add(ver.DownhillTangentLabelStyleId); ids.Add(ver.CrestCurveLabelStyleId); ids.Add(ver.SagCurveLabelStyleId); } foreach (ObjectId id in ids) if (!id.IsNull && id.IsValid) return id; return ObjectId.Null; }
        /// <summary>
        /// Reads text settings from the first text component of a label style. The out values are
        /// reset first (height 0, yellow, empty font), so callers see these defaults whenever false
        /// is returned. Once a text component is found the method returns true even if any of the
        /// height, color or contents reads throws. Each read is in its own try block, so such a
        /// failure just leaves that default in place. The height is the raw drawing-unit value; the
        /// caller converts it.
        /// </summary>
        private bool KritikEtiketOrnekAyariniOku(Autodesk.AutoCAD.DatabaseServices.Transaction tr, ObjectId labelStyleId, out double textHeight, out Color color, out string fontFamilyName) { textHeight = 0.0; color = Color.Yellow; fontFamilyName = ""; if (labelStyleId.IsNull || !labelStyleId.IsValid) return false; LabelStyle style = tr.GetObject(labelStyleId, OpenMode.ForRead, false) as LabelStyle; if (style == null) return false; Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection ids; try { ids = style.GetComponents(LabelStyleComponentType.Text); } catch { return false; } if (ids == null || ids.Count == 0) return false; Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent text = tr.GetObject(ids[0], OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent; if (text == null) return false; try { textHeight = text.Text.Height.Value; } catch { } try { Autodesk.AutoCAD.Colors.Color acColor = text.Text.Color.Value; if (acColor != null) color = acColor.ColorValue; } catch { } try { string contents = text.Text.Contents.Value; fontFamilyName = FontAilesiniContenttenOku(contents); } catch { } return true; }
        /// <summary>
        /// Extracts the MText width-factor code (\W value;) from the contents, accepting a comma as
        /// decimal separator. Only the first occurrence counts. For example, "{\W0.8;ABC}" gives
        /// 0.8 and "\W1,25;" gives 1.25. Empty contents, no match, an unparseable value or a value
        /// of zero or less all give 1.0.
        /// </summary>
        private double ContentWidthFactorOku(string contents) { if (string.IsNullOrWhiteSpace(contents)) return 1.0; try { Match m = System.Text.RegularExpressions.Regex.Match(contents, @"\\W([-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+));", RegexOptions.IgnoreCase); if (m.Success && m.Groups.Count > 1) { string value = m.Groups[1].Value.Replace(',', '.'); double parsed; if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed > 0.0) return parsed; } } catch { } return 1.0; }
        /// <summary>
        /// Writes a single width-factor code into MText contents. Zero, negative, NaN or infinite
        /// factors return the contents unchanged, or "" for null. The factor is printed with at
        /// most three decimals in invariant culture, so 1.23456 becomes \W1.235;. Every existing \W
        /// code is removed first, so repeated calls do not pile codes up. The new code then goes
        /// right after a leading "{", or the whole text is wrapped in braces. For example, "ABC"
        /// with 0.9 becomes "{\W0.9;ABC}".
        /// </summary>
        private string ContentWidthFactorDegistir(string contents, double widthFactor) { if (widthFactor <= 0.0 || double.IsNaN(widthFactor) || double.IsInfinity(widthFactor)) return contents ?? ""; string source = contents ?? ""; string factorText = widthFactor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); string widthCommand = "\\W" + factorText + ";"; try { source = System.Text.RegularExpressions.Regex.Replace(source, @"\\W[-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+);", "", RegexOptions.IgnoreCase); } catch { } if (source.StartsWith("{", StringComparison.Ordinal)) return "{" + widthCommand + source.Substring(1); return "{" + widthCommand + source + "}"; }
        /// <summary>
        /// Returns the font name from the first MText font code, taking the characters after \f up
        /// to the next |, ;, { or }. For example, "\fArial|b0|i0;" yields "Arial". IgnoreCase means
        /// an uppercase \F code is matched as well. Returns "" when nothing matches or the contents
        /// are blank.
        /// </summary>
        private string FontAilesiniContenttenOku(string contents) { if (string.IsNullOrWhiteSpace(contents)) return ""; try { Match m = System.Text.RegularExpressions.Regex.Match(contents, @"\\f([^|;{}]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase); if (m.Success && m.Groups.Count > 1) return m.Groups[1].Value.Trim(); } catch { } return ""; }
        private string FontAilesiniTemizle(string fontFamilyName)
        {
            // Blank or null names become "", which ContentFontunuDegistir treats as "leave
            // contents alone".
            if (string.IsNullOrWhiteSpace(fontFamilyName)) return "";
            // Strips the characters that delimit MText codes (backslash, semicolon and braces), so
            // the name cannot end the font code early or open a new group when inserted.
            return fontFamilyName.Replace("\\", "").Replace(";", "").Replace("{", "").Replace("}", "").Trim();
        }
        /// <summary>
        /// Replaces the font of MText contents with the given family, keeping the rest of the text.
        /// </summary>
        private string ContentFontunuDegistir(string contents, string fontFamilyName)
        {
            string temizAile = FontAilesiniTemizle(fontFamilyName);
            // If nothing usable remains after cleaning, the contents are returned as they are
            // rather than given an empty font code.
            if (string.IsNullOrWhiteSpace(temizAile)) return contents ?? "";
            string source = contents ?? "";
            // The font code carries fixed bold, italic, charset and pitch flags after the family
            // name, so any such flags on the replaced codes are overwritten too.
            string yeniFont = "\\f" + temizAile + "|b0|i0|c0|p34;";
            try
            {
                // This pattern spans the | flags up to the closing semicolon, so a whole existing
                // code such as \fArial|b1|i0|c0|p34; is matched and replaced.
                MatchCollection mevcutFontlar = System.Text.RegularExpressions.Regex.Matches(source, @"\\f[^;{}]*;", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (mevcutFontlar.Count > 0)
                    return System.Text.RegularExpressions.Regex.Replace(source, @"\\f[^;{}]*;", yeniFont, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }
            // Without an existing font code, the text is wrapped in a brace group so the font
            // applies only inside these contents.
            return "{" + yeniFont + source + "}";
        }
        /// <summary>
        /// Collects the ids of all profile views in model space. Each entity is opened for read and
        /// tested by type; profile views in paper space or inside blocks are not found. A null
        /// document gives an empty list.
        /// </summary>
        private List<Autodesk.AutoCAD.DatabaseServices.ObjectId> TumProfileViewIdleriniAl(Document doc)
        {
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            if (doc == null) return ids;
            using (doc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = tr.GetObject(doc.Database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.BlockTable;
                    if (bt == null) return ids;
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    if (ms == null) return ids;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        Autodesk.Civil.DatabaseServices.ProfileView pv = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.ProfileView;
                        if (pv != null) ids.Add(id);
                    }
                    tr.Commit();
                }
            }
            return ids;
        }

        /// <summary>
        /// Finds the target band that a source band should be copied to, in two passes. The first
        /// pass requires the same location, band index and band type. The second pass drops the
        /// index condition. Matched indexes are recorded in usedTargetIndexes, so one target band
        /// receives at most one source band. For example, a bottom profile data band at index 2
        /// goes to the target's bottom profile data band at index 2 if one exists and is free.
        /// Otherwise it goes to the first unused bottom band of that type. Returns null when
        /// neither pass finds one.
        /// </summary>
        private ProfileDataBandStyleInfo AktarimIcinEslesenBandBul(List<ProfileDataBandStyleInfo> targetBands, ProfileDataBandStyleInfo sourceBand, HashSet<int> usedTargetIndexes)
        {
            if (targetBands == null || sourceBand == null) return null;
            for (int i = 0; i < targetBands.Count; i++)
            {
                if (usedTargetIndexes != null && usedTargetIndexes.Contains(i)) continue;
                ProfileDataBandStyleInfo candidate = targetBands[i];
                if (candidate.Location == sourceBand.Location &&
                    candidate.BandIndex == sourceBand.BandIndex &&
                    candidate.BandType == sourceBand.BandType)
                {
                    if (usedTargetIndexes != null) usedTargetIndexes.Add(i);
                    return candidate;
                }
            }
            for (int i = 0; i < targetBands.Count; i++)
            {
                if (usedTargetIndexes != null && usedTargetIndexes.Contains(i)) continue;
                ProfileDataBandStyleInfo candidate = targetBands[i];
                if (candidate.Location == sourceBand.Location && candidate.BandType == sourceBand.BandType)
                {
                    if (usedTargetIndexes != null) usedTargetIndexes.Add(i);
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the source component that holds the same position within its group name as the
        /// target component. Group names are compared case-insensitively. For example, with
        /// targetGroupIndex 1 it skips the first source component whose group name matches and
        /// returns the second. It returns null if the source has fewer components in that group.
        /// </summary>
        private BandComponentContentInfo AktarimIcinEslesenComponentBul(List<BandComponentContentInfo> sourceComponents, BandComponentContentInfo targetComponent, int targetGroupIndex)
        {
            if (sourceComponents == null || targetComponent == null) return null;
            int currentGroupIndex = 0;
            foreach (BandComponentContentInfo candidate in sourceComponents)
            {
                if (!string.Equals(candidate.GroupName, targetComponent.GroupName, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (currentGroupIndex == targetGroupIndex) return candidate;
                currentGroupIndex++;
            }
            return null;
        }

        /// <summary>
        /// Copies the source band settings onto one target profile view and reports how many source
        /// bands found a target and how many did not.
        /// </summary>
        private void TekProfileVieweBandOzellikleriniAktar(Document doc, List<ProfileDataBandStyleInfo> sourceBands, ObjectId targetProfileViewId, out int matchedBandCount, out int skippedBandCount)
        {
            matchedBandCount = 0;
            skippedBandCount = 0;
            // The target bands are read first, in their own lock and committed transaction, before
            // the write transaction below is opened.
            List<ProfileDataBandStyleInfo> targetBands = ProfileViewDataBandStilleriniOku(doc, targetProfileViewId);
            HashSet<int> usedTargetIndexes = new HashSet<int>();
            using (doc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ProfileDataBandStyleInfo source in sourceBands)
                    {
                        ProfileDataBandStyleInfo target = AktarimIcinEslesenBandBul(targetBands, source, usedTargetIndexes);
                        if (target == null || target.Id.IsNull || !target.Id.IsValid)
                        {
                            skippedBandCount++;
                            continue;
                        }

                        // The write goes to the band style object itself, so every band that
                        // references this style sees the change.
                        BandStyle targetStyle = tr.GetObject(target.Id, OpenMode.ForWrite, false) as BandStyle;
                        if (targetStyle == null)
                        {
                            skippedBandCount++;
                            continue;
                        }

                        // Record values are in millimetres and are converted back to drawing
                        // units. The title text height of the record is written as the style's
                        // text height.
                        targetStyle.BandHeight = MillimeterToDrawingUnit(doc.Database, source.BandHeight);
                        targetStyle.TextBoxWidth = MillimeterToDrawingUnit(doc.Database, source.TextBoxWidth);
                        targetStyle.OffsetFromBand = MillimeterToDrawingUnit(doc.Database, source.OffsetFromBand);
                        targetStyle.TextHeight = MillimeterToDrawingUnit(doc.Database, source.TitleTextHeight);

                        // Counts components seen per group name in the target band, giving each
                        // target component its position within its group for
                        // AktarimIcinEslesenComponentBul.
                        Dictionary<string, int> targetGroupCounts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

                        foreach (BandComponentContentInfo targetComponent in target.Components)
                        {
                            if (targetComponent == null || targetComponent.ComponentId.IsNull || !targetComponent.ComponentId.IsValid) continue;

                            int groupIndex = 0;
                            if (targetGroupCounts.ContainsKey(targetComponent.GroupName ?? "")) groupIndex = targetGroupCounts[targetComponent.GroupName ?? ""];

                            BandComponentContentInfo sourceComponent = AktarimIcinEslesenComponentBul(source.Components, targetComponent, groupIndex);
                            // The counter is advanced before the null check, so a target component
                            // without a source partner still uses up its position. Later
                            // components in the same group then stay aligned with the source ones.
                            targetGroupCounts[targetComponent.GroupName ?? ""] = groupIndex + 1;
                            if (sourceComponent == null) continue;

                            Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent text = tr.GetObject(targetComponent.ComponentId, OpenMode.ForWrite, false) as Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent;
                            if (text == null) continue;

                            // Each of contents, height and color is set in its own try block, so a
                            // failure on one property does not stop the others from being applied.
                            try { text.Text.Contents.Value = sourceComponent.Contents ?? ""; } catch { }
                            try
                            {
                                // Height is copied only when the source height is positive;
                                // otherwise the target keeps its own height.
                                if (sourceComponent.TextHeightDrawing > 0.000000001) text.Text.Height.Value = sourceComponent.TextHeightDrawing;
                            }
                            catch { }
                            try
                            {
                                Color c = sourceComponent.ComponentColor;
                                // Only the RGB channels are passed on; the alpha of the source
                                // color is not part of the AutoCAD color built here.
                                text.Text.Color.Value = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
                            }
                            catch { }
                        }
                        // The band counts as matched once its style was opened, whether or not any
                        // of its components found a source partner.
                        matchedBandCount++;
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Runs a whole transfer and returns a status text for display instead of throwing.
        /// Failures before any target is processed come back as messages that start with "HATA:".
        /// </summary>
        private string ProfileBandOzellikleriniAktar(Document doc, ObjectId sourceProfileViewId, bool allProfileViews)
        {
            if (doc == null || sourceProfileViewId.IsNull || !sourceProfileViewId.IsValid) return "HATA: Kaynak Profile View bulunamadı.";
            List<ProfileDataBandStyleInfo> sourceBands;
            try { sourceBands = ProfileViewDataBandStilleriniOku(doc, sourceProfileViewId); }
            catch (Exception ex) { return "HATA: Kaynak Profile View okunamadı. " + ex.Message; }
            // A source with no supported bands stops the run here, before any target is chosen or
            // changed.
            if (sourceBands.Count == 0) return "HATA: Kaynak Profile View içinde aktarılacak band bulunamadı.";

            List<ObjectId> targetProfileViews = new List<ObjectId>();
            if (allProfileViews)
            {
                // In all-views mode every model-space profile view except the source itself
                // becomes a target.
                foreach (ObjectId id in TumProfileViewIdleriniAl(doc)) if (id != sourceProfileViewId) targetProfileViews.Add(id);
            }
            else
            {
                try
                {
                    // Focus moves from the form to the drawing window so the entity prompt that
                    // follows can receive picks.
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                    PromptEntityOptions peo = new PromptEntityOptions("\nBand özelliklerinin aktarılacağı Profile View'i seçin: ");
                    peo.SetRejectMessage("\nSeçilen nesne bir Profile View değil.");
                    // The second argument is true, so only objects of exactly the ProfileView
                    // class can be picked.
                    peo.AddAllowedClass(typeof(ProfileView), true);
                    PromptEntityResult per = doc.Editor.GetEntity(peo);
                    if (per.Status != PromptStatus.OK) return "Aktarım iptal edildi.";
                    // Choosing the source as target is refused here, matching the exclusion in
                    // all-views mode.
                    if (per.ObjectId == sourceProfileViewId) return "HATA: Kaynak Profile View hedef olarak seçilemez.";
                    targetProfileViews.Add(per.ObjectId);
                }
                catch (Exception ex) { return "HATA: Hedef Profile View seçilemedi. " + ex.Message; }
            }
            // Reached in all-views mode when the drawing holds no profile view besides the source.
            if (targetProfileViews.Count == 0) return "Aktarılacak başka Profile View bulunamadı.";

            int successCount = 0;
            int totalMatched = 0;
            int totalSkipped = 0;
            foreach (ObjectId targetId in targetProfileViews)
            {
                // Each target runs in its own try block: a failed target is logged to the command
                // line and left out of successCount, and the remaining targets are still
                // processed.
                try
                {
                    int matched;
                    int skipped;
                    TekProfileVieweBandOzellikleriniAktar(doc, sourceBands, targetId, out matched, out skipped);
                    successCount++;
                    totalMatched += matched;
                    totalSkipped += skipped;
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage("\n[PROFILBAND AKTAR] Hedef Profile View: " + targetId.ToString() + " | " + ex.Message + "\n");
                }
            }
            // A regen redraws the drawing so the changed band styles show without a manual regen.
            doc.Editor.Regen();
            // Counts are printed in invariant culture. The part about unmatched bands is added
            // only when at least one band was skipped, so a full match ends with "band eşleşti.".
            return successCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Profile View'e aktarıldı. " + totalMatched.ToString(System.Globalization.CultureInfo.InvariantCulture) + " band eşleşti" + (totalSkipped > 0 ? ", " + totalSkipped.ToString(System.Globalization.CultureInfo.InvariantCulture) + " band eşleşmedi." : ".");
        }
        /// <summary>
        /// Returns the names of the installed Windows font families, without duplicates and sorted
        /// without regard to case. If enumeration throws, the names gathered so far are still
        /// sorted and returned, possibly an empty list. The font collection is disposed in the
        /// finally block on both paths.
        /// </summary>
        private List<string> WindowsFontAileleriniOku()
        {
            List<string> result = new List<string>();
            System.Drawing.Text.InstalledFontCollection fonts = null;
            try
            {
                fonts = new System.Drawing.Text.InstalledFontCollection();
                foreach (System.Drawing.FontFamily family in fonts.Families)
                {
                    if (family == null || string.IsNullOrWhiteSpace(family.Name)) continue;
                    // Contains on the list is an exact, case-sensitive check, so names differing
                    // only in case are both kept.
                    if (!result.Contains(family.Name)) result.Add(family.Name);
                }
            }
            catch { }
            finally
            {
                if (fonts != null) { try { fonts.Dispose(); } catch { } }
            }
            result.Sort(StringComparer.CurrentCultureIgnoreCase);
            return result;
        }
    }
}
