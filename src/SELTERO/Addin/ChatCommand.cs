using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using SELTERO.Addin.Ui;

namespace SELTERO.Addin {
  public class ChatCommand {
    [CommandMethod("BIMAI")]
    public static void OpenChat() {
      new CADChatWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument).Show();
    }
  }
}
