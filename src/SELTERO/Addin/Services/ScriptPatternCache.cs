using System.Collections.Generic;
using System.Linq;

namespace SELTERO.Addin.Services {
  // The last few distinct scripts that ran without error in run_cad_csharp, offered to the model as examples.
  public static class ScriptPatternCache {
    private const int Keep = 5;
    private static readonly LinkedList<string> Recent = new LinkedList<string>();

    public static void Record(string code) {
      code = code?.Trim();
      if (string.IsNullOrEmpty(code)) return;
      lock (Recent) {
        Recent.Remove(code);
        Recent.AddFirst(code);
        while (Recent.Count > Keep) Recent.RemoveLast();
      }
    }

    public static string GetPromptHint() {
      lock (Recent) {
        if (Recent.Count == 0) return "";
        return "\n\nCode that ran well before in run_cad_csharp:\n" +
          string.Join("\n", Recent.Select(c => "```csharp\n" + c + "\n```"));
      }
    }
  }
}
