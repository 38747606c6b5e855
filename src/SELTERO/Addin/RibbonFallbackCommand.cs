/*
 * Registers the BIMAI_RIBBON command, which retries ribbon creation on demand, including after the
 * idle retries have stopped.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace SELTERO.Addin {
  public class RibbonFallbackCommand {
    [CommandMethod("BIMAI_RIBBON")]
    public static void AddRibbon() {
      // The message below prints whatever the outcome, and ForceRibbon logs whether the tab was
      // created.
      AppCAD.ForceRibbon();
      try {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
          "\nBIM-AI ribbon refresh requested; check the BIM-AI tab.\n");
      } catch { }
    }
  }
}
