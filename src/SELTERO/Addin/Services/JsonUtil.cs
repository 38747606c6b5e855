using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services {
  public static class JsonUtil {
    // The value under key as a string, or def where it is absent or null.
    public static string Str(JsonObject obj, string key, string def) {
      var node = obj?[key];
      return node == null ? def : node.ToString();
    }

    public static JsonObject Err(string message) {
      return new JsonObject { ["ok"] = false, ["error"] = message };
    }

    public static string CapToolOutput(string text, int kb) {
      int max = kb * 1024;
      if (text == null || text.Length <= max) return text;
      return text.Substring(0, max) + $"\n[output cut: {text.Length - max} of {text.Length} characters left out]";
    }
  }
}
