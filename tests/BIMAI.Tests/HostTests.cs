using Autodesk.AutoCAD.ApplicationServices.Core;
using SELTERO.Addin;
using Xunit;

namespace BIMAI.Tests {
  public class HostTests {
    [Fact]
    public void LoadingTheAddinGreetsInTheActiveDocumentsEditor() {
      TestSupport.Fresh();
      Application.DocumentManager.MdiActiveDocument = TestSupport.Drawing();
      string output = TestSupport.Capture(() => new AppCAD().Initialize());
      Assert.Contains("BIM-AI for AutoCAD loaded. Type BIMAI to start.", output);
    }

    [Fact]
    public void BimaiRibbonCommandRunsThroughTheCommandLine() {
      TestSupport.Fresh();
      var doc = TestSupport.Drawing();
      Application.DocumentManager.MdiActiveDocument = doc;
      // The trailing space ends the command, as Enter does at the AutoCAD command line.
      string output = TestSupport.Capture(() => doc.SendStringToExecute("BIMAI_RIBBON ", true, false, true));
      Assert.Contains("BIM-AI ribbon refresh requested; check the BIM-AI tab.", output);
      Assert.DoesNotContain("Unknown command", output);
    }
  }
}
