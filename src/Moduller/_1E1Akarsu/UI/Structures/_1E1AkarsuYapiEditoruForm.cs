/*
 * Edits the project's list of hydraulic structures. A list on the left supports adding and
 * deleting, and fields on the right hold the name, type, km, active flag and notes of the selected
 * structure. Every field change is written straight into that structure object in the project, and
 * there is no separate save step. While Yenile and Yukle are filling the controls, the _loading
 * flag blocks Kaydet. Without it, the half-loaded values would be written back into the structure.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Domain.Structures;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;
namespace _valmeTia.Moduller._1E1Akarsu.UI.Structures{
 /// <summary>
 /// The list holds only Id and name pairs, and every read or write looks the structure up again in
 /// the project by Id.
 /// </summary>
 public sealed class _1E1AkarsuYapiEditoruForm:Form{readonly _1E1AkarsuCalismaDurumu _d;bool _loading;readonly ListBox _list=new ListBox();
  readonly TextBox _ad=new TextBox();readonly ComboBox _tip=new ComboBox();readonly NumericUpDown _km=new NumericUpDown();readonly CheckBox _aktif=new CheckBox();readonly TextBox _not=new TextBox();
  /// <summary>
  /// The type choices are the enum's names in order, and Yukle and Kaydet convert between
  /// SelectedIndex and the enum by a plain cast. This only matches when the enum's values run 0, 1,
  /// 2 in declaration order.
  /// </summary>
  public _1E1AkarsuYapiEditoruForm(_1E1AkarsuCalismaDurumu d){_d=d??throw new System.ArgumentNullException(nameof(d));Text="1E1 Akarsu - Hidrolik Yapılar";Width=900;Height=560;MinimumSize=new Size(760,480);StartPosition=FormStartPosition.CenterParent;_tip.Items.AddRange(System.Enum.GetNames(typeof(_1E1AkarsuYapiTipi)));_tip.DropDownStyle=ComboBoxStyle.DropDownList;_km.DecimalPlaces=3;_km.Minimum=-1000000;_km.Maximum=1000000;_aktif.Text="Aktif";_not.Multiline=true;
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(12)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,300));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   var left=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};left.RowStyles.Add(new RowStyle(SizeType.Percent,100));left.RowStyles.Add(new RowStyle(SizeType.Absolute,48));_list.Dock=DockStyle.Fill;left.Controls.Add(_list,0,0);
   var b=new FlowLayoutPanel{Dock=DockStyle.Fill};var ekle=new Button{Text="+ Yapı",Width=105,Height=32};var sil=new Button{Text="Sil",Width=90,Height=32};ekle.Click+=(s,e)=>Ekle();sil.Click+=(s,e)=>Sil();b.Controls.Add(ekle);b.Controls.Add(sil);left.Controls.Add(b,0,1);
   var form=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=7,ColumnCount=2,Padding=new Padding(12)};form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   // The notes box spans rows 4 and 5, which leaves row 6 free for the warning label.
   AddRow(form,0,"Ad",_ad);AddRow(form,1,"Tip",_tip);AddRow(form,2,"Km",_km);AddRow(form,3,"Durum",_aktif);AddRow(form,4,"Notlar",_not);form.SetRowSpan(_not,2);
   var note=new Label{Text="Bridge / Culvert / Weir geometrisi proje içinde saklanır. Sayısal yapı kayıpları doğrulanmış solver etkinleştirilene kadar ana 1D analize otomatik eklenmez.",Dock=DockStyle.Fill,ForeColor=Color.DarkOrange};form.Controls.Add(note,0,6);form.SetColumnSpan(note,2);
   // The handlers are attached only after the controls are built, and the final Yenile fills the
   // list and loads the first selection.
   root.Controls.Add(left,0,0);root.Controls.Add(form,1,0);Controls.Add(root);_list.SelectedIndexChanged+=(s,e)=>Yukle();_ad.TextChanged+=(s,e)=>Kaydet();_tip.SelectedIndexChanged+=(s,e)=>Kaydet();_km.ValueChanged+=(s,e)=>Kaydet();_aktif.CheckedChanged+=(s,e)=>Kaydet();_not.TextChanged+=(s,e)=>Kaydet();Yenile();}
  /// <summary>
  /// Both branches use absolute sizing: row 4 (notes) is 120 high and every other row is 42.
  /// </summary>
  void AddRow(TableLayoutPanel t,int row,string label,Control c){t.RowStyles.Add(new RowStyle(row==4?SizeType.Absolute:SizeType.Absolute,row==4?120:42));t.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft},0,row);c.Dock=DockStyle.Fill;t.Controls.Add(c,1,row);}
  /// <summary>
  /// The selected Id is saved before the list is cleared, so the same structure is selected again
  /// afterwards. If it is gone, for example after a delete, the first item is chosen. With an empty
  /// list, Yukle resets the fields.
  /// </summary>
  void Yenile(){_loading=true;try{var id=Secili()?.Id??System.Guid.Empty;_list.Items.Clear();foreach(var x in _d.Proje.Yapilar)_list.Items.Add(new Item(x.Id,x.Ad));for(int i=0;i<_list.Items.Count;i++)if(((Item)_list.Items[i]).Id==id){_list.SelectedIndex=i;break;}if(_list.SelectedIndex<0&&_list.Items.Count>0)_list.SelectedIndex=0;Yukle();}finally{_loading=false;}}
  /// <summary>
  /// With nothing selected, the fields show defaults: empty text, the Bridge type, km 0 and
  /// unchecked.
  /// </summary>
  void Yukle(){var y=Secili();_loading=true;try{_ad.Text=y?.Ad??string.Empty;_tip.SelectedIndex=(int)(y?.Tip??_1E1AkarsuYapiTipi.Bridge);_km.Value=Clamp(_km,y?.Km??0);_aktif.Checked=y?.Aktif??false;_not.Text=y?.Notlar??string.Empty;}finally{_loading=false;}}
  /// <summary>
  /// A blank or whitespace-only name is ignored, so the structure keeps its old name, while other
  /// names are trimmed. The list text is only refreshed by the next Yenile.
  /// </summary>
  void Kaydet(){if(_loading)return;var y=Secili();if(y==null)return;if(!string.IsNullOrWhiteSpace(_ad.Text))y.Ad=_ad.Text.Trim();if(_tip.SelectedIndex>=0)y.Tip=(_1E1AkarsuYapiTipi)_tip.SelectedIndex;y.Km=(double)_km.Value;y.Aktif=_aktif.Checked;y.Notlar=_not.Text??string.Empty;}
  /// <summary>
  /// A new structure belongs to the active reach and starts as a Culvert. Its number is the count
  /// plus one: with 3 structures it is named "Yapı-04". After deletions, names can therefore
  /// repeat.
  /// </summary>
  void Ekle(){var r=_1E1AkarsuProjeEslemeService.AktifReach(_d);var y=new _1E1AkarsuHidrolikYapi{ReachId=r.Id,Ad="Yapı-"+(_d.Proje.Yapilar.Count+1).ToString("00"),Tip=_1E1AkarsuYapiTipi.Culvert};_d.Proje.Yapilar.Add(y);Yenile();}
  /// <summary>
  /// Every entry with the selected Id is removed, and Yenile then falls back to the first remaining
  /// item.
  /// </summary>
  void Sil(){var y=Secili();if(y==null)return;_d.Proje.Yapilar.RemoveAll(x=>x.Id==y.Id);Yenile();}
  /// <summary>
  /// Returns null when nothing is selected or when the Id is no longer in the project.
  /// </summary>
  _1E1AkarsuHidrolikYapi Secili()=>_list.SelectedItem is Item it?_d.Proje.Yapilar.FirstOrDefault(y=>y.Id==it.Id):null;
  /// <summary>
  /// NaN, infinity or out-of-range values make Convert.ToDecimal throw, and the result then falls
  /// back to Minimum before the bounds are applied.
  /// </summary>
  static decimal Clamp(NumericUpDown n,double v){decimal d;try{d=System.Convert.ToDecimal(v);}catch{d=n.Minimum;}return d<n.Minimum?n.Minimum:d>n.Maximum?n.Maximum:d;}
  /// <summary>
  /// The ListBox displays what ToString returns, so each entry shows the structure's name.
  /// </summary>
  sealed class Item{public System.Guid Id{get;private set;}public string Ad{get;private set;}public Item(System.Guid id,string ad){Id=id;Ad=ad;}public override string ToString()=>Ad;}}
}
