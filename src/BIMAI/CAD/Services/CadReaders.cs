/*
 * Reads drawing data for the tool layer: the basic properties of one entity looked up by hex
 * handle, and a summary of the editor's pickfirst selection. Each method opens its own
 * transaction, reads only, and disposes it without committing. GetEntityInfo returns its failures
 * as JSON error objects.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SELTERO.Addin.Services;
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace BIMAI.CAD.Services {
  public static partial class CadReaders {
    public static JsonObject GetEntityInfo(Document doc, string handleStr) {
      var db = doc.Database;
      long ln;
      // Handles are parsed as hex, so "2A" becomes 42. Text that Convert rejects returns an error
      // before any transaction opens.
      try { ln = Convert.ToInt64(handleStr, 16); } catch { return JsonUtil.Err("Invalid handle: " + handleStr); }

      using (var tr = db.TransactionManager.StartTransaction()) {
        try {
          var handle = new Handle(ln);
          if (!db.TryGetObjectId(handle, out var oid)) return JsonUtil.Err("Entity not found: " + handleStr);
          // An object that is not an Entity makes this cast throw, and the catch below turns that
          // into an error result.
          var ent = (Entity)tr.GetObject(oid, OpenMode.ForRead);
          var sb = new StringBuilder();
          sb.AppendLine("Type: " + ent.GetType().Name);
          sb.AppendLine("Handle: " + ent.Handle.ToString());
          sb.AppendLine("Layer: " + ent.Layer);
          sb.AppendLine("Linetype: " + ent.Linetype);
          sb.AppendLine("ColorIndex: " + ent.ColorIndex);

          // Only lines, circles and single-line text get extra fields. Every other type gets just
          // the five common fields.
          if (ent is Line line) sb.AppendLine("Length: " + line.Length.ToString("F2"));
          if (ent is Circle circle) sb.AppendLine("Radius: " + circle.Radius.ToString("F2"));
          if (ent is DBText text) sb.AppendLine("Text: " + text.TextString);

          // "info" is one multi-line text block, not separate JSON fields.
          return new JsonObject { ["handle"] = handleStr, ["info"] = sb.ToString() };
        } catch (System.Exception ex) { return JsonUtil.Err(ex.Message); }
      }
    }

    public static JsonObject GetSelection(Document doc) {
      // SelectImplied reads the selection already made in the editor and does not prompt the user.
      PromptSelectionResult res = doc.Editor.SelectImplied();
      if (res.Status != PromptStatus.OK || res.Value == null)
        return new JsonObject { ["count"] = 0, ["message"] = "No selection." };

      var ids = res.Value.GetObjectIds();
      var items = new JsonArray();
      using (var tr = doc.Database.TransactionManager.StartTransaction()) {
        // At most 50 entities are described, while "count" reports the full total. For example,
        // 120 selected gives a count of 120 and 50 entries.
        foreach (var oid in ids.Take(50)) {
          var ent = (Entity)tr.GetObject(oid, OpenMode.ForRead);
          items.Add(new JsonObject {
            ["handle"] = ent.Handle.ToString(), ["type"] = ent.GetType().Name, ["layer"] = ent.Layer
          });
        }
      }
      return new JsonObject { ["count"] = ids.Length, ["entities"] = items };
    }
  }
}
