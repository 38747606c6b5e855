/*
 * Routes a named tool call and its JSON arguments to the matching drawing reader, writer or script
 * runner, and returns a JSON string. Write tools are refused before routing unless write mode is
 * on. The script runner compiles the supplied C# against a reference and import set that is built
 * once and reused, and runs it against the given document. It records code that ran without
 * throwing and reports whatever the script put in its output slot.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using SELTERO.Addin.Services;

namespace BIMAI.CAD.Services {
  public static class CadApiHandler {
    /// <summary>
    /// Built on the first script run and reused afterwards, so assemblies loaded later are not
    /// among its references.
    /// </summary>
    private static ScriptOptions _scriptOpts;

    public static string Dispatch(Document doc, string toolName, JsonObject input, bool writeMode) {
      // This check comes before the switch, so a write tool asked for in read mode gets this error
      // and never runs.
      if (!writeMode && CadToolSchemas.IsWriteTool(toolName)) return JsonUtil.Err("Write mode is off: " + toolName + " is not allowed.").ToJsonString();
      switch (toolName) {
        case "get_drawing_info":    return CadReaders.GetDrawingInfo(doc).ToJsonString();
        case "get_layers":          return CadReaders.GetLayers(doc).ToJsonString();
        case "get_entities_by_layer": return CadReaders.GetEntitiesByLayer(doc, JsonUtil.Str(input, "layer", "")).ToJsonString();
        case "get_entity_info":     return CadReaders.GetEntityInfo(doc, JsonUtil.Str(input, "handle", "")).ToJsonString();
        case "get_selection":       return CadReaders.GetSelection(doc).ToJsonString();
        case "get_all_entities":    return CadReaders.GetAllEntities(doc).ToJsonString();
        case "run_cad_csharp":      return RunCadCSharp(doc, input).ToJsonString();
        // The value may be any JSON type. A non-null node is passed on as its string form, so the
        // number 3 arrives as "3", and a missing value arrives as an empty string.
        case "set_entity_property": return CadWriters.SetEntityProperty(doc, JsonUtil.Str(input, "handle", ""), JsonUtil.Str(input, "property", ""), input["value"]?.ToString() ?? "").ToJsonString();
        default:                    return JsonUtil.Err("Unknown tool: " + toolName).ToJsonString();
      }
    }

    // ============================================================
    // C# Sandbox — compiles and runs AI-generated AutoCAD API code
    // Globals available inside the script: Doc, Db, Ed
    // ============================================================

    public class ScriptGlobals {
      public Document Doc;
      public Database Db;
      public Editor Ed;
      /// <summary>
      /// Scripts assign their result here. RunCadCSharp returns its ToString(), or "done" when it
      /// is left null.
      /// </summary>
      public object OUT;
    }

    private static ScriptOptions GetScriptOptions() {
      if (_scriptOpts != null) return _scriptOpts;
      // Dynamic assemblies and ones with no file location are skipped, because a script metadata
      // reference needs an assembly on disk.
      var asms = AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
        .ToList();

      // Added so the AutoCAD database and editor types resolve even if the scan missed them.
      // Distinct below drops the duplicates.
      asms.Add(typeof(Database).Assembly);
      asms.Add(typeof(Editor).Assembly);

      _scriptOpts = ScriptOptions.Default
        .WithReferences(asms.Distinct())
        .WithImports(new[]{
          "System", "System.Linq", "System.Collections.Generic", "System.Text",
          "Autodesk.AutoCAD.ApplicationServices", "Autodesk.AutoCAD.DatabaseServices",
          "Autodesk.AutoCAD.EditorInput", "Autodesk.AutoCAD.Geometry", "Autodesk.AutoCAD.Runtime"
        });

      return _scriptOpts;
    }

    private static JsonObject RunCadCSharp(Document doc, JsonObject args) {
      string code = JsonUtil.Str(args, "code", "");
      if (string.IsNullOrWhiteSpace(code)) return JsonUtil.Err("No code provided.");

      var globals = new ScriptGlobals { Doc = doc, Db = doc.Database, Ed = doc.Editor };

      try {
        // Blocks the calling thread until the script completes.
        CSharpScript.RunAsync(code, GetScriptOptions(), globals).GetAwaiter().GetResult();
      } catch (CompilationErrorException cee) {
        return JsonUtil.Err("compile error: " + string.Join("; ", cee.Diagnostics.Select(d => d.ToString())));
      } catch (Exception ex) {
        // Reports the inner exception's message when there is one, otherwise the outer exception's
        // message.
        return JsonUtil.Err(ex.InnerException?.Message ?? ex.Message);
      }
      // Only code that compiled and ran without throwing reaches this point to be recorded.
      ScriptPatternCache.Record(code);

      return new JsonObject { ["ok"] = true, ["result"] = globals.OUT?.ToString() ?? "done" };
    }
  }
}
