/*
 * Fetches an HTML page from a fixed web address, takes the text between a header-cell marker and
 * the next closing table tag, and splits it into cell strings. Both methods follow the same steps
 * with different pages and markers. Each returns its seven array arguments with the first three
 * replaced by the split result.
 */
using System;
using System.Net;
using System.IO;

namespace _valmeTia
{
    class sil
    {
        string[] dbData;
        string[] tempDbData, tempDbData2, tempDbData3, tempDbData4, tempDbData5, tempDbData6;
        public (string[] tempDbData, string[] tempDbData2, string[] tempDbData3, string[] tempDbData4, string[] tempDbData5, string[] tempDbData6, string[] dbData)
                    Sil(string[] cop, string[] cop2, string[] cop3, string[] cop4, string[] cop5, string[] cop6, string[] cop7)
        {
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create("http://www.lessons.example/Licanses.aspx");
                System.Net.WebResponse resp = req.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                string HTML = sr.ReadToEnd();
                // The added 14 equals the marker's length, so the slice starts right after the
                // marker. If no "</table>" follows, the length is -1 and Substring throws an
                // uncaught ArgumentOutOfRangeException.
                int KeyWordPosition = (HTML.IndexOf("Lisanslar</th>")) + 14;
                int KeyWordLength = HTML.Substring(KeyWordPosition).IndexOf("</table>");
                string[] Separators = { "<td>", "</td>", "<tr>", "</tr>", "</td><td>" };
                // Removing empty entries drops the gaps between adjacent tags, leaving cell texts
                // plus any whitespace found between tags.
                string[] splitData = HTML.Substring(KeyWordPosition, KeyWordLength).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                // All three outputs refer to the same array, so a change made through one is seen
                // through the others.
                cop = splitData;
                cop2 = splitData;
                cop3 = splitData;
            }
            catch (WebException) { }
            return (cop, cop2, cop3, cop4, cop5, cop6, cop7);
        }

        public (string[] tempDbData, string[] tempDbData2, string[] tempDbData3, string[] tempDbData4, string[] tempDbData5, string[] tempDbData6, string[] dbData)
                    Ver(string[] cop, string[] cop2, string[] cop3, string[] cop4, string[] cop5, string[] cop6, string[] cop7)
        {
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create("http://www.lessons.example/Ver.aspx");
                System.Net.WebResponse resp = req.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());

                string HTML = sr.ReadToEnd();
                // 13 is this marker's length, following the same offset rule as in Sil.
                int KeyWordPosition = (HTML.IndexOf("Versiyon</th>")) + 13;
                int KeyWordLength = HTML.Substring(KeyWordPosition).IndexOf("</table>");
                string[] Separators = { "<td>", "</td>", "<tr>", "</tr>", "</td><td>" };
                string[] splitData = HTML.Substring(KeyWordPosition, KeyWordLength).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                cop = splitData;
                cop2 = splitData;
                cop3 = splitData;
            }
            catch (WebException) { }
            return (cop, cop2, cop3, cop4, cop5, cop6, cop7);
        }
    }
}
