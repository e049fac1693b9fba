/*
 * Starts the plug-in host under a refused licence and checks that every right stays off, that
 * typed and queued commands both run, and that the main menu and ribbon editor commands follow the
 * rights. Tests share the "host" collection, so xUnit runs them one at a time against the same
 * host, and each test that touches the static rights calls Class6.Reset before it ends.
 */
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class StartTests
    {
        [Fact]
        public void StartWithRefusedLicenceLeavesEveryRightOff()
        {
            Assert.True(StandIn.Host.HasCommand("DERSNET"));
            // Before any start, Has is false for each of the ten indices 0..9.
            Assert.All(Enumerable.Range(0, 10), i => Assert.False(_valmeTia.Class6.Has(i)));

            // The machine identifier is refused: the answer is authoritative and disallows, and no
            // rights or live session identifiers are available.
            var v2 = _valmeTia.LicenseV2.LicenseV2Runtime.EvaluateAfterLegacy("MACHINE-1");
            Assert.True(v2.Authoritative);
            Assert.False(v2.Allow);
            Assert.Equal("", _valmeTia.LicenseV2.LicenseV2Runtime.GetCurrentEffectiveRights());
            Assert.False(_valmeTia.LicenseV2.LicenseV2Runtime.TryGetLiveSessionIdentifiers(out _, out _));

            // After runProcess the session is up (SessionOk) yet CanOpen stays false for all ten
            // indices.
            new _valmeTia.Class7().runProcess();
            Assert.True(_valmeTia.Class6.SessionOk);
            Assert.All(Enumerable.Range(0, 10), i => Assert.False(_valmeTia.Class6.CanOpen(i)));
            // Clears the shared static rights so later tests in the collection start from none.
            _valmeTia.Class6.Reset();
        }

        [Fact]
        public void TypedCommandAndQueuedStringBothRun()
        {
            string typed = HostSession.Type("LINE", "0,0", "10,0");
            Assert.Contains("Line handle=", typed);
            // The trailing space ends the radius answer; the string is only queued until
            // RunPending drives it.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("CIRCLE 5,5 2 ", true, false, true);
            StandIn.Host.RunPending();
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            // The newest circle in the current space is the one the queued string drew.
            var circle = ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Circle>().Last();
            Assert.Equal(2.0, circle.Radius);
            Assert.Contains("Unknown command", HostSession.Type("NOSUCHCOMMAND"));
        }

        [Fact]
        public void MainMenuEnablesOnlyLicensedModulesAndStartsTheirCommands()
        {
            // Only positions 1 and 9 of the ten flags are set, matching the two buttons expected
            // enabled.
            _valmeTia.Initialization.ApplyMenuRightsFromTemp("0,1,0,0,0,0,0,0,0,1");
            try
            {
                HostSession.Type("DERSNET");
                var form = System.Windows.Forms.Application.OpenForms.OfType<_valmeTia.AnaForm>().Last();
                var enabled = StandIn.FormDriver.AllControls(form).OfType<Button>().Where(b => b.Enabled).Select(b => b.Name).ToArray();
                Assert.Equal(new[] { "button2", "button9" }, enabled);
                string output = HostSession.Type("click button2");
                Assert.Contains("1E1_GUZERGAH_EDITORU", output);
                // Starting a module closes or hides the menu form.
                Assert.True(form.IsDisposed || !form.Visible);
            }
            finally { _valmeTia.Class6.Reset(); }
        }
    
        [Fact]
        public void RibbonEditorCommandsOpenNothingWithoutTheirRight()
        {
            // Counted first so any form left open by the commands would show up as a difference.
            int before = System.Windows.Forms.Application.OpenForms.Count;
            // All five commands are registered, yet without their rights none may open a form.
            string output = HostSession.Type("1E1_NOKTA_EDITORU", "1E1_GUZERGAH_EDITORU", "1E1_DEVER_EDITORU", "1E1_PROFIL_EDITORU", "1E1_KORIDOR_ARACLARI");
            Assert.DoesNotContain("Unknown command", output);
            Assert.Equal(before, System.Windows.Forms.Application.OpenForms.Count);
        }
    }
}
