/*
 * Shows model validation messages in a read-only grid that selects whole rows. A null message
 * sequence gives an empty grid.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Domain.Validation;
namespace _valmeTia.Moduller._1E1Akarsu.UI.Validation{
 /// <summary>
 /// Each message becomes a row with its level as text, its code, a km to three decimals or blank
 /// when there is none, and its text. ToList is needed because DataSource needs a list, not a lazy
 /// sequence.
 /// </summary>
 public sealed class _1E1AkarsuDogrulamaForm:Form{public _1E1AkarsuDogrulamaForm(IEnumerable<_1E1AkarsuDogrulamaMesaji> messages){Text="1E1 Akarsu - Model Doğrulama";Width=1050;Height=620;MinimumSize=new Size(800,480);StartPosition=FormStartPosition.CenterParent;var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,RowHeadersVisible=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect};grid.DataSource=(messages??Enumerable.Empty<_1E1AkarsuDogrulamaMesaji>()).Select(x=>new{Seviye=x.Seviye.ToString(),x.Kod,Km=x.Km.HasValue?x.Km.Value.ToString("0.000"):"",x.Mesaj}).ToList();Controls.Add(grid);}}
}
