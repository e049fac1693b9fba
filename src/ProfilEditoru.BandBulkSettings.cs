/*
 * Bulk-edits Civil 3D band styles and the label styles they reference, inside one document lock
 * and transaction. ProfileDataBandStillerineTopluAyarUygula writes band dimensions and title
 * height, then edits the text components of each referenced label style. A shared set makes sure
 * each label style is edited once per call. After that, per-component content, width factor and
 * color edits are applied. For section views, the button handler hides the form so the user can
 * pick a SectionView, then reads its top and bottom section data and section segment bands into
 * info rows, converting drawing units to millimeters and deriving row color, width factors and a
 * reference label style. It then opens a modeless editor form; that form later calls back to apply
 * options or to copy band properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

using System.IO.Compression;

using System.Linq;


namespace _valmeTia
{
    public partial class ProfilEditoru : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns three counters: band styles opened, label styles edited, and text components
        /// changed. Every write happens in one transaction, so either all edits reach the drawing
        /// at the commit or, if an exception escapes first, none of them do.
        /// </summary>
        private ApplyBandResult ProfileDataBandStillerineTopluAyarUygula(Document doc, ProfileBandBulkOptions options)
        {
            ApplyBandResult result = new ApplyBandResult();
            // Kept across all band styles in this call, so a label style shared by two bands is
            // edited and counted once. For example, two bands using the same major station label
            // style raise LabelStyleCount by 1, not 2.
            HashSet<ObjectId> updatedLabelStyles = new HashSet<ObjectId>();

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // --------------------------------------------------------------------
                // 1. DIŞ DÖNGÜ: Seçilen Band Stillerini tek tek gez.
                // --------------------------------------------------------------------
                foreach (ObjectId bandStyleId in options.SelectedBandStyleIds)
                {
                    // Null or invalid ids are skipped and nothing is counted for them.
                    if (bandStyleId.IsNull || !bandStyleId.IsValid) continue;

                    // The as-cast followed by continue means an id that opens as something other
                    // than a BandStyle is ignored instead of throwing.
                    BandStyle bandStyle = tr.GetObject(bandStyleId, OpenMode.ForWrite, false) as BandStyle;
                    if (bandStyle == null) continue;

                    // --------------------------------------------
                    // 2. EYLEMLER: Özelliklerin bandStyle objesine uygulanması
                    // --------------------------------------------
                    bandStyle.BandHeight = MillimeterToDrawingUnit(doc.Database, options.BandHeight);
                    // Like BandHeight above, each dimension is a millimeter value from options
                    // converted with MillimeterToDrawingUnit against this drawing's database.
                    bandStyle.TextBoxWidth = MillimeterToDrawingUnit(doc.Database, options.TextBoxWidth);
                    bandStyle.OffsetFromBand = MillimeterToDrawingUnit(doc.Database, options.OffsetFromBand);
                    // Band TextHeight reuses TitleTextHeight, the same number handed to the title
                    // label style below, so both stay in step.
                    bandStyle.TextHeight = MillimeterToDrawingUnit(doc.Database, options.TitleTextHeight);

                    // Bandın en üstündeki Title etiketinin boyu
                    int titleTextCount = BandBaslikEtiketStilineYaziBoyuUygula(
                        tr,
                        bandStyle.TitleTextLabelStyleId,
                        options.TitleTextHeight,
                        doc.Database);

                    // The title label style is counted in TextComponentCount but is not added to
                    // updatedLabelStyles or LabelStyleCount. If the same style also appears in the
                    // lists below, the inner loop edits it again and CriticalTextHeight is written
                    // last.
                    result.TextComponentCount += titleTextCount;

                    // Counted for every style that opened as a BandStyle, even if its label style
                    // list below ends up empty.
                    result.BandStyleCount++;

                    // --------------------------------------------------------------------
                    // 3. Band türüne göre işlenecek etiket stillerinin toplanması
                    // --------------------------------------------------------------------
                    List<ObjectId> labelStyleIds = new List<ObjectId>();

                    // ProfileDataBandStyle altı
                    ProfileDataBandStyle profileDataBandStyle = bandStyle as ProfileDataBandStyle;
                    // For profile data bands, only the label styles whose option flag is true are
                    // collected. The six flags are independent, so all false adds nothing from
                    // this branch.
                    if (profileDataBandStyle != null)
                    {
                        if (options.MajorStation) labelStyleIds.Add(profileDataBandStyle.MajorIncrementLabelStyleId);
                        if (options.MinorStation) labelStyleIds.Add(profileDataBandStyle.MinorIncrementLabelStyleId);
                        if (options.HorizontalGeometryPoint) labelStyleIds.Add(profileDataBandStyle.HGPLabelStyleId);
                        if (options.VerticalGeometryPoint) labelStyleIds.Add(profileDataBandStyle.VGPLabelStyleId);
                        if (options.StationEquation) labelStyleIds.Add(profileDataBandStyle.StationEquationLabelStyleId);
                        if (options.IncrementalDistance) labelStyleIds.Add(profileDataBandStyle.IncrementalDistanceLabelStyleId);
                    }

                    // HorizontalGeometryBandStyle altı
                    HorizontalGeometryBandStyle horizontalGeometryBandStyle = bandStyle as HorizontalGeometryBandStyle;
                    if (horizontalGeometryBandStyle != null)
                    {
                        // Geometry bands add all four of their label styles without consulting any
                        // option flag.
                        labelStyleIds.Add(horizontalGeometryBandStyle.TangentLabelStyleId);
                        labelStyleIds.Add(horizontalGeometryBandStyle.CurveLabelStyleId);
                        labelStyleIds.Add(horizontalGeometryBandStyle.SpiralLabelStyleId);
                        labelStyleIds.Add(horizontalGeometryBandStyle.PointOfIntersectionLabelStyleId);
                    }

                    // VerticalGeometryBandStyle altı
                    VerticalGeometryBandStyle verticalGeometryBandStyle = bandStyle as VerticalGeometryBandStyle;
                    if (verticalGeometryBandStyle != null)
                    {
                        labelStyleIds.Add(verticalGeometryBandStyle.UphillTangentLabelStyleId);
                        labelStyleIds.Add(verticalGeometryBandStyle.DownhillTangentLabelStyleId);
                        labelStyleIds.Add(verticalGeometryBandStyle.CrestCurveLabelStyleId);
                        labelStyleIds.Add(verticalGeometryBandStyle.SagCurveLabelStyleId);
                    }

                    // --------------------------------------------------------------------
                    // 4. İÇ DÖNGÜ: Eldeki tüm olası etiketleri teker teker işle.
                    // --------------------------------------------------------------------
                    foreach (ObjectId labelStyleId in labelStyleIds)
                    {
                        // A slot with no label style assigned gives a null id, which is skipped
                        // without counting.
                        if (labelStyleId.IsNull || !labelStyleId.IsValid) continue;

                        // Aynı stil ikinci kez geldiyse tekrar dokunma
                        if (updatedLabelStyles.Contains(labelStyleId)) continue;

                        // The return value is 0 when the id does not open as a LabelStyle or its
                        // components cannot be read. The id is still added to the set below, so
                        // such a style is not retried for later bands.
                        int criticalTextCount = KritikEtiketStilineAyarUygula(tr, labelStyleId, options, doc.Database);

                        updatedLabelStyles.Add(labelStyleId);
                        result.LabelStyleCount++;
                        result.TextComponentCount += criticalTextCount;
                    }
                }

                // Component edits run once, after all band styles, in the same transaction. They
                // are keyed by component id, not by band.
                result.TextComponentCount += ComponentIcerikleriniUygula(
                    tr,
                    options.ComponentContents,
                    options.ComponentColors,
                    options.ComponentWidthFactors);

                // Only reached when nothing threw; otherwise disposing the transaction discards
                // every edit made in this call.
                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Merges the keys of three optional dictionaries into one set and opens each component
        /// once for write. Applies content, then width factor on that content, then color. Returns
        /// how many components had at least one successful write.
        /// </summary>
        private int ComponentIcerikleriniUygula(
            Transaction tr,
            Dictionary<ObjectId, string> componentContents,
            Dictionary<ObjectId, Color> componentColors,
            Dictionary<ObjectId, double> componentWidthFactors)
        {
            bool hasContents = componentContents != null && componentContents.Count > 0;
            bool hasColors = componentColors != null && componentColors.Count > 0;
            bool hasWidthFactors = componentWidthFactors != null && componentWidthFactors.Count > 0;

            // When all three dictionaries are null or empty, returns 0 without touching the
            // database.
            if (!hasContents && !hasColors && !hasWidthFactors)
            {
                return 0;
            }

            // A set, so a component present in several dictionaries is opened and counted once.
            // For example, content for A plus colors for A and B gives {A, B}, so at most 2 are
            // counted.
            HashSet<ObjectId> componentIds = new HashSet<ObjectId>();

            if (hasContents)
            {
                foreach (ObjectId componentId in componentContents.Keys)
                {
                    componentIds.Add(componentId);
                }
            }

            if (hasColors)
            {
                foreach (ObjectId componentId in componentColors.Keys)
                {
                    componentIds.Add(componentId);
                }
            }

            if (hasWidthFactors)
            {
                foreach (ObjectId componentId in componentWidthFactors.Keys)
                {
                    componentIds.Add(componentId);
                }
            }

            int changedCount = 0;

            foreach (ObjectId componentId in componentIds)
            {
                // Ids merged from the form may be null or stale; those are skipped, as are ids
                // that do not open as text components.
                if (componentId.IsNull || !componentId.IsValid)
                {
                    continue;
                }

                LabelStyleTextComponent textComponent =
                    tr.GetObject(componentId, OpenMode.ForWrite, false) as LabelStyleTextComponent;

                if (textComponent == null)
                {
                    continue;
                }

                bool isChanged = false;
                string currentContent = null;
                bool contentShouldBeWritten = false;

                // Explicit content, with null mapped to an empty string, becomes the base for any
                // width factor change below.
                if (hasContents && componentContents.ContainsKey(componentId))
                {
                    currentContent = componentContents[componentId] ?? "";
                    contentShouldBeWritten = true;
                }

                // With both content "X" and a width factor given, ContentWidthFactorDegistir
                // receives "X" and its result is written once. With only a width factor, it
                // receives the component's current contents.
                if (hasWidthFactors && componentWidthFactors.ContainsKey(componentId))
                {
                    if (currentContent == null)
                    {
                        // A failed read of the current contents is treated as empty, so the width
                        // factor edit still goes ahead on "".
                        try
                        {
                            currentContent = textComponent.Text.Contents.Value ?? "";
                        }
                        catch
                        {
                            currentContent = "";
                        }
                    }

                    currentContent = ContentWidthFactorDegistir(
                        currentContent,
                        componentWidthFactors[componentId]);

                    contentShouldBeWritten = true;
                }

                // One write covers both explicit content and width factor changes. If it throws,
                // the content edit is lost silently, but the color step below can still mark the
                // component changed.
                if (contentShouldBeWritten)
                {
                    try
                    {
                        textComponent.Text.Contents.Value = currentContent ?? "";
                        isChanged = true;
                    }
                    catch
                    {
                        // Bu component içerik değişikliğini desteklemiyorsa atlanır.
                    }
                }

                // Only R, G and B of the System.Drawing color reach the AutoCAD true color; the
                // alpha channel is dropped.
                if (hasColors && componentColors.ContainsKey(componentId))
                {
                    try
                    {
                        Color selectedColor = componentColors[componentId];

                        textComponent.Text.Color.Value =
                            Autodesk.AutoCAD.Colors.Color.FromRgb(
                                selectedColor.R,
                                selectedColor.G,
                                selectedColor.B);

                        isChanged = true;
                    }
                    catch
                    {
                        // Bu component renk değişikliğini desteklemiyorsa atlanır.
                    }
                }

                // A component counts once even when both its content and its color changed.
                if (isChanged)
                {
                    changedCount++;
                }
            }

            return changedCount;
        }

        /// <summary>
        /// Sets every text component of the band's title label style to the given millimeter height
        /// and returns how many were set. Returns 0 for a null or invalid id, for an id that does
        /// not open as a LabelStyle, or when GetComponents throws or returns null.
        /// </summary>
        private int BandBaslikEtiketStilineYaziBoyuUygula(
            Transaction tr,
            ObjectId titleLabelStyleId,
            double titleTextHeightMillimeter,
            Database database)
        {
            if (titleLabelStyleId.IsNull || !titleLabelStyleId.IsValid)
                return 0;

            LabelStyle labelStyle =
                tr.GetObject(titleLabelStyleId, OpenMode.ForWrite, false) as LabelStyle;

            if (labelStyle == null)
                return 0;

            ObjectIdCollection componentIds;

            try
            {
                componentIds = labelStyle.GetComponents(LabelStyleComponentType.Text);
            }
            catch
            {
                return 0;
            }

            if (componentIds == null)
                return 0;

            // Converted once before the loop because every component gets the same height.
            double titleTextHeightDrawingUnit =
                MillimeterToDrawingUnit(database, titleTextHeightMillimeter);

            int count = 0;

            foreach (ObjectId componentId in componentIds)
            {
                // Components that do not open as LabelStyleTextComponent are skipped and not
                // counted.
                LabelStyleTextComponent textComponent =
                    tr.GetObject(componentId, OpenMode.ForWrite, false)
                    as LabelStyleTextComponent;

                if (textComponent == null)
                    continue;

                textComponent.Text.Height.Value = titleTextHeightDrawingUnit;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Applies the critical settings to each text component: height always, color only when
        /// ApplyCriticalColor is set, and font only when FontFamilyName is not blank. Unlike the
        /// title method, the id is not checked for null here; the caller filters it first.
        /// </summary>
        private int KritikEtiketStilineAyarUygula(
            Transaction tr,
            ObjectId labelStyleId,
            ProfileBandBulkOptions options,
            Database database)
        {
            LabelStyle labelStyle =
                tr.GetObject(labelStyleId, OpenMode.ForWrite, false) as LabelStyle;

            if (labelStyle == null)
                return 0;

            ObjectIdCollection componentIds;

            try
            {
                componentIds = labelStyle.GetComponents(LabelStyleComponentType.Text);
            }
            catch
            {
                return 0;
            }

            int count = 0;

            if (componentIds == null)
                return count;

            foreach (ObjectId componentId in componentIds)
            {
                LabelStyleTextComponent textComponent =
                    tr.GetObject(componentId, OpenMode.ForWrite, false) as LabelStyleTextComponent;

                if (textComponent == null)
                    continue;

                // Converted again for each component; the result is the same every time.
                textComponent.Text.Height.Value =
                    MillimeterToDrawingUnit(database, options.CriticalTextHeight);

                if (options.ApplyCriticalColor)
                {
                    Color selectedColor = options.CriticalTextColor;

                    textComponent.Text.Color.Value =
                        Autodesk.AutoCAD.Colors.Color.FromRgb(
                            selectedColor.R,
                            selectedColor.G,
                            selectedColor.B);
                }

                // The font is changed through the contents string, whose ContentFontunuDegistir
                // result is written back. A failure here is swallowed. Height and color already
                // written stay in place, and the component is still counted.
                if (!string.IsNullOrWhiteSpace(options.FontFamilyName))
                {
                    try
                    {
                        string currentContent = textComponent.Text.Contents.Value;
                        textComponent.Text.Contents.Value =
                            ContentFontunuDegistir(currentContent, options.FontFamilyName);
                    }
                    catch
                    {
                        // Bu component içeriği okunamıyor ya da değiştirilemiyorsa atlanır.
                    }
                }

                // Counted whenever the component opened as a text component, whether or not the
                // font step succeeded.
                count++;
            }

            return count;
        }

        /// <summary>
        /// Hides the form while the user picks a section view, then restores it. Reads the view's
        /// supported bands and opens the bulk editor with callbacks that capture this document and
        /// view.
        /// </summary>
        private void btnSectionBandTopluAyar_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (doc == null)
                return;

            Editor ed = doc.Editor;

            ObjectId sectionViewId = ObjectId.Null;

            // TopMost is saved and cleared, and the form is hidden, so the AutoCAD prompt and
            // drawing are reachable. The finally block restores the form even when the user
            // cancels, because the return inside try still runs it.
            bool oldTopMost = this.TopMost;

            try
            {
                this.TopMost = false;
                this.Hide();

                // Moves keyboard and mouse focus to the drawing so the GetEntity prompt receives
                // input.
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                PromptEntityOptions pOpt =
                    new PromptEntityOptions(
                        "\nBand stilleri düzenlenecek Section View / enkesit görünüşünü seçin: ");

                pOpt.SetRejectMessage("\nSeçilen nesne bir Civil 3D Section View değil.");
                // Only SectionView entities are accepted; picking anything else shows the reject
                // message and prompts again.
                pOpt.AddAllowedClass(typeof(SectionView), true);

                PromptEntityResult pRes = ed.GetEntity(pOpt);

                // On cancel or any non-OK status, sectionViewId stays Null; the finally block
                // still shows the form again, and the check after it stops the handler.
                if (pRes.Status != PromptStatus.OK)
                {
                    return;
                }

                sectionViewId = pRes.ObjectId;
            }
            finally
            {
                // Errors while showing, re-layering or activating the form are ignored, so
                // restoring the window never raises here.
                try
                {
                    this.Show();
                    this.TopMost = oldTopMost;
                    this.Activate();
                }
                catch
                {
                }
            }

            if (sectionViewId.IsNull || !sectionViewId.IsValid)
                return;

            List<ProfileDataBandStyleInfo> bandStyles;

            try
            {
                // Any read error, including a view that will not open, is reported in a message
                // box and ends the handler.
                bandStyles = SectionViewBandStilleriniOku(doc, sectionViewId);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    "Section View / enkesit band stilleri okunamadı." +
                    Environment.NewLine +
                    Environment.NewLine +
                    ex.Message,
                    "Enkesit Bandlarını Toplu Ayarla",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            // Only section data and section segment bands are listed, so a view with only other
            // band types stops here with an information message.
            if (bandStyles.Count == 0)
            {
                MessageBox.Show(
                    "Seçilen Section View içinde desteklenen Section Data / Section Segment bandı bulunamadı.",
                    "Enkesit Bandlarını Toplu Ayarla",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            List<string> windowsFonts = WindowsFontAileleriniOku();

            // Called by the editor form each time the user applies. It returns a status string
            // instead of throwing: a validation message, a timestamped summary, or "HATA: "
            // followed by the exception message. Regen runs only after a successful apply, so the
            // drawing shows the new styles.
            Func<ProfileBandBulkOptions, string> applyCallback =
                delegate (ProfileBandBulkOptions options)
                {
                    if (options == null || options.SelectedBandStyleIds.Count == 0)
                    {
                        return "Uygulanacak en az bir band satırı seçilmelidir.";
                    }

                    try
                    {
                        ApplyBandResult result =
                            SectionDataBandStillerineTopluAyarUygula(doc, options);

                        ed.Regen();

                        // For example, 2 band styles, 5 label styles and 12 components at 14:03:07
                        // gives "14:03:07  Uygulandı: 2 band stili, 5 etiket stili, 12 yazı
                        // bileşeni." Invariant culture keeps the digits and time format
                        // independent of the system locale.
                        return
                            DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                            "  Uygulandı: " +
                            result.BandStyleCount.ToString(CultureInfo.InvariantCulture) +
                            " band stili, " +
                            result.LabelStyleCount.ToString(CultureInfo.InvariantCulture) +
                            " etiket stili, " +
                            result.TextComponentCount.ToString(CultureInfo.InvariantCulture) +
                            " yazı bileşeni.";
                    }
                    catch (System.Exception ex)
                    {
                        return "HATA: " + ex.Message;
                    }
                };

            // Captures the document and the picked section view. The form's boolean goes straight
            // to SectionBandOzellikleriniAktar, and that method's string result is returned to the
            // form.
            Func<bool, string> sectionBandCopyCallback =
                delegate (bool allSectionViews)
                {
                    return SectionBandOzellikleriniAktar(doc, sectionViewId, allSectionViews);
                };

            ProfileBandBulkEditorForm editorForm =
                new ProfileBandBulkEditorForm(bandStyles, windowsFonts, applyCallback, sectionBandCopyCallback, true);

            editorForm.TopMost = false;
            editorForm.ShowInTaskbar = false;

            // Shown modeless with an AutoCAD owner window, so this handler returns at once while
            // the editor stays open and runs its callbacks later.
            AutoCadModelessWindowOwner autoCadOwner = new AutoCadModelessWindowOwner();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(autoCadOwner, editorForm);

            editorForm.BringToFront();
            editorForm.Activate();
        }

        /// <summary>
        /// Opens the section view for read under a lock and transaction and collects top bands
        /// first, then bottom bands, each in collection order. Throws InvalidOperationException
        /// when the id does not open as a SectionView; the click handler catches it.
        /// </summary>
        private List<ProfileDataBandStyleInfo> SectionViewBandStilleriniOku(
            Document doc,
            ObjectId sectionViewId)
        {
            List<ProfileDataBandStyleInfo> result =
                new List<ProfileDataBandStyleInfo>();

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                SectionView sectionView =
                    tr.GetObject(sectionViewId, OpenMode.ForRead, false) as SectionView;

                if (sectionView == null)
                {
                    throw new InvalidOperationException("Seçilen Section View açılamadı.");
                }

                SectionBandSatirlariniEkle(
                    tr,
                    doc.Database,
                    sectionView.Bands.GetTopBandItems(),
                    "Üst",
                    result);

                SectionBandSatirlariniEkle(
                    tr,
                    doc.Database,
                    sectionView.Bands.GetBottomBandItems(),
                    "Alt",
                    result);

                // Nothing was opened for write, so committing changes nothing in the drawing.
                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Builds one info row per band item whose style is a SectionDataBandStyle or
        /// SectionSegmentBandStyle. BandIndex is the item's position in its own collection,
        /// counting skipped items, so indexes can have gaps. For example, items [profile band,
        /// section data band] give one row with BandIndex 1.
        /// </summary>
        private void SectionBandSatirlariniEkle(
            Transaction tr,
            Database database,
            SectionViewBandItemCollection items,
            string locationText,
            List<ProfileDataBandStyleInfo> result)
        {
            if (items == null || result == null)
            {
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                SectionViewBandItem item = items[i];

                if (item == null)
                {
                    continue;
                }

                ObjectId bandStyleId = item.BandStyleId;

                if (bandStyleId.IsNull || !bandStyleId.IsValid)
                {
                    continue;
                }

                BandStyle style = tr.GetObject(bandStyleId, OpenMode.ForRead, false) as BandStyle;

                if (style == null)
                {
                    continue;
                }

                bool isSectionBandStyle =
                    style is SectionDataBandStyle ||
                    style is SectionSegmentBandStyle;

                if (!isSectionBandStyle)
                {
                    continue;
                }

                ProfileDataBandStyleInfo info = new ProfileDataBandStyleInfo();

                info.Id = bandStyleId;
                info.Name = style.Name;
                info.BandType = style.BandType;
                info.Location = item.Location;

                info.LocationText = locationText;
                info.BandIndex = i;

                // Drawing units are converted back to millimeters for display, mirroring the
                // conversion done when writing.
                info.BandHeight =
                    DrawingUnitToMillimeter(database, style.BandHeight);

                info.TextBoxWidth =
                    DrawingUnitToMillimeter(database, style.TextBoxWidth);

                info.OffsetFromBand =
                    DrawingUnitToMillimeter(database, style.OffsetFromBand);

                info.TitleTextHeight =
                    DrawingUnitToMillimeter(database, style.TextHeight);

                double criticalTextHeight;
                Color criticalTextColor;
                string fontFamilyName;

                // When the title label style's sample settings can be read and the height is above
                // 1e-9, that height replaces the band style's TextHeight as TitleTextHeight. Zero
                // or negative heights count as missing. The color and font read here are not used.
                if (KritikEtiketOrnekAyariniOku(
                    tr,
                    style.TitleTextLabelStyleId,
                    out criticalTextHeight,
                    out criticalTextColor,
                    out fontFamilyName))
                {
                    if (criticalTextHeight > 0.000000001)
                    {
                        info.TitleTextHeight =
                            DrawingUnitToMillimeter(database, criticalTextHeight);
                    }
                }

                // These are defaults for SectionBandSatiriGorselDegerleriniTamamla to overwrite
                // where it can read values. Critical height has a floor of 0.01 mm, so a title
                // height of 0 gives 0.01.
                info.FontFamilyName = "";

                info.CriticalTextHeight = Math.Max(0.01, info.TitleTextHeight);
                info.CriticalTextColor = Color.Yellow;

                info.RowComponentColor = Color.White;
                info.RowColorIsUniform = false;

                info.RowColorChanged = false;

                // Section View bandında mevcut tüm component içerikleri okunur.
                // Başlık, "Band Başlığı" grubundaki ilk component'tir.
                // Diğer tüm component içerikleri ise ortak satır içeriği olarak gösterilir.
                SectionBandinTumComponentleriniEkle(tr, style, info);

                // Must run after the components are collected, because it derives row color, width
                // factors and the title width factor from info.Components and
                // TitleTextComponentId.
                SectionBandSatiriGorselDegerleriniTamamla(tr, database, style, info);

                result.Add(info);
            }
        }

        /// <summary>
        /// Rebuilds info.Components from scratch. The title label style's components come first
        /// under the "Band Başlığı" group, then the groups for the band's type. Finally, the first
        /// component in the title group is picked as the title component.
        /// </summary>
        private void SectionBandinTumComponentleriniEkle(
            Transaction tr,
            BandStyle style,
            ProfileDataBandStyleInfo info)
        {
            if (style == null || info == null)
            {
                return;
            }

            info.Components.Clear();

            LabelStyleComponentleriniEkle(
                tr,
                style.TitleTextLabelStyleId,
                "Band Başlığı",
                info.Components);

            SectionDataBandStyle sectionDataStyle = style as SectionDataBandStyle;

            if (sectionDataStyle != null)
            {
                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.MajorIncrementLabelStyleId,
                    "Major Increment",
                    info.Components);

                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.MinorIncrementLabelStyleId,
                    "Minor Increment",
                    info.Components);

                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.CenterlineLabelStyleId,
                    "Centerline",
                    info.Components);

                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.GradeBreaksLabelStyleId,
                    "Grade Breaks",
                    info.Components);

                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.SampleLineVerticesLabelStyleId,
                    "Sample Line Vertices",
                    info.Components);

                LabelStyleComponentleriniEkle(
                    tr,
                    sectionDataStyle.IncrementalDistanceLabelStyleId,
                    "Incremental Distance",
                    info.Components);
            }

            SectionSegmentBandStyle sectionSegmentStyle = style as SectionSegmentBandStyle;

            if (sectionSegmentStyle != null)
            {
                LabelStyleComponentleriniEkle(
                    tr,
                    sectionSegmentStyle.SegmentsLabelStyleId,
                    "Segment Labels",
                    info.Components);
            }

            // Reset first, so a band without a title component ends with a Null id and empty
            // content.
            info.TitleTextComponentId = ObjectId.Null;
            info.TitleTextContent = "";

            foreach (BandComponentContentInfo component in info.Components)
            {
                if (component == null)
                {
                    continue;
                }

                // The group is matched by name, case-insensitively in the current culture; it must
                // equal the literal used when the title components were added.
                if (string.Equals(
                    component.GroupName,
                    "Band Başlığı",
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    info.TitleTextComponentId = component.ComponentId;
                    info.TitleTextContent = component.Contents ?? "";
                    break;
                }
            }
        }

        /// <summary>
        /// Fills the row-level display values from the components already collected and from a
        /// reference critical label style. Each value keeps its earlier default when nothing can be
        /// read.
        /// </summary>
        private void SectionBandSatiriGorselDegerleriniTamamla(
            Transaction tr,
            Database database,
            BandStyle style,
            ProfileDataBandStyleInfo info)
        {
            if (info == null)
                return;

            // Bandın tüm componentlerinden ortak renk kararı verilir.
            if (info.Components.Count > 0)
            {
                // Uniformity is checked with ToArgb, so alpha differences count. For example,
                // colors [Red, Red, Blue] give RowComponentColor Red and RowColorIsUniform false.
                // An empty list keeps the white, non-uniform defaults.
                Color firstColor = info.Components[0].ComponentColor;
                bool isUniform = true;

                foreach (BandComponentContentInfo item in info.Components)
                {
                    if (item == null) continue;

                    if (item.ComponentColor.ToArgb() != firstColor.ToArgb())
                    {
                        isUniform = false;
                        break;
                    }
                }

                info.RowComponentColor = firstColor;
                info.RowColorIsUniform = isUniform;
            }

            // Band Başlığı: başlık component'i, Band Satır İçeriği: diğer componentlerin ilki.
            info.TitleWidthFactor = 1.0;
            // Both width factors default to 1.0. They stay at 1.0 when no title component exists,
            // or when only the title component exists, in the case of the row factor.
            info.TitleWidthFactorChanged = false;

            info.RowWidthFactor = 1.0;
            info.RowWidthFactorChanged = false;

            bool rowWidthFactorTaken = false;

            foreach (BandComponentContentInfo item in info.Components)
            {
                if (item == null) continue;

                // The title component supplies TitleWidthFactor. The first other component
                // supplies RowWidthFactor, and later components are not consulted.
                if (item.ComponentId == info.TitleTextComponentId)
                {
                    info.TitleWidthFactor =
                        ContentWidthFactorOku(item.Contents);
                    continue;
                }

                if (!rowWidthFactorTaken)
                {
                    info.RowWidthFactor =
                        ContentWidthFactorOku(item.Contents);

                    rowWidthFactorTaken = true;
                }
            }

            // Kritik stil kutularında görünen yazı boyu, renk ve font ayrı okunur.
            ObjectId referenceCriticalLabelStyleId =
                IlkGecerliEnkesitEtiketStiliniAl(style);

            // The reference id may be ObjectId.Null when the band has no valid label style slot.
            double criticalTextHeight;
            Color criticalTextColor;
            string fontFamilyName;

            if (KritikEtiketOrnekAyariniOku(
                tr,
                referenceCriticalLabelStyleId,
                out criticalTextHeight,
                out criticalTextColor,
                out fontFamilyName))
            {
                // Height is taken only when it is positive. Color is taken whenever the read
                // succeeds. A blank font keeps the empty default.
                if (criticalTextHeight > 0.000000001)
                {
                    info.CriticalTextHeight =
                        DrawingUnitToMillimeter(database, criticalTextHeight);
                }

                info.CriticalTextColor = criticalTextColor;

                if (!string.IsNullOrWhiteSpace(fontFamilyName))
                {
                    info.FontFamilyName = fontFamilyName;
                }
            }
        }

        /// <summary>
        /// Returns the first non-null, valid id in a fixed order: the section data band's six label
        /// styles, in the same order used for component groups, then the segment label style.
        /// Returns ObjectId.Null when none qualifies or when the style is neither band type, null
        /// included.
        /// </summary>
        private ObjectId IlkGecerliEnkesitEtiketStiliniAl(BandStyle style)
        {
            List<ObjectId> candidates = new List<ObjectId>();

            SectionDataBandStyle sectionDataStyle = style as SectionDataBandStyle;

            if (sectionDataStyle != null)
            {
                candidates.Add(sectionDataStyle.MajorIncrementLabelStyleId);
                candidates.Add(sectionDataStyle.MinorIncrementLabelStyleId);
                candidates.Add(sectionDataStyle.CenterlineLabelStyleId);
                candidates.Add(sectionDataStyle.GradeBreaksLabelStyleId);
                candidates.Add(sectionDataStyle.SampleLineVerticesLabelStyleId);
                candidates.Add(sectionDataStyle.IncrementalDistanceLabelStyleId);
            }

            SectionSegmentBandStyle sectionSegmentStyle = style as SectionSegmentBandStyle;

            if (sectionSegmentStyle != null)
            {
                candidates.Add(sectionSegmentStyle.SegmentsLabelStyleId);
            }

            foreach (ObjectId id in candidates)
            {
                if (!id.IsNull && id.IsValid)
                {
                    return id;
                }
            }

            return ObjectId.Null;
        }
    }
}
