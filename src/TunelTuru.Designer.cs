using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia;
using System.Runtime.InteropServices.WindowsRuntime;
using static System.Net.Mime.MediaTypeNames;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Aec.DatabaseServices;
using System.Windows.Forms.VisualStyles;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics.Eventing.Reader;
using System.Resources;

using Autodesk.AutoCAD.Runtime;

using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    public partial class TunelTuru : System.Windows.Forms.Form
    {

        public void CreateLoftedSurface(Polyline pl1, Polyline pl2, double d)
        {
            Autodesk.AutoCAD.DatabaseServices.Database acCurDb;
            acCurDb = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            Autodesk.AutoCAD.DatabaseServices.Transaction tr = acCurDb.TransactionManager.StartTransaction();
            using (AcadDoc.LockDocument())
            {
                using (tr)
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt;
                    bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(acCurDb.BlockTableId,
                                                    OpenMode.ForRead);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr;
                    btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    Autodesk.AutoCAD.DatabaseServices.LoftProfile pl1l = new Autodesk.AutoCAD.DatabaseServices.LoftProfile(pl1);
                    Autodesk.AutoCAD.DatabaseServices.LoftProfile pl2l = new Autodesk.AutoCAD.DatabaseServices.LoftProfile(pl2);

                    Autodesk.AutoCAD.DatabaseServices.LoftProfile[] array = { pl1l, pl2l };


                    Autodesk.AutoCAD.DatabaseServices.Surface.CreateLoftedSurface(array, null, null, new Autodesk.AutoCAD.DatabaseServices.LoftOptions(), true);
                    tr.Commit();
                }
            }
        }


        private void button5_Click(object sender, EventArgs e)
        {

        }

        private void button6_Click(object sender, EventArgs e)
        {
            rowAddDefiner(1);

        }
        private void satEk()
        {
            rowAddDefiner(2);
            dataGridView2[0, 0].Value = "0";
            dataGridView2[1, 0].Value = "450";
            dataGridView2[0, 1].Value = "750";
            dataGridView2[1, 1].Value = "5000";

        }
        void enteredCheck()
        {

            errorTXT = String.Empty;
            button1.Enabled = true;
            button2.Enabled = true;
            button14.Enabled = true;
            button18.Enabled = true;

            if (!ignore)
            {
                for (int i = 0; i < dataGridView1.Rows.Count; i++)
                {
                    for (int j = 0; j < dataGridView1.Columns.Count; j++)
                    {
                        dataGridView1[j, i].ErrorText = "";
                        dataGridView1[j, i].Style.BackColor = Color.Empty;
                    }
                }
                for (int i = 0; i < dataGridView2.Rows.Count; i++)
                {
                    for (int j = 0; j < dataGridView2.Columns.Count; j++)
                    {
                        dataGridView2[j, i].ErrorText = "";
                        dataGridView2[j, i].Style.BackColor = Color.Empty;
                    }
                }

                if (dataGridView1.Rows.Count <= 0)
                {
                    if (!saveLoad)
                    {
                        chck = false;
                        button1.Enabled = false;
                        button2.Enabled = false;
                        button14.Enabled = false;
                        button18.Enabled = false;
                        ed.WriteMessage("\n" + txt49 + "\n");
                        errorTXT = txt49;
                    }

                }

                if (dataGridView2.Rows.Count <= 1)
                {

                    chck = false;
                    button1.Enabled = false;
                    button2.Enabled = false;
                    button14.Enabled = false;
                    button18.Enabled = false;
                    ed.WriteMessage("\n" + txt50 + "\n");
                    errorTXT = txt50;
                }
                else
                {

                    for (int i = 0; i < dataGridView2.Rows.Count - 1; i++)
                    {
                        //rows empty error 
                        if (string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[0].Value as string))
                        {
                            errorTXT = errorTXT + "\n" + (i + 1).ToString() + txt51;
                            chck = false;
                            button1.Enabled = false;
                            button2.Enabled = false;
                            button14.Enabled = false;
                            button18.Enabled = false;
                            dataGridView2[0, i].ErrorText = "\n" + (i + 1).ToString() + txt51;
                            dataGridView2[0, i].Style.BackColor = Color.Pink;
                            break;
                        }
                        else if (string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[1].Value as string))
                        {
                            errorTXT = errorTXT + "\n" + (i + 1).ToString() + txt51;
                            chck = false;
                            button1.Enabled = false;
                            button2.Enabled = false;
                            button14.Enabled = false;
                            button18.Enabled = false;
                            dataGridView2[1, i].ErrorText = "\n" + (i + 1).ToString() + txt52;
                            dataGridView2[1, i].Style.BackColor = Color.Pink;
                            break;
                        }
                        else if (string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[2].Value as string))
                        {
                            errorTXT = errorTXT + "\n" + (i + 1).ToString() + txt53;
                            chck = false;
                            button1.Enabled = false;
                            button2.Enabled = false;
                            button14.Enabled = false;
                            button18.Enabled = false;
                            dataGridView2[2, i].ErrorText = "\n" + (i + 1).ToString() + txt53;
                            dataGridView2[2, i].Style.BackColor = Color.Pink;
                            break;
                        }


                        //başlangıç normalden ufak
                        else if (!string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[0].Value as string) &&  // İş alanı 1 boş değilse 
                        i < dataGridView2.Rows.Count - 2 && !string.IsNullOrEmpty(dataGridView2.Rows[i + 1].Cells[0].Value as string))  // ve eğer bu satır son satır değilse
                        {

                            if (Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i].Cells[0].Value as string)) >= Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i + 1].Cells[0].Value as string)))
                            {
                                errorTXT = errorTXT + "\n" + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt55;
                                chck = false;
                                button1.Enabled = false;
                                button2.Enabled = false;
                                button14.Enabled = false;
                                button18.Enabled = false;
                                dataGridView2[0, i].ErrorText = "\n" + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt55;
                                dataGridView2[0, i].Style.BackColor = Color.Pink;
                                dataGridView2[0, i + 1].Style.BackColor = Color.Pink;
                                break;
                            }
                            else if (dataGridView2.Rows.Count > 1)
                            {
                                if (Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i].Cells[1].Value as string)) > Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i + 1].Cells[0].Value as string)))
                                {
                                    errorTXT = errorTXT + "\n" + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt54 + " " + dataGridView2.Rows[i].Cells[1].Value + " " + txt56;
                                    chck = false;
                                    button1.Enabled = false;
                                    button2.Enabled = false;
                                    button14.Enabled = false;
                                    button18.Enabled = false;
                                    dataGridView2[0, i].ErrorText = "\n" + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt54 + " " + dataGridView2.Rows[i].Cells[1].Value + " " + txt56;
                                    break;
                                }
                                else if (Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i].Cells[0].Value as string)) >= Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i + 1].Cells[0].Value as string)))
                                {
                                    errorTXT = errorTXT + "\n" + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt56;
                                    chck = false;
                                    button1.Enabled = false;
                                    button2.Enabled = false;
                                    button14.Enabled = false;
                                    button18.Enabled = false;
                                    dataGridView2[0, i].ErrorText = "\n" + (dataGridView2.Rows[i + 1].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt56;
                                    break;
                                }
                            }
                        }
                        //Bitiş normalden küçük
                        if (!string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[0].Value as string) && !string.IsNullOrEmpty(dataGridView2.Rows[i].Cells[1].Value as string))
                        {
                            if (Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i].Cells[0].Value as string)) >= Convert.ToDouble(KMformatRemover(dataGridView2.Rows[i].Cells[1].Value as string)))
                            {
                                errorTXT = errorTXT + "\n" + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i].Cells[1].Value as string) + " " + txt55;
                                chck = false;
                                button1.Enabled = false;
                                button2.Enabled = false;
                                button14.Enabled = false;
                                button18.Enabled = false;
                                dataGridView2[0, i].ErrorText = "\n" + (dataGridView2.Rows[i].Cells[0].Value as string) + " " + txt54 + " " + (dataGridView2.Rows[i].Cells[1].Value as string) + " " + txt55;
                                dataGridView2[0, i].Style.BackColor = Color.Pink;
                                dataGridView2[1, i].Style.BackColor = Color.Pink;
                                break;
                            }
                        }

                        if (!chck)// bu satırlar ıs alanları bitiş hataları
                        {
                            bool ad = blockCheck(dataGridView2.Rows[i].Cells[2].Value.ToString());
                            if (!ad)
                            {
                                dataGridView2.Rows[i].Cells[2].ErrorText = "Blok bulunamadı ";
                                dataGridView2.Rows[i].Cells[2].Style.BackColor = Color.Empty;

                            }

                        }
                        foreach (DataGridViewRow row in dataGridView2.Rows)
                        {
                            DataGridViewCell cell = row.Cells[2];

                            if (!string.IsNullOrEmpty(cell.ErrorText))
                            {
                                chck = false;
                                button1.Enabled = false;
                                button2.Enabled = false;
                                button14.Enabled = false;
                                button18.Enabled = false;

                            }
                        }
                    }
                }
                if (!vertical)
                {
                    if (listBox1.SelectedItems.Count == 0)
                    {

                        chck = false;
                        button1.Enabled = false;
                        button2.Enabled = false;
                        button14.Enabled = false;
                        button18.Enabled = false;
                        errorTXT = errorTXT + "\n" + txt57;
                    }
                    if (listBox2.SelectedItems.Count == 0 || listBox2.SelectedItems.Count >= 2)
                    {
                        chck = false;
                        button1.Enabled = false;
                        button2.Enabled = false;
                        button14.Enabled = false;
                        button18.Enabled = false;
                        errorTXT += "\nKullanılacak profil seçilerek tanımlanmalıdır.";
                    }

                }
                else
                {

                }


            }
        }

        public static string KMformatRemover(string a)
        {
            string kmFree = a;
            if (a.Split('+').Length == 2)
            {

                kmFree = a.Split('+')[0] + a.Split('+')[1];
            }
            else
            {

                kmFree = a;
            }
            return kmFree;

        }

        private void dataGridView2_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (dataGridView2.Rows[e.RowIndex].Cells[0].Value != null)

            {
                if (dataGridView2.Rows[e.RowIndex].Cells[0].Value != DBNull.Value)
                {
                    string[] terms = dataGridView2.Rows[e.RowIndex].Cells[0].Value.ToString().Split('+');

                    if (dataGridView2.Rows[e.RowIndex].Cells[0].Value.ToString().Contains('+'))
                    {

                    }
                    else
                    {

                        if (!vertical)
                        {
                            dataGridView2.Rows[e.RowIndex].Cells[0].Value = deverEditoru.kmName(dataGridView2.Rows[e.RowIndex].Cells[0].Value.ToString(), prz);
                        }
                    }
                }
            }
            if (dataGridView2.Rows[e.RowIndex].Cells[1].Value != null)
            {
                if (dataGridView2.Rows[e.RowIndex].Cells[1].Value != DBNull.Value)
                {
                    string[] terms = dataGridView2.Rows[e.RowIndex].Cells[1].Value.ToString().Split('+');

                    if (dataGridView2.Rows[e.RowIndex].Cells[1].Value.ToString().Contains('+'))
                    {

                    }
                    else
                    {
                        if (!vertical)
                        {
                            dataGridView2.Rows[e.RowIndex].Cells[1].Value = deverEditoru.kmName(dataGridView2.Rows[e.RowIndex].Cells[1].Value.ToString(), prz);
                        }
                    }
                }
            }
            enteredCheck();


            if (dataGridView2.Rows[e.RowIndex].Cells[2].Value != null)
            {
                if (dataGridView2.Rows[e.RowIndex].Cells[2].Value != DBNull.Value)
                {
                    blockCheck(dataGridView2.Rows[e.RowIndex].Cells[2].Value.ToString());

                }
            }
            SaveTunnelDwgSettings();
        }

        private bool blockCheck(string cellContent)
        {

            using (AcadDoc.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = db.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.BlockTable acBlkTbl;
                //BlockTable
                acBlkTbl = (Autodesk.AutoCAD.DatabaseServices.BlockTable)acTrans.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord acBlkTblRec;
                acBlkTblRec = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)acTrans.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                foreach (ObjectId blockId in acBlkTbl)
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord blockDef = blockId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    if (blockDef.Name.Equals(cellContent, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void dataGridView2_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            enteredCheck();
            if (button1.Enabled == true)
            {
                saveDGVcontents();
            }
        }

        private void button5_Click_1(object sender, EventArgs e)
        {
            this.Hide();
            AcadDoc.SendStringToExecute("TABLEEXPORT ", false, false, true);
            tableToExcel obj = new tableToExcel();
            obj.ExportTableToUnicode();
        }

        private void button7_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button7.BackColor = dl.PickColor();
        }

        private void button8_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button8.BackColor = dl.PickColor();

        }

        private void button9_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button9.BackColor = dl.PickColor();

        }

        private void button10_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button10.BackColor = dl.PickColor();

        }

        private void button11_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button11.BackColor = dl.PickColor();

        }

        private void button12_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button12.BackColor = dl.PickColor();

        }

        private void button13_Click(object sender, EventArgs e)
        {
            ColorPicker dl = new ColorPicker();
            button13.BackColor = dl.PickColor();

        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox1.Checked == true)
            {
                panel8.Enabled = true;
            }
            else
            {
                panel8.Enabled = false;
            }
        }

        private void button14_Click(object sender, EventArgs e)
        {
            SaveTunnelDwgSettings();
            runerButton = 3;
            dataGridView3.MultiSelect = true;
            dikeyYapiOrjiniClick();
            GetPtGroupIds pt = new GetPtGroupIds();
            if (!button14Counter)
            {
                button14Counter = true;

                if (dataGridView3.Columns.Count == 0)
                {
                    dataGridView3.Columns.Add(txt63, txt65);
                    dataGridView3.RowHeadersWidth = 100;

                }
                PointGroupLister();//ilk 2 nokta çizgi grupları seçilinceye kadar default seçim _All Points
                for (int i = 0; i < dataGridView3.Rows.Count - 1; i++)
                {
                    if (dataGridView3.Rows[i].Cells[0].Value.ToString() == "_All Points")
                    {
                        dataGridView3.Rows[i].Selected = true;
                        dataGridView3.CurrentCell = dataGridView3.Rows[i].Cells[0];
                        dataGridView3.FirstDisplayedScrollingRowIndex = i;
                        dataGridView3.Refresh();
                        break;
                    }
                }
            }
            else
            {
                if (dataGridView3.SelectedRows.Count == 2 & button14Counter == true)
                {
                    button14Counter = false;
                    blckName = "ekohito";
                    LoadPolysFromTable(str);
                    NoktaListeleyici(pt.selectGroupByName(dataGridView3.Rows[firstDGVW].Cells[0].Value.ToString()));
                    tryDrawSecondarySections();
                }


            }

        }

        private void button15_Click(object sender, EventArgs e)
        {
            MakeListClear();

            GetPtGroupIds pt = new GetPtGroupIds();
            runerButton = 1;
            LoadPolysFromTable(str);
            NoktaListeleyici(pt.selectGroupByName(dataGridView3.SelectedCells[1].Value.ToString()));





        }

        private void tryDrawSecondarySections()
        {
            MakeListClear();

            GetPtGroupIds pt = new GetPtGroupIds();
            runerButton = 1;
            LoadPolysFromTable(str);
            NoktaListeleyici(pt.selectGroupByName(dataGridView3.Rows[secondDGVW].Cells[0].Value.ToString()));
        }

        private void columnDeleter(DataGridView dtgv)
        {
            dtgv.Columns.Clear();
        }

        void PointGroupLister()
        {
            dataGridView3.Rows.Clear();

            PointGroupCollection cgroups = CivDoc.PointGroups;
            using (AcadDoc.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Iterate through the points using the 
                // ObjectId iterator
                foreach (ObjectId id in cgroups)
                {
                    PointGroup pgroup =
                      id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as PointGroup;
                    dataGridView3.Rows.Add(new object[] { pgroup.Name.ToString() });


                }
                tr.Commit();
            }
        }

        private void TunelTuru_FormOpened()
        {
            Show();
            fillMevcuttanBloks();
        }

        void iota()
        {
            fillListForSlice a = new fillListForSlice();
            a.ortKM = ortKMs;
            a.AllList = AllList;
            a.tipList = tipList;
            a.retList0 = retList0;
            a.retList1 = retList1;
            a.retList2 = retList2;
            a.retList3 = retList3;
            a.retList4 = retList4;
            a.rowA = rowA;
            a.rowB = rowB;
            a.dtgv = dataGridView2;
            // call the function and store the result
            var result = a.FillListForSlice(ortKMs, dataGridView2);
        }

        private void fillMevcuttanBloks()
        {
            GetPtGroupIds pt = new GetPtGroupIds();

            dataGridView2.Rows.Clear();
            ignore = true;

            for (int i = 0; i < ortKMs.Count; i++)
            {
                dataGridView2.Rows.Add();

            }
            for (int i = 0; i < ortKMs.Count; i++)
            {
                dataGridView2[0, i].Value = (Math.Round(ortKMs[i] - (0.01), 5).ToString());
                dataGridView2[1, i].Value = (Math.Round(ortKMs[i] + (0.01), 5).ToString());
                dataGridView2[2, i].Value = "NameYeniBlokX" + i;
            }


            ignore = true;


            MakeListClear();
            dataGridView2[0, 0].Value = "0";
            dataGridView2[1, dataGridView2.RowCount - 2].Value = "31453";
            runerButton = 1;

            blckName = "ekohito";

        }

        private void button16_Click(object sender, EventArgs e)
        {

        }

        private void button17_Click(object sender, EventArgs e)
        {
            ignore = true;



            dataGridView2.Rows.Add();
            dataGridView2.Rows.Add();
            dataGridView2.Rows.Add();
            dataGridView2.Rows.Add();
            dataGridView2.Rows.Add();

            dataGridView2[0, 0].Value = "0";
            dataGridView2[1, 0].Value = "20549.81";
            dataGridView2[2, 0].Value = "NameYeniBlokX0";

            dataGridView2[0, 1].Value = "20550.64";
            dataGridView2[1, 1].Value = "20550.66";
            dataGridView2[2, 1].Value = "NameYeniBlokX1";

            dataGridView2[0, 1].Value = "20551.49";
            dataGridView2[1, 1].Value = "20551.51";
            dataGridView2[2, 1].Value = "NameYeniBlokX2";

            dataGridView2[0, 2].Value = "20552.34";
            dataGridView2[1, 2].Value = "20552.36";
            dataGridView2[2, 2].Value = "NameYeniBlokX3";

            dataGridView2[0, 3].Value = "20553.20";
            dataGridView2[1, 3].Value = "20553.22";
            dataGridView2[2, 3].Value = "NameYeniBlokX4";

            dataGridView2[0, 4].Value = "20554.05";
            dataGridView2[1, 4].Value = "20554.07";
            dataGridView2[2, 4].Value = "NameYeniBlokX5";

            dataGridView2[0, 5].Value = "20555.14";
            dataGridView2[1, 5].Value = "30000";
            dataGridView2[2, 5].Value = "NameYeniBlokX6";


        }

        private void button18_Click(object sender, EventArgs e)
        {
            SaveTunnelDwgSettings();
            dikeyYapiOrjiniClick();
            runerButton = 4;
            dataGridView3.MultiSelect = false;

            GetPtGroupIds pt = new GetPtGroupIds();
            if (!button18Counter)
            {
                button18Counter = true;

                if (dataGridView3.Columns.Count == 0)
                {
                    dataGridView3.Columns.Add(txt63, txt64);
                    dataGridView3.RowHeadersWidth = 100;
                }
                PointGroupLister();//ilk 2 nokta çizgi grupları seçilinceye kadar default seçim _All Points
                for (int i = 0; i < dataGridView3.Rows.Count - 1; i++)
                {
                    if (dataGridView3.Rows[i].Cells[0].Value.ToString() == "_All Points")
                    {
                        dataGridView3.Rows[i].Selected = true;
                        dataGridView3.CurrentCell = dataGridView3.Rows[i].Cells[0];
                        dataGridView3.FirstDisplayedScrollingRowIndex = i;
                        dataGridView3.Refresh();
                        break;
                    }
                }
            }
            else
            {
                if (dataGridView3.SelectedRows.Count == 1 & button18Counter == true)
                {
                    button18Counter = false;
                    runerButton = 1;
                    blckName = "ekohito";
                    LoadPolysFromTable(str);
                    NoktaListeleyici(pt.selectGroupByName(dataGridView3.SelectedCells[0].Value.ToString()));
                }
            }

        }

        private void dataGridView3_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            dgw3SelectCount = dataGridView3.SelectedRows.Count;
            if (dgw3SelectCount == 1)
            {

                firstDGVW = e.RowIndex;
            }

            else if (dgw3SelectCount == 2)
            {

                secondDGVW = e.RowIndex;

            }
        }

        private void listBox2_MouseClick(object sender, MouseEventArgs e)
        {
            enteredCheck();
        }

        private void listBox1_MouseClick(object sender, MouseEventArgs e)
        {
            enteredCheck();
        }

        private void button19_Click(object sender, EventArgs e)
        {
            vertical = true;
            runerButton = 1;
            Hide();
            objectSelection();
        }

        private void checkBox5_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox5.Checked == true)
            {
                vertical = true;
                dataGridView2.Columns[0].HeaderText = "-";
                dataGridView2.Columns[1].HeaderText = "-";
                enteredCheck();
                checkBox3.Enabled = false;

                foreach (DataGridViewRow row in dataGridView2.Rows)
                {
                    if (row.IsNewRow) continue; // Skip the new row placeholder

                    if (row.Cells.Count < 2) continue; // Safety check

                    var cell0 = row.Cells[0];
                    var cell1 = row.Cells[1];

                    string val0 = cell0.Value?.ToString() ?? string.Empty;
                    string val1 = cell1.Value?.ToString() ?? string.Empty;

                    if (!string.IsNullOrEmpty(val0) && val0.Contains('+'))
                    {
                        cell0.Value = Convert.ToDouble(KMformatRemover(val0)).ToString();
                    }

                    if (!string.IsNullOrEmpty(val1) && val1.Contains('+'))
                    {
                        cell1.Value = Convert.ToDouble(KMformatRemover(val1)).ToString();
                    }
                }
            }
            else
            {
                vertical = false;
                dataGridView2.Columns[0].HeaderText = txt58;
                dataGridView2.Columns[1].HeaderText = txt59;
                checkBox3.Enabled = true;
                DeverEditoru dev = new DeverEditoru();

                foreach (DataGridViewRow row in dataGridView2.Rows)
                {
                    if (row.IsNewRow) continue;

                    if (row.Cells.Count <= 2) continue;

                    var cell0 = row.Cells[0];
                    var cell1 = row.Cells[1];

                    if (cell0.Value != null && cell1.Value != null)
                    {
                        string val0 = cell0.Value.ToString();
                        string val1 = cell1.Value.ToString();

                        if (!string.IsNullOrEmpty(val0) && !val0.Contains('+'))
                        {
                            cell0.Value = dev.kmName(val0, kmPrz);
                        }

                        if (!string.IsNullOrEmpty(val1) && !val1.Contains('+'))
                        {
                            cell1.Value = dev.kmName(val1, kmPrz);
                        }
                    }
                }
            }
        }

        private void BT_FileImport_Click(object sender, EventArgs e)
        {
            this.TopMost = false;
            this.Hide();
            FileImport fi = new FileImport();
            fi.numericUpDown1.Value = 3;
            fi.radioButton1.Checked = true;

            fi.ShowDialog();
            kolon = 3;
            tunelDef = fi.filEC;
            Show();
            this.TopMost = true;

            TunelListeDoldur(0, "D");
            fileStatus = true;
            SaveTunnelDwgSettings();
        }

        public void TunelListeDoldur(int a, string b)
        {
            dataGridView2.Rows.Clear();

            if (b == "D")
            {
                if (tunelDef != null)
                {
                    for (int i = 0; i < tunelDef.Length / kolon; i++)
                    {
                        dataGridView2.Rows.Add(new object[] { "" });
                        for (int j = 0; j < kolon; j++)
                        {
                            dataGridView2[j, i].Value = tunelDef[i * kolon + j];

                        }

                        if (i == 0)
                        {
                            blckName = dataGridView2[2, 0].Value.ToString();
                        }
                    }
                }
            }

            fileStatus = false;
            tunelImportFromFile = false;
        }

        private void dataGridView2_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
        }

        private void button19_Click_1(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                using (StreamWriter writer = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    try
                    {
                        for (int i = 0; i < dataGridView2.RowCount - 1; i++)
                        {
                            string text = string.Empty;
                            for (int j = 0; j < dataGridView2.ColumnCount; j++)
                            {
                                string cell = dataGridView2[j, i].Value?.ToString() ?? string.Empty;
                                text += cell;
                                if (j < dataGridView2.ColumnCount - 1)
                                {
                                    text += "\t";
                                }
                            }
                            writer.WriteLine(text);
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }
        }
        private void dgvStart()
        {
            blokLister();
            if (dataGridView1.Rows.Count > 0 && dataGridView2.SelectedRows.Count == 0)//tek blok varsa direk sec
            {
                dataGridView1.Rows[0].Selected = true;
                foreach (DataGridViewRow dgvr in dataGridView2.Rows)
                {
                    if (!dgvr.IsNewRow)
                    {
                        dgvr.Cells[0].ReadOnly = true;
                        dgvr.Cells[0].Style.BackColor = Color.LightGray;
                        dgvr.Cells[0].Style.ForeColor = Color.DarkGray;
                        dgvr.Cells[0].ToolTipText = "This cell is disabled";


                        dgvr.Cells[1].ReadOnly = true;
                        dgvr.Cells[1].Style.BackColor = Color.LightGray;
                        dgvr.Cells[1].Style.ForeColor = Color.DarkGray;
                        dgvr.Cells[1].ToolTipText = "This cell is disabled";
                    }
                }
            }
        }

        private void textBox9_TextChanged(object sender, EventArgs e)
        {
            dgvStart();
            if (!_loadingTunnelDwgSettings) SaveTunnelDwgSettings();
        }
    }
}
