/*
 * A dialog where the user picks a profile view style and a band set style, and sets a reference
 * bottom elevation and a view height for each alignment. The caller's rows fill a grid. Values are
 * edited in the cells directly, or typed once in the bulk fields and copied to the selected rows
 * or to all rows. On confirm, every row's text is parsed and range-checked in order and written
 * back into the caller's row objects by index. The chosen styles' ids and names are then exposed
 * through properties, and the dialog closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
namespace _valmeTia
{
    /// <summary>
    /// Pairs a style's display name with its database id. ToString returns the name, which is what
    /// the combo boxes show for each item.
    /// </summary>
    internal sealed class KoridorBatchStyleChoice
    {
        internal readonly string Name;
        internal readonly ObjectId Id;
        internal KoridorBatchStyleChoice(string name,ObjectId id){Name=name;Id=id;}
        public override string ToString(){return Name;}
    }
    /// <summary>
    /// Holds the values Confirm overwrites in place: Bottom and Height are replaced with the
    /// validated grid values, while AlignmentId and AlignmentName are left untouched.
    /// </summary>
    internal sealed class KoridorBatchProfileRow
    {
        internal ObjectId AlignmentId; internal string AlignmentName; internal double Bottom,Height;
    }

    internal sealed class KoridorBatchProfileDialog:Form
    {
        /// <summary>
        /// This is the list passed to the constructor, not a copy. Confirm writes into it by grid
        /// row index, which lines up because grid rows are added in list order and users cannot
        /// add, delete or sort rows.
        /// </summary>
        internal readonly List<KoridorBatchProfileRow> ResultRows;
        /// <summary>
        /// These style properties are assigned only in Confirm, after every grid row has validated
        /// and both combo boxes have a selection.
        /// </summary>
        internal ObjectId SelectedViewStyleId{get;private set;}
        internal ObjectId SelectedBandId{get;private set;}
        internal string SelectedViewStyleName{get;private set;}
        internal string SelectedBandStyleName{get;private set;}
        private readonly DataGridView grid=new DataGridView();
        private readonly ComboBox viewStyles=new ComboBox();
        private readonly ComboBox bandStyles=new ComboBox();
        private readonly TextBox bulkBottom=new TextBox();
        private readonly TextBox bulkHeight=new TextBox();

        internal KoridorBatchProfileDialog(List<KoridorBatchProfileRow> rows,List<KoridorBatchStyleChoice> profileViewStyles,List<KoridorBatchStyleChoice> bandSetStyles,string defaultStyle,string defaultBand)
        {
            ResultRows=rows;
            Text="Toplu Profil Görünüşü – Stil ve Referans Kotları";
            StartPosition=FormStartPosition.CenterParent;MinimumSize=new Size(960,620);ClientSize=new Size(1040,670);Font=new Font("Segoe UI",9f);AutoScaleMode=AutoScaleMode.Font;
            FormBorderStyle=FormBorderStyle.Sizable;MinimizeBox=false;MaximizeBox=true;
            var main=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=1,RowCount=5,AutoSize=false};
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,82));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,94));main.RowStyles.Add(new RowStyle(SizeType.Absolute,58));main.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
            Controls.Add(main);
            var scrollPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};
            scrollPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));scrollPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            scrollPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,25));scrollPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            scrollPanel.Controls.Add(new Label{Text="Profile View stili",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0);
            scrollPanel.Controls.Add(new Label{Text="Profile View Band Set stili",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},1,0);
            viewStyles.DropDownStyle=ComboBoxStyle.DropDownList;bandStyles.DropDownStyle=ComboBoxStyle.DropDownList;viewStyles.Dock=bandStyles.Dock=DockStyle.Fill;
            scrollPanel.Controls.Add(viewStyles,0,1);scrollPanel.Controls.Add(bandStyles,1,1);main.Controls.Add(scrollPanel,0,0);
            foreach(var s in profileViewStyles)viewStyles.Items.Add(s);foreach(var s in bandSetStyles)bandStyles.Items.Add(s);
            // The default is matched by name, ignoring case. If no name matches, FindIndex returns
            // -1 and Math.Max selects the first item instead. If the list is empty, nothing is
            // selected, and Confirm will then refuse to close.
            int si=profileViewStyles.FindIndex(s=>string.Equals(s.Name,defaultStyle,StringComparison.OrdinalIgnoreCase)); if(viewStyles.Items.Count>0)viewStyles.SelectedIndex=Math.Max(0,si);
            int bi=bandSetStyles.FindIndex(s=>string.Equals(s.Name,defaultBand,StringComparison.OrdinalIgnoreCase)); if(bandStyles.Items.Count>0)bandStyles.SelectedIndex=Math.Max(0,bi);

            grid.Dock=DockStyle.Fill;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;
            grid.MultiSelect=true;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowHeadersVisible=false;grid.AutoGenerateColumns=false;
            grid.BackgroundColor=SystemColors.Window;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Güzergah",Name="Alignment",ReadOnly=true,FillWeight=56,SortMode=DataGridViewColumnSortMode.NotSortable});
            grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Referans Alt Kot (m)",Name="Bottom",FillWeight=24,SortMode=DataGridViewColumnSortMode.NotSortable});
            grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Görünüm Kot Yüksekliği (m)",Name="Height",FillWeight=30,SortMode=DataGridViewColumnSortMode.NotSortable});
            // Each value is shown with at most three decimals in the current culture, so 12.3456
            // appears as 12.346. Confirm parses this displayed text, so even unedited values come
            // back rounded to three decimals.
            foreach(var r in rows)grid.Rows.Add(r.AlignmentName,r.Bottom.ToString("0.###",CultureInfo.CurrentCulture),r.Height.ToString("0.###",CultureInfo.CurrentCulture));
            // The selection is cleared so that "apply to selected rows" does nothing until the
            // user actually picks rows.
            if(grid.Rows.Count>0)grid.ClearSelection();
            // Setting ThrowException to false swallows grid data errors. Values are checked later
            // by TryNumber in Confirm instead.
            grid.DataError+=delegate(object s,DataGridViewDataErrorEventArgs e){e.ThrowException=false;};
            main.Controls.Add(grid,0,1);
            var bulk=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=6,RowCount=2};
            bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,18));bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,12));bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,22));bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,11));bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,22));bulk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,15));
            bulk.RowStyles.Add(new RowStyle(SizeType.Absolute,47));bulk.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            bulk.Controls.Add(new Label{Text="Toplu referans kotu (m):",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0);bulk.Controls.Add(bulkBottom,1,0);
            bulk.Controls.Add(new Label{Text="Toplu yükseklik (en az 10 m):",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},2,0);bulk.Controls.Add(bulkHeight,3,0);
            bulkBottom.Dock=DockStyle.Fill;bulkHeight.Dock=DockStyle.Fill;bulkBottom.Text="0";bulkHeight.Text="10";
            var bulkApply=new Button{Text="Seçili satırlara uygula",Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleCenter};
            var bulkAll=new Button{Text="Tümüne uygula",Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleCenter};
            bulk.Controls.Add(bulkApply,4,0);bulk.Controls.Add(bulkAll,5,0);
            bulkApply.Click+=delegate{ApplyBulk(false);};bulkAll.Click+=delegate{ApplyBulk(true);};
            var note=new Label{Text="Tabloda satırları Ctrl/Shift ile çoklu seçebilir veya kotları doğrudan düzenleyebilirsiniz.",ForeColor=Color.DimGray,Dock=DockStyle.Fill,AutoEllipsis=false,TextAlign=ContentAlignment.MiddleLeft};
            bulk.Controls.Add(note,0,1);bulk.SetColumnSpan(note,6);main.Controls.Add(bulk,0,2);
            main.Controls.Add(new Label{Text="Profili bulunmayan güzergâhlarda başlangıç: 0–10 m. Profili bulunanlarda alt/üst pay otomatik önerilir."+Environment.NewLine+"Güzergâh kilometre sınırları değiştirilmez; görünüm yüksekliği en az 10 m tutulur.",AutoEllipsis=false,Dock=DockStyle.Fill,ForeColor=Color.DimGray,TextAlign=ContentAlignment.MiddleLeft},0,3);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            // Cancel closes the form through its DialogResult. The OK button has no DialogResult,
            // so the form closes only when Confirm sets one after validation passes.
            var cancel=new Button{Text="İPTAL",Width=120,Height=34,DialogResult=DialogResult.Cancel};var ok=new Button{Text="ÇİZİMDE YER SEÇ",Width=178,Height=34};
            ok.Click+=Confirm;buttons.Controls.Add(cancel);buttons.Controls.Add(ok);main.Controls.Add(buttons,0,4);
            CancelButton=cancel;AcceptButton=ok;
        }
        /// <summary>
        /// Parsing is tried three ways in turn: current culture, then invariant culture, then
        /// invariant culture after replacing commas with dots. For example, "1,5" under the
        /// invariant culture fails the first two tries (Float does not allow a thousands separator)
        /// and becomes 1.5 on the third. Null input fails all three. NaN and infinity are rejected
        /// even when they parse.
        /// </summary>
        private static bool TryNumber(string value,out double number)
        {
            if(double.TryParse(value,NumberStyles.Float,CultureInfo.CurrentCulture,out number))return !double.IsNaN(number)&&!double.IsInfinity(number);
            if(double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out number))return !double.IsNaN(number)&&!double.IsInfinity(number);
            return double.TryParse((value??string.Empty).Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out number)&&!double.IsNaN(number)&&!double.IsInfinity(number);
        }
        private void ApplyBulk(bool all)
        {
            // EndEdit commits any cell the user is still typing in before the bulk values
            // overwrite it.
            grid.EndEdit();double b,h;
            // The limits are |bottom| < 1e9 and 10 ≤ height < 1e9, and the top (bottom + height)
            // must also stay below 1e9 in magnitude. So bottom -5 with height 10 passes, while a
            // height of 9.5 is rejected.
            if(!TryNumber(bulkBottom.Text,out b)||Math.Abs(b)>=1e9||!TryNumber(bulkHeight.Text,out h)||h<10.0||h>=1e9||Math.Abs(b+h)>=1e9)
            { MessageBox.Show(this,"Geçerli referans kotu ve en az 10 m görünüm yüksekliği giriniz.","Değer Kontrolü",MessageBoxButtons.OK,MessageBoxIcon.Warning);return; }
            // "All" takes every row index. Otherwise only the rows the user selected are used, and
            // the order of SelectedRows does not matter here.
            List<int> rows=all?grid.Rows.Cast<DataGridViewRow>().Select(r=>r.Index).ToList():grid.SelectedRows.Cast<DataGridViewRow>().Select(r=>r.Index).ToList();
            if(rows.Count==0){MessageBox.Show(this,"Önce bir veya birkaç güzergah satırı seçiniz.","Toplu Düzenleme",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            foreach(int i in rows)
            {
                // The values are stored as formatted strings, like the initial fill, so Confirm
                // parses them the same way as typed text.
                grid.Rows[i].Cells[1].Value=b.ToString("0.###",CultureInfo.CurrentCulture);grid.Rows[i].Cells[2].Value=h.ToString("0.###",CultureInfo.CurrentCulture);
            }
        }
        private void Confirm(object sender,EventArgs e)
        {
            // If the current cell edit cannot be committed, confirmation stops and the dialog
            // stays open.
            if(!grid.EndEdit())return;
            for(int i=0;i<grid.Rows.Count;i++)
            {
                var row=grid.Rows[i];double b,h;
                // These are the same range rules as the bulk fields. The first failing row is
                // reported 1-based, and the cursor moves to its bottom cell.
                if(!TryNumber(Convert.ToString(row.Cells[1].Value),out b)||!TryNumber(Convert.ToString(row.Cells[2].Value),out h)||Math.Abs(b)>=1e9||h<10.0||h>=1e9||Math.Abs(b+h)>=1e9)
                { MessageBox.Show(this,(i+1)+". satır: Geçerli alt kot ve en az 10 m yükseklik giriniz.","Tablo Kontrolü",MessageBoxButtons.OK,MessageBoxIcon.Warning);grid.CurrentCell=row.Cells[1];return; }
                // Each row is written as soon as it passes. If a later row fails, the earlier rows
                // in ResultRows already hold their new values.
                ResultRows[i].Bottom=b;ResultRows[i].Height=h;
            }
            var vs=viewStyles.SelectedItem as KoridorBatchStyleChoice;var bs=bandStyles.SelectedItem as KoridorBatchStyleChoice;
            // Styles are checked only after all rows have been written back, so a missing style
            // selection still leaves the rows updated.
            if(vs==null||bs==null){MessageBox.Show(this,"Profile View ve Band Set stilini seçiniz.");return;}
            SelectedViewStyleId=vs.Id;SelectedBandId=bs.Id;SelectedViewStyleName=vs.Name;SelectedBandStyleName=bs.Name;
            DialogResult=DialogResult.OK;Close();
        }
    }
}
