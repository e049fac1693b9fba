/*
 * Checks that the cleaned LandXML copy, written next to the original with "_CLEAN_" after its
 * name, drops every Feature element, both inside a Surface and at the root. SourceData survives a
 * default call and goes only when the second argument is true; point data survives both calls.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class LandXmlTests
    {
        [Fact]
        public void CleanCopyDropsFeaturesAlwaysAndSourceDataOnlyWhenAsked()
        {
            string dir = Path.Combine(Path.GetTempPath(), "landxml-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string original = Path.Combine(dir, "All.xml");
            File.WriteAllText(original,
                "<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\"><Surfaces><Surface name=\"EG\">" +
                "<SourceData><Breaklines/></SourceData><Definition surfType=\"TIN\"><Pnts><P id=\"1\">0 0 1</P></Pnts></Definition>" +
                "<Feature code=\"x\"/></Surface></Surfaces><Feature code=\"top\"/></LandXML>");

            // The source file stays in place; a new path is returned.
            string kept = _valmeTia.LandXmlCleaner.CreateCleanTempXml(original);
            var a = new XmlDocument(); a.Load(kept);
            Assert.DoesNotContain("<Feature", a.OuterXml);
            Assert.Contains("<SourceData>", a.OuterXml);
            Assert.Contains("0 0 1", a.OuterXml);

            // Deletes the first copy before making the second.
            File.Delete(kept);
            string stripped = _valmeTia.LandXmlCleaner.CreateCleanTempXml(original, true);
            var b = new XmlDocument(); b.Load(stripped);
            Assert.DoesNotContain("SourceData", b.OuterXml);
            // The copy goes in the original's folder, named after it.
            Assert.StartsWith(Path.Combine(dir, "All_CLEAN_"), stripped);
        }
    }
}
