/*
 * Edits the project's flow scenarios in two linked grids: the upper grid lists the scenarios, and
 * the lower grid lists the selected scenario's flow assignments per reach. Edits are written
 * straight back to the project objects. Kaydet writes the scenario cells, and FlowKaydet rebuilds
 * the flow list and notifies the dependency manager for each affected reach. Yenile reloads
 * everything from the project and keeps the previous selection by Id, while FlowYukle reloads only
 * the lower grid. A shared _loading flag stops the save handlers while the grids are refilled, so
 * row events fired during loading write nothing back.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Application;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.UI.FlowScenarioEditor
{
    public sealed class _1E1AkarsuDebiSenaryoEditoruForm : Form
    {
        /// <summary>
        /// Working state whose project scenarios, network reaches and result sets are read and
        /// changed in place.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d;
        /// <summary>
        /// True while grids are being filled. Kaydet and FlowKaydet return early and
        /// SelectionChanged is ignored, otherwise Rows.Clear and Rows.Add would write half-loaded
        /// grid contents back into the project.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Scenario list. Each row's Tag holds the scenario's Guid Id, which is how rows are
        /// matched back to project objects.
        /// </summary>
        private readonly DataGridView _sc = new DataGridView();
        /// <summary>
        /// Flow rows. Tag holds the loaded assignment, but saving rebuilds from the cells and never
        /// reads Tag.
        /// </summary>
        private readonly DataGridView _flow = new DataGridView();
        private readonly Label _status = new Label();
        public _1E1AkarsuDebiSenaryoEditoruForm(_1E1AkarsuCalismaDurumu d)
        {
            _d = d ?? throw new ArgumentNullException(nameof(d));
            Text = "1E1 Akarsu - Debi Senaryosu Editörü";
            Width = 1250; Height = 760; MinimumSize = new Size(980,620); StartPosition = FormStartPosition.CenterParent;
            // Build must run before Yenile, because Yenile fills grids whose columns Build
            // creates.
            Controls.Add(Build()); Yenile();
        }
        private Control Build()
        {
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),RowCount=4};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,54));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
            var bar=new FlowLayoutPanel{Dock=DockStyle.Fill};
            var btnQ=B("Q20 / Q50 / Q100 oluştur",190); var add=B("+ Senaryo",105); var cp=B("Kopyala",95); var del=B("Sil",85); var paste=B("Excel/CSV Yapıştır",150); var jd=B("Junction Debilerini Dengele",210);
            // Saves pending grid edits before the defaults are ensured, then reloads so any added
            // scenarios appear.
            btnQ.Click += (s,e)=>{Kaydet(); _1E1AkarsuProjeEslemeService.VarsayilanSenaryolariGarantiyeAl(_d); Yenile();};
            add.Click += (s,e)=>Ekle(); cp.Click += (s,e)=>Kopyala(); del.Click += (s,e)=>Sil(); paste.Click += (s,e)=>Paste(); jd.Click += (s,e)=>JunctionDengele();
            bar.Controls.Add(btnQ);bar.Controls.Add(add);bar.Controls.Add(cp);bar.Controls.Add(del);bar.Controls.Add(paste);bar.Controls.Add(jd);
            root.Controls.Add(bar,0,0);
            SetupScenarioGrid(); SetupFlowGrid();
            root.Controls.Add(_sc,0,1); root.Controls.Add(_flow,0,2);
            _status.Dock=DockStyle.Fill; _status.ForeColor=Color.DimGray; root.Controls.Add(_status,0,3);
            return root;
        }
        private void SetupScenarioGrid()
        {
            _sc.Dock=DockStyle.Fill; _sc.AllowUserToAddRows=false; _sc.AllowUserToDeleteRows=false; _sc.RowHeadersVisible=false; _sc.MultiSelect=false; _sc.SelectionMode=DataGridViewSelectionMode.FullRowSelect; _sc.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            _sc.Columns.Add(new DataGridViewCheckBoxColumn{Name="Aktif",HeaderText="Aktif",FillWeight=45}); _sc.Columns.Add("Ad","Senaryo"); _sc.Columns.Add("Tekerrur","Tekerrür (yıl)"); _sc.Columns.Add("Kaynak","Kaynak"); _sc.Columns.Add("Revizyon","Revizyon"); _sc.Columns.Add("Notlar","Notlar");
            // Committing on dirty state makes a checkbox toggle land in the cell at once, so the
            // value is current when Kaydet next reads it.
            _sc.SelectionChanged += (s,e)=>{if(!_loading){Kaydet();FlowYukle();}}; _sc.CellEndEdit += (s,e)=>Kaydet(); _sc.CurrentCellDirtyStateChanged += (s,e)=>{if(_sc.IsCurrentCellDirty)_sc.CommitEdit(DataGridViewDataErrorContexts.Commit);};
        }
        private void SetupFlowGrid()
        {
            // The new-row placeholder that AllowUserToAddRows shows is skipped when saving.
            _flow.Dock=DockStyle.Fill; _flow.AllowUserToAddRows=true; _flow.AllowUserToDeleteRows=true; _flow.RowHeadersVisible=false; _flow.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            // Reach cells hold ReachItem objects, and combo matching relies on ReachItem equality
            // by Id.
            _flow.Columns.Add(new DataGridViewComboBoxColumn{Name="Reach",HeaderText="Reach"}); _flow.Columns.Add("BaslangicKm","Başlangıç Km"); _flow.Columns.Add("Q","Q (m³/s)"); _flow.Columns.Add("Kaynak","Kaynak / açıklama");
            _flow.CellEndEdit += (s,e)=>FlowKaydet(); _flow.UserDeletedRow += (s,e)=>FlowKaydet();
        }
        private void Yenile()
        {
            _1E1AkarsuProjeEslemeService.GarantiyeAl(_d);
            // Remembers the current scenario Id. When nothing matches after reload, row 0 is
            // selected.
            Guid id=SeciliSenaryo()==null?Guid.Empty:SeciliSenaryo().Id; _loading=true;
            try
            {
                _sc.Rows.Clear(); foreach(var s in _d.Proje.DebiSenaryolari){var r=_sc.Rows.Add(s.Aktif,s.Ad,s.TekerrurYili,s.Kaynak,s.Revizyon,s.Notlar);_sc.Rows[r].Tag=s.Id;}
                // Setting CurrentCell raises SelectionChanged, which _loading suppresses, so
                // FlowYukle is called explicitly next.
                int select=0; for(int i=0;i<_sc.Rows.Count;i++)if((Guid)_sc.Rows[i].Tag==id){select=i;break;} if(_sc.Rows.Count>0){_sc.ClearSelection();_sc.Rows[select].Selected=true;_sc.CurrentCell=_sc.Rows[select].Cells["Ad"];}
                FlowYukle();
            } finally {_loading=false;}
        }
        private void FlowYukle()
        {
            var s=SeciliSenaryo(); _loading=true;
            try
            {
                // Combo items are rebuilt from the current network on every load, so added or
                // renamed reaches show up.
                var reachCol=_flow.Columns["Reach"] as DataGridViewComboBoxColumn; if(reachCol!=null){reachCol.Items.Clear(); foreach(var rr in _d.Proje.Ag.Reachler)reachCol.Items.Add(new ReachItem(rr.Id,rr.Ad));}
                // The early return still runs the finally block, so _loading is reset.
                _flow.Rows.Clear(); if(s==null)return;
                // Rows are displayed sorted by reach Id, then km. The stored list keeps its order
                // until FlowKaydet rebuilds it in grid order.
                foreach(var q in s.Debiler.OrderBy(x=>x.ReachId).ThenBy(x=>x.BaslangicKm))
                {
                    // An assignment whose reach no longer exists gets a null Reach cell, and
                    // FlowKaydet drops it on the next save. The last column shows the scenario's
                    // Kaynak, and FlowKaydet reads only reach, km and Q.
                    var rr=_d.Proje.Ag.Reachler.FirstOrDefault(x=>x.Id==q.ReachId); var row=_flow.Rows.Add(rr==null?null:new ReachItem(rr.Id,rr.Ad),q.BaslangicKm.ToString("0.###"),q.Debi.ToString("0.###"),s.Kaynak); _flow.Rows[row].Tag=q;
                }
            } finally {_loading=false;}
        }
        private void Kaydet()
        {
            // Writes back every row, not just the edited one, matching by the Tag Id. Rows whose
            // scenario is gone are skipped.
            if(_loading)return; foreach(DataGridViewRow r in _sc.Rows){if(r.Tag==null)continue; var id=(Guid)r.Tag; var s=_d.Proje.DebiSenaryolari.FirstOrDefault(x=>x.Id==id); if(s==null)continue;
                // Blank name becomes "Özel" and blank source becomes "Manuel". An unparsable year
                // or Aktif keeps the old value, so typing "abc" over 100 leaves 100.
                s.Aktif=Bool(r.Cells["Aktif"].Value,s.Aktif); s.Ad=CellText(r.Cells["Ad"].Value,"Özel"); s.TekerrurYili=Int(r.Cells["Tekerrur"].Value,s.TekerrurYili); s.Kaynak=CellText(r.Cells["Kaynak"].Value,"Manuel"); s.Revizyon=CellText(r.Cells["Revizyon"].Value,""); s.Notlar=CellText(r.Cells["Notlar"].Value,""); s.SonGuncellemeUtc=DateTime.UtcNow;}
        }
        private void FlowKaydet()
        {
            // The scenario's Debiler list is rebuilt from the grid as a whole, not merged. Rows
            // with no reach are dropped. An unparsable km or Q becomes 0, and a negative Q is
            // clamped to 0. Dependencies are notified once per distinct reach, before or after.
            if(_loading)return; var s=SeciliSenaryo(); if(s==null)return; var eski=s.Debiler.Select(x=>x.ReachId).ToList(); s.Debiler.Clear(); foreach(DataGridViewRow r in _flow.Rows){if(r.IsNewRow)continue;var item=r.Cells["Reach"].Value as ReachItem;if(item==null)continue;double km,q;if(!TryD(r.Cells["BaslangicKm"].Value,out km))km=0;if(!TryD(r.Cells["Q"].Value,out q))q=0;s.Debiler.Add(new _1E1AkarsuDebiAtamasi{ReachId=item.Id,BaslangicKm=km,Debi=Math.Max(0,q)});} s.SonGuncellemeUtc=DateTime.UtcNow; foreach(var reachId in s.Debiler.Select(x=>x.ReachId).Concat(eski).Distinct()) _1E1AkarsuBagimlilikYoneticisi.SenaryoDegisti(_d.Proje,reachId,s.Id,"Debi ataması değişti."); _status.Text=s.Ad+" debi atamaları güncellendi.";
        }
        /// <summary>
        /// The new scenario gets one zero-flow row at km 0 for each reach. Its name uses count+1,
        /// so with 3 scenarios it is "Özel-4".
        /// </summary>
        private void Ekle(){Kaydet();var s=new _1E1AkarsuDebiSenaryosu{Ad="Özel-"+(_d.Proje.DebiSenaryolari.Count+1),Aktif=true,Kaynak="Manuel"}; foreach(var rr in _d.Proje.Ag.Reachler)s.Debiler.Add(new _1E1AkarsuDebiAtamasi{ReachId=rr.Id,BaslangicKm=0,Debi=0}); _d.Proje.DebiSenaryolari.Add(s);Yenile();}
        /// <summary>
        /// Assignments and boundary conditions are copied as new objects, so editing the copy does
        /// not touch the source.
        /// </summary>
        private void Kopyala(){Kaydet();var s=SeciliSenaryo();if(s==null)return;var c=new _1E1AkarsuDebiSenaryosu{Ad=s.Ad+" - Kopya",TekerrurYili=s.TekerrurYili,Aktif=s.Aktif,Kaynak=s.Kaynak,Revizyon=s.Revizyon,Notlar=s.Notlar};foreach(var q in s.Debiler)c.Debiler.Add(new _1E1AkarsuDebiAtamasi{ReachId=q.ReachId,BaslangicKm=q.BaslangicKm,Debi=q.Debi});foreach(var sk in s.SinirKosullari)c.SinirKosullari.Add(_1E1AkarsuSnapshotBuilder.KopyalaSinir(sk));_d.Proje.DebiSenaryolari.Add(c);Yenile();}
        /// <summary>
        /// Result sets tied to the deleted scenario are removed with it. Pending scenario-grid
        /// edits are not saved first, and Yenile reloads from the project.
        /// </summary>
        private void Sil(){var s=SeciliSenaryo();if(s==null)return;_d.Proje.DebiSenaryolari.RemoveAll(x=>x.Id==s.Id);_d.Proje.SonucSetleri.RemoveAll(x=>x.SenaryoId==s.Id);_1E1AkarsuProjeEslemeService.VarsayilanSenaryolariGarantiyeAl(_d);Yenile();}
        private void Paste()
        {
            // Any clipboard exception is treated as empty text.
            var s=SeciliSenaryo(); if(s==null)return; string txt; try{txt=Clipboard.GetText();}catch{txt=string.Empty;} if(string.IsNullOrWhiteSpace(txt)){MessageBox.Show("Panoda yapıştırılacak tablo yok.");return;}
            // Pasted rows are appended to the existing ones. ilk marks where they start, so only
            // reaches of the new rows are notified.
            int n=0, ilk=s.Debiler.Count; foreach(var line in txt.Replace("\r","").Split('\n'))
            {
                // Tab is tried first, as copied from Excel, then semicolon. Lines with fewer than
                // two fields are skipped.
                if(string.IsNullOrWhiteSpace(line))continue; var p=line.Split('\t'); if(p.Length<2)p=line.Split(';'); if(p.Length<2)continue;
                // Reaches are matched by name, ignoring case. Lines with an unknown name are
                // skipped without notice.
                var reachName=p[0].Trim(); var r=_d.Proje.Ag.Reachler.FirstOrDefault(x=>string.Equals(x.Ad,reachName,StringComparison.OrdinalIgnoreCase)); if(r==null)continue;
                // Three or more fields mean name, km, Q, and two fields mean name, Q with km 0. An
                // unparsable km stays 0, but an unparsable Q skips the line. For example,
                // "Ana;1,5;12" gives km 1.5 and Q 12 under a comma-decimal culture.
                double km=0,q=0; if(p.Length>=3){TryD(p[1],out km);if(!TryD(p[2],out q))continue;} else if(!TryD(p[1],out q))continue;
                s.Debiler.Add(new _1E1AkarsuDebiAtamasi{ReachId=r.Id,BaslangicKm=km,Debi=Math.Max(0,q)});n++;
            }
            // FlowYukle redisplays the merged list, and the _loading flag keeps it from triggering
            // FlowKaydet.
            s.SonGuncellemeUtc=DateTime.UtcNow; foreach(var reachId in s.Debiler.Skip(ilk).Select(x=>x.ReachId).Distinct()) _1E1AkarsuBagimlilikYoneticisi.SenaryoDegisti(_d.Proje,reachId,s.Id,"Debi ataması değişti."); FlowYukle(); _status.Text=n+" debi satırı panodan eklendi.";
        }
        private void JunctionDengele()
        {
            // Both grids are saved first so the junction check sees what is currently on screen.
            Kaydet(); FlowKaydet(); var s=SeciliSenaryo(); if(s==null)return;
            var kontrols=_1E1AkarsuJunctionDebiService.KontrolEt(_d.Proje,s);
            // An empty check result is reported as the project having no junctions.
            if(kontrols.Count==0){MessageBox.Show("Projede Junction tanımı yok.");return;}
            string msg=string.Join(Environment.NewLine,kontrols.Select(x=>x.JunctionAdi+": Gelen="+x.GelenQ.ToString("0.###")+"  Giden="+x.GidenQ.ToString("0.###")+"  Fark="+x.Fark.ToString("0.###")));
            // Flows are changed only when the user answers Yes, and the lower grid is then
            // reloaded from the project.
            if(MessageBox.Show(msg+Environment.NewLine+Environment.NewLine+"Tek giden Reach bulunan Junction'larda gelen toplam debiyi giden Reach'e uygulayayım mı?","1E1 Akarsu - Junction Debi Sürekliliği",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
            {
                int n=_1E1AkarsuJunctionDebiService.TekGidenReachlereUygula(_d.Proje,s); FlowYukle(); _status.Text=n+" Junction için giden Reach debisi güncellendi.";
            }
        }
        /// <summary>
        /// Resolves the current row's Tag Id against the project. Returns null with no current row,
        /// no Tag, or an Id not found.
        /// </summary>
        private _1E1AkarsuDebiSenaryosu SeciliSenaryo(){if(_sc.CurrentRow==null||_sc.CurrentRow.Tag==null)return null;var id=(Guid)_sc.CurrentRow.Tag;return _d.Proje.DebiSenaryolari.FirstOrDefault(x=>x.Id==id);}
        private static Button B(string text,int width){return new Button{Text=text,Width=width,Height=34};}
        private static string CellText(object v,string fallback){string s=Convert.ToString(v);return string.IsNullOrWhiteSpace(s)?fallback:s.Trim();}
        private static int Int(object v,int fallback){int i;return int.TryParse(Convert.ToString(v),out i)?i:fallback;}
        /// <summary>
        /// Checkbox cells usually hold a bool directly, and other values are parsed as text.
        /// </summary>
        private static bool Bool(object v,bool fallback){if(v is bool) return(bool)v;bool b;return bool.TryParse(Convert.ToString(v),out b)?b:fallback;}
        /// <summary>
        /// Tries the current culture first, then invariant. Under a comma-decimal culture "2,5"
        /// parses directly, while "2.5" fails there and parses as 2.5 invariantly. Null gives false
        /// with a result of 0.
        /// </summary>
        private static bool TryD(object v,out double result){var s=Convert.ToString(v); if(double.TryParse(s,NumberStyles.Float,CultureInfo.CurrentCulture,out result))return true; return double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out result);}
        /// <summary>
        /// Equality uses only the Id, so a cell value still matches its combo item after the reach
        /// is renamed. ToString supplies the displayed name.
        /// </summary>
        private sealed class ReachItem{public Guid Id{get;private set;}public string Ad{get;private set;}public ReachItem(Guid id,string ad){Id=id;Ad=ad;}public override string ToString(){return Ad;}public override bool Equals(object obj){var other=obj as ReachItem;return other!=null&&other.Id==Id;}public override int GetHashCode(){return Id.GetHashCode();}}
    }
}
