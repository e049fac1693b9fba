using System.Windows.Forms;
namespace _valmeTia.DonusumModulu.UI{
partial class DonusumEditoruForm{
System.ComponentModel.IContainer components=null;
TabControl tabs;TabPage tabLocal,tabProjection;
DataGridView grid;ComboBox cmbMethod,cmbScope,cmbApply;
Button btnImport,btnPickPair,btnRecommend,btnAnalyze,btnTransform,btnAdersheet;TextBox txtReport;
ComboBox cmbSrcDatum,cmbDstDatum,cmbSrcProj,cmbDstProj,cmbConvention;
NumericUpDown numSrcDom,numDstDom;TextBox txtTx,txtTy,txtTz,txtRx,txtRy,txtRz,txtScale;
Button btnProjectionTransform;Label lblDatumWarning;
protected override void Dispose(bool disposing){if(disposing && components!=null)components.Dispose();base.Dispose(disposing);}
void InitializeComponent(){
tabs=new TabControl();tabLocal=new TabPage();tabProjection=new TabPage();
grid=new DataGridView();cmbMethod=new ComboBox();cmbScope=new ComboBox();cmbApply=new ComboBox();
btnImport=new Button();btnPickPair=new Button();btnRecommend=new Button();btnAnalyze=new Button();btnTransform=new Button();btnAdersheet=new Button();txtReport=new TextBox();
cmbSrcDatum=new ComboBox();cmbDstDatum=new ComboBox();cmbSrcProj=new ComboBox();cmbDstProj=new ComboBox();cmbConvention=new ComboBox();
numSrcDom=new NumericUpDown();numDstDom=new NumericUpDown();txtTx=new TextBox();txtTy=new TextBox();txtTz=new TextBox();txtRx=new TextBox();txtRy=new TextBox();txtRz=new TextBox();txtScale=new TextBox();
btnProjectionTransform=new Button();lblDatumWarning=new Label();
((System.ComponentModel.ISupportInitialize)grid).BeginInit();((System.ComponentModel.ISupportInitialize)numSrcDom).BeginInit();((System.ComponentModel.ISupportInitialize)numDstDom).BeginInit();SuspendLayout();
Text="1E1 Dönüşüm Modülü";StartPosition=FormStartPosition.CenterScreen;ClientSize=new System.Drawing.Size(1050,680);MinimumSize=new System.Drawing.Size(900,600);
tabs.Dock=DockStyle.Fill;tabs.TabPages.Add(tabLocal);tabs.TabPages.Add(tabProjection);Controls.Add(tabs);
tabLocal.Text="Kontrol Noktalarıyla Dönüşüm";tabProjection.Text="Projeksiyon / Datum";
grid.Location=new System.Drawing.Point(12,62);grid.Size=new System.Drawing.Size(700,430);grid.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;grid.AllowUserToAddRows=true;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Use",HeaderText="Kullan",FillWeight=45});grid.Columns.Add("Name","Nokta");grid.Columns.Add("SE","Eski E");grid.Columns.Add("SN","Eski N");grid.Columns.Add("TE","Yeni E");grid.Columns.Add("TN","Yeni N");grid.Columns.Add("dE","dE");grid.Columns.Add("dN","dN");grid.Columns.Add("d2","2B Artık");
cmbMethod.Location=new System.Drawing.Point(12,18);cmbMethod.Width=220;cmbMethod.DropDownStyle=ComboBoxStyle.DropDownList;
btnImport.Text="Dosyadan 5 Kolon";btnImport.Location=new System.Drawing.Point(245,16);btnImport.Size=new System.Drawing.Size(160,32);btnImport.Click+=btnImport_Click;
btnPickPair.Text="Eş Nokta Yakala";btnPickPair.Location=new System.Drawing.Point(415,16);btnPickPair.Size=new System.Drawing.Size(150,32);btnPickPair.Click+=btnPickPair_Click;
btnRecommend.Text="Otomatik Öner";btnRecommend.Location=new System.Drawing.Point(575,16);btnRecommend.Size=new System.Drawing.Size(145,32);btnRecommend.Click+=btnRecommend_Click;
btnAnalyze.Text="Kalite Kontrol";btnAnalyze.Location=new System.Drawing.Point(730,16);btnAnalyze.Size=new System.Drawing.Size(140,32);btnAnalyze.Click+=btnAnalyze_Click;
txtReport.Multiline=true;txtReport.ReadOnly=true;txtReport.ScrollBars=ScrollBars.Vertical;txtReport.Location=new System.Drawing.Point(720,62);txtReport.Size=new System.Drawing.Size(300,430);txtReport.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Right;
cmbScope.Location=new System.Drawing.Point(12,505);cmbScope.Width=180;cmbScope.DropDownStyle=ComboBoxStyle.DropDownList;
cmbApply.Location=new System.Drawing.Point(200,505);cmbApply.Width=180;cmbApply.DropDownStyle=ComboBoxStyle.DropDownList;
btnTransform.Text="Dönüştür";btnTransform.Location=new System.Drawing.Point(390,500);btnTransform.Size=new System.Drawing.Size(150,38);btnTransform.Click+=btnTransform_Click;
btnAdersheet.Text="ADERSHEET Çalıştır";btnAdersheet.Location=new System.Drawing.Point(550,500);btnAdersheet.Size=new System.Drawing.Size(165,38);btnAdersheet.Click+=btnAdersheet_Click;
tabLocal.Controls.AddRange(new Control[]{grid,cmbMethod,btnImport,btnPickPair,btnRecommend,btnAnalyze,txtReport,cmbScope,cmbApply,btnTransform,btnAdersheet});

// Projection tab layout
int left=24,right=250,y=30,h=38;
AddLabel(tabProjection,"Kaynak Datum",left,y);cmbSrcDatum.Location=new System.Drawing.Point(right,y-4);cmbSrcDatum.Width=180;tabProjection.Controls.Add(cmbSrcDatum);y+=h;
AddLabel(tabProjection,"Kaynak Projeksiyon",left,y);cmbSrcProj.Location=new System.Drawing.Point(right,y-4);cmbSrcProj.Width=180;tabProjection.Controls.Add(cmbSrcProj);y+=h;
AddLabel(tabProjection,"Kaynak DOM (°)",left,y);numSrcDom.Location=new System.Drawing.Point(right,y-4);numSrcDom.Minimum=18;numSrcDom.Maximum=48;numSrcDom.DecimalPlaces=0;numSrcDom.Value=30;tabProjection.Controls.Add(numSrcDom);y+=h+12;
AddLabel(tabProjection,"Hedef Datum",left,y);cmbDstDatum.Location=new System.Drawing.Point(right,y-4);cmbDstDatum.Width=180;tabProjection.Controls.Add(cmbDstDatum);y+=h;
AddLabel(tabProjection,"Hedef Projeksiyon",left,y);cmbDstProj.Location=new System.Drawing.Point(right,y-4);cmbDstProj.Width=180;tabProjection.Controls.Add(cmbDstProj);y+=h;
AddLabel(tabProjection,"Hedef DOM (°)",left,y);numDstDom.Location=new System.Drawing.Point(right,y-4);numDstDom.Minimum=18;numDstDom.Maximum=48;numDstDom.Value=33;tabProjection.Controls.Add(numDstDom);
int x2=520,y2=30;AddLabel(tabProjection,"Datum farklıysa doğrulanmış 7-parametre",x2,y2);y2+=35;
string[] labels={"Tx (m)","Ty (m)","Tz (m)","Rx (arcsec)","Ry (arcsec)","Rz (arcsec)","Scale (ppm)"};TextBox[] boxes={txtTx,txtTy,txtTz,txtRx,txtRy,txtRz,txtScale};
for(int i=0;i<boxes.Length;i++){AddLabel(tabProjection,labels[i],x2,y2);boxes[i].Location=new System.Drawing.Point(x2+150,y2-4);boxes[i].Width=120;boxes[i].Text="0";tabProjection.Controls.Add(boxes[i]);y2+=34;}
AddLabel(tabProjection,"Konvansiyon",x2,y2);cmbConvention.Location=new System.Drawing.Point(x2+150,y2-4);cmbConvention.Width=160;tabProjection.Controls.Add(cmbConvention);y2+=45;
lblDatumWarning.Text="ED50 ↔ TUREF için varsayılan yaklaşık parametre gömülmez. Resmî grid veya doğrulanmış proje parametresi kullanın.";lblDatumWarning.AutoSize=false;lblDatumWarning.Size=new System.Drawing.Size(470,55);lblDatumWarning.Location=new System.Drawing.Point(520,y2);lblDatumWarning.ForeColor=System.Drawing.Color.DarkRed;tabProjection.Controls.Add(lblDatumWarning);
btnProjectionTransform.Text="Projeksiyon / Datum Dönüştür";btnProjectionTransform.Location=new System.Drawing.Point(24,350);btnProjectionTransform.Size=new System.Drawing.Size(250,42);btnProjectionTransform.Click+=btnProjectionTransform_Click;tabProjection.Controls.Add(btnProjectionTransform);
((System.ComponentModel.ISupportInitialize)grid).EndInit();((System.ComponentModel.ISupportInitialize)numSrcDom).EndInit();((System.ComponentModel.ISupportInitialize)numDstDom).EndInit();ResumeLayout(false);}
static void AddLabel(Control parent,string text,int x,int y){var l=new Label{Text=text,AutoSize=true,Location=new System.Drawing.Point(x,y)};parent.Controls.Add(l);}        
}}
