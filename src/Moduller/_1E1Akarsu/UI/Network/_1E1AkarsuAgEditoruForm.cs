/*
 * A Windows Forms dialog for editing the reaches and junctions of the project network held in the
 * working state passed to the constructor. The left list edits a reach's name and its upstream and
 * downstream junctions, and the right list edits junction names. Each load method raises
 * `_loading` while it fills controls, so change events fired by those fills do not save anything.
 * Each add or delete changes the project collections directly and then calls Yenile, which
 * rebuilds both lists and restores the selection by Id.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;
namespace _valmeTia.Moduller._1E1Akarsu.UI.Network
{
    public sealed class _1E1AkarsuAgEditoruForm : Form
    {
        /// <summary>
        /// `_loading` is true while controls are filled in code, so ReachKaydet and JunctionKaydet
        /// return early and do not write half-filled combo values back to the model.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d; private bool _loading;
        private readonly ListBox _reachList=new ListBox(), _junctionList=new ListBox();
        private readonly TextBox _reachAd=new TextBox(), _junctionAd=new TextBox();
        private readonly ComboBox _up=new ComboBox(), _down=new ComboBox();
        public _1E1AkarsuAgEditoruForm(_1E1AkarsuCalismaDurumu d)
        {
            _d=d??throw new ArgumentNullException("d"); Text="1E1 Akarsu - Akarsu Ağı / Reach / Junction"; Width=980; Height=620; MinimumSize=new Size(820,520); StartPosition=FormStartPosition.CenterParent;
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(12)}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            root.Controls.Add(ReachPanel(),0,0); root.Controls.Add(JunctionPanel(),1,0); Controls.Add(root);
            _reachList.SelectedIndexChanged+=(s,e)=>ReachYukle(); _junctionList.SelectedIndexChanged+=(s,e)=>JunctionYukle();
            // A name is saved when its text box loses focus, but a junction combo change is saved
            // at once.
            _reachAd.Leave+=(s,e)=>ReachKaydet(); _junctionAd.Leave+=(s,e)=>JunctionKaydet(); _up.SelectedIndexChanged+=(s,e)=>ReachKaydet(); _down.SelectedIndexChanged+=(s,e)=>ReachKaydet();
            Yenile();
        }
        private Control ReachPanel()
        {
            var g=new GroupBox{Text="Reach'ler",Dock=DockStyle.Fill,Padding=new Padding(10)};
            // Row 0 takes the remaining height for the list, and the four fixed rows are 38, 42,
            // 42 and 46 pixels for the name, the two combos and the buttons.
            var p=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,ColumnCount=1}; p.RowStyles.Add(new RowStyle(SizeType.Percent,100)); for(int i=0;i<4;i++)p.RowStyles.Add(new RowStyle(SizeType.Absolute,i==0?38:(i==3?46:42)));
            _reachList.Dock=DockStyle.Fill; p.Controls.Add(_reachList,0,0); p.Controls.Add(Labeled("Reach adı", _reachAd),0,1); p.Controls.Add(Labeled("Memba Junction", _up),0,2); p.Controls.Add(Labeled("Mansap Junction", _down),0,3);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill}; var add=new Button{Text="+ Reach",Width=105,Height=32}; var del=new Button{Text="Reach Sil",Width=105,Height=32}; var act=new Button{Text="Aktif Yap",Width=105,Height=32}; add.Click+=(s,e)=>ReachEkle(); del.Click+=(s,e)=>ReachSil(); act.Click+=(s,e)=>AktifYap(); actions.Controls.Add(add); actions.Controls.Add(del); actions.Controls.Add(act); p.Controls.Add(actions,0,4); g.Controls.Add(p); return g;
        }
        private Control JunctionPanel()
        {
            var g=new GroupBox{Text="Junction'lar",Dock=DockStyle.Fill,Padding=new Padding(10)}; var p=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1}; p.RowStyles.Add(new RowStyle(SizeType.Percent,100)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,46)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
            _junctionList.Dock=DockStyle.Fill; p.Controls.Add(_junctionList,0,0); p.Controls.Add(Labeled("Junction adı", _junctionAd),0,1);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill}; var add=new Button{Text="+ Junction",Width=110,Height=32}; var del=new Button{Text="Junction Sil",Width=110,Height=32}; add.Click+=(s,e)=>JunctionEkle(); del.Click+=(s,e)=>JunctionSil(); actions.Controls.Add(add); actions.Controls.Add(del); p.Controls.Add(actions,0,2);
            p.Controls.Add(new Label{Text="Reach'in memba/mansap Junction alanları soldan atanır. Gelen/giden Reach listeleri otomatik senkronize edilir.",Dock=DockStyle.Fill,ForeColor=Color.DimGray},0,3); g.Controls.Add(p); return g;
        }
        /// <summary>
        /// A combo is forced to DropDownList so only listed items can be picked, which ComboId
        /// relies on when it casts SelectedItem to Item.
        /// </summary>
        private Control Labeled(string text, Control c){var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2}; p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); p.Controls.Add(new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0); c.Dock=DockStyle.Fill; if(c is ComboBox) ((ComboBox)c).DropDownStyle=ComboBoxStyle.DropDownList; p.Controls.Add(c,1,0); return p;}
        private void Yenile()
        {
            // GarantiyeAl runs first, so the lists are built from the network after that call has
            // run on the working state.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(_d); _loading=true;
            // The selections are captured by Id before the lists are cleared. With no reach
            // selected, the project's active reach is used. With no junction selected, Guid.Empty
            // is used, so Select falls back to the first item.
            try{var seciliReachId=SeciliReach()==null?_d.Proje.AktifReachId:SeciliReach().Id; var seciliJunctionId=SeciliJunction()==null?Guid.Empty:SeciliJunction().Id;
                _reachList.Items.Clear(); foreach(var r in _d.Proje.Ag.Reachler) _reachList.Items.Add(new Item(r.Id,r.Ad));
                _junctionList.Items.Clear(); foreach(var j in _d.Proje.Ag.Junctionlar) _junctionList.Items.Add(new Item(j.Id,j.Ad));
                // ReachYukle and JunctionYukle are called explicitly so the editors are refilled
                // from the restored selections.
                Select(_reachList,seciliReachId); Select(_junctionList,seciliJunctionId); ReachYukle(); JunctionYukle();
            } finally{_loading=false;}
        }
        private void ReachYukle()
        {
            var r=SeciliReach(); _loading=true;
            try{_reachAd.Text=r==null?string.Empty:r.Ad; DoldurJunctionCombo(_up, r==null?(Guid?)null:r.UpstreamJunctionId); DoldurJunctionCombo(_down, r==null?(Guid?)null:r.DownstreamJunctionId);}
            finally{_loading=false;}
        }
        private void JunctionYukle(){var j=SeciliJunction(); _loading=true; try{_junctionAd.Text=j==null?string.Empty:j.Ad;} finally{_loading=false;}}
        /// <summary>
        /// A blank name keeps the old one, and a "(yok)" combo choice becomes null. Every
        /// junction's reach lists are then rebuilt from all reach endpoints.
        /// </summary>
        private void ReachKaydet(){ if(_loading)return; var r=SeciliReach(); if(r==null)return; r.Ad=string.IsNullOrWhiteSpace(_reachAd.Text)?r.Ad:_reachAd.Text.Trim(); r.UpstreamJunctionId=ComboId(_up); r.DownstreamJunctionId=ComboId(_down); BaglantilariSenkronizeEt(); }
        private void JunctionKaydet(){ if(_loading)return; var j=SeciliJunction(); if(j==null)return; if(!string.IsNullOrWhiteSpace(_junctionAd.Text)) j.Ad=_junctionAd.Text.Trim(); }
        /// <summary>
        /// The new reach goes into the first river, and an "Akarsu" river is created if none
        /// exists. Its name comes from the count: with 3 reaches it is "Reach-04". It becomes the
        /// active reach and uses the project surface handle.
        /// </summary>
        private void ReachEkle(){ var n=_d.Proje.Ag.Nehirler.FirstOrDefault(); if(n==null){n=new Domain.Network._1E1AkarsuNehir{Ad="Akarsu"}; _d.Proje.Ag.Nehirler.Add(n);} var r=new Domain.Network._1E1AkarsuReach{Ad="Reach-"+(_d.Proje.Ag.Reachler.Count+1).ToString("00"),NehirId=n.Id,SurfaceHandle=_d.Proje.YuzeyHandle}; _d.Proje.Ag.Reachler.Add(r); n.ReachIdleri.Add(r.Id); _d.Proje.AktifReachId=r.Id; _1E1AkarsuProjeEslemeService.GarantiyeAl(_d); Yenile(); }
        /// <summary>
        /// At least one reach must remain. The deleted Id is stripped from rivers, junction lists,
        /// scenario discharges and boundary conditions, result sets and the section cache. Index 0
        /// exists afterwards because the count was at least 2 before the removal.
        /// </summary>
        private void ReachSil(){ var r=SeciliReach(); if(r==null)return; if(_d.Proje.Ag.Reachler.Count<=1){MessageBox.Show("Projede en az bir Reach kalmalıdır.");return;} _d.Proje.Ag.Reachler.RemoveAll(x=>x.Id==r.Id); foreach(var n in _d.Proje.Ag.Nehirler) n.ReachIdleri.RemoveAll(x=>x==r.Id); foreach(var j in _d.Proje.Ag.Junctionlar){j.GelenReachIdleri.RemoveAll(x=>x==r.Id);j.GidenReachIdleri.RemoveAll(x=>x==r.Id);} foreach(var s in _d.Proje.DebiSenaryolari){s.Debiler.RemoveAll(x=>x.ReachId==r.Id);s.SinirKosullari.RemoveAll(x=>x.ReachId==r.Id);} _d.Proje.SonucSetleri.RemoveAll(x=>x.ReachId==r.Id); _d.ReachKesitCache.Remove(r.Id); _d.Proje.AktifReachId=_d.Proje.Ag.Reachler[0].Id; Yenile(); }
        /// <summary>
        /// The name is numbered from the current count, so an empty list yields "Junction-01".
        /// </summary>
        private void JunctionEkle(){_d.Proje.Ag.Junctionlar.Add(new Domain.Network._1E1AkarsuJunction{Ad="Junction-"+(_d.Proje.Ag.Junctionlar.Count+1).ToString("00")});Yenile();}
        /// <summary>
        /// Reaches that pointed at the junction get their endpoint cleared first, so no reach keeps
        /// an Id that is no longer in the list.
        /// </summary>
        private void JunctionSil(){var j=SeciliJunction(); if(j==null)return; foreach(var r in _d.Proje.Ag.Reachler){if(r.UpstreamJunctionId==j.Id)r.UpstreamJunctionId=null; if(r.DownstreamJunctionId==j.Id)r.DownstreamJunctionId=null;} _d.Proje.Ag.Junctionlar.RemoveAll(x=>x.Id==j.Id);Yenile();}
        /// <summary>
        /// The selected reach becomes the active one and the dialog closes with OK.
        /// </summary>
        private void AktifYap(){var r=SeciliReach(); if(r==null)return; _d.Proje.AktifReachId=r.Id; DialogResult=DialogResult.OK; Close();}
        /// <summary>
        /// The lists are cleared and then rebuilt: a reach is incoming at its downstream junction
        /// and outgoing at its upstream junction. For example, reach R with up J1 and down J2 gives
        /// J1.Giden=[R] and J2.Gelen=[R]. Ids with no matching junction are skipped.
        /// </summary>
        private void BaglantilariSenkronizeEt(){ foreach(var j in _d.Proje.Ag.Junctionlar){j.GelenReachIdleri.Clear();j.GidenReachIdleri.Clear();} foreach(var r in _d.Proje.Ag.Reachler){ if(r.DownstreamJunctionId.HasValue){var j=_d.Proje.Ag.Junctionlar.FirstOrDefault(x=>x.Id==r.DownstreamJunctionId.Value); if(j!=null&&!j.GelenReachIdleri.Contains(r.Id))j.GelenReachIdleri.Add(r.Id);} if(r.UpstreamJunctionId.HasValue){var j=_d.Proje.Ag.Junctionlar.FirstOrDefault(x=>x.Id==r.UpstreamJunctionId.Value); if(j!=null&&!j.GidenReachIdleri.Contains(r.Id))j.GidenReachIdleri.Add(r.Id);} } }
        /// <summary>
        /// Entry 0 is "(yok)" with Guid.Empty and stands for no junction. A null selection maps to
        /// it, so the combo never stays unselected once filled.
        /// </summary>
        private void DoldurJunctionCombo(ComboBox c, Guid? selected){ c.Items.Clear(); c.Items.Add(new Item(Guid.Empty,"(yok)")); foreach(var j in _d.Proje.Ag.Junctionlar) c.Items.Add(new Item(j.Id,j.Ad)); Select(c, selected?? Guid.Empty); }
        /// <summary>
        /// This is the inverse of DoldurJunctionCombo: no selection or Guid.Empty gives null.
        /// </summary>
        private Guid? ComboId(ComboBox c){var i=c.SelectedItem as Item; return i==null||i.Id==Guid.Empty?(Guid?)null:i.Id;}
        /// <summary>
        /// The reach is looked up by Id in the project each time, so this returns null when the
        /// selected Id is no longer in the network.
        /// </summary>
        private Domain.Network._1E1AkarsuReach SeciliReach(){var i=_reachList.SelectedItem as Item; return i==null?null:_d.Proje.Ag.Reachler.FirstOrDefault(r=>r.Id==i.Id);}
        private Domain.Network._1E1AkarsuJunction SeciliJunction(){var i=_junctionList.SelectedItem as Item; return i==null?null:_d.Proje.Ag.Junctionlar.FirstOrDefault(j=>j.Id==i.Id);}
        /// <summary>
        /// Select picks the first item whose Id matches, otherwise item 0. An empty list is left
        /// unselected.
        /// </summary>
        private static void Select(ListBox l, Guid id){for(int i=0;i<l.Items.Count;i++) if(((Item)l.Items[i]).Id==id){l.SelectedIndex=i;return;} if(l.Items.Count>0)l.SelectedIndex=0;}
        private static void Select(ComboBox l, Guid id){for(int i=0;i<l.Items.Count;i++) if(((Item)l.Items[i]).Id==id){l.SelectedIndex=i;return;} if(l.Items.Count>0)l.SelectedIndex=0;}
        /// <summary>
        /// ToString returns Ad, which is the text the ListBox and ComboBox display for each entry.
        /// </summary>
        private sealed class Item { public Guid Id{get;private set;} public string Ad{get;private set;} public Item(Guid id,string ad){Id=id;Ad=ad;} public override string ToString(){return Ad;}}
    }
}
