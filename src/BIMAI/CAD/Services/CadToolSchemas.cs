/*
 * Defines what the model is told and offered: a system prompt, two mode suffix strings, and the
 * tool definitions with their input schemas. The prompt is rebuilt on each read so it includes the
 * current hint from the script pattern cache. The tool list is parsed fresh on each call. Outside
 * write mode it loses the tools that IsWriteTool names, the same predicate Dispatch uses to refuse
 * them, so the model is neither offered nor allowed to run them.
 */
using System.Linq;
using System.Text.Json.Nodes;
using SELTERO.Addin.Services;

namespace BIMAI.CAD.Services {
  public static class CadToolSchemas {
    public const string WritePromptReadMode   = "\n\nWrite mode OFF. Read-only.";
    public const string WritePromptSuffix     = "\n\nWrite mode ON. Use run_cad_csharp for API calls.";

    /// <summary>
    /// Recomputed on every read, so patterns recorded since the last request show up in the hint.
    /// </summary>
    public static string SystemPrompt {
      get {
        string hint = ScriptPatternCache.GetPromptHint();
        // Uses "2025" as the version when the config holds none.
        return
          "You are BIM-AI CAD Assistant, embedded in AutoCAD " + (Config.AutoCadVersion ?? "2025") + ". Call tools to read the drawing — prefer calling over guessing. Keep replies short and direct. Summarize your reasoning in one brief line — do not narrate every step.\n\n" +
          "If unclear, do NOT guess — list at most 5 action options and wait for a pick. Confirmations: one Yes/No question ending with (Yes/No). When done, report the result and stop — no follow-up questions.\n\n" +
          "Tabular data as markdown tables with imperial + metric units.\n\n" +
          "AutoCAD API notes: use Editor.GetSelection() for selection, use Transaction for DB changes, use ObjectId for entity references. If a compile error occurs, read it carefully and adjust." + hint;
      }
    }

    /// <summary>
    /// Each "name" must match a case label in CadApiHandler.Dispatch, or calls to it end in the
    /// unknown-tool error. The set_entity_property "value" schema has no type, so any JSON value is
    /// accepted, and Dispatch turns it into a string.
    /// </summary>
    private const string ToolsJson = @"[
  { ""name"": ""get_drawing_info"",
    ""description"": ""Drawing name, path, units, and entity count."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {} } },
  { ""name"": ""get_layers"",
    ""description"": ""All layers: name, color, linetype, on/off, frozen, entity count."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {} } },
  { ""name"": ""get_entities_by_layer"",
    ""description"": ""Entities on a layer. Returns total + up to 50 IDs and types."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {
        ""layer"": { ""type"": ""string"", ""description"": ""Layer name from get_layers."" } },
      ""required"": [""layer""] } },
  { ""name"": ""get_entity_info"",
    ""description"": ""Properties for an entity by handle (ObjectId string)."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {
        ""handle"": { ""type"": ""string"", ""description"": ""Entity handle (hex string)."" } },
      ""required"": [""handle""] } },
  { ""name"": ""get_selection"",
    ""description"": ""Properties of the current selection set."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {} } },
  { ""name"": ""get_all_entities"",
    ""description"": ""Survey: total count + per-type breakdown + sample."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {} } },
  { ""name"": ""run_cad_csharp"",
    ""description"": ""Run C# AutoCAD API code. Globals: Doc, Db, Ed. Use OUT for output. Imports: Autodesk.AutoCAD, System, System.Linq."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {
        ""code"": { ""type"": ""string"", ""description"": ""C# source."" },
        ""description"": { ""type"": ""string"", ""description"": ""Label for undo."" } },
      ""required"": [""code""] } },
  { ""name"": ""set_entity_property"",
    ""description"": ""Modify an entity property by handle."",
    ""input_schema"": { ""type"": ""object"", ""properties"": {
        ""handle"": { ""type"": ""string"", ""description"": ""Entity handle."" },
        ""property"": { ""type"": ""string"", ""description"": ""Property name (Layer, Color, Linetype...)."" },
        ""value"": { ""description"": ""New value."" } },
      ""required"": [""handle"", ""property"", ""value""] } }
]";

    // Tools that run code or change the drawing: offered and run in write mode only.
    public static bool IsWriteTool(string name) => name == "run_cad_csharp" || name == "set_entity_property";

    public static JsonArray BuildTools(bool writeMode) {
      // Parsing on each call gives every caller its own array, so removing entries here never
      // affects a later call.
      var tools = (JsonArray)JsonNode.Parse(ToolsJson);
      if (!writeMode)
        foreach (var t in tools.Where(t => IsWriteTool((string)t["name"])).ToList()) tools.Remove(t);
      return tools;
    }
  }
}
