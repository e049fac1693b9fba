/*
 * Shows a calculator dialog for one cross-section at a time. It takes a discharge and an energy
 * slope, works out normal and critical water levels, section geometry and capacity discharges, and
 * lists them in a read-only grid. The constructor stacks three rows: a section picker, the Q and
 * slope inputs, and the grid. Any change to the picker or either input runs Calc again. Calc finds
 * the section by the picker's index, so the picker items must stay in the same order as the
 * section list passed in.
 */
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace _valmeTia.Moduller._1E1Akarsu.UI{public sealed class _1E1AkarsuHidrolikHesapForm:Form{readonly IList<_1E1AkarsuKesitHidrolikGirdisi> _sections;readonly ComboBox _section=new ComboBox();readonly NumericUpDown _q=N(0,100000,3),_slope=N(.000001m,1,6);readonly DataGridView _out=new DataGridView();
/// <summary>
/// Starting values are set before the change handlers are attached, and Calc is then called once,
/// so the grid is filled on opening without extra recalculations. A slope of zero or less becomes
/// 0.001 because the slope control cannot go below 0.000001. Both values pass through Clamp because
/// setting a Value outside Minimum and Maximum throws.
/// </summary>
public _1E1AkarsuHidrolikHesapForm(IList<_1E1AkarsuKesitHidrolikGirdisi> sections,double q,double slope){_sections=sections;Text="1E1 Akarsu - Hidrolik Hesap Makinesi";Width=700;Height=540;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterScreen;var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(10),RowCount=3,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,40));root.RowStyles.Add(new RowStyle(SizeType.Absolute,74));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));_section.DropDownStyle=ComboBoxStyle.DropDownList;_section.Dock=DockStyle.Fill;foreach(var s in sections)_section.Items.Add("KM "+s.Km.ToString("0.000"));if(_section.Items.Count>0)_section.SelectedIndex=0;root.Controls.Add(_section,0,0);var inputs=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4};for(int i=0;i<4;i++)inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));inputs.Controls.Add(L("Debi Q (m³/s)"),0,0);inputs.Controls.Add(_q,1,0);inputs.Controls.Add(L("Enerji eğimi"),2,0);inputs.Controls.Add(_slope,3,0);root.Controls.Add(inputs,0,1);_out.Dock=DockStyle.Fill;_out.ReadOnly=true;_out.RowHeadersVisible=false;_out.AllowUserToAddRows=false;_out.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;root.Controls.Add(_out,0,2);Controls.Add(root);_q.Value=Clamp(_q,q);_slope.Value=Clamp(_slope,slope<=0?.001:slope);_section.SelectedIndexChanged+=(s,e)=>Calc();_q.ValueChanged+=(s,e)=>Calc();_slope.ValueChanged+=(s,e)=>Calc();Calc();}
/// <summary>
/// With no section selected nothing is computed, so an empty section list leaves the grid empty.
/// Each depth is a level minus the thalweg elevation: a normal level of 102.350 over a thalweg of
/// 100.000 gives 2.350 m. The geometry and the critical discharge both use the normal level. Any
/// exception from the solvers replaces the whole table with a single "Hata" row holding its
/// message.
/// </summary>
void Calc(){if(_section.SelectedIndex<0)return;var k=_sections[_section.SelectedIndex];double q=(double)_q.Value,s=(double)_slope.Value;try{double normalKot=_1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(k,q,s),kritikKot=_1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(k,q);var g=_1E1AkarsuKesitGeometriHesaplayici.Hesapla(k,normalKot,q);double kritikQ=_1E1AkarsuKritikDerinlikCozucu.KritikDebi(k,normalKot),bankfullQ=_1E1AkarsuNormalDerinlikCozucu.BankfullDebi(k,s);_out.DataSource=new[]{new{Ozellik="Normal su kotu",Deger=normalKot.ToString("0.000"),Birim="m"},new{Ozellik="Normal derinlik",Deger=(normalKot-k.TalvegKotu).ToString("0.000"),Birim="m"},new{Ozellik="Kritik su kotu",Deger=kritikKot.ToString("0.000"),Birim="m"},new{Ozellik="Kritik derinlik",Deger=(kritikKot-k.TalvegKotu).ToString("0.000"),Birim="m"},new{Ozellik="Alan",Deger=g.Alan.ToString("0.000"),Birim="m²"},new{Ozellik="Islak çevre",Deger=g.IslakCevre.ToString("0.000"),Birim="m"},new{Ozellik="Hidrolik yarıçap",Deger=g.HidrolikYaricap.ToString("0.000"),Birim="m"},new{Ozellik="Ortalama hız",Deger=g.OrtalamaHiz.ToString("0.000"),Birim="m/s"},new{Ozellik="Froude",Deger=g.Froude.ToString("0.000"),Birim="-"},new{Ozellik="Mevcut WSE'de kritik Q",Deger=kritikQ.ToString("0.000"),Birim="m³/s"},new{Ozellik="Bankfull / yatak kapasitesi Q",Deger=bankfullQ.ToString("0.000"),Birim="m³/s"}};}catch(Exception ex){_out.DataSource=new[]{new{Ozellik="Hata",Deger=ex.Message,Birim=""}};}}
/// <summary>
/// The step is 0.001 when the control has three or more decimals and 0.1 otherwise, so the
/// six-decimal slope control also moves in steps of 0.001. In Clamp, a double that cannot become a
/// decimal (NaN, infinity, huge values) falls back to Minimum, and any other value is bounded: a Q
/// of 250000 is shown as 100000.
/// </summary>
static NumericUpDown N(decimal min,decimal max,int dec)=>new NumericUpDown{Minimum=min,Maximum=max,DecimalPlaces=dec,Increment=dec>=3?.001m:.1m,Dock=DockStyle.Fill};static Label L(string s)=>new Label{Text=s,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};static decimal Clamp(NumericUpDown n,double v){decimal d;try{d=(decimal)v;}catch{d=n.Minimum;}return d<n.Minimum?n.Minimum:d>n.Maximum?n.Maximum:d;}}}
