/*
 * Nested helper types for the profile editor form. Two dialogs collect choices through WinForms
 * controls. LokalObjectChoiceForm returns one ObjectId picked from a list.
 * ProfilLokalEkstremOptionsForm checks its inputs and builds a LokalEkstremOptions object for
 * labelling local low and high points. The remaining classes are plain data holders for band style
 * editing and for merging selected profiles. ProfileViewExtrapolator converts drawing coordinates
 * to station and elevation for a Profile View. It uses the view's own lookup inside the view and a
 * calibrated linear model outside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CivilApp = Autodesk.Civil.ApplicationServices.CivilApplication;
using CivilDoc = Autodesk.Civil.ApplicationServices.CivilDocument;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;
using AlignmentProfile = Autodesk.Civil.DatabaseServices.Profile;
using ProfileView = Autodesk.Civil.DatabaseServices.ProfileView;

namespace _valmeTia
{
    public partial class ProfilEditoru : Form
    {
        #region Lokal dip/tepe etiketleri
        /// <summary>
        /// Wraps the AutoCAD main window handle so it can be passed as a dialog owner. Any
        /// exception while reading the handle returns IntPtr.Zero instead of propagating.
        /// </summary>
        private sealed class LokalCadWindowOwner : IWin32Window
        {
            public IntPtr Handle { get { try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { return IntPtr.Zero; } } }
        }

        /// <summary>
        /// A modal picker over LokalNamedObjectId items. The dialog result becomes OK only through
        /// AcceptSelection, so a cancelled or closed dialog leaves SelectedId at its default.
        /// </summary>
        private sealed class LokalObjectChoiceForm : Form
        {
            private readonly ListBox list;
            /// <summary>
            /// Set only when an item was actually selected and accepted. Callers should check for
            /// DialogResult.OK before reading it.
            /// </summary>
            public ObjectId SelectedId { get; private set; }

            public LokalObjectChoiceForm(string title, string prompt, List<LokalNamedObjectId> items)
            {
                Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(470, 330);
                Label lbl = new Label(); lbl.Text = prompt; lbl.Location = new Point(14, 14); lbl.Size = new Size(440, 24); Controls.Add(lbl);
                // The first item is preselected, so pressing Enter accepts immediately. A
                // double-click accepts the clicked item the same way the SEÇ button does.
                list = new ListBox(); list.Location = new Point(14, 42); list.Size = new Size(440, 230); foreach (LokalNamedObjectId item in items) list.Items.Add(item); if (list.Items.Count > 0) list.SelectedIndex = 0; list.DoubleClick += (s, e) => AcceptSelection(); Controls.Add(list);
                Button ok = new Button(); ok.Text = "SEÇ"; ok.Location = new Point(270, 286); ok.Size = new Size(88, 30); ok.Click += (s, e) => AcceptSelection(); Controls.Add(ok);
                // Because this button has a DialogResult, it closes the modal dialog without
                // running AcceptSelection.
                Button cancel = new Button(); cancel.Text = "İPTAL"; cancel.Location = new Point(366, 286); cancel.Size = new Size(88, 30); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
                AcceptButton = ok; CancelButton = cancel;
            }

            private void AcceptSelection()
            {
                LokalNamedObjectId selected = list.SelectedItem as LokalNamedObjectId;
                // An empty list has no selected item, so SEÇ and Enter do nothing and the dialog
                // stays open until cancelled.
                if (selected == null) return;
                SelectedId = selected.Id; DialogResult = DialogResult.OK; Close();
            }
        }

        private sealed partial class ProfilLokalEkstremOptionsForm : Form
        {
            /// <summary>
            /// The table-profile option is enabled and checked only when a table profile is
            /// available. Otherwise the screen option starts checked, so exactly one source is
            /// always chosen.
            /// </summary>
            public ProfilLokalEkstremOptionsForm(List<LokalNamedObjectId> labelStyles, List<LokalNamedObjectId> markerStyles, bool tableProfileAvailable, string selectedProfileName)
            {
                Text = "Lokal Dip / Tepe Etiketleri"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(560, 390);
                Label lbl1 = NewLabel("Profil kaynağı:", 18, 18, 145); Controls.Add(lbl1);
                // Both radio buttons are added to the same Controls collection, which makes them
                // mutually exclusive.
                rbTable = new RadioButton(); rbTable.Location = new Point(165, 16); rbTable.Size = new Size(370, 24); rbTable.Text = tableProfileAvailable ? "Profil listesindeki seçili profil: " + selectedProfileName : "Profil listesindeki seçili profil yok"; rbTable.Enabled = tableProfileAvailable; rbTable.Checked = tableProfileAvailable; Controls.Add(rbTable);
                rbScreen = new RadioButton(); rbScreen.Location = new Point(165, 43); rbScreen.Size = new Size(330, 24); rbScreen.Text = "Ekrandan profil / Profile View seç"; rbScreen.Checked = !tableProfileAvailable; Controls.Add(rbScreen);

                Label lblWhat = NewLabel("Etiketlenecek:", 18, 82, 145); Controls.Add(lblWhat);
                chkMin = new CheckBox(); chkMin.Location = new Point(165, 80); chkMin.Size = new Size(175, 24); chkMin.Text = "Lokal minimum (dip)"; chkMin.Checked = true; Controls.Add(chkMin);
                chkMax = new CheckBox(); chkMax.Location = new Point(350, 80); chkMax.Size = new Size(180, 24); chkMax.Text = "Lokal maksimum (tepe)"; chkMax.Checked = true; Controls.Add(chkMax);

                Label lbl2 = NewLabel("Station/Elevation stili:", 18, 120, 145); Controls.Add(lbl2);
                // The style combo boxes use DropDownList, so only listed styles can be chosen.
                // FindPreferredIndex returns -1 when the list is empty, which leaves the combo
                // with no selection.
                cmbLabelStyle = NewCombo(165, 116, 370); foreach (LokalNamedObjectId labelStyle in labelStyles) cmbLabelStyle.Items.Add(labelStyle); cmbLabelStyle.SelectedIndex = FindPreferredIndex(cmbLabelStyle, "Standard", "Standart"); Controls.Add(cmbLabelStyle);
                Label lbl3 = NewLabel("Marker stili:", 18, 156, 145); Controls.Add(lbl3);
                cmbMarkerStyle = NewCombo(165, 152, 370); foreach (LokalNamedObjectId markerStyle in markerStyles) cmbMarkerStyle.Items.Add(markerStyle); cmbMarkerStyle.SelectedIndex = FindPreferredIndex(cmbMarkerStyle, "Standard", "Standart"); Controls.Add(cmbMarkerStyle);

                Label lbl4 = NewLabel("Tarama aralığı (m):", 18, 198, 145); Controls.Add(lbl4);
                // Default values: 0.50 m sampling, 0.001 % flat-grade tolerance and 0.50 m minimum
                // flat length. BtnOk_Click re-reads all of them as text.
                txtSample = NewTextBox("0.50", 165, 194, 110); Controls.Add(txtSample);
                Label lbl5 = NewLabel("Düz eğim toleransı (%):", 292, 198, 165); Controls.Add(lbl5);
                txtGradeTolerance = NewTextBox("0.001", 458, 194, 77); Controls.Add(txtGradeTolerance);
                Label lbl6 = NewLabel("Düz bölge min. uzunluğu (m):", 18, 234, 190); Controls.Add(lbl6);
                txtMinFlatLength = NewTextBox("0.50", 214, 230, 90); Controls.Add(txtMinFlatLength);

                Label info = NewLabel("Düz bir dip/tepe tespit edilirse başlangıç + orta + bitiş noktalarına 3 etiket;\ntekil bir ekstrem tespit edilirse ekstrem noktasına 1 etiket yerleştirilir.", 18, 275, 517);
                info.Height = 48; info.BorderStyle = BorderStyle.FixedSingle; info.Padding = new Padding(7, 5, 7, 5); Controls.Add(info);

                // btnOk has no DialogResult of its own, so a failed check in BtnOk_Click keeps the
                // form open. Only a full pass sets OK and closes it.
                btnOk = new Button(); btnOk.Location = new Point(330, 340); btnOk.Size = new Size(100, 32); btnOk.Text = "UYGULA"; btnOk.Click += BtnOk_Click; Controls.Add(btnOk);
                btnCancel = new Button(); btnCancel.Location = new Point(438, 340); btnCancel.Size = new Size(97, 32); btnCancel.Text = "İPTAL"; btnCancel.DialogResult = DialogResult.Cancel; Controls.Add(btnCancel);
                AcceptButton = btnOk; CancelButton = btnCancel;
            }

            /// <summary>
            /// Checks run in a fixed order: at least one extremum type, then sample interval, grade
            /// tolerance, minimum flat length and both styles. The first failure shows a message
            /// and returns without setting Options.
            /// </summary>
            private void BtnOk_Click(object sender, EventArgs e)
            {
                if (!chkMin.Checked && !chkMax.Checked) { MessageBox.Show(this, "Minimum ve/veya maksimum seçeneklerinden en az birini işaretleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                double sampleInterval;
                // TryReadPositive accepts any value above zero, so a separate lower bound is
                // needed. For example, "0.04" parses as positive but is rejected by the 0.05
                // minimum.
                if (!TryReadPositive(txtSample.Text, out sampleInterval) || sampleInterval < 0.05) { MessageBox.Show(this, "Tarama aralığı 0.05 m veya daha büyük olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                double gradeTolerance;
                // Zero is a valid tolerance because TryReadNonNegative allows values of 0 or more.
                // The minimum flat length below must be strictly positive.
                if (!TryReadNonNegative(txtGradeTolerance.Text, out gradeTolerance)) { MessageBox.Show(this, "Düz eğim toleransı geçerli bir yüzde değeri olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                double minimumFlatLength;
                if (!TryReadPositive(txtMinFlatLength.Text, out minimumFlatLength)) { MessageBox.Show(this, "Minimum düz bölge uzunluğu pozitif bir değer olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                LokalNamedObjectId labelStyle = cmbLabelStyle.SelectedItem as LokalNamedObjectId;
                LokalNamedObjectId markerStyle = cmbMarkerStyle.SelectedItem as LokalNamedObjectId;
                // This catches empty style lists, where FindPreferredIndex left the combo box with
                // no selection.
                if (labelStyle == null || markerStyle == null) { MessageBox.Show(this, "Etiket ve marker stilini seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Options is assigned only after every check has passed. The table option counts
                // only if rbTable is checked, and rbTable can only be checked when a table profile
                // was available.
                Options = new LokalEkstremOptions { UseTableProfile = rbTable.Checked, LabelMinimums = chkMin.Checked, LabelMaximums = chkMax.Checked, SampleInterval = sampleInterval, FlatGradeTolerancePercent = gradeTolerance, MinimumFlatLength = minimumFlatLength, LabelStyleId = labelStyle.Id, MarkerStyleId = markerStyle.Id };
                DialogResult = DialogResult.OK; Close();
            }

            private static Label NewLabel(string text, int x, int y, int width) { Label label = new Label(); label.Text = text; label.Location = new Point(x, y); label.Size = new Size(width, 24); label.TextAlign = ContentAlignment.MiddleLeft; return label; }
            private static ComboBox NewCombo(int x, int y, int width) { ComboBox combo = new ComboBox(); combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.Location = new Point(x, y); combo.Size = new Size(width, 24); return combo; }
            private static TextBox NewTextBox(string text, int x, int y, int width) { TextBox textBox = new TextBox(); textBox.Text = text; textBox.Location = new Point(x, y); textBox.Size = new Size(width, 24); return textBox; }
            /// <summary>
            /// The outer loop walks the names, so an earlier preferred name wins even if a later
            /// name appears higher in the list. With "Standard" and "Standart", a list containing
            /// only "standart" returns that item's index because the match ignores case. With
            /// neither name present the result is 0, and for an empty combo it is -1.
            /// </summary>
            private static int FindPreferredIndex(ComboBox combo, params string[] names) { for (int n = 0; n < names.Length; n++) for (int i = 0; i < combo.Items.Count; i++) if (string.Equals(Convert.ToString(combo.Items[i]), names[n], StringComparison.CurrentCultureIgnoreCase)) return i; return combo.Items.Count > 0 ? 0 : -1; }
            private static bool TryReadPositive(string text, out double value) { if (!TryReadDouble(text, out value)) return false; return value > 0.0; }
            private static bool TryReadNonNegative(string text, out double value) { if (!TryReadDouble(text, out value)) return false; return value >= 0.0; }
            /// <summary>
            /// The current culture is tried first, then the invariant culture. NumberStyles.Float
            /// allows no thousands separators. In a culture whose decimal separator is a comma,
            /// "0,50" parses as 0.5 directly. "0.50" fails there and then parses as 0.5 under the
            /// invariant culture.
            /// </summary>
            private static bool TryReadDouble(string text, out double value) { if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true; return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value); }
        }

        #endregion Lokal dip/tepe etiketleri

        #region Bant stil yöneticisi

        /// <summary>
        /// Holds one text component of a band label style: its ids, its contents, its drawing text
        /// height and its colour. ColorChanged marks an edited colour. ToString gives the "group |
        /// component" text shown in list controls.
        /// </summary>
        internal sealed class BandComponentContentInfo
        {
            public ObjectId LabelStyleId;
            public ObjectId ComponentId;
            public string GroupName;
            public string LabelStyleName;
            public string ComponentName;
            public string Contents;
            public double TextHeightDrawing;
            public Color ComponentColor;
            public bool ColorChanged;
            public override string ToString() { return GroupName + " | " + ComponentName; }
        }

        /// <summary>
        /// A snapshot of one band style with its layout values, title text, row colour,
        /// width-factor settings and text components. The *Changed flags sit next to the values
        /// they mark.
        /// </summary>
        internal sealed class ProfileDataBandStyleInfo
        {
            public ObjectId Id;
            public string Name;
            public Autodesk.Civil.BandType BandType;
            public Autodesk.Civil.BandLocationType Location;
            public int BandIndex;
            public string LocationText;
            public double BandHeight;
            public double TextBoxWidth;
            public double OffsetFromBand;
            public double TitleTextHeight;
            public string FontFamilyName;
            public ObjectId TitleTextComponentId;
            public string TitleTextContent;
            public Color RowComponentColor;
            public bool RowColorIsUniform;
            public bool RowColorChanged;
            public double TitleWidthFactor;
            public bool TitleWidthFactorChanged;
            public double RowWidthFactor;
            public bool RowWidthFactorChanged;
            public double CriticalTextHeight;
            public Color CriticalTextColor;
            public List<BandComponentContentInfo> Components = new List<BandComponentContentInfo>();
            public override string ToString()
            {
                // Only ProfileData, HorzGeometry and VertGeometry get Turkish display names. Any
                // other band type shows its enum name.
                string typeName = BandType == Autodesk.Civil.BandType.ProfileData ? "Profil Verisi" :
                    BandType == Autodesk.Civil.BandType.HorzGeometry ? "Yatay Geometri" :
                    BandType == Autodesk.Civil.BandType.VertGeometry ? "Düşey Geometri" : BandType.ToString();
                // BandIndex is zero-based but shown one-based. For example, a LocationText of
                // "Üst", index 0 and a ProfileData style named "A" displays as "Üst #1 | Profil
                // Verisi | A".
                return LocationText + " #" + (BandIndex + 1).ToString(CultureInfo.InvariantCulture) + " | " + typeName + " | " + Name;
            }
        }

        /// <summary>
        /// Bulk edit settings for the band styles listed in SelectedBandStyleIds. Per-component
        /// contents, colours and width factors are held in dictionaries keyed by component
        /// ObjectId.
        /// </summary>
        internal sealed class ProfileBandBulkOptions
        {
            public List<ObjectId> SelectedBandStyleIds = new List<ObjectId>();
            public double BandHeight;
            public double TextBoxWidth;
            public double OffsetFromBand;
            public double TitleTextHeight;
            public double CriticalTextHeight;
            public string FontFamilyName;
            public Dictionary<ObjectId, string> ComponentContents = new Dictionary<ObjectId, string>();
            public Dictionary<ObjectId, Color> ComponentColors = new Dictionary<ObjectId, Color>();
            public Dictionary<ObjectId, double> ComponentWidthFactors = new Dictionary<ObjectId, double>();
            public Color CriticalTextColor;
            public bool ApplyCriticalColor;
            public bool MajorStation;
            public bool MinorStation;
            public bool HorizontalGeometryPoint;
            public bool VerticalGeometryPoint;
            public bool StationEquation;
            public bool IncrementalDistance;
        }

        /// <summary>
        /// Counters for band styles, label styles and text components.
        /// </summary>
        private sealed class ApplyBandResult
        {
            public int BandStyleCount;
            public int LabelStyleCount;
            public int TextComponentCount;
        }

        internal sealed class ProfileChoiceItem
        {
            public ObjectId Id;
            public string Name;
            /// <summary>
            /// A null Name shows as an empty string instead of failing inside list controls.
            /// </summary>
            public override string ToString() { return Name ?? ""; }
        }
        #endregion

        #region Seçili profilleri birleştir

        /// <summary>
        /// One segment of a profile, either a tangent or a curve. It carries both its drawing-space
        /// end points and its station/elevation end points. CurveStationLength and
        /// CreatedTangentEntityId hold extra per-segment values.
        /// </summary>
        private sealed class ProfilePrimitive
        {
            public bool IsCurve;
            public Point2d ScreenStart;
            public Point2d ScreenEnd;
            public double StartStation;
            public double StartElevation;
            public double EndStation;
            public double EndElevation;
            public double CurveStationLength;
            public uint CreatedTangentEntityId;

            /// <summary>
            /// Swaps the ends only when the segment runs backwards in station. The screen points,
            /// stations and elevations are swapped together, so each end keeps its own values. For
            /// example, stations 120 → 80 become 80 → 120 with the elevations and screen points
            /// swapped to match. Equal stations and the other fields are left unchanged.
            /// </summary>
            public void NormalizeByStation()
            {
                if (EndStation >= StartStation) return;
                Point2d screen = ScreenStart;
                ScreenStart = ScreenEnd;
                ScreenEnd = screen;

                double station = StartStation;
                StartStation = EndStation;
                EndStation = station;

                double elevation = StartElevation;
                StartElevation = EndElevation;
                EndElevation = elevation;
            }

            /// <summary>
            /// Station is placed on X and elevation on Y, which differs from the drawing
            /// coordinates in ScreenStart and ScreenEnd.
            /// </summary>
            public Point2d StationElevationStart { get { return new Point2d(StartStation, StartElevation); } }
            public Point2d StationElevationEnd { get { return new Point2d(EndStation, EndElevation); } }
        }

        /// <summary>
        /// Records a view's station and elevation range together with its location.
        /// StationX/StationY and ElevationX/ElevationY receive the calibrated drawing-space vectors
        /// for one unit of station and one unit of elevation via CopyBasis.
        /// </summary>
        private sealed class ProfileGeometryViewFrame
        {
            public double StationStart;
            public double StationEnd;
            public double BaseElevation;
            public double PreviousElevationSpan;
            public double OriginalElevationMin;
            public bool WasDegenerate;
            public Point3d ViewLocation;
            public double StationX;
            public double StationY;
            public double ElevationX;
            public double ElevationY;
        }

        /// <summary>
        /// Maps drawing XY to station and elevation for one Profile View. Inside the view the
        /// view's own lookup is used. Outside it, a linear model is built once from three sample
        /// points. elevationShift is added to the elevation on both paths.
        /// </summary>
        private sealed class ProfileViewExtrapolator
        {
            private readonly ProfileView view;
            private readonly double elevationShift;
            private bool calibrated;
            private Point2d referenceXY;
            private double referenceStation;
            private double referenceElevation;
            private double stationVX;
            private double stationVY;
            private double elevationVX;
            private double elevationVY;
            private double determinant;

            public ProfileViewExtrapolator(ProfileView view, double elevationShift)
            {
                this.view = view;
                this.elevationShift = elevationShift;
            }

            /// <summary>
            /// Calibration runs once and the result is reused. If Calibrate throws, calibrated
            /// stays false, so the next call tries again.
            /// </summary>
            public void EnsureCalibrated() { if (!calibrated) Calibrate(); }

            /// <summary>
            /// Reading the basis can throw through Calibrate, for example for a split Profile View.
            /// </summary>
            public void CopyBasis(ProfileGeometryViewFrame frame)
            {
                EnsureCalibrated();
                frame.StationX = stationVX;
                frame.StationY = stationVY;
                frame.ElevationX = elevationVX;
                frame.ElevationY = elevationVY;
            }

            /// <summary>
            /// station and elevation are ref parameters because FindStationAndElevationAtXY writes
            /// into them. The fallback path overwrites them completely.
            /// </summary>
            public void Convert(Point2d xy, ref double station, ref double elevation)
            {
                if (view.FindStationAndElevationAtXY(xy.X, xy.Y, ref station, ref elevation))
                {
                    elevation += elevationShift;
                    return;
                }

                if (!calibrated) Calibrate();
                double dx = xy.X - referenceXY.X;
                double dy = xy.Y - referenceXY.Y;
                // This solves d = station·S + elevation·E for the offset d by Cramer's rule. For
                // example, with S = (1, 0) and E = (0, 10) the determinant is 10. The offset (5,
                // 20) then gives station +5 and elevation +2 relative to the reference point.
                station = referenceStation + (dx * elevationVY - dy * elevationVX) / determinant;
                elevation = referenceElevation + elevationShift + (stationVX * dy - stationVY * dx) / determinant;
                // Non-finite results throw instead of returning unusable coordinates.
                if (double.IsNaN(station) || double.IsInfinity(station) || double.IsNaN(elevation) || double.IsInfinity(elevation))
                    throw new InvalidOperationException("Profil geometrisi için geçerli kilometre/kot hesaplanamadı.");
            }

            private void Calibrate()
            {
                // Split Profile Views are refused before any sampling. Drawing-space elevation
                // there does not follow one linear mapping.
                if (view.SplitProfileView)
                    throw new InvalidOperationException("Bölünmüş (Split) Profile View'da görünüm dışındaki geometrinin kot dönüşümü belirsiz. Lütfen bölünmemiş bir Profile View seçin.");

                double stationRange = view.StationEnd - view.StationStart;
                double elevationRange = view.ElevationMax - view.ElevationMin;
                if (stationRange <= 1e-8 || elevationRange <= 1e-8)
                    throw new InvalidOperationException("Profile View'un KM veya kot aralığı sıfır. Görünümün yatay ve düşey aralıklarını kontrol edin.");

                // Sample points at 25 % and 75 % of each range stay well inside the view, so
                // FindXYAtStationAndElevation is expected to succeed.
                double s0 = view.StationStart + stationRange * 0.25;
                double s1 = view.StationStart + stationRange * 0.75;
                double e0 = view.ElevationMin + elevationRange * 0.25;
                double e1 = view.ElevationMin + elevationRange * 0.75;
                Point2d p00 = GetInsideXY(s0, e0);
                Point2d p10 = GetInsideXY(s1, e0);
                Point2d p01 = GetInsideXY(s0, e1);
                referenceXY = p00;
                referenceStation = s0;
                referenceElevation = e0;
                // Each difference is divided by its station or elevation step, which gives the
                // drawing displacement per unit. For example, a 50 m station step spanning 50
                // drawing units gives stationVX = 1.
                stationVX = (p10.X - p00.X) / (s1 - s0);
                stationVY = (p10.Y - p00.Y) / (s1 - s0);
                elevationVX = (p01.X - p00.X) / (e1 - e0);
                elevationVY = (p01.Y - p00.Y) / (e1 - e0);
                determinant = stationVX * elevationVY - stationVY * elevationVX;
                double magnitude = Math.Sqrt((stationVX * stationVX + stationVY * stationVY) * (elevationVX * elevationVX + elevationVY * elevationVY));
                // The determinant is compared against the product of the vector lengths. This
                // tests the angle between the axes and does not depend on drawing scale.
                // Near-parallel axes are rejected because the inverse would be unstable.
                if (magnitude == 0.0 || Math.Abs(determinant) <= magnitude * 1e-12)
                    throw new InvalidOperationException("Profile View KM/kot koordinat eksenleri çözümlenemedi.");
                calibrated = true;
            }

            /// <summary>
            /// Throws if the lookup fails or returns non-finite coordinates, which also stops
            /// Calibrate before any vectors are computed.
            /// </summary>
            private Point2d GetInsideXY(double station, double elevation)
            {
                double x = 0.0, y = 0.0;
                bool ok = view.FindXYAtStationAndElevation(station, elevation, ref x, ref y);
                if (!ok || double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
                    throw new InvalidOperationException("Profile View içinde koordinat referansı kurulamadı. Görünümün station/kot aralıklarını ve stilini kontrol edin.");
                return new Point2d(x, y);
            }
        }

        /// <summary>
        /// A merge candidate shown in a list. ToString formats stations with "0.###", so 125.50
        /// shows as 125.5. A reference profile gets a "[REF]" suffix.
        /// </summary>
        private sealed class SelectedProfileMergeItem
        {
            public ObjectId Id = ObjectId.Null;
            public ObjectId AlignmentId = ObjectId.Null;
            public string Name = "";
            public string AlignmentName = "";
            public double StartStation;
            public double EndStation;
            public bool IsReference;
            public bool AlignmentIsReference;

            public override string ToString()
            {
                return AlignmentName + "  |  " + Name + "  |  " + StartStation.ToString("0.###", CultureInfo.InvariantCulture) + " - " + EndStation.ToString("0.###", CultureInfo.InvariantCulture) + (IsReference ? "  [REF]" : "");
            }
        }

        /// <summary>
        /// A curve given by its station, elevation and length. FallbackPoints holds station-keyed
        /// elevations, kept in station order by the SortedDictionary.
        /// </summary>
        private sealed class SelectedProfileMergeCurve
        {
            public double Station;
            public double Elevation;
            public double Length;
            public SortedDictionary<double, double> FallbackPoints = new SortedDictionary<double, double>();
        }

        /// <summary>
        /// Copied data of one source profile. Points is keyed by station, so each station has at
        /// most one elevation and the points are kept in station order.
        /// </summary>
        private sealed class SelectedProfileMergeSnapshot
        {
            public ObjectId Id = ObjectId.Null;
            public ObjectId AlignmentId = ObjectId.Null;
            public string Name = "";
            public double StartStation;
            public double EndStation;
            public ObjectId LayerId = ObjectId.Null;
            public ObjectId StyleId = ObjectId.Null;
            public SortedDictionary<double, double> Points = new SortedDictionary<double, double>();
            public List<SelectedProfileMergeCurve> ExactCurves = new List<SelectedProfileMergeCurve>();
        }

        /// <summary>
        /// Ties a merge item to its snapshot, with a Shift value and a Start/End range.
        /// </summary>
        private sealed class SelectedProfileMergeMappedPart
        {
            public SelectedProfileMergeItem Item;
            public SelectedProfileMergeSnapshot Snapshot;
            public double Shift;
            public double Start;
            public double End;
        }

        private sealed class SelectedProfileMergeRange
        {
            public double Start;
            public double End;
            public string Text = "";
        }

        /// <summary>
        /// By default the merge appends to an existing profile, keeps the source profiles, connects
        /// gaps with tangents, auto-shifts profiles on a different alignment and samples every 1.0.
        /// </summary>
        private sealed class SelectedProfileMergeOptions
        {
            public bool AppendToExistingProfile = true;
            public ObjectId TargetProfileId = ObjectId.Null;
            public string NewProfileName = "";
            public bool KeepSourceProfiles = true;
            public bool ConnectGapsWithTangents = true;
            public bool AutoShiftDifferentAlignment = true;
            public double SampleInterval = 1.0;
        }

        /// <summary>
        /// Cancel is 0, the enum's default value, so an unassigned value of this type reads as
        /// Cancel.
        /// </summary>
        private enum ProfileMergeSelectionSource
        {
            Cancel = 0,
            List = 1,
            Screen = 2
        }

        #endregion
    }
}
