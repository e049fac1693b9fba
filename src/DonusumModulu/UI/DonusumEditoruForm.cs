/*
 * Runs a WinForms editor inside AutoCAD for two kinds of coordinate transformation. On the first
 * tab, control-point pairs are typed, imported or picked in the drawing. ReadPairs turns the
 * usable grid rows into ControlPointPair objects, and the recommend, analyze and transform buttons
 * fit a method, report quality and, for transform, apply the fitted transformer to drawing objects
 * through Civil3DTransformService. On the second tab, datum, projection and central meridian
 * choices plus optional seven Helmert parameters build a pipeline transformer that is applied the
 * same way. The form hides while the user works in the drawing and reappears in finally blocks, or
 * for ADERSHEET when the started command ends. Central meridians can be picked on a Türkiye zone
 * map, and IsCentralMeridianAllowedForProjection decides which zones each projection accepts.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.Linq; using System.Windows.Forms; using _valmeTia.DonusumModulu.Civil3D; using _valmeTia.DonusumModulu.CoordinateSystems; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.Datum; using _valmeTia.DonusumModulu.Engines; using _valmeTia.DonusumModulu.Quality; using _valmeTia.DonusumModulu.Strategy; using AcApp=Autodesk.AutoCAD.ApplicationServices.Core.Application; using AcDoc=Autodesk.AutoCAD.ApplicationServices.Document; using AcWin=Autodesk.AutoCAD.Windows;
namespace _valmeTia.DonusumModulu.UI {
 public partial class DonusumEditoruForm : Form {
  /// <summary>
  /// _lastResult holds the most recent fit from recommend, analyze or transform; _adersheetDoc is
  /// the document whose command events are hooked while ADERSHEET runs, and it is null otherwise.
  /// </summary>
  TransformResult _lastResult; AcDoc _adersheetDoc;
  GroupBox _meridianMapGroup;
  RadioButton _mapSourceRadio, _mapTargetRadio;
  Label _mapSelectionInfo;
  TurkiyeMeridianMapPanel _turkiyeMeridianMap;
  Button _btnSelectSourceDomFromMap, _btnSelectTargetDomFromMap;

  /// <summary>
  /// The order of the method names here must match the index switches in SelectedMethod and
  /// SetMethod; index 0 maps to Similarity2D in both. Both datums start at ED50 and the projections
  /// start at TM3 to UTM6.
  /// </summary>
  public DonusumEditoruForm(){InitializeComponent();cmbMethod.Items.AddRange(new object[]{"Helmert / Benzerlik 2B","Afin 2B","TIN / Parçalı Afin","Thin Plate Spline","2. Derece Polinom","3. Derece Polinom"});cmbMethod.SelectedIndex=0;cmbScope.Items.AddRange(new object[]{"Ekrandan Obje Seç","Tüm ModelSpace"});cmbScope.SelectedIndex=0;cmbApply.Items.AddRange(new object[]{"Mevcut objeleri dönüştür","Kopyasını oluştur"});cmbApply.SelectedIndex=0;cmbSrcDatum.DataSource=Enum.GetValues(typeof(DatumKind));cmbDstDatum.DataSource=Enum.GetValues(typeof(DatumKind));cmbSrcDatum.SelectedItem=DatumKind.ED50;cmbDstDatum.SelectedItem=DatumKind.ED50;cmbSrcProj.DataSource=Enum.GetValues(typeof(ProjectionKind));cmbDstProj.DataSource=Enum.GetValues(typeof(ProjectionKind));cmbSrcProj.SelectedItem=ProjectionKind.TM3;cmbDstProj.SelectedItem=ProjectionKind.UTM6;cmbConvention.DataSource=Enum.GetValues(typeof(RotationConvention));InitializeMeridianPickerButtons();}
  /// <summary>
  /// Each pair read from the chosen file is appended as a checked row, after any rows already in
  /// the grid.
  /// </summary>
  void btnImport_Click(object sender,EventArgs e){using(var f=new OpenFileDialog{Filter="Metin/CSV (*.txt;*.csv)|*.txt;*.csv|Tüm dosyalar|*.*"})if(f.ShowDialog()==DialogResult.OK) foreach(var p in ControlPointFileImporter.Read(f.FileName)) AddRow(p);}
  /// <summary>
  /// The row count includes the empty new-row placeholder, so with two filled rows the picked pair
  /// is named P3. Leaving either prompt early adds nothing, and finally brings the form back in
  /// every case.
  /// </summary>
  void btnPickPair_Click(object sender,EventArgs e){var doc=AcApp.DocumentManager.MdiActiveDocument; if(doc==null)return; Hide(); try { var a=doc.Editor.GetPoint("\nEski sistemdeki ortak noktayı seçiniz: "); if(a.Status!=Autodesk.AutoCAD.EditorInput.PromptStatus.OK)return; var b=doc.Editor.GetPoint("\nAynı noktanın yeni sistemdeki konumunu seçiniz: "); if(b.Status!=Autodesk.AutoCAD.EditorInput.PromptStatus.OK)return; string name="P"+grid.Rows.Count.ToString(); var pair=new ControlPointPair{Name=name,Source=new CoordinatePoint(a.Value.X,a.Value.Y,0,name),Target=new CoordinatePoint(b.Value.X,b.Value.Y,0,name)}; AddRow(pair); } finally { Show(); Activate(); } }
  /// <summary>
  /// The count of two includes rows whose Use box is cleared. The first successful candidate in the
  /// order Evaluate returns becomes the selected method and _lastResult; if none succeeds, only the
  /// comparison list is shown.
  /// </summary>
  void btnRecommend_Click(object sender,EventArgs e){var pairs=ReadPairs(); if(pairs.Count<2){MessageBox.Show("En az 2 ortak nokta girin.");return;} var candidates=new TransformStrategySelector().Evaluate(pairs); var txt=new System.Text.StringBuilder(); txt.AppendLine("YÖNTEM KARŞILAŞTIRMASI"); foreach(var c in candidates)txt.AppendLine((c.Success?"✓ ":"× ")+c.Name+" | "+c.Message); var chosen=candidates.FirstOrDefault(c=>c.Success); if(chosen!=null){txt.AppendLine();txt.AppendLine("ÖNERİLEN: "+chosen.Name);SetMethod(chosen.Method);_lastResult=chosen.Result;} txtReport.Text=txt.ToString();}
  void btnAnalyze_Click(object sender,EventArgs e){
   try{var pairs=ReadPairs();var method=SelectedMethod();
    // The fit is stored in _lastResult before quality analysis, so a later step that throws still
    // leaves this new result in place.
    _lastResult=CrossValidationEngine.Estimate(method,pairs);
    var q=TransformQualityAnalyzer.Analyze(pairs,_lastResult);
    // WriteResiduals reads ResidualE, ResidualN and Residual2D from the same pair objects after
    // Apply has been given them together with the quality report.
    CrossValidationEngine.Apply(method,pairs,q);WriteResiduals(pairs);txtReport.Text=BuildQualityText(q,_lastResult);}catch(Exception ex){MessageBox.Show(ex.Message,"Dönüşüm");}
  }
  void btnTransform_Click(object sender,EventArgs e){
   try{
    var pairs=ReadPairs();var method=SelectedMethod();
    _lastResult=CrossValidationEngine.Estimate(method,pairs);var q=TransformQualityAnalyzer.Analyze(pairs,_lastResult);
    // The confirmation appears only when residuals exist, the maximum is a number, and it exceeds
    // 0.5 m; for example 0.612 m asks, while 0.300 m or NaN goes straight on.
    if(q.ResidualCount>0&&!double.IsNaN(q.MaxResidual2D)&&q.MaxResidual2D>0.5 && MessageBox.Show("Maksimum kontrol noktası artığı "+q.MaxResidual2D.ToString("0.000")+" m. Yine de devam edilsin mi?","Kalite Uyarısı",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
    // The form is hidden so the user can select objects in the drawing; finally restores it even
    // if Execute throws, and the outer catch then shows the message.
    Hide();TransformExecutionReport rep;try { rep=new Civil3DTransformService().Execute(_lastResult.Transformer,cmbScope.SelectedIndex==0?TransformScope.SelectedObjects:TransformScope.ModelSpace,cmbApply.SelectedIndex==0?TransformApplyMode.InPlace:TransformApplyMode.Copy); } finally { Show(); Activate(); }
    // Only the first 20 execution messages are appended, which keeps the report box short for
    // large selections.
    txtReport.Text=BuildQualityText(q,_lastResult)+Environment.NewLine+"UYGULAMA\r\nDönüştürülen: "+rep.Transformed+"\r\nAtlanan: "+rep.Skipped+"\r\nHata: "+rep.Failed+"\r\n"+string.Join("\r\n",rep.Messages.Take(20));
   }catch(Exception ex){MessageBox.Show(ex.Message,"Dönüşüm");}
  }
  void btnAdersheet_Click(object sender,EventArgs e){try{
   var pairs=ReadPairs(); _adersheetDoc=AcApp.DocumentManager.MdiActiveDocument; if(_adersheetDoc==null)return;
   // All three end events share one handler, so the form comes back whether the command completes,
   // is cancelled or fails.
   _adersheetDoc.CommandEnded+=AdersheetCommandFinished; _adersheetDoc.CommandCancelled+=AdersheetCommandFinished; _adersheetDoc.CommandFailed+=AdersheetCommandFinished;
   // The form stays hidden after Start returns and is shown again only by
   // AdersheetCommandFinished.
   Hide(); new AdersheetService().Start(pairs);
  }catch(Exception ex){DetachAdersheetEvents();Show();MessageBox.Show(ex.Message);} }
  /// <summary>
  /// Handlers are detached first so one command ending triggers only one restore. BeginInvoke
  /// queues Show and Activate on the form's message loop instead of running them inside the AutoCAD
  /// event, and a disposed form is skipped.
  /// </summary>
  void AdersheetCommandFinished(object sender,Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e){DetachAdersheetEvents(); if(IsDisposed)return; BeginInvoke(new Action(()=>{Show();Activate();}));}
  /// <summary>
  /// The null guard allows this to run from both the finish handler and the error path without
  /// failing; clearing the field marks that no document is hooked.
  /// </summary>
  void DetachAdersheetEvents(){ if(_adersheetDoc==null)return; _adersheetDoc.CommandEnded-=AdersheetCommandFinished; _adersheetDoc.CommandCancelled-=AdersheetCommandFinished; _adersheetDoc.CommandFailed-=AdersheetCommandFinished; _adersheetDoc=null; }

  /// <summary>
  /// Adds a map button beside each DOM spinner. In the designer layout the source spinner sits at
  /// y=102 and the target spinner at y=228, which lines these buttons up at y=100 and y=228.
  /// </summary>
  void InitializeMeridianPickerButtons()
  {
   _btnSelectSourceDomFromMap=new Button
   {
    Text="Haritadan Seç...",
    Location=new Point(382,100),
    Size=new Size(125,28)
   };

   _btnSelectSourceDomFromMap.Click+=(a,b)=>SelectDomFromMap(true);

   _btnSelectTargetDomFromMap=new Button
   {
    Text="Haritadan Seç...",
    Location=new Point(382,228),
    Size=new Size(125,28)
   };

   _btnSelectTargetDomFromMap.Click+=(a,b)=>SelectDomFromMap(false);

   tabProjection.Controls.Add(_btnSelectSourceDomFromMap);
   tabProjection.Controls.Add(_btnSelectTargetDomFromMap);

   // BringToFront puts the buttons above any tab control that overlaps them.
   _btnSelectSourceDomFromMap.BringToFront();
   _btnSelectTargetDomFromMap.BringToFront();
  }

  /// <summary>
  /// Opens the modal zone picker for the source or target side, using that side's projection and
  /// its DOM rounded to a whole degree, and writes the accepted meridian back to that side's
  /// spinner.
  /// </summary>
  void SelectDomFromMap(bool source)
  {
   var projection=source
    ? (ProjectionKind)cmbSrcProj.SelectedItem
    : (ProjectionKind)cmbDstProj.SelectedItem;

   int currentMeridian=decimal.ToInt32(decimal.Round(
    source ? numSrcDom.Value : numDstDom.Value,0));

   using(var picker=new MeridianPickerDialog(
    LoadTurkiyeMeridianMapImage(),
    projection,
    currentMeridian,
    source?"Kaynak DOM":"Hedef DOM"))
   {
    // Closing the dialog without a valid click leaves the spinner unchanged; an accepted value is
    // always between 27 and 45, inside the spinner range of 18 to 48.
    if(picker.ShowDialog(this)!=DialogResult.OK)
     return;

    if(source)
     numSrcDom.Value=picker.SelectedCentralMeridian;
    else
     numDstDom.Value=picker.SelectedCentralMeridian;
   }
  }
  /// <summary>
  /// Builds an inline map group on the projection tab with source and target radio buttons and
  /// enlarges the form to fit it. The event hooks at the end keep the map highlight following
  /// whichever side is active.
  /// </summary>
  void InitializeMeridianMapSelector()
  {
   ClientSize=new Size(1050,860);
   MinimumSize=new Size(1000,760);
   MaximizeBox=true;

   _meridianMapGroup=new GroupBox
   {
    Text="Haritadan Dilim Orta Meridyeni Seç",
    Location=new Point(24,405),
    Size=new Size(700,400),
    Anchor=AnchorStyles.Top|AnchorStyles.Left
   };

   var toolbar=new Panel
   {
    Dock=DockStyle.Top,
    Height=40
   };

   _mapSourceRadio=new RadioButton
   {
    Text="Kaynak DOM",
    AutoSize=true,
    Location=new Point(12,15),
    Checked=true
   };

   _mapTargetRadio=new RadioButton
   {
    Text="Hedef DOM",
    AutoSize=true,
    Location=new Point(125,15)
   };

   _mapSelectionInfo=new Label
   {
    AutoSize=false,
    Location=new Point(245,8),
    Size=new Size(430,28),
    Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,
    Text="Haritada bir dilime tıklayın. TM3: 27°–45° / 3° adım; UTM6: 27°, 33°, 39°, 45°."
   };

   toolbar.Controls.Add(_mapSourceRadio);
   toolbar.Controls.Add(_mapTargetRadio);
   toolbar.Controls.Add(_mapSelectionInfo);

   _turkiyeMeridianMap=new TurkiyeMeridianMapPanel(LoadTurkiyeMeridianMapImage());
   _turkiyeMeridianMap.Dock=DockStyle.Fill;
   _turkiyeMeridianMap.Margin=new Padding(6);
   _turkiyeMeridianMap.CentralMeridianSelected+=ProjectionMap_CentralMeridianSelected;
   _turkiyeMeridianMap.CentralMeridianHovered+=ProjectionMap_CentralMeridianHovered;

   _meridianMapGroup.Controls.Add(_turkiyeMeridianMap);
   _meridianMapGroup.Controls.Add(toolbar);

   toolbar.BringToFront();
   tabProjection.Controls.Add(_meridianMapGroup);
   _meridianMapGroup.BringToFront();

   // Each handler checks its own side, so editing the inactive side's DOM or projection does not
   // move the map highlight.
   _mapSourceRadio.CheckedChanged+=(a,b)=> { if(_mapSourceRadio.Checked)SyncProjectionMapFromActiveDom(); };
   _mapTargetRadio.CheckedChanged+=(a,b)=> { if(_mapTargetRadio.Checked)SyncProjectionMapFromActiveDom(); };
   numSrcDom.ValueChanged+=(a,b)=> { if(_mapSourceRadio.Checked)SyncProjectionMapFromActiveDom(); };
   numDstDom.ValueChanged+=(a,b)=> { if(_mapTargetRadio.Checked)SyncProjectionMapFromActiveDom(); };
   cmbSrcProj.SelectedIndexChanged+=(a,b)=> { if(_mapSourceRadio.Checked)SyncProjectionMapFromActiveDom(); UpdateProjectionMapHint(); };
   cmbDstProj.SelectedIndexChanged+=(a,b)=> { if(_mapTargetRadio.Checked)SyncProjectionMapFromActiveDom(); UpdateProjectionMapHint(); };

   // The initial sync and hint make the map match the current spinners and the projection before
   // any event fires.
   SyncProjectionMapFromActiveDom();
   UpdateProjectionMapHint();
  }

  /// <summary>
  /// Finds the embedded map PNG by name suffix in the assembly that defines FrmCoordinateSystem1E1,
  /// and throws with the file name if it is missing.
  /// </summary>
  Image LoadTurkiyeMeridianMapImage()
  {
   var assembly=typeof(FrmCoordinateSystem1E1).Assembly;
   string resourceName=assembly
    .GetManifestResourceNames()
    .FirstOrDefault(x=>x.EndsWith("Turkiye_dilim_haritasi.png",StringComparison.OrdinalIgnoreCase));

   if(string.IsNullOrWhiteSpace(resourceName))
    throw new Exception("Türkiye dilim haritası Embedded Resource olarak bulunamadı.\n\nAranan dosya: Turkiye_dilim_haritasi.png");

   using(var stream=assembly.GetManifestResourceStream(resourceName))
   {
    if(stream==null)
     throw new Exception("Türkiye dilim haritası resource stream açılamadı.\n\n"+resourceName);

    // GDI+ needs the source stream to stay open for an image made with FromStream, so the pixels
    // are copied into a new Bitmap, which allows both the stream and the temporary image to be
    // disposed.
    using(var image=Image.FromStream(stream))
     return new Bitmap(image);
   }
  }

  /// <summary>
  /// Updates the toolbar text while the mouse moves over a zone and states whether clicking it
  /// would be accepted for the active side's projection.
  /// </summary>
  void ProjectionMap_CentralMeridianHovered(int centralMeridian)
  {
   if(_mapSelectionInfo==null)
    return;

   string target=_mapSourceRadio!=null && _mapSourceRadio.Checked ? "Kaynak" : "Hedef";
   ProjectionKind projection=_mapSourceRadio!=null && _mapSourceRadio.Checked
    ? (ProjectionKind)cmbSrcProj.SelectedItem
    : (ProjectionKind)cmbDstProj.SelectedItem;

   bool allowed=IsCentralMeridianAllowedForProjection(projection, centralMeridian);
   _mapSelectionInfo.Text=target+" "+projection.ToString()+" • Mouse: "+centralMeridian.ToString()+"°" + (allowed ? " — tıklarsanız uygulanır." : " — bu projeksiyon için kullanılamaz.");
  }

  void ProjectionMap_CentralMeridianSelected(int centralMeridian)
  {
   // The active radio decides which side's projection is checked and which spinner receives the
   // value.
   ProjectionKind projection=_mapSourceRadio.Checked
    ? (ProjectionKind)cmbSrcProj.SelectedItem
    : (ProjectionKind)cmbDstProj.SelectedItem;

   if(!IsCentralMeridianAllowedForProjection(projection, centralMeridian))
   {
    MessageBox.Show(projection==ProjectionKind.UTM6
     ? "UTM6 için Türkiye'de kullanılabilir dilim orta meridyenleri 27°, 33°, 39° ve 45°'tir.\n\n"+centralMeridian.ToString()+"° seçimi uygulanmadı."
     : "Seçilen orta meridyen bu projeksiyon için uygun değil.",
     "Dilim Orta Meridyeni",
     MessageBoxButtons.OK,
     MessageBoxIcon.Information);
    // After a rejected click the highlight returns to the zone matching the active spinner, or is
    // cleared if that value is not allowed either.
    SyncProjectionMapFromActiveDom();
    return;
   }

   if(_mapSourceRadio.Checked)
   {
    // Setting the spinner also fires its ValueChanged sync when this side is active; the direct
    // assignment below sets the highlight without depending on that.
    numSrcDom.Value=centralMeridian;
    _mapSelectionInfo.Text="Kaynak DOM haritadan "+centralMeridian.ToString()+"° olarak seçildi.";
   }
   else
   {
    numDstDom.Value=centralMeridian;
    _mapSelectionInfo.Text="Hedef DOM haritadan "+centralMeridian.ToString()+"° olarak seçildi.";
   }

   _turkiyeMeridianMap.SelectedCentralMeridian=centralMeridian;

  }

  /// <summary>
  /// The UTM6 branch accepts four values. Every other projection, TM3 included, accepts the seven
  /// values 27, 30, 33, 36, 39, 42 and 45; for example 36 passes for TM3 but is rejected for UTM6.
  /// </summary>
  static bool IsCentralMeridianAllowedForProjection(ProjectionKind projection,int centralMeridian)
  {
   // Türkiye için resmî UTM6 yerel dilim orta meridyenleri:
   // 27°, 33°, 39° ve 45°.
   // TM3/geographic için de manuel seçim haritadaki 27°–45° / 3° adım dilimlerle sınırlanır.
   if(projection==ProjectionKind.UTM6)
    return centralMeridian==27 ||
           centralMeridian==33 ||
           centralMeridian==39 ||
           centralMeridian==45;
   else if(projection==ProjectionKind.TM3)
    return centralMeridian>=27 && centralMeridian<=45 && centralMeridian%3==0;
   else
    return centralMeridian>=27 && centralMeridian<=45 && centralMeridian%3==0;
  }

  /// <summary>
  /// Shows the active spinner's value on the map. A value the projection does not accept, such as
  /// 30 under UTM6, clears the highlight instead of marking a zone.
  /// </summary>
  void SyncProjectionMapFromActiveDom()
  {
   if(_turkiyeMeridianMap==null)
    return;

   decimal value=_mapSourceRadio!=null && _mapSourceRadio.Checked ? numSrcDom.Value : numDstDom.Value;
   int centralMeridian=decimal.ToInt32(decimal.Round(value,0));

   ProjectionKind projection=_mapSourceRadio!=null && _mapSourceRadio.Checked
    ? (ProjectionKind)cmbSrcProj.SelectedItem
    : (ProjectionKind)cmbDstProj.SelectedItem;

   if(IsCentralMeridianAllowedForProjection(projection,centralMeridian))
    _turkiyeMeridianMap.SelectedCentralMeridian=centralMeridian;
   else
    _turkiyeMeridianMap.ClearSelection();
  }

  /// <summary>
  /// Resets the toolbar hint to the rule for the active side's projection; any projection other
  /// than UTM6 and TM3 gets the geographic message.
  /// </summary>
  void UpdateProjectionMapHint()
  {
   if(_mapSelectionInfo==null)
    return;

   ProjectionKind projection=_mapSourceRadio!=null && _mapSourceRadio.Checked
    ? (ProjectionKind)cmbSrcProj.SelectedItem
    : (ProjectionKind)cmbDstProj.SelectedItem;

   string target=_mapSourceRadio!=null && _mapSourceRadio.Checked ? "Kaynak" : "Hedef";

   if(projection==ProjectionKind.UTM6)
    _mapSelectionInfo.Text=target+" UTM6 için haritadan 27°, 33°, 39° veya 45° DOM seçin.";
   else if(projection==ProjectionKind.TM3)
    _mapSelectionInfo.Text=target+" TM3 için haritadan 27°–45° arasında 3° adımlı DOM seçin.";
   else
    _mapSelectionInfo.Text=target+" Geographic projeksiyonda DOM kullanılmaz; seçim yalnızca referans amaçlıdır.";
  }
  void btnProjectionTransform_Click(object sender,EventArgs e)
  {
   try
   {
    var sd=(DatumKind)cmbSrcDatum.SelectedItem;
    var td=(DatumKind)cmbDstDatum.SelectedItem;
    var sp=(ProjectionKind)cmbSrcProj.SelectedItem;
    var tp=(ProjectionKind)cmbDstProj.SelectedItem;
    // Each side's definition is built from its datum, projection and DOM; the DOM is passed as a
    // double even though the spinners allow only whole degrees.
    var s=GeodeticCatalog.Create(sd,sp,(double)numSrcDom.Value);
    var t=GeodeticCatalog.Create(td,tp,(double)numDstDom.Value);
    Helmert7Parameters helmert=null;
    // Helmert parameters are read only when the datums differ; with equal datums the pipeline
    // receives null.
    if(sd!=td)
    {
     helmert=new Helmert7Parameters
     {
      Tx=Val(txtTx),
      Ty=Val(txtTy),
      Tz=Val(txtTz),
      RxArcSec=Val(txtRx),
      RyArcSec=Val(txtRy),
      RzArcSec=Val(txtRz),
      ScalePpm=Val(txtScale),
      Convention=(RotationConvention)cmbConvention.SelectedItem
     };
     // When all seven values are zero, the method returns after OK, and the next line returns
     // after Cancel, so no transformation runs in either case.
     if(IsAllZero(helmert)&&MessageBox.Show("Datumlar farklı ve 7-parametrelerin tamamı 0. Bu genellikle doğru değildir. Güvenilir parametre olmadan işlem yapılmayacak.","Datum Güvenliği",MessageBoxButtons.OKCancel)!=DialogResult.Cancel)return;
     if(IsAllZero(helmert)) return;
    }
    IPointTransformer tr=new ProjectionPipelineEngine().Create(s,t,helmert);
    // As on the control-point tab, the form is hidden for object selection and restored in finally
    // even when Execute throws.
    Hide();
    TransformExecutionReport rep;
    try { rep=new Civil3DTransformService().Execute(tr,cmbScope.SelectedIndex==0?TransformScope.SelectedObjects:TransformScope.ModelSpace,cmbApply.SelectedIndex==0?TransformApplyMode.InPlace:TransformApplyMode.Copy); }
    finally { Show(); Activate(); }
    MessageBox.Show("Dönüştürülen: "+rep.Transformed+"\nAtlanan: "+rep.Skipped+"\nHata: "+rep.Failed,"Dönüşüm Tamamlandı");
   }
   catch(Exception ex){MessageBox.Show(ex.Message,"Projeksiyon/Datum");}
  }
  /// <summary>
  /// A row counts only if all four coordinates parse; blank or partial rows are skipped silently.
  /// An empty Use cell counts as enabled, and disabled rows are still returned with Enabled false.
  /// Unnamed rows get P1, P2 and so on, counting only the unnamed ones.
  /// </summary>
  List<ControlPointPair> ReadPairs(){var list=new List<ControlPointPair>();int n=0;foreach(DataGridViewRow r in grid.Rows){if(r.IsNewRow)continue;double se,sn,te,tn;if(!(Try(r.Cells["SE"].Value,out se)&&Try(r.Cells["SN"].Value,out sn)&&Try(r.Cells["TE"].Value,out te)&&Try(r.Cells["TN"].Value,out tn)))continue;bool use=r.Cells["Use"].Value==null||Convert.ToBoolean(r.Cells["Use"].Value);string name=Convert.ToString(r.Cells["Name"].Value);if(string.IsNullOrWhiteSpace(name))name="P"+(++n);list.Add(new ControlPointPair{Name=name,Enabled=use,Weight=1,Source=new CoordinatePoint(se,sn,0,name),Target=new CoordinatePoint(te,tn,0,name)});}return list;}
  void AddRow(ControlPointPair p){grid.Rows.Add(true,p.Name,F(p.Source.Easting),F(p.Source.Northing),F(p.Target.Easting),F(p.Target.Northing),"","","");}
  /// <summary>
  /// Applies the same skip rule as ReadPairs so the i-th counted row matches the i-th pair;
  /// changing either filter alone would write residuals onto the wrong rows.
  /// </summary>
  void WriteResiduals(IList<ControlPointPair> p){int i=0;foreach(DataGridViewRow r in grid.Rows){if(r.IsNewRow)continue;double v;if(!(Try(r.Cells["SE"].Value,out v)&&Try(r.Cells["SN"].Value,out v)&&Try(r.Cells["TE"].Value,out v)&&Try(r.Cells["TN"].Value,out v)))continue;if(i>=p.Count)break;r.Cells["dE"].Value=F(p[i].ResidualE);r.Cells["dN"].Value=F(p[i].ResidualN);r.Cells["d2"].Value=F(p[i].Residual2D);i++;}}
  /// <summary>
  /// Builds the fit summary, then one line per BÖHHBÜY check, marked ✓ for pass, × for fail and -
  /// when the check has no verdict, and appends any transformer notes at the end.
  /// </summary>
  string BuildQualityText(TransformQualityReport q,TransformResult r){
   var sb=new System.Text.StringBuilder();
   sb.AppendLine(r.Transformer.Name);
   sb.AppendLine("Ortak nokta: "+q.PointCount);
   sb.AppendLine("Fit RMS: "+M(q.Rms2D));
   sb.AppendLine("σ0: "+M(q.Sigma0));
   sb.AppendLine("Maks. artık: "+M(q.MaxResidual2D)+"  ["+q.MaxResidualPoint+"]");
   sb.AppendLine("CV RMS: "+M(q.CrossValidationRms));
   sb.AppendLine("CV Maks: "+M(q.CrossValidationMax)+" (n="+q.CrossValidationCount+")");
   sb.AppendLine();
   sb.AppendLine("BÖHHBÜY ÖN KONTROL");
   foreach(var item in BohhbuyTransformationValidator.Check(q))
    sb.AppendLine((item.Passed==true?"✓":item.Passed==false?"×":"-")+" "+item.Name+": "+item.Value+" | "+item.Limit);
   if(!string.IsNullOrWhiteSpace(r.Notes))
   {
    sb.AppendLine();
    sb.AppendLine(r.Notes);
   }
   return sb.ToString();
  }

  /// <summary>
  /// An unexpected index falls back to Similarity2D, the same method as index 0.
  /// </summary>
  TransformMethod SelectedMethod(){switch(cmbMethod.SelectedIndex){case 0:return TransformMethod.Similarity2D;case 1:return TransformMethod.Affine2D;case 2:return TransformMethod.TinPiecewiseAffine;case 3:return TransformMethod.ThinPlateSpline;case 4:return TransformMethod.Polynomial2;case 5:return TransformMethod.Polynomial3;default:return TransformMethod.Similarity2D;}}
  /// <summary>
  /// A method not listed here leaves the combo box selection unchanged.
  /// </summary>
  void SetMethod(TransformMethod m){if(m==TransformMethod.Similarity2D)cmbMethod.SelectedIndex=0;else if(m==TransformMethod.Affine2D)cmbMethod.SelectedIndex=1;else if(m==TransformMethod.TinPiecewiseAffine)cmbMethod.SelectedIndex=2;else if(m==TransformMethod.ThinPlateSpline)cmbMethod.SelectedIndex=3;else if(m==TransformMethod.Polynomial2)cmbMethod.SelectedIndex=4;else if(m==TransformMethod.Polynomial3)cmbMethod.SelectedIndex=5;}
  /// <summary>
  /// Tries invariant culture first, then the current one. With NumberStyles.Float, "12.5" parses at
  /// once, while "12,5" fails the invariant parse and parses as 12.5 under a comma-decimal culture
  /// such as Turkish.
  /// </summary>
  static bool Try(object o,out double d){return double.TryParse(Convert.ToString(o),NumberStyles.Float,CultureInfo.InvariantCulture,out d)||double.TryParse(Convert.ToString(o),NumberStyles.Float,CultureInfo.CurrentCulture,out d);}
  static double Val(TextBox t){double d;if(!Try(t.Text,out d))throw new FormatException(t.Text+" sayı değil.");return d;}
  /// <summary>
  /// The absolute values of all seven parameters are summed, so parameters of opposite sign cannot
  /// cancel out; the sum must be below 1e-20 to count as zero.
  /// </summary>
  static bool IsAllZero(Helmert7Parameters h)=>Math.Abs(h.Tx)+Math.Abs(h.Ty)+Math.Abs(h.Tz)+Math.Abs(h.RxArcSec)+Math.Abs(h.RyArcSec)+Math.Abs(h.RzArcSec)+Math.Abs(h.ScalePpm)<1e-20;
  /// <summary>
  /// F writes four decimals in invariant culture for grid cells; M writes NaN as "-" and other
  /// values with three decimals and a metre suffix in the current culture.
  /// </summary>
  static string F(double d)=>d.ToString("0.0000",CultureInfo.InvariantCulture);static string M(double d)=>double.IsNaN(d)?"-":d.ToString("0.000")+" m";
  /// <summary>
  /// Modal zone picker: it closes with OK only after a click on a zone the given projection
  /// accepts, and SelectedCentralMeridian is set only in that case.
  /// </summary>
  sealed class MeridianPickerDialog:Form
  {
   readonly ProjectionKind _projection;
   readonly Label _info;
   readonly TurkiyeMeridianMapPanel _map;
   public int SelectedCentralMeridian{get;private set;}

   public MeridianPickerDialog(Image mapImage,ProjectionKind projection,int initialMeridian,string title)
   {
    _projection=projection;
    Text=title+" - Haritadan Dilim Orta Meridyeni Seç";
    StartPosition=FormStartPosition.CenterParent;
    ClientSize=new Size(960,520);
    MinimumSize=new Size(820,450);
    MaximizeBox=true;
    MinimizeBox=false;
    Font=new Font("Segoe UI",9F);

    _info=new Label
    {
     Dock=DockStyle.Top,
     Height=38,
     Padding=new Padding(10,8,10,0),
     Text=BuildInstruction(title)
    };

    _map=new TurkiyeMeridianMapPanel(mapImage);
    _map.Dock=DockStyle.Fill;

    // The starting highlight is shown only if the caller's meridian is valid for this projection;
    // otherwise no zone is marked.
    if(DonusumEditoruForm.IsCentralMeridianAllowedForProjection(projection,initialMeridian))
     _map.SelectedCentralMeridian=initialMeridian;
    else
     _map.ClearSelection();

    _map.CentralMeridianHovered+=Map_CentralMeridianHovered;
    _map.CentralMeridianSelected+=Map_CentralMeridianSelected;

    // Adding the Fill map before the Top label lets the label claim its strip during docking and
    // the map take the remaining area.
    Controls.Add(_map);
    Controls.Add(_info);
   }

   string BuildInstruction(string title)
   {
    if(_projection==ProjectionKind.UTM6)
     return title+" • UTM6: 27°, 33°, 39° veya 45° seçin. Haritada dilime tıklayın.";

    if(_projection==ProjectionKind.TM3)
     return title+" • TM3: 27°–45° arasında 3° adımlı DOM seçin. Haritada dilime tıklayın.";

    return title+" • Geographic projeksiyonda DOM kullanılmaz.";
   }

   void Map_CentralMeridianHovered(int centralMeridian)
   {
    bool allowed=DonusumEditoruForm.IsCentralMeridianAllowedForProjection(_projection,centralMeridian);
    _info.ForeColor=allowed ? SystemColors.ControlText : Color.DarkRed;
    _info.Text=_projection.ToString()+" • Mouse: "+centralMeridian.ToString()+"° • "+(allowed ? "Tıklarsanız seçilir." : "Bu projeksiyon için kullanılamaz.");
   }

   void Map_CentralMeridianSelected(int centralMeridian)
   {
    // A rejected click leaves the dialog open and turns the instruction text red instead of
    // closing.
    if(!DonusumEditoruForm.IsCentralMeridianAllowedForProjection(_projection,centralMeridian))
    {
     _info.ForeColor=Color.DarkRed;
     _info.Text=centralMeridian.ToString()+"° bu projeksiyon için kullanılamaz.";
     return;
    }

    SelectedCentralMeridian=centralMeridian;
    DialogResult=DialogResult.OK;
    Close();
   }

   /// <summary>
   /// The handlers are removed when the dialog closes so the map stops calling into it.
   /// </summary>
   protected override void OnFormClosed(FormClosedEventArgs e)
   {
    if(_map!=null)
    {
     _map.CentralMeridianHovered-=Map_CentralMeridianHovered;
     _map.CentralMeridianSelected-=Map_CentralMeridianSelected;
    }
    base.OnFormClosed(e);
   }
  }
 }
}
