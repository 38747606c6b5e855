/*
 * Changes the layer, colour or linetype of an entity found by hex handle, all inside one
 * transaction that is committed only when the change succeeds. Layer and linetype names must
 * already exist in the drawing's tables, and colour takes a numeric index.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SELTERO.Addin.Services;
using System;
using System.Text.Json.Nodes;

namespace BIMAI.CAD.Services {
  public static class CadWriters {
    public static JsonObject SetEntityProperty(Document doc, string handleStr, string property, string value) {
      var db = doc.Database;
      long ln;
      // Same hex handle parsing as the reader, so "2A" becomes 42.
      try { ln = Convert.ToInt64(handleStr, 16); } catch { return JsonUtil.Err("Invalid handle: " + handleStr); }

      using (var tr = db.TransactionManager.StartTransaction()) {
        try {
          var handle = new Handle(ln);
          if (!db.TryGetObjectId(handle, out var oid)) return JsonUtil.Err("Entity not found: " + handleStr);
          // The entity is opened for write before the property name is checked. Any early return
          // leaves the using block, which disposes the transaction without committing it, so the
          // entity stays unchanged.
          var ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite);

          // Matching ignores case, so "Layer", "layer" and "LAYER" all change the layer.
          switch (property.ToLowerInvariant()) {
            case "layer":
              var lyrTbl = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
              if (lyrTbl.Has(value)) ent.LayerId = lyrTbl[value];
              else return JsonUtil.Err("Layer not found: " + value);
              break;
            case "color":
              // Any text that fits a 16-bit short passes this check, for example "7". If the
              // setter throws for a value, the catch below handles it.
              if (!short.TryParse(value, out var ci)) return JsonUtil.Err("Invalid color index: " + value);
              ent.ColorIndex = ci;
              break;
            case "linetype":
              var ltTbl = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
              if (ltTbl.Has(value)) ent.LinetypeId = ltTbl[value];
              else return JsonUtil.Err("Linetype not found: " + value);
              break;
            default:
              return JsonUtil.Err("Unknown property: " + property + ". Supported: layer, color, linetype.");
          }

          tr.Commit();
          // The result key is the property name exactly as the caller spelled it.
          return new JsonObject { ["ok"] = true, ["handle"] = handleStr, [property] = value };
        } catch (Exception ex) {
          // Aborting rolls back any change this transaction made before the exception.
          tr.Abort();
          return JsonUtil.Err(ex.Message);
        }
      }
    }
  }
}
