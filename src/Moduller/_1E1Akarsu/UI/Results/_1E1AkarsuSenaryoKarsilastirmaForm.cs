/*
 * Builds a read-only table that compares results across discharge scenarios for the active reach.
 * Each km is one row, and each successful result set adds a water surface elevation column and a
 * depth column. The table is built once when the form is created.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Models;
namespace _valmeTia.Moduller._1E1Akarsu.UI.Results{
 public sealed class _1E1AkarsuSenaryoKarsilastirmaForm:Form{readonly DataGridView _grid=new DataGridView();public _1E1AkarsuSenaryoKarsilastirmaForm(_1E1AkarsuCalismaDurumu d){Text="1E1 Akarsu - Debi Senaryosu Karşılaştırması";Width=1180;Height=720;MinimumSize=new Size(900,520);StartPosition=FormStartPosition.CenterParent;_grid.Dock=DockStyle.Fill;_grid.ReadOnly=true;_grid.RowHeadersVisible=false;_grid.AllowUserToAddRows=false;_grid.AllowUserToDeleteRows=false;_grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;Controls.Add(_grid);Doldur(d);}
 /// <summary>
 /// Sets are ordered by return period, lowest first. A scenario with a return period of zero or
 /// less sorts just before sets whose scenario cannot be found, which go last with int.MaxValue.
 /// Column names use the set Id, so two scenarios with the same name still get distinct columns.
 /// </summary>
 void Doldur(_1E1AkarsuCalismaDurumu d){var reach=_valmeTia.Moduller._1E1Akarsu.Services._1E1AkarsuProjeEslemeService.AktifReach(d);var sets=d.Proje.SonucSetleri.Where(x=>x.ReachId==reach.Id&&x.Basarili).OrderBy(x=>{var sc=d.Proje.DebiSenaryolari.FirstOrDefault(q=>q.Id==x.SenaryoId);return sc==null?int.MaxValue:sc.TekerrurYili<=0?2147483646:sc.TekerrurYili;}).ToList();_grid.Columns.Clear();_grid.Rows.Clear();_grid.Columns.Add("Km","Km");foreach(var set in sets){_grid.Columns.Add("WSE_"+set.Id.ToString("N"),set.SenaryoAdi+" WSE");_grid.Columns.Add("DEP_"+set.Id.ToString("N"),set.SenaryoAdi+" Derinlik");}
  // The rows are the union of the exact km values from all sets, in ascending order. For each set
  // the closest section is used, but only if it lies within 1e-5 of that km. Otherwise two empty
  // cells are added, so each value stays under its own set's column.
  var kms=sets.SelectMany(x=>x.KesitSonuclari).Select(x=>x.Km).Distinct().OrderBy(x=>x).ToList();foreach(var km in kms){var row=new System.Collections.Generic.List<object>{km.ToString("0.000")};foreach(var set in sets){var rec=set.KesitSonuclari.OrderBy(x=>System.Math.Abs(x.Km-km)).FirstOrDefault();if(rec!=null&&System.Math.Abs(rec.Km-km)<1e-5){row.Add(rec.SuKotu.ToString("0.000"));row.Add(rec.Derinlik.ToString("0.000"));}else{row.Add("");row.Add("");}}_grid.Rows.Add(row.ToArray());}}}
}
