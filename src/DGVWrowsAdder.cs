/*
 * Appends satir rows to dg, each with one empty-string cell; satir of zero or less adds none.
 */
using System.Windows.Forms;

namespace _valmeTia
{
    class DGVWrowsAdder
    {
        public DataGridView dg { get; set; }
        public int satir { get; set; }
        public void gridViewRowsAdder()
        {
            for (int i = 0; i < satir; i++)
            {
                dg.Rows.Add(new object[] { "" });
            }
        }
    }
}
