using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SELTERO.Addin.Services {
  // Helps the chat decide when a question belongs in a new conversation.
  public static class ContextAdvisor {
    public enum Verdict { Unknown, Related, Unrelated }

    private static readonly Regex NumSuffixRx = new Regex(@" \((\d+)\)$");

    // The user's own messages, not tool results.
    public static int CountQuestions(JsonArray messages) {
      return Questions(messages).Count();
    }

    // Asks the model whether the question belongs to this conversation. What can't be read, or any
    // failure, is Unknown, never Unrelated.
    public static (Verdict, string) JudgeRelevance(DeepSeekClient client, JsonArray messages, string question) {
      try {
        var earlier = Questions(messages).Select(Clip).TakeLast(10).ToList();
        string prompt = "Earlier questions in this AutoCAD assistant conversation:\n- " + string.Join("\n- ", earlier) +
          "\n\nNew question: " + Clip(question) +
          "\n\nDoes the new question belong to this conversation? Reply RELATED or UNRELATED, then a short reason on the same line.";
        string reply = client.SimpleText(prompt, 60)?.Trim();
        if (string.IsNullOrEmpty(reply)) return (Verdict.Unknown, null);
        var m = Regex.Match(reply, @"^\W*(UNRELATED|RELATED)\b\W*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return (Verdict.Unknown, null);
        var verdict = m.Groups[1].Value.ToUpperInvariant() == "UNRELATED" ? Verdict.Unrelated : Verdict.Related;
        return (verdict, m.Groups[2].Value.Trim());
      } catch {
        return (Verdict.Unknown, null);
      }
    }

    // A summary of the conversation to carry into a new one: the model's, else the user's questions.
    public static string BuildCompact(DeepSeekClient client, JsonArray messages, string app) {
      var lines = new List<string>();
      foreach (var m in messages.OfType<JsonObject>()) {
        string text = Text(m);
        if (!string.IsNullOrEmpty(text)) lines.Add((m["role"]?.ToString() == "user" ? "User: " : "Assistant: ") + Clip(text));
      }
      string summary = null;
      try {
        summary = client.SimpleText("Summarize this " + app + " assistant conversation in a few short bullet points: " +
          "what the user asked, what was found and what was changed in the drawing.\n\n" + string.Join("\n", lines.TakeLast(30)), 600);
      } catch { }
      if (!string.IsNullOrWhiteSpace(summary)) return summary.Trim();
      return "Questions asked so far:\n- " + string.Join("\n- ", Questions(messages).Select(Clip));
    }

    // k for a title that ends " (k)", else null.
    public static int? NumSuffix(string title) {
      var m = NumSuffixRx.Match(title ?? "");
      return m.Success && int.TryParse(m.Groups[1].Value, out var k) ? k : (int?)null;
    }

    public static string StripNumSuffix(string title) {
      return title == null ? null : NumSuffixRx.Replace(title, "");
    }

    private static IEnumerable<string> Questions(JsonArray messages) {
      return (messages ?? new JsonArray()).OfType<JsonObject>()
        .Where(m => m["role"]?.ToString() == "user")
        .Select(Text)
        .Where(t => t != null);
    }

    // A message's text: string content, or its text blocks; null for a message of tool results alone.
    private static string Text(JsonObject m) {
      var content = m["content"];
      if (content is JsonValue) return content.ToString();
      if (!(content is JsonArray blocks)) return null;
      var own = blocks.OfType<JsonObject>().Where(b => b["type"]?.ToString() != "tool_result").ToList();
      if (own.Count == 0) return null;
      return string.Join("\n", own.Where(b => b["type"]?.ToString() == "text").Select(b => b["text"]?.ToString()));
    }

    private static string Clip(string s) => s == null ? "" : s.Length > 300 ? s.Substring(0, 300) + "..." : s;
  }
}
