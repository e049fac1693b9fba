using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartC_Scratch
    {
        private readonly ITestOutputHelper _out;
        public PartC_Scratch(ITestOutputHelper output) { _out = output; }
        [Fact]
        public void Scratch()
        {
            string gsi = string.Join("\n", new[] {
                "*410001+0000000000000001",
                "110001+0000000000000BM1 32...8+0000000002000000 331.08+0000000000150000",
                "110002+0000000000000TP1 32...8+0000000002000000 332.08+0000000000090000",
                "110003+0000000000000TP1 32...8+0000000002500000 331.08+0000000000140000",
                "110004+0000000000000BM2 32...8+0000000002500000 332.08+0000000000087700",
                "110005+0000000000000BM2 83..08+0000000010112300",
                "*410002+0000000000000002",
                "110006+0000000000000BM2 32...8+0000000002200000 331.08+0000000000080000",
                "110007+0000000000000TP2 32...8+0000000002200000 332.08+0000000000120000",
                "110008+0000000000000TP2 32...8+0000000002300000 331.08+0000000000095000",
                "110009+0000000000000BM1 32...8+0000000002300000 332.08+0000000000167500",
                "110010+0000000000000BM1 83..08+0000000010000000" });
            File.WriteAllText("/tmp/c/niv.gsi", gsi);
            var db = new _valmeTia.RasatModulu.Models.RasatDatabase();
            db.ControlPoints.Add(new _valmeTia.RasatModulu.Models.RasatControlPoint { Id = 1, Name = "BM1", Z = 100.0 });
            db.ControlPoints.Add(new _valmeTia.RasatModulu.Models.RasatControlPoint { Id = 2, Name = "BM2", Z = 101.120 });
            new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Save(db);
            var form = new _valmeTia.NivelmanGsiForm();
            StandIn.FormDriver.ShowModeless(form);
            _out.WriteLine(HostSession.Type("click Input (.GSI)", "set ComboBox#1 /tmp/c/niv.gsi", "click Open", "rows DataGridView#0", "click Kot Hatasını Dağıt", "controls", "click Hata Dağıt", "OK", "rows DataGridView#0",
              "click Output (Excel)", "set ComboBox#1 /tmp/c/niv.xml", "click Save", "OK", "click Civil 3D'ye Çiz", "10,10", "close"));
            _out.WriteLine(File.ReadAllText("/tmp/c/niv.xml"));
        }
    }
}
