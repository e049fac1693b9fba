using System.Text;

namespace _valmeTia
{
    /// <summary>
    /// Turns the joined disk serials into the machine id that the licence tables hold: each character through
    /// the chariStan table.
    /// </summary>
    class z
    {
        public string edt(string text)
        {
            chariStan table = new chariStan();
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
                sb.Append(table.charistan(c, 0));
            return sb.ToString();
        }
    }
}
