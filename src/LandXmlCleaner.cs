/*
 * Loads a LandXML file, removes every Feature element and, when asked, every SourceData element,
 * then saves the result as a new timestamped copy beside the source and returns that copy's path.
 * The source file itself is never written. Progress lines go to the editor of the active AutoCAD
 * document, so a document must be open when this runs.
 */
using System;
using System.Xml;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    public static class LandXmlCleaner
    {
        public static string CreateCleanTempXml(string originalPath, bool removeSourceData = false)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!System.IO.File.Exists(originalPath))
                throw new System.IO.FileNotFoundException("XML bulunamadı", originalPath);

            ed.WriteMessage("\n[XML CLEAN] Başladı...");

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(originalPath);

            XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
            // Queries use the lx prefix bound to the LandXML 1.2 namespace. Elements in any other
            // namespace, or in none, are not matched, and their counts stay zero.
            ns.AddNamespace("lx", "http://www.landxml.org/schema/LandXML-1.2");

            int removedFeature = 0;
            int removedSource = 0;

            // =========================================================
            // 1) TÜM FEATURE ELEMANLARINI SİL
            // =========================================================
            XmlNodeList featureNodes = xdoc.SelectNodes("//lx:Feature", ns);
            if (featureNodes != null)
            {
                // Counted before removal, so the reported number is every match found by the
                // descendant query, nested Feature elements included.
                removedFeature = featureNodes.Count;

                foreach (XmlNode node in featureNodes)
                {
                    node.ParentNode.RemoveChild(node);
                }
            }

            ed.WriteMessage($"\n[XML CLEAN] Feature silindi: {removedFeature}");

            // =========================================================
            // 2) İSTEĞE BAĞLI SourceData SİL
            // =========================================================
            if (removeSourceData)
            {
                XmlNodeList sourceNodes = xdoc.SelectNodes("//lx:SourceData", ns);
                if (sourceNodes != null)
                {
                    removedSource = sourceNodes.Count;

                    foreach (XmlNode node in sourceNodes)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }

                ed.WriteMessage($"\n[XML CLEAN] SourceData silindi: {removedSource}");
            }

            // =========================================================
            // 3) TEMP DOSYA OLARAK KAYDET
            // =========================================================
            string dir = System.IO.Path.GetDirectoryName(originalPath);
            string name = System.IO.Path.GetFileNameWithoutExtension(originalPath);
            // The name is the original stem plus _CLEAN_ and the local time to the second. For
            // example, survey.xml saved at 14:05:09 becomes survey_CLEAN_<yyyyMMdd>_140509.xml in
            // the same folder.
            string newPath = System.IO.Path.Combine(dir, $"{name}_CLEAN_{DateTime.Now:yyyyMMdd_HHmmss}.xml");

            xdoc.Save(newPath);

            ed.WriteMessage("\n[XML CLEAN] Temp oluşturuldu:");
            ed.WriteMessage("\n" + newPath);

            return newPath;
        }
    }
}
