using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SELTERO.Addin.Services {
  // One saved conversation in the chat's sidebar.
  public class ChatSession {
    public string Id { get; set; }
    public string Title { get; set; }
    public string Saved { get; set; }
    public string Model { get; set; }
    public JsonArray Messages { get; set; } = new JsonArray();

    [JsonIgnore]
    public string TokenDisplay {
      get {
        long n = EstimateTokens(Messages);
        return n < 1000 ? n.ToString(CultureInfo.InvariantCulture)
                        : (n / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";
      }
    }

    // The same rule as the chat's own estimate: 3.5 characters of the serialized messages a token.
    public static long EstimateTokens(JsonArray messages) {
      long chars = 0;
      foreach (var m in messages ?? new JsonArray()) chars += (m?.ToJsonString() ?? "").Length;
      return (long)(chars / 3.5);
    }
  }

  // The saved conversations, in their order, in <ApplicationData>/BIMAI/sessions.json.
  public static class ChatSessions {
    private static string FilePath => Path.Combine(Config.DataDir, "sessions.json");

    public static List<ChatSession> Load() {
      try {
        if (File.Exists(FilePath))
          return JsonSerializer.Deserialize<List<ChatSession>>(File.ReadAllText(FilePath)) ?? new List<ChatSession>();
      } catch (Exception ex) {
        AddinLog.Error("sessions.json unreadable: " + ex.Message);
      }
      return new List<ChatSession>();
    }

    public static void Save(List<ChatSession> sessions) {
      File.WriteAllText(FilePath, JsonSerializer.Serialize(sessions));
    }
  }

  // The old single-history file (history.json: messages, saved, model), imported once into the sessions.
  public static class ChatHistory {
    public static (JsonArray, string, string) Load() {
      try {
        string path = Path.Combine(Config.DataDir, "history.json");
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o && o["messages"] is JsonArray messages)
          return ((JsonArray)messages.DeepClone(), o["saved"]?.ToString(), o["model"]?.ToString());
      } catch (Exception ex) {
        AddinLog.Error("history.json unreadable: " + ex.Message);
      }
      return (null, null, null);
    }
  }
}
